/*
 * Bool callback shape over a context and script pointer, marshaled as a cdecl function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSBranchCallback (IntPtr cx, IntPtr script);
}
