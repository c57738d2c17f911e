/*
 * Bool callback shape over a context pointer and a collection status value, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSGCCallbackRT (IntPtr cx, JS.JSGCStatus status);
}
