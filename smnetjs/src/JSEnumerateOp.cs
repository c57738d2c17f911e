/*
 * Bool callback shape over a context and object pointer, marshaled as a cdecl function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSEnumerateOp (IntPtr cx, IntPtr obj);
}
