/*
 * Bool callback shape over a context, object, iteration op, state pointer and id pointer,
 * marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSNewEnumerateOp (IntPtr cx, IntPtr obj, JS.JSIterate enum_op, IntPtr statep, IntPtr idp);
}
