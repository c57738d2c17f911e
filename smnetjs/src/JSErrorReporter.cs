/*
 * Void callback shape receiving a context, message string and error report, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void JSErrorReporter (IntPtr cx, string message, JS.JSErrorReport report);
}
