/*
 * Bool callback shape over a context, object, target type and value pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSConvertOp (IntPtr cx, IntPtr obj, JS.JSType type, IntPtr vp);
}
