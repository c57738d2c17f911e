/*
 * Bool callback shape over a context pointer and an unsigned operation code, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSContextCallback (IntPtr cx, uint contextOp);
}
