/*
 * Bool callback shape over two pointers, the second an object out pointer, marshaled as cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSXDRObjectOp (IntPtr xdr, IntPtr objpp);
}
