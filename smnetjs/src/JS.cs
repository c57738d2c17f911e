/*
 * Exposes the native JavaScript engine in js32.dll to managed code through cdecl P/Invoke
 * declarations. It also defines the struct and class layouts the engine reads and writes, and
 * helpers that build and inspect 32-bit tagged values. Handles are raw IntPtrs: JS_Init yields the
 * runtime passed as rt, and JS_NewContext turns that into the context passed as cx, which most
 * other calls take along with object, script or string pointers. Parameters typed int (v, value,
 * fval, argv elements) are tagged words made by the helpers near the end. IntPtr out-parameters
 * such as vp, rval and lengthp point at memory the caller provides for the engine to write into.
 * Teardown runs in reverse order: destroy contexts, then JS_Finish the runtime, then JS_ShutDown.
 */
using System;
using System.Runtime.InteropServices;

namespace smnetjs
{
	/// <summary>
	/// Every member is static or a nested type, so the class is used by name and holds no instance
	/// state of its own.
	/// </summary>
	public class JS
	{
		/// <summary>
		/// Plain uint copies of the first three JSProp bits, so they fit the uint attrs parameters
		/// without a cast; OR them together, e.g. ENUMERATE | READONLY = 0x03.
		/// </summary>
		public const uint JSPROP_ENUMERATE = 0x01;
		public const uint JSPROP_READONLY = 0x02;
		public const uint JSPROP_PERMANENT = 0x04;

		// JS types
		public enum JSType { JSTYPE_VOID, JSTYPE_OBJECT, JSTYPE_FUNCTION, 
					JSTYPE_STRING, JSTYPE_NUMBER, JSTYPE_BOOLEAN,
					JSTYPE_NULL, JSTYPE_XML, JSTYPE_LIMIT};

		// Import callback methodes
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_PropertyStub(IntPtr cx, IntPtr obj, int id, IntPtr vp);

		/// <summary>
		/// The JSClass constructor wraps these stub imports in delegates whenever a mandatory hook
		/// is passed as null, so every mandatory slot holds something callable.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_EnumerateStub(IntPtr cx, IntPtr obj);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_ResolveStub(IntPtr cx, IntPtr obj,
						  int id);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_ConvertStub(IntPtr cx, IntPtr obj,
						  JSType type, IntPtr vp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_FinalizeStub(IntPtr cx, IntPtr obj);

		// JS operation callback
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_SetOperationCallback(IntPtr cx, JSOperationCallback cb, uint limit);

		/// <summary>
		/// The delegate given to JS_SetOperationCallback becomes a native function pointer, so it
		/// must stay referenced from managed code for as long as it is installed.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_ClearOperationCallback(IntPtr context);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSOperationCallback JS_GetOperationCallback(IntPtr cx);
	
		// JS branch callback
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSBranchCallback JS_SetBranchCallback(IntPtr cx, JSBranchCallback cb);

		// General methodes
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_Init(uint maxbytes);

		/// <summary>
		/// Takes the runtime handle from JS_Init; contexts made from it with JS_NewContext are
		/// destroyed before this call.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_Finish(IntPtr rt);

		/// <summary>
		/// Process-wide teardown with no handle argument, so it comes after every runtime has been
		/// finished.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_ShutDown();

		/// <summary>
		/// clasp and proto are raw pointers, so a managed JSClass has to be marshaled into
		/// unmanaged memory first and kept there while objects of that class exist.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_DefineObject(IntPtr cx, IntPtr obj, 
						     string name, 
						     IntPtr clasp, IntPtr proto,
						     uint attrs);

		/// <summary>
		/// The delegates inside the spec arrays and the constructor are turned into function
		/// pointers, so they must stay referenced while scripts can call them; nargs is the
		/// constructor's declared argument count.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_InitClass(IntPtr cx, IntPtr obj, 
							  IntPtr parent, 
							  IntPtr clasp, JSNative constructor, 
							  uint nargs,
							  [MarshalAs(UnmanagedType.LPArray)] JSPropertySpec[] ps, 
							  [MarshalAs(UnmanagedType.LPArray)] JSFunctionSpec[] fs,
							  [MarshalAs(UnmanagedType.LPArray)] JSPropertySpec[] static_ps, 
							  [MarshalAs(UnmanagedType.LPArray)] JSFunctionSpec[] static_fs);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_InitStandardClasses(IntPtr cx, IntPtr obj);

		/// <summary>
		/// argv is a raw pointer to argc tagged words, unlike the int[] taken by JS_CallFunction,
		/// so the caller lays the words out in unmanaged memory.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_New(IntPtr cx, IntPtr ctor, 
					uint argc,
					IntPtr argv);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_NewObject(IntPtr cx, IntPtr clasp,
					  IntPtr proto, IntPtr parent);

		/// <summary>
		/// v is a tagged word; on success the object pointer is written through objp, which must
		/// point at pointer-sized memory.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_ValueToObject(IntPtr cx, int v,
						 IntPtr objp);

		/// <summary>
		/// The private pointer is a single slot per object, available to classes whose flags
		/// include JSCLASS_HAS_PRIVATE.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_GetPrivate(IntPtr cx, IntPtr obj);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_SetPrivate(IntPtr cx, IntPtr obj, 
					 IntPtr data);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_GetInstancePrivate(IntPtr cx, 
							       IntPtr obj, 
							       IntPtr clasp,
							       [MarshalAs(UnmanagedType.LPArray)] int[] argv);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_DefineProperties(IntPtr cx, IntPtr obj,
					      [MarshalAs(UnmanagedType.LPArray)] JSPropertySpec[] ps);

		/// <summary>
		/// value is the initial tagged word, e.g. BOOLEAN_TO_JSVAL(true) = 14.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_DefineProperty(IntPtr cx, IntPtr obj, 
					     string name, 
					     int value, 
					     JSPropertyOp getter, JSPropertyOp setter,
					     uint attrs);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_DefineFunctions(IntPtr cx, IntPtr obj,
					      [MarshalAs(UnmanagedType.LPArray)] JSFunctionSpec[] fs);

		/// <summary>
		/// call becomes a native function pointer, so the JSNative delegate must be kept referenced
		/// for as long as the function can run.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_DefineFunction(IntPtr cx, IntPtr obj, 
					       string name, JSNative call,
					       uint nargs, uint attrs);

		/// <summary>
		/// An object-tagged word with a zero pointer; OBJECT_TO_JSVAL(IntPtr.Zero) also gives 0.
		/// </summary>
		public const int JSVAL_NULL	= 	0;

		/// <summary>
		/// rp is the address of a slot, not the value itself. The same address must later go to
		/// JS_RemoveRoot or JS_RemoveRootRT, and the slot must not move, so a managed variable
		/// needs pinning or unmanaged storage.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_AddRoot(IntPtr cx, IntPtr rp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_AddNamedRoot(IntPtr cx, IntPtr rp, string name);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_AddNamedRootRT(IntPtr rt, IntPtr rp, string name);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_RemoveRoot(IntPtr cx, IntPtr rp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_RemoveRootRT(IntPtr rt, IntPtr rp);

		/// <summary>
		/// The returned handle is the cx that nearly every other call takes.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_NewContext(IntPtr rt, int stackChunkSize);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_IsRunning(IntPtr cx);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_IsConstructing(IntPtr cx);

		// JS version
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSVersion JS_GetVersion(IntPtr cx);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSVersion JS_SetVersion(IntPtr cx, JSVersion version);

		// JS options
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern uint JS_GetOptions(IntPtr cx);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern uint JS_SetOptions(IntPtr cx, uint options);

		/// <summary>
		/// Bit flags for JS_GetOptions and JS_SetOptions, each JS_BIT(n) for n 0 through 8:
		/// JSOPTION_XML = 1 &lt;&lt; 6 = 64, and STRICT | WERROR = 3. Read the current word, OR in
		/// or mask off bits, then write it back so other options are kept.
		/// </summary>
		public class JSOption
		{
			public static readonly uint JSOPTION_STRICT = 
					(uint)JS.JS_BIT(0);
			public static readonly uint JSOPTION_WERROR = 
					(uint)JS.JS_BIT(1);
			public static readonly uint JSOPTION_VAROBJFIX =
					(uint)JS.JS_BIT(2);
			public static readonly uint JSOPTION_PRIVATE_IS_NSISUPPORTS =
					(uint)JS.JS_BIT(3);
			public static readonly uint JSOPTION_COMPILE_N_GO =
					(uint)JS.JS_BIT(4);
			public static readonly uint JSOPTION_ATLINE =
					(uint)JS.JS_BIT(5);
			public static readonly uint JSOPTION_XML =
					(uint)JS.JS_BIT(6);
			public static readonly uint JSOPTION_NATIVE_BRANCH_CALLBACK =
					(uint)JS.JS_BIT(7);
			public static readonly uint JSOPTION_DONT_REPORT_UNCAUGHT =
					(uint)JS.JS_BIT(8);
		};

		// Context
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_DestroyContext(IntPtr cx);

		/// <summary>
		/// Variants of JS_DestroyContext that differ in whether a garbage collection runs as part
		/// of the teardown.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_DestroyContextNoGC(IntPtr cx);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_DestroyContextMaybeGC(IntPtr cx);

		// Execution
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_CompileScript(IntPtr cx, IntPtr obj, 
						  string bytes, int length,
						  string filename, uint lineno);

		/// <summary>
		/// Compiles the named file directly; JS_CompileScript instead takes source text with an
		/// explicit length, plus a filename and starting line used in error reports.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_CompileFile(IntPtr cx, IntPtr obj, 
						string filename);

		/// <summary>
		/// Frees a compiled script handle; once JS_NewScriptObject has wrapped a script, its
		/// lifetime follows that object instead.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_DestroyScript(IntPtr cx, IntPtr script);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_NewScriptObject(IntPtr cx, IntPtr script);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_GetScriptObject(IntPtr script);

		/// <summary>
		/// Runs a compiled script with obj as its scope and writes the result as a tagged word
		/// through rval, which must point at at least 4 writable bytes.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_ExecuteScript(IntPtr cx, IntPtr obj,
						IntPtr script, IntPtr rval);

		/// <summary>
		/// Compiles and runs in one call. bytes is marshaled as an ANSI string, so length counts
		/// its characters, e.g. 3 for "1+2". The word written through rval can then be tested with
		/// JSVAL_IS_NUMBER.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_EvaluateScript(IntPtr cx, IntPtr obj,
						string bytes, uint length,
						string filename, uint lineno,
						IntPtr rval);

		// Error Reporting
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSErrorReporter JS_SetErrorReporter(IntPtr cx, JSErrorReporter er);
		
		/// <summary>
		/// Filled by the engine and handed to the delegate registered with JS_SetErrorReporter, so
		/// the fields must keep the native order. The string fields arrive as ANSI text, while
		/// uclinebuf, uctokenptr, ucmessage and messageArgs stay raw pointers to be read with
		/// Marshal.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		public class JSErrorReport
		{
			public string filename;
			public uint lineno;
			public string linebuf;
			public string tokenptr;
			public IntPtr uclinebuf;
			public IntPtr uctokenptr;
			public uint flags;
			public uint errorNumber;
			public IntPtr ucmessage;
			public IntPtr messageArgs;
		};

		// Functions
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr JS_GetFunctionId(IntPtr fun);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern uint JS_GetFunctionFlags(IntPtr fun);

		public enum JSAccessMode { 
			JSACC_PROTO  = 0,
			JSACC_PARENT = 1,
			JSACC_WATCH  = 3,
			JSACC_READ   = 4,
			JSACC_WRITE  = 8,
			JSACC_LIMIT  = 9
		};

		/// <summary>
		/// Attribute bits for property definitions, the first three equal to the JSPROP_ constants.
		/// JSPropertySpec.flags is a byte, so SHORTID (0x100) cannot be stored there.
		/// </summary>
		[Flags()]
		public enum JSProp {
			ENUMERATE = 0x01,
			READONLY = 0x02,
			PERMANENT = 0x04,
			GETTER = 0x10,
			SETTER = 0x20,
			SHARED = 0x40,
			INDEX = 0x80,
			SHORTID = 0x100
		};

		/// <summary>
		/// Bits combine with OR, e.g. QUALIFIED | ASSIGNING = 0x03.
		/// </summary>
		[Flags()]
		public enum JSResolve {
			QUALIFIED = 0x01,
			ASSIGNING = 0x02,
			DETECTING = 0x04,
			DECLARING = 0x08,
			CLASSNAME = 0x10,
			WITH = 0x20
		};

		/// <summary>
		/// Property access by name or id exchanges tagged words through vp, so each call needs a
		/// caller-owned 4-byte slot.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_GetProperty(IntPtr cx, IntPtr obj, 
					  string name, IntPtr vp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_GetPropertyById(IntPtr cx, IntPtr obj, 
						int id, IntPtr vp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_SetProperty(IntPtr cx, IntPtr obj,
					   string name, IntPtr vp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_SetPropertyById(IntPtr cx, IntPtr obj, 
						int id, IntPtr vp);

		/// <summary>
		/// argv is marshaled from an int[] of tagged words, and argc should equal its length. The
		/// three call variants name the callee differently: a function pointer, a property name on
		/// obj, or a tagged function value.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_CallFunction(IntPtr cx, IntPtr obj,
						   IntPtr fun, uint argc,
						   [MarshalAs(UnmanagedType.LPArray)] int[] argv,
						   IntPtr rval);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_CallFunctionName(IntPtr cx, IntPtr obj,
						       string name, uint argc,
		                               [MarshalAs(UnmanagedType.LPArray)] int[] argv,
						       IntPtr rval);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_CallFunctionValue(IntPtr cx, IntPtr obj,
							int fval, uint argc,
							[MarshalAs(UnmanagedType.LPArray)] int[] argv,
							IntPtr rval);

		// Value conversions
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSType JS_TypeOfValue(IntPtr cx, int v);

		/// <summary>
		/// Bits for JSClass.flags; combine with OR, e.g. HAS_PRIVATE | NEW_RESOLVE = 5.
		/// </summary>
		public const int JSCLASS_HAS_PRIVATE               = 1;
		public const int JSCLASS_NEW_ENUMERATE		=	2;
		public const int JSCLASS_NEW_RESOLVE		=	4;
		public const int JSCLASS_PRIVATE_IS_NSISUPPORTS	=	8;
		public const int JSCLASS_NEW_RESOLVE_GETS_START	=	32	;
		public const int JSCLASS_CONSTRUCT_PROTOTYPE 	=	64;
		public const int JSCLASS_DOCUMENT_OBSERVER	=	128;

		/// <summary>
		/// A reserved-slot count shifted left by 8 sits in flag bits 8 through 15, e.g. 2 &lt;&lt;
		/// 8 = 0x200 OR'd into JSClass.flags; the width of 8 caps the count at 255.
		/// </summary>
		public const int JSCLASS_RESERVED_SLOTS_SHIFT   =   8;
		public const int JSCLASS_RESERVED_SLOTS_WIDTH	=	8;

		/// <summary>
		/// Mirrors the native class record field for field, so members must not be reordered or
		/// removed. Each delegate field is marshaled as a function pointer, so those delegates must
		/// stay referenced for as long as the engine can call them.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		public struct JSClass
		{
			public string name;
			public uint flags;

			/* Mandatory non-null function pointer members. */
			public JSPropertyOp addProperty;
			public JSPropertyOp delProperty;
			public JSPropertyOp getProperty;
			public JSPropertyOp setProperty;
			public JSEnumerateOp enumerate;
			public JSResolveOp resolve;
			public JSConvertOp convert;
			public JSFinalizeOp finalize;

			/* Optionally non-null members start here. */
			public JSGetObjectOps getObjectOps;
			public JSCheckAccessOp checkAccess;
			public JSNative call;
			public JSNative construct;
			public JSXDRObjectOp xdrObject;
			public JSHasInstanceOp hasInstance;
			public JSMarkOp mark;
			public JSReserveSlotsOp reserveSlots;

			/// <summary>
			/// Passes null for all eight mandatory hooks, so every one of them ends up as a stub
			/// delegate.
			/// </summary>
			public JSClass(string name,
					uint flags)
				: this(name, flags, null, null,
					null, null, null, null, null, null)
				
			{
			}
			
			/// <summary>
			/// Each null mandatory hook is replaced with a new delegate over the matching stub
			/// import, so none of the first eight slots is left null.
			/// </summary>
			public JSClass(string name,
					uint flags,
					JSPropertyOp addProperty,
					JSPropertyOp delProperty,
					JSPropertyOp getProperty,
					JSPropertyOp setProperty,
					JSEnumerateOp enumerate,
					JSResolveOp resolve,
					JSConvertOp convert,
					JSFinalizeOp finalize)
			{
				this.name = name;
				this.flags = flags;

				this.addProperty = (addProperty==null)?new JSPropertyOp(JS_PropertyStub):addProperty;
				this.delProperty = (delProperty==null)?new JSPropertyOp(JS_PropertyStub):delProperty;
				this.getProperty = (getProperty==null)?new JSPropertyOp(JS_PropertyStub):getProperty;
				this.setProperty = (setProperty==null)?new JSPropertyOp(JS_PropertyStub):setProperty;
				this.enumerate   = (enumerate==null)?new JSEnumerateOp(JS_EnumerateStub):enumerate;
				this.resolve     = (resolve==null)?new JSResolveOp(JS_ResolveStub):resolve;
				this.convert     = (convert==null)?new JSConvertOp(JS_ConvertStub):convert;
				this.finalize    = (finalize==null)?new JSFinalizeOp(JS_FinalizeStub):finalize;

				// A struct constructor has to assign every field, so the optional hooks are set to
				// null explicitly.
				this.getObjectOps = null;
				this.checkAccess = null;
				this.call = null;
				this.construct = null;
				this.xdrObject = null;
				this.hasInstance = null;
				this.mark = null;
				this.reserveSlots = null;
			}
		}

		/// <summary>
		/// Field order and sizes follow the native property spec: tinyid is one signed byte and
		/// flags one unsigned byte, so JSProp values above 0xFF do not fit.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
		public struct JSPropertySpec
		{
			public string name;
			public sbyte tinyid;
			public byte flags;
			public JSPropertyOp getter;
			public JSPropertyOp setter;

			public JSPropertySpec(string name, sbyte ptinyid, byte flags, JSPropertyOp getter, JSPropertyOp setter)
			{
				this.name = name;
				this.tinyid = ptinyid;
				this.flags = flags;
				this.getter = getter;
				this.setter = setter;
			}
		};

		/// <summary>
		/// nargs and flags are 16-bit and extra is 32-bit to match the native layout; call is
		/// marshaled as a function pointer and must stay referenced.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
		public struct JSFunctionSpec
		{
			public string name;
			public JSNative call;
			public UInt16 nargs;
			public UInt16 flags;
			public uint extra;

			public JSFunctionSpec(string name, JSNative call, UInt16 nargs, UInt16 flags, uint extra)
			{
				this.name = name;
				this.call = call;
				this.nargs = nargs;
				this.flags = flags;
				this.extra = extra;
			}
		};

		// Arrays
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		IntPtr JS_NewArrayObject(IntPtr cx, int length,
				[MarshalAs(UnmanagedType.LPArray)] int[] vector);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_IsArrayObject(IntPtr cx, IntPtr obj);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_HasArrayLength(IntPtr cx, IntPtr obj, IntPtr lengthp);

		/// <summary>
		/// lengthp points at caller memory that receives a 32-bit length.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_GetArrayLength(IntPtr cx, IntPtr obj, IntPtr lengthp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_SetArrayLength(IntPtr cx, IntPtr obj, uint length);

		/// <summary>
		/// The element's tagged word travels through vp, as with JS_GetProperty.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_GetElement(IntPtr cx, IntPtr obj, int index, IntPtr vp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_SetElement(IntPtr cx, IntPtr obj, int index, IntPtr vp);

		// Value conversions
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_ValueToBoolean(IntPtr cx, int v, IntPtr bp);

		/// <summary>
		/// dp points at 8 bytes that receive a double; JS_NewNumberValue goes the other way and
		/// writes a tagged word through rval.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_ValueToNumber(IntPtr cx, int v, IntPtr dp);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		bool JS_NewNumberValue(IntPtr cx, double d, IntPtr rval);

		/// <summary>
		/// Returns a pointer to an engine string, not a tagged word. Pass it to JS_GetStringBytes
		/// and read that result with Marshal.PtrToStringAnsi, or pass it to STRING_TO_JSVAL to hand
		/// it back to scripts.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		IntPtr JS_ValueToString(IntPtr cx, int v);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		IntPtr JS_GetStringBytes(IntPtr str);

		/// <summary>
		/// Copies s into a new engine string; STRING_TO_JSVAL then tags the returned pointer for
		/// use as a value.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern
		IntPtr JS_NewStringCopyZ(IntPtr cx, string s);

		/// <summary>
		/// Mirrors a length-plus-characters string record; both fields are private, so text is read
		/// through JS_GetStringBytes.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
		public class JSString
		{
			private int size;
			private IntPtr chars;
		}

		/// <summary>
		/// The low three bits of every word hold the type tag: JSVAL_ALIGN = 1 &lt;&lt; 3 = 8 and
		/// JSVAL_TAGMASK = 8 - 1 = 7.
		/// </summary>
		public const int JSVAL_TAGBITS = 3;

		public static readonly int JSVAL_ALIGN=JS.JS_BIT(JSVAL_TAGBITS);
		public static readonly int JSVAL_TAGMASK=JS.JS_BITMASK(JSVAL_TAGBITS);

		/// <summary>
		/// JSVAL_INT uses only bit 0, so any odd word is an integer whatever bits 1 and 2 hold;
		/// every other tag here is even.
		/// </summary>
		[Flags()]
		public enum JSValTag {
			JSVAL_OBJECT = 0x00,		// JSObject *
			JSVAL_INT				= 0x01,		// signed int, must be 31 bits
			JSVAL_DOUBLE		= 0x02,		// jsdouble, not used with Maybe doubles
			JSVAL_STRING		= 0x04,		// JSString *
			JSVAL_SPECIAL		= 0x06		// Encompasses true, false, and null
		};

		/// <summary>
		/// Single bit n, e.g. JS_BIT(3) = 8.
		/// </summary>
		public static int JS_BIT(int n)
		{
			return (1 << n);
		}

		/// <summary>
		/// The n low bits set, e.g. JS_BITMASK(3) = 8 - 1 = 7.
		/// </summary>
		public static int JS_BITMASK(int n)
		{
			return (JS_BIT(n) - 1);
		}

		/// <summary>
		/// Keeps the low three bits: 0x1004 &amp; 7 = 4 gives JSVAL_STRING. An integer word can
		/// yield 3, 5 or 7, which are not named members, so test odd words with JSVAL_IS_INT
		/// instead.
		/// </summary>
		public static JSValTag JSVAL_TAG(int v)
		{
			return (JSValTag)(v & JS.JSVAL_TAGMASK);
		}

		/// <summary>
		/// ORs a tag into a word whose low three bits are clear.
		/// </summary>
		public static int JSVAL_SETTAG(int v, int t)
		{
			return (v | t);
		}

		/// <summary>
		/// Strips the tag back off, e.g. 0x1004 &amp; ~7 = 0x1000 recovers the pointer.
		/// </summary>
		public static int JSVAL_CLRTAG(int v)
		{
			return (v & ~JS.JSVAL_TAGMASK);
		}

		/// <summary>
		/// true becomes 1 and false 0 before SPECIAL_TO_JSVAL encodes them: true is (1 &lt;&lt; 3)
		/// | 6 = 14, and false is 6.
		/// </summary>
		public static int BOOLEAN_TO_JSVAL(bool b)
		{
			return (SPECIAL_TO_JSVAL(Convert.ToInt32(b)));
		}

		/// <summary>
		/// Tags a string pointer, e.g. 0x1000 becomes 0x1004; the tag is only recoverable when the
		/// pointer's low three bits are clear.
		/// </summary>
		public static int STRING_TO_JSVAL(IntPtr str)
		{
			return JSVAL_SETTAG(str.ToInt32(), (int)(JSValTag.JSVAL_STRING));
		}

		/// <summary>
		/// Objects have tag 0, so the word is the pointer itself. IntPtr.ToInt32 throws
		/// OverflowException if the pointer does not fit in 32 bits.
		/// </summary>
		public static int OBJECT_TO_JSVAL(IntPtr obj)
		{
			return obj.ToInt32();
		}

		/// <summary>
		/// Shifts the payload above the tag bits and adds tag 6: payload 0 gives 6, and payload 1
		/// gives 14.
		/// </summary>
		public static int SPECIAL_TO_JSVAL(int b)
		{
			return JSVAL_SETTAG(b << JSVAL_TAGBITS, (int)(JSValTag.JSVAL_SPECIAL));
		}

		/// <summary>
		/// Tests bit 0 only: 7 and 0x2B count as integers, while 14 (true) and 0x1004 (a string) do
		/// not.
		/// </summary>
		public static bool JSVAL_IS_INT(int v)
		{
			return Convert.ToBoolean(v & (int)(JSValTag.JSVAL_INT));
		}

		/// <summary>
		/// Compares the whole three-bit tag with 2, so 0x1002 is a double but 6 (false) and 7 (an
		/// integer) are not.
		/// </summary>
		public static bool JSVAL_IS_DOUBLE(int v)
		{
			return JSVAL_TAG(v) == JSValTag.JSVAL_DOUBLE;
		}

		/// <summary>
		/// Either test passing is enough: 7 and 0x1002 are numbers, 0x1004 is not.
		/// </summary>
		public static bool JSVAL_IS_NUMBER(int v)
		{
			return JSVAL_IS_INT(v) || JSVAL_IS_DOUBLE(v);
		}

		/// <summary>
		/// Flag bits combined with OR, e.g. JSREG_GLOB | JSREG_MULTILINE = 0x06.
		/// </summary>
		public enum JSReg {
			JSREG_FOLD       = 0x01,
			JSREG_GLOB       = 0x02,
			JSREG_MULTILINE  = 0x04,
			JSREG_STICKY     = 0x08,
			JSREG_FLAT       = 0x10,
			JSREG_NOCOMPILE  = 0x20
		};

		// GC
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_GC(IntPtr cx);

		/// <summary>
		/// JS_GC forces a collection, while JS_MaybeGC leaves the decision to the engine.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_MaybeGC(IntPtr cx);

		/// <summary>
		/// Marks an extra GC thing during a collection, such as from a JSClass mark hook.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void JS_MarkGCThing(IntPtr cx, IntPtr thing, string name, IntPtr arg);

		/// <summary>
		/// Returns the previously installed callback; the new delegate must stay referenced while
		/// it is installed.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern JSGCCallbackRT JS_SetGCCallbackRT(IntPtr rt, JSGCCallbackRT cb);

		/// <summary>
		/// Phases in native order starting at 0, so BEGIN is 0 and FINALIZE_END is 3.
		/// </summary>
		public enum JSGCStatus {
			JSGC_BEGIN,
			JSGC_END,
			JSGC_MARK_END,
			JSGC_FINALIZE_END
		};

		/// <summary>
		/// Each lock keeps thing alive through collections until a matching unlock; the RT forms
		/// take the runtime instead of a context.
		/// </summary>
		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_LockGCThing(IntPtr cx, IntPtr thing);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_LockGCThingRT(IntPtr rt, IntPtr thing);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_UnlockGCThing(IntPtr cx, IntPtr thing);

		[DllImport("js32.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool JS_UnlockGCThingRT(IntPtr rt, IntPtr thing);

		// Types
		public enum JSVersion {
			/// <summary>
			/// Codes are the version number times 100, e.g. 1.7 is 170. ECMA_3 is 148, and LATEST
			/// shares 180 with JSVERSION_1_8, so Enum.ToString on 180 may show either name.
			/// </summary>
			JSVERSION_1_0		=   100,
			JSVERSION_1_1		=   110,
			JSVERSION_1_2		=   120,
			JSVERSION_1_3		=   130,
			JSVERSION_1_4		=   140,
			JSVERSION_ECMA_3	=   148,
			JSVERSION_1_5		=   150,
			JSVERSION_1_6		=   160,
			JSVERSION_1_7		=   170,
			JSVERSION_1_8		=   180,
			JSVERSION_DEFAULT	=     0,
			JSVERSION_UNKNOWN	=    -1,
			JSVERSION_LATEST	=   180
		};

		/// <summary>
		/// Implicit values 0, 1 and 2, in the same order the engine uses for its enumeration steps.
		/// </summary>
		public enum JSIterate{
			JSENUMERATE_INIT,
			JSENUMERATE_NEXT,
			JSENUMERATE_DESTROY
		}
	}
}
