/*
 * Bool callback shape over a context, object, integer id and result pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSHasInstanceOp (IntPtr cx, IntPtr obj, int id, IntPtr bp);
}
