/*
 * Callback returning an unsigned count from a context and object pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint JSReserveSlotsOp (IntPtr cx, IntPtr obj);
}
