/*
 * Bool native-call callback shape, marshaled as cdecl, whose argv is an int array sized by argc.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	/// <summary>
	/// SizeParamIndex = 2 makes argc the element count used when marshaling argv, so argc = 3
	/// yields a three-element array.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool JSNative (IntPtr cx, IntPtr obj, uint argc, [MarshalAs (UnmanagedType.LPArray, SizeParamIndex = 2)] int[] argv, IntPtr rval);
}
