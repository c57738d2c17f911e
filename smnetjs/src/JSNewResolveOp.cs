/*
 * Bool callback shape over a context, object, id, flags and object out pointer, marshaled as
 * cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSNewResolveOp (IntPtr cx, IntPtr obj, int id, uint flags, IntPtr objpp);
}
