/*
 * Bool callback shape over a context, object, integer id, access mode and value pointer, marshaled
 * as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSCheckAccessOp (IntPtr cx, IntPtr obj, int id, JS.JSAccessMode mode, IntPtr vp);
}
