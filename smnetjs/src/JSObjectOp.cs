/*
 * Callback returning an object pointer from a context and object pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr JSObjectOp (IntPtr cx, IntPtr obj); 
}
