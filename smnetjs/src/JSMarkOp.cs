/*
 * Callback returning an unsigned value from context, object and argument pointers, marshaled as
 * cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint JSMarkOp (IntPtr cx, IntPtr obj, IntPtr arg);
}
