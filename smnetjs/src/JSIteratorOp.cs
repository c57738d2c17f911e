/*
 * Callback returning a pointer from a context, object and keys-only flag, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr JSIteratorOp (IntPtr cx, IntPtr obj, bool keysonly);
}
