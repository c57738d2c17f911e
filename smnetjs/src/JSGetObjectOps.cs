/*
 * Bool callback shape over a context and class pointer, marshaled as a cdecl function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSGetObjectOps (IntPtr cx, IntPtr clasp);
}
