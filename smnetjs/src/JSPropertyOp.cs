/*
 * Bool callback shape over a context, object, integer id and value pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSPropertyOp (IntPtr cx, IntPtr obj, int id, IntPtr vp);
}
