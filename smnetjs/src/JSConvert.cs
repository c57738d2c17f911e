/*
 * Maps .NET values to the engine's 32-bit tagged jsvals and back. ToJSVal tries null, bool and
 * string first, then tags small integers in place, hands other numbers to the engine, and finally
 * wraps instances of a type embedded in the script. FromJSVal reverses this by tag, and ChangeType
 * then coerces that loosely typed result to a requested .NET type, as JSScript.Result does.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace smnetjs
{
    /// <summary>
    /// Converts between .NET values and jsvals: null, bool, 31-bit ints, other numbers, strings and
    /// instances of embedded types, which keep one wrapper per script.
    /// </summary>
    public static class JSConvert
    {
        /// <summary>
        /// undefined, INT_TO_JSVAL(-2^30); tested before JSVAL_IS_INT, which matches any odd value.
        /// </summary>
        public const int JSVAL_VOID = unchecked((int) 0x80000001);

        public static int ToJSVal(JSScript script, object o)
        {
            if (o == null)
                return JS.JSVAL_NULL;
            if (o is bool)
                return JS.BOOLEAN_TO_JSVAL((bool) o);
            // A char becomes a one-character string copied into engine memory.
            if (o is string || o is char)
                return JS.STRING_TO_JSVAL(JS.JS_NewStringCopyZ(script.Context, o.ToString()));
            if (o is int || o is short || o is ushort || o is byte || o is sbyte)
            {
                int n = Convert.ToInt32(o);
                // The range is open at both ends: -0x40000000 would encode as 0x80000001, the same
                // bits as JSVAL_VOID. Out-of-range values fall through to the number path below.
                if (n > -0x40000000 && n < 0x40000000)
                    return (n << 1) | (int) JS.JSValTag.JSVAL_INT;
            }
            // Enums are excluded because GetTypeCode reports their underlying integer code; every
            // type from SByte to Decimal goes to the engine as a double.
            if (o is IConvertible && !(o is Enum) && !(o is DateTime) && Type.GetTypeCode(o.GetType()) >= TypeCode.SByte && Type.GetTypeCode(o.GetType()) <= TypeCode.Decimal)
            {
                // Four bytes receive the jsval the engine writes, which is read and then freed.
                IntPtr rval = Marshal.AllocHGlobal(4);
                JS.JS_NewNumberValue(script.Context, Convert.ToDouble(o, CultureInfo.InvariantCulture), rval);
                int v = Marshal.ReadInt32(rval);
                Marshal.FreeHGlobal(rval);
                return v;
            }
            Type type = o.GetType();
            // The match is on the exact runtime type, so an instance of a subclass of an embedded
            // type finds no wrapper and becomes null.
            JSObject jsobj = script.Objects.Find(s => s.EmbeddedType == type);
            if (jsobj == null)
                return JS.JSVAL_NULL;
            return JS.OBJECT_TO_JSVAL(jsobj.CreateInstance(o));
        }

        public static object FromJSVal(JSScript script, int v)
        {
            if (v == JS.JSVAL_NULL || v == JSVAL_VOID)
                return null;
            // The arithmetic shift drops the tag bit and keeps the sign, so the tagged value 11
            // gives 5.
            if (JS.JSVAL_IS_INT(v))
                return v >> 1;
            switch (JS.JSVAL_TAG(v))
            {
                case JS.JSValTag.JSVAL_DOUBLE:
                    // Eight bytes receive the double, which is rebuilt from its raw bits.
                    IntPtr dp = Marshal.AllocHGlobal(8);
                    JS.JS_ValueToNumber(script.Context, v, dp);
                    double d = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(dp));
                    Marshal.FreeHGlobal(dp);
                    return d;
                case JS.JSValTag.JSVAL_STRING:
                    return Marshal.PtrToStringAnsi(JS.JS_GetStringBytes((IntPtr) JS.JSVAL_CLRTAG(v)));
                case JS.JSValTag.JSVAL_SPECIAL:
                    // A special value keeps its payload above the tag bits; any nonzero payload
                    // reads as true.
                    return (v >> JS.JSVAL_TAGBITS) != 0;
                case JS.JSValTag.JSVAL_OBJECT:
                    // Each embedded prototype's instance table is searched; an object found in
                    // none comes back as its string form.
                    foreach (JSObject jsobj in script.Objects)
                    {
                        object o;
                        if (jsobj.Instances.TryGetValue(v, out o))
                            return o;
                    }
                    return Marshal.PtrToStringAnsi(JS.JS_GetStringBytes(JS.JS_ValueToString(script.Context, v)));
            }
            return null;
        }

        /// <summary>
        /// Converts o in place to t; false when it cannot, which rejects an overload or an
        /// assignment.
        /// </summary>
        public static bool ChangeType(JSScript script, ref object o, Type t)
        {
            // Any value suits object, and null suits only reference types.
            if (t == typeof(object))
                return true;
            if (o == null)
                return !t.IsValueType;
            if (t.IsInstanceOfType(o))
                return true;
            try
            {
                // A bool becomes lowercase "true" or "false"; anything else is formatted with the
                // invariant culture, so 1.5 gives "1.5" in every locale.
                if (t == typeof(string))
                    o = (o is bool) ? ((bool) o ? "true" : "false") : Convert.ToString(o, CultureInfo.InvariantCulture);
                else if (t.IsEnum && (o is int || o is double))
                    o = Enum.ToObject(t, Convert.ToInt64(o));
                else if (o is IConvertible && typeof(IConvertible).IsAssignableFrom(t) && !t.IsEnum)
                    o = Convert.ChangeType(o, t, CultureInfo.InvariantCulture);
                else
                    return false;
                return true;
            }
            catch
            {
                // Any conversion that throws, such as "abc" or 1e20 to int, is reported as false
                // instead of escaping.
                return false;
            }
        }
    }
}
