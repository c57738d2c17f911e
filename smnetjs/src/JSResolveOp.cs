/*
 * Bool callback shape over a context, object and integer id, marshaled as a cdecl function
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSResolveOp (IntPtr cx, IntPtr obj, int id);
}
