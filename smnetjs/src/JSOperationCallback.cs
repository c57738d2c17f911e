/*
 * Bool callback shape taking only a context pointer, marshaled as a cdecl function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSOperationCallback (IntPtr cx);
}
