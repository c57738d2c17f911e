/*
 * Bool callback shape over a context, object, integer value and result pointer, marshaled as
 * cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSEqualityOp (IntPtr cx, IntPtr obj, int v, IntPtr bp);
}
