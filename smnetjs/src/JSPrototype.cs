/*
 * Reflects one .NET type into the property tables, function tables and callbacks that a JSObject
 * registers with the engine. Reflect reads the type's public members into instance and static spec
 * lists, each closed by an empty terminator entry, so it must run before any Get*Spec call. Every
 * callback it builds is wrapped by Guard. At call time, a callback finds the JSScript for the
 * context in runtime.scripts. It then finds the .NET target by searching the Instances maps of
 * that script's JSObjects for the native object pointer, picks an overload with a two-pass binder,
 * and converts values with JSConvert.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace smnetjs
{
    internal class JSPrototype
    {
        private Type type;
        private String name;
        private String accessName;
        private bool indexed;
        private JSRuntime runtime;
        /// <summary>
        /// Set only by ReflectConstructors, so both stay null for a static type.
        /// </summary>
        private JSNative constructor;
        private JSFinalizeOp finalizer;
        /// <summary>
        /// Set when an instance indexer with exactly one parameter is reflected; JSObject installs
        /// them as class hooks only when Indexed is true.
        /// </summary>
        private JSPropertyOp getindex;
        private JSPropertyOp setindex;
        /// <summary>
        /// For a static type only props and funcs exist, and they hold static members. Otherwise
        /// props and funcs hold instance members and sprops and sfuncs hold static ones.
        /// GetPropertySpec and GetFunctionSpec choose between them by the same rule.
        /// </summary>
        private List<JS.JSPropertySpec> props;
        private List<JS.JSPropertySpec> sprops;
        private List<JS.JSFunctionSpec> funcs;
        private List<JS.JSFunctionSpec> sfuncs;

        public Type Type { get { return type; } }
        public String Name { get { return name; } }
        public String AccessName { get { return accessName; } }
        internal bool Indexed { get { return indexed; } }

        /// <summary>
        /// Only the lists are allocated here; names, flags and callbacks stay unset until Reflect
        /// runs.
        /// </summary>
        public JSPrototype(JSRuntime runtime, Type type)
        {
            this.type = type;
            this.runtime = runtime;
            if (type.IsStatic())
            {
                props = new List<JS.JSPropertySpec>();
                funcs = new List<JS.JSFunctionSpec>();
            }
            else
            {
                props = new List<JS.JSPropertySpec>();
                sprops = new List<JS.JSPropertySpec>();
                funcs = new List<JS.JSFunctionSpec>();
                sfuncs = new List<JS.JSFunctionSpec>();
            }
        }

        /// <summary>
        /// Drops the constructor and finalizer delegates and empties the lists. The null checks are
        /// needed because sprops and sfuncs are never created for a static type.
        /// </summary>
        public void Dispose()
        {
            constructor = null;
            finalizer = null;
            if (props != null)
                props.Clear();
            if (sprops != null)
                sprops.Clear();
            if (funcs != null)
                funcs.Clear();
            if (sfuncs != null)
                sfuncs.Clear();
        }

        public void Reflect()
        {
            // Both names start as the type name. A JSEmbedded Name replaces name, and an empty
            // AccessibleName falls back to that new name: Name "Vec" with no AccessibleName gives
            // "Vec" for both.
            name = type.Name;
            accessName = type.Name;
            JSEmbedded[] attrs = (JSEmbedded[]) type.GetCustomAttributes(typeof(JSEmbedded), false);
            if (attrs.Length > 0)
            {
                name = !String.IsNullOrEmpty(attrs[0].Name) ? attrs[0].Name : name;
                accessName = !String.IsNullOrEmpty(attrs[0].AccessibleName) ? attrs[0].AccessibleName : name;
                indexed = attrs[0].Indexed;
            }
            // A static type gets no constructor, finalizer or instance members; its static members
            // go into props and funcs.
            if (!type.IsStatic())
            {
                ReflectConstructors();
                ReflectProperties(false);
                ReflectFunctions(false);
                ReflectProperties(true);
                ReflectFunctions(true);
            }
            else
            {
                ReflectProperties(true);
                ReflectFunctions(true);
            }
        }

        private void ReflectConstructors()
        {
            // Only public instance constructors are candidates. With none, the constructor
            // callback still exists but fails every call, so construction from script fails. The
            // finalizer is built either way.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;

            ConstructorInfo[] ctors = type.GetConstructors(flags);
            if (ctors.Length > 0)
                constructor = Guard(ConstructorCallback(new List<ConstructorInfo>(ctors)));
            else
                constructor = Guard(ConstructorCallback(null));

            finalizer = Guard(FinalizerCallback());
        }

        private void ReflectProperties(bool _static)
        {
            // _static chooses between public static and public instance members; Reflect calls
            // this once for each kind.
            BindingFlags flags = BindingFlags.Public;
            if (_static)
                flags |= BindingFlags.Static;
            else
                flags |= BindingFlags.Instance;
            MemberInfo[] members = type.GetMembers(flags);
            foreach (MemberInfo member in members)
            {
                JSIgnore[] ignored = (JSIgnore[]) member.GetCustomAttributes(typeof(JSIgnore), false);
                // Members marked JSIgnore fall into this empty branch and are skipped.
                if (ignored.Length > 0)
                {

                }
                else if (member is FieldInfo)
                {
                    FieldInfo info = (FieldInfo) member;
                    // Fields whose type runtime.Embed rejects are left out of the script
                    // interface.
                    if (!runtime.Embed(info.FieldType))
                        continue;
                    String name = info.Name;
                    // Enumerable and permanent by default. A JSProperty attribute with Enumerate
                    // false clears the enumerate bit with XOR, which clears it because the bit is
                    // set just above. A non-empty Name renames the property.
                    byte propFlags = (byte) (JS.JSPROP_ENUMERATE | JS.JSPROP_PERMANENT);
                    JSProperty[] attrs = (JSProperty[]) info.GetCustomAttributes(typeof(JSProperty), false);
                    if (attrs.Length > 0)
                    {
                        if (!attrs[0].Enumerate)
                            propFlags ^= (byte) JS.JSPROP_ENUMERATE;
                        if (!String.IsNullOrEmpty(attrs[0].Name))
                            name = attrs[0].Name;
                    }
                    // The getter and setter closures capture the member and _static; for entries
                    // in props, the tinyid is the entry's index in that list.
                    JSPropertyOp get = Guard(GetPropertyCallback(member, _static));
                    JSPropertyOp set = Guard(SetPropertyCallback(member, _static));
                    if (type.IsStatic())
                        props.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                    else
                    {
                        if (!_static)
                            props.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                        else
                            sprops.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                    }
                }
                else if (member is PropertyInfo)
                {
                    PropertyInfo info = (PropertyInfo) member;
                    if (!runtime.Embed(info.PropertyType))
                        continue;
                    String name = info.Name;
                    byte propFlags = (byte) (JS.JSPROP_ENUMERATE | JS.JSPROP_PERMANENT);
                    JSProperty[] attrs = (JSProperty[]) info.GetCustomAttributes(typeof(JSProperty), false);
                    if (attrs.Length > 0)
                    {
                        if (!attrs[0].Enumerate)
                            propFlags ^= (byte) JS.JSPROP_ENUMERATE;
                        if (!String.IsNullOrEmpty(attrs[0].Name))
                            name = attrs[0].Name;
                    }
                    JSPropertyOp get = Guard(GetPropertyCallback(member, _static));
                    JSPropertyOp set = Guard(SetPropertyCallback(member, _static));
                    if (type.IsStatic())
                        props.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                    else
                    {
                        if (!_static)
                        {
                            // A one-parameter instance indexer becomes the class's indexed get and
                            // set hooks instead of a named property. If several such indexers
                            // exist, the last one reflected wins.
                            ParameterInfo[] args = info.GetIndexParameters();
                            if (args.Length == 1)
                            {
                                getindex = Guard(GetIndexPropertyCallback(info));
                                setindex = Guard(SetIndexPropertyCallback(info));
                            }
                            else
                                props.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                        }
                        else
                            sprops.Add(new JS.JSPropertySpec(name, (sbyte) props.Count, propFlags, get, set));
                    }
                }
            }
            // Each table ends with an all-null entry that marks its end for the engine.
            if (type.IsStatic())
                props.Add(new JS.JSPropertySpec(null, 0, 0, null, null));
            else
            {
                if (!_static)
                    props.Add(new JS.JSPropertySpec(null, 0, 0, null, null));
                else
                    sprops.Add(new JS.JSPropertySpec(null, 0, 0, null, null));
            }
        }

        private void ReflectFunctions(bool _static)
        {
            BindingFlags flags = BindingFlags.Public;
            if (_static)
                flags |= BindingFlags.Static;
            else
                flags |= BindingFlags.Instance;
            // Methods are grouped by script name. Overloads, and methods renamed to the same name
            // by JSMethod, share one native function that picks among them at call time.
            MethodInfo[] methods = type.GetMethods(flags);
            Dictionary<String, List<MethodInfo>> overloaded = new Dictionary<String, List<MethodInfo>>();
            foreach (MethodInfo method in methods)
            {
                // A method is dropped if it is ignored, is an operator or accessor, or has a
                // return type or any parameter type that runtime.Embed rejects.
                JSIgnore[] ignored = (JSIgnore[]) method.GetCustomAttributes(typeof(JSIgnore), false);
                if (ignored.Length > 0)
                    continue;
                if (IsValidMethod(method))
                {
                    if (!runtime.Embed(method.ReturnType))
                        continue;
                    bool avoid = false;
                    String name = method.Name;
                    JSMethod[] attrs = (JSMethod[]) method.GetCustomAttributes(typeof(JSMethod), false);
                    if (attrs.Length > 0)
                        if (!String.IsNullOrEmpty(attrs[0].Name))
                            name = attrs[0].Name;
                    foreach (ParameterInfo parameter in method.GetParameters())
                    {
                        if (!runtime.Embed(parameter.ParameterType))
                        {
                            avoid = true;
                            break;
                        }
                    }
                    if (avoid)
                        continue;
                    if (!overloaded.ContainsKey(name))
                    {
                        List<MethodInfo> group = new List<MethodInfo>();
                        group.Add(method);
                        overloaded[name] = group;
                    }
                    else
                        overloaded[name].Add(method);
                }
            }

            foreach (KeyValuePair<String, List<MethodInfo>> overload in overloaded)
            {
                // The defaults are enumerable, read-only and permanent; Overridable removes
                // read-only and Enumerate false removes enumerable. For example, Overridable true
                // with Enumerate false leaves only permanent. Each attributed overload overwrites
                // funcFlags, so the last one decides, except that Overridable false with Enumerate
                // true keeps the previous value.
                ushort funcFlags = (ushort) (JS.JSPROP_ENUMERATE | JS.JSPROP_READONLY | JS.JSPROP_PERMANENT);
                foreach (MethodInfo method in overload.Value)
                {
                    JSMethod[] attrs = (JSMethod[]) method.GetCustomAttributes(typeof(JSMethod), false);
                    if (attrs.Length > 0)
                    {
                        if (attrs[0].Overridable && !attrs[0].Enumerate)
                            funcFlags = (ushort) JS.JSPROP_PERMANENT;
                        else if (attrs[0].Overridable && attrs[0].Enumerate)
                            funcFlags = (ushort) (JS.JSPROP_ENUMERATE | JS.JSPROP_PERMANENT);
                        else if (!attrs[0].Enumerate)
                            funcFlags = (ushort) (JS.JSPROP_READONLY | JS.JSPROP_PERMANENT);
                    }
                }
                // nargs is passed as 0; arity is checked per overload by ConvertParams at call
                // time.
                JS.JSFunctionSpec function = new JS.JSFunctionSpec(overload.Key, Guard(FunctionCallback(overload.Value)), 0, funcFlags, 0u);
                // Static members of a static type go into funcs and those of other types into
                // sfuncs; instance members always go into funcs.
                if (_static)
                {
                    if (!type.IsStatic())
                        sfuncs.Add(function);
                    else
                        funcs.Add(function);
                }
                else
                    funcs.Add(function);
            }
            if (_static)
            {
                if (!type.IsStatic())
                    sfuncs.Add(new JS.JSFunctionSpec(null, null, 0, 0, 0u));
                else
                    funcs.Add(new JS.JSFunctionSpec(null, null, 0, 0, 0u));
            }
            else
                funcs.Add(new JS.JSFunctionSpec(null, null, 0, 0, 0u));
        }

        /// <summary>
        /// Rejects names starting with the prefixes of operator, property accessor and event
        /// accessor methods. Properties are reflected separately and events are not exposed. A
        /// public method whose own name starts with one of these prefixes is dropped too.
        /// </summary>
        private bool IsValidMethod(MethodInfo method)
        {
            String name = method.Name;
            if (name.IndexOf("op_") == 0 || name.IndexOf("get_") == 0 ||
                name.IndexOf("set_") == 0 || name.IndexOf("add_") == 0 ||
                name.IndexOf("remove_") == 0)
                return false;
            else
                return true;
        }

        public JSNative GetConstructor()
        {
            return constructor;
        }

        public JSFinalizeOp GetFinalizer()
        {
            return finalizer;
        }

        public JSPropertyOp GetIndexedGetProperty()
        {
            return getindex;
        }

        public JSPropertyOp GetIndexedSetProperty()
        {
            return setindex;
        }

        /// <summary>
        /// ToArray gives the engine a fresh array that includes the terminator Reflect appended.
        /// </summary>
        public JS.JSPropertySpec[] GetPropertySpec(bool _static)
        {
            if (_static)
            {
                if (type.IsStatic())
                    return props.ToArray();
                else
                    return sprops.ToArray();
            }
            else
                return props.ToArray();
        }

        public JS.JSFunctionSpec[] GetFunctionSpec(bool _static)
        {
            if (_static)
            {
                if (type.IsStatic())
                    return funcs.ToArray();
                else
                    return sfuncs.ToArray();
            }
            else
                return funcs.ToArray();
        }

        private JSNative ConstructorCallback(List<ConstructorInfo> ctors)
        {
            return
                (nint cx, nint obj, uint argc, int[] argv, nint rval) =>
                    {
                        if (ctors == null)
                            return false;
                        Object o = null;
                        object[] args = null;
                        JSScript script = runtime.scripts[cx];
                        // obj is the native object the engine made for the new expression. After
                        // an overload runs, obj is recorded in the JSObject whose EmbeddedType
                        // equals the result's runtime type, and rval is set to obj itself.
                        ConstructorInfo ctor = BindToConstructor(script, obj, argv, ctors, ref args);
                        if (ctor != null)
                        {
                            o = ctor.Invoke(args);
                            Type rtype = o.GetType();
                            // If no JSObject matches, Find returns null and the Add throws, which
                            // Guard turns into a failed call.
                            JSObject jsobj = script.Objects.Find((JSObject s)=>s.EmbeddedType == rtype);
                            jsobj.Instances.Add(obj, o);
                            System.Runtime.InteropServices.Marshal.
                                WriteInt32(rval, JS.OBJECT_TO_JSVAL(obj));
                            return true;
                        }
                        else
                            return false;
                    };
        }

        private JSFinalizeOp FinalizerCallback()
        {
            return
                (nint cx, nint obj) =>
                    {
                        // Removes the collected object's pointer from whichever JSObject maps it,
                        // and does nothing if none does.
                        JSScript script = runtime.scripts[cx];
                        JSObject info = script.Objects.Find((JSObject s)=>s.Instances.ContainsKey(obj));
                        if (info != null)
                            info.Instances.Remove(obj);
                    };
        }

        private JSNative FunctionCallback(List<MethodInfo> methods)
        {
            return
                (nint cx, nint obj, uint argc, int[] argv, nint rval) =>
                    {
                        Object o = null;
                        object[] args = null;
                        JSScript script = runtime.scripts[cx];
                        // For an instance method, the target is the first non-null .NET object
                        // mapped to obj in any of the script's JSObjects. If none is found,
                        // nothing is invoked and null is converted as the result, still reporting
                        // success.
                        MethodInfo method = BindToMethod(script, obj, argv, methods, ref args);
                        if (method != null)
                        {
                            if (!method.IsStatic)
                            {
                                foreach (JSObject jsobj in script.Objects)
                                {
                                    if (jsobj.Instances.ContainsKey(obj))
                                    {
                                        Object instance = jsobj.Instances[obj];
                                        if (instance == null)
                                            continue;
                                        o = method.Invoke(instance, args);
                                        break;
                                    }
                                }
                            }
                            else
                                o = method.Invoke(null, args);
                            // A void method yields null from Invoke, which is converted like any
                            // other value.
                            System.Runtime.InteropServices.Marshal.WriteInt32(rval, JSConvert.ToJSVal(script, o));
                            return true;
                        }
                        else
                            return false;
                    };
        }

        private JSPropertyOp GetPropertyCallback(MemberInfo property, bool _static)
        {
            return
                (nint cx, nint obj, int id, nint vp) =>
                    {
                        Object o = null;
                        JSScript script = runtime.scripts[cx];
                        // Fields are read directly. For instance members every JSObject map is
                        // searched for obj, and a missing instance leaves o null, which is still
                        // converted and reported as success.
                        if (property is FieldInfo)
                        {
                            FieldInfo info = (FieldInfo) property;
                            if (_static)
                                o = info.GetValue(null);
                            else
                            {
                                foreach (JSObject jsobj in script.Objects)
                                {
                                    if (jsobj.Instances.ContainsKey(obj))
                                    {
                                        Object instance = jsobj.Instances[obj];
                                        if (instance == null)
                                            continue;
                                        o = info.GetValue(instance);
                                    }
                                }
                            }
                        }
                        else if (property is PropertyInfo)
                        {
                            PropertyInfo info = (PropertyInfo) property;
                            // A write-only property fails the read.
                            if (!info.CanRead)
                                return false;
                            if (_static)
                                o = info.GetValue(null, null);
                            else
                            {
                                foreach (JSObject jsobj in script.Objects)
                                {
                                    if (jsobj.Instances.ContainsKey(obj))
                                    {
                                        Object instance = jsobj.Instances[obj];
                                        if (instance == null)
                                            continue;
                                        o = info.GetValue(instance, null);
                                    }
                                }
                            }
                        }
                        System.Runtime.InteropServices.Marshal.WriteInt32(vp, JSConvert.ToJSVal(script, o));
                        return true;
                    };
        }

        private JSPropertyOp SetPropertyCallback(MemberInfo property, bool _static)
        {
            return
                (nint cx, nint obj, int id, nint vp) =>
                    {
                        JSScript script = runtime.scripts[cx];
                        // The jsval is converted first and then coerced to the member's type with
                        // JSConvert.ChangeType; a failed coercion fails the assignment.
                        Object o = JSConvert.FromJSVal(script, System.Runtime.InteropServices.Marshal.ReadInt32(vp));
                        if (property is FieldInfo)
                        {
                            FieldInfo info = (FieldInfo) property;
                            // readonly fields and constants refuse assignment.
                            if (info.IsInitOnly || info.IsLiteral)
                                return false;
                            if (!JSConvert.ChangeType(script, ref o, info.FieldType))
                                return false;
                            if (_static)
                                info.SetValue(null, o);
                            else
                            {
                                foreach (JSObject jsobj in script.Objects)
                                {
                                    if (jsobj.Instances.ContainsKey(obj))
                                    {
                                        Object instance = jsobj.Instances[obj];
                                        if (instance == null)
                                            continue;
                                        // Returns after storing into the first instance found. If
                                        // obj has no mapped instance, the callback still returns
                                        // true without storing anything.
                                        info.SetValue(instance, o);
                                        return true;
                                    }
                                }
                            }
                        }
                        else if (property is PropertyInfo)
                        {
                            PropertyInfo info = (PropertyInfo) property;
                            if (!info.CanWrite)
                                return false;
                            if (!JSConvert.ChangeType(script, ref o, info.PropertyType))
                                return false;
                            if (_static)
                                info.SetValue(null, o, null);
                            else
                            {
                                foreach (JSObject jsobj in script.Objects)
                                {
                                    if (jsobj.Instances.ContainsKey(obj))
                                    {
                                        Object instance = jsobj.Instances[obj];
                                        if (instance == null)
                                            continue;
                                        info.SetValue(instance, o, null);
                                        return true;
                                    }
                                }
                            }
                        }
                        return true;
                    };
        }

        private JSPropertyOp GetIndexPropertyCallback(MemberInfo info)
        {
            return
                (nint cx, nint obj, int id, nint rval) =>
                    {
                        // Only integer ids are treated as indexes; any other id returns true and
                        // leaves rval untouched.
                        if (JS.JSVAL_IS_INT(id))
                        {
                            JSScript script = runtime.scripts[cx];
                            PropertyInfo indexer = (PropertyInfo) info;
                            ParameterInfo[] args = indexer.GetIndexParameters();
                            Object vid = JSConvert.FromJSVal(script, id);
                            Object o = null;
                            // The id is coerced to the indexer's single parameter type; a
                            // write-only indexer or a failed coercion fails the read.
                            if (!indexer.CanRead ||
                                !JSConvert.ChangeType(script, ref vid, args[0].ParameterType))
                                return false;
                            foreach (JSObject jsobj in script.Objects)
                            {
                                if (jsobj.Instances.ContainsKey(obj))
                                {
                                    Object instance = jsobj.Instances[obj];
                                    if (instance == null)
                                        continue;
                                    o = indexer.GetValue(instance, new object[] {vid});
                                }
                            }
                            System.Runtime.InteropServices.Marshal.WriteInt32(rval, JSConvert.ToJSVal(script, o));
                        }
                        return true;
                    };
        }

        /// <summary>
        /// Indexer setter with the same integer-id rule. The value is converted to the indexer's
        /// property type, and the index to its single parameter type, as the getter does.
        /// </summary>
        private JSPropertyOp SetIndexPropertyCallback(MemberInfo info)
        {
            return
                (nint cx, nint obj, int id, nint vp) =>
                    {
                        // Non-integer ids leave the value alone and report success.
                        if (JS.JSVAL_IS_INT(id))
                        {
                            JSScript script = runtime.scripts[cx];
                            PropertyInfo indexer = (PropertyInfo) info;
                            Object vid = JSConvert.FromJSVal(script, id);
                            Object o = JSConvert.FromJSVal(script, System.Runtime.InteropServices.Marshal.ReadInt32(vp));
                            // The index is coerced before the value. Either failure, or a
                            // read-only indexer, fails the assignment before any instance is
                            // looked up.
                            if (!indexer.CanWrite ||
                                !JSConvert.ChangeType(script, ref vid, indexer.GetIndexParameters()[0].ParameterType) ||
                                !JSConvert.ChangeType(script, ref o, indexer.PropertyType))
                                return false;
                            foreach (JSObject jsobj in script.Objects)
                            {
                                if (jsobj.Instances.ContainsKey(obj))
                                {
                                    Object instance = jsobj.Instances[obj];
                                    if (instance == null)
                                        continue;
                                    indexer.SetValue(instance, o, new object[] {vid});
                                    return true;
                                }
                            }
                        }
                        return true;
                    };
        }

        /// <summary>
        /// No managed exception may cross the engine's frames: the callback catches it, fails the
        /// native call, and JSScript throws it again after that call returns.
        /// </summary>
        private JSNative Guard(JSNative f)
        {
            return (nint cx, nint obj, uint argc, int[] argv, nint rval) =>
                { try { return f(cx, obj, argc, argv, rval); } catch (Exception e) { runtime.pending = e; return false; } };
        }

        private JSPropertyOp Guard(JSPropertyOp f)
        {
            return (nint cx, nint obj, int id, nint vp) =>
                { try { return f(cx, obj, id, vp); } catch (Exception e) { runtime.pending = e; return false; } };
        }

        /// <summary>
        /// A finalizer has no result to fail, so the exception is only recorded.
        /// </summary>
        private JSFinalizeOp Guard(JSFinalizeOp f)
        {
            return (nint cx, nint obj) => { try { f(cx, obj); } catch (Exception e) { runtime.pending = e; } };
        }

        /// <summary>
        /// Converts each jsval once, then makes two passes over the overloads in list order. The
        /// first pass accepts only exact runtime types; the second allows JSConvert.ChangeType
        /// coercion. For f(int) and f(string) in that order, a script string binds f(string) in the
        /// first pass, even though the second pass might have coerced it to int. Returns null, with
        /// args null, when neither pass fits.
        /// </summary>
        private MethodInfo BindToMethod(JSScript script, IntPtr obj, int[] argv, List<MethodInfo> methods, ref object[] args)
        {
            MethodInfo method = null;
            object[] js = new object[argv.Length];
            for (int i = 0; i < argv.Length; i++)
                js[i] = JSConvert.FromJSVal(script, argv[i]);
            foreach (MethodInfo candidate in methods)
            {
                args = ConvertParams(script, obj, js, candidate, true);
                if (args == null)
                    continue;
                method = candidate;
                break;
            }
            if (method != null)
                return method;
            foreach (MethodInfo candidate in methods)
            {
                args = ConvertParams(script, obj, js, candidate, false);
                if (args == null)
                    continue;
                method = candidate;
                break;
            }
            return method;
        }

        /// <summary>
        /// Same two-pass binding as BindToMethod, applied to constructors.
        /// </summary>
        private ConstructorInfo BindToConstructor(JSScript script, IntPtr obj, int[] argv, List<ConstructorInfo> methods, ref object[] args)
        {
            ConstructorInfo method = null;
            object[] js = new object[argv.Length];
            for (int i = 0; i < argv.Length; i++)
                js[i] = JSConvert.FromJSVal(script, argv[i]);
            foreach (ConstructorInfo candidate in methods)
            {
                args = ConvertParams(script, obj, js, candidate, true);
                if (args == null)
                    continue;
                method = candidate;
                break;
            }
            if (method != null)
                return method;
            foreach (ConstructorInfo candidate in methods)
            {
                args = ConvertParams(script, obj, js, candidate, false);
                if (args == null)
                    continue;
                method = candidate;
                break;
            }
            return method;
        }

        /// <summary>
        /// Builds the managed argument array for one overload, or returns null when the overload
        /// cannot take these script values. When the JSMethod attribute asks for the script and/or
        /// the native object, those are passed first and each takes one parameter slot. The script
        /// arguments then fill the slots after them. For example, a method with Script set and
        /// parameters (JSScript, int, string) expects exactly two script arguments: injected is 1, so 1
        /// + 2 must equal 3.
        /// </summary>
        private object[] ConvertParams(JSScript script, IntPtr obj, object[] argv, MemberInfo method, bool _explicit)
        {
            JSMethod[] attrs = (JSMethod[]) method.GetCustomAttributes(typeof(JSMethod), false);
            int injected = 0;
            int filled = 0;
            if (attrs.Length > 0)
            {
                injected += attrs[0].Script ? 1 : 0;
                injected += attrs[0].Object ? 1 : 0;
            }
            ParameterInfo[] 
            arglist = ((method is MethodInfo) ? ((MethodInfo) method).GetParameters() : ((ConstructorInfo) method).GetParameters());
            // The count check is skipped when the last parameter is a params array. A method
            // without parameters returns an empty array for any number of script arguments, so f()
            // also binds a call f(1, 2).
            if (arglist.Length > 0)
            {
                if (!arglist[arglist.Length - 1].IsParams() &&
                    (injected + argv.Length) != arglist.Length)
                    return null;
            }
            else
                return new object[] {};
            object[] args = new object[arglist.Length];
            if (attrs.Length > 0)
            {
                if (attrs[0].Script)
                    args[filled++] = script;
                if (attrs[0].Object)
                    args[filled++] = obj;
            }
            // The slots below filled already hold the injected script or object, so conversion
            // starts after them. The index into the script values is shifted back by filled.
            for (int i = filled; i < (injected + argv.Length); i++)
            {
                object o;
                if (!arglist[i].IsParams())
                {
                    o = argv[i - filled];
                    if (!ConvertParam(script, ref o, arglist[i].ParameterType, _explicit))
                        return null;
                    args[i] = o;
                }
                else
                {
                    // A params parameter collects every remaining script value. For (JSScript,
                    // params int[]) with Script injected and three values, i is 1, the array
                    // length is 3 - (1 - 1) = 3, and argv[0] to argv[2] fill it after conversion
                    // to int.
                    Type type = arglist[i].ParameterType.GetElementType();
                    Array list = Array.CreateInstance(type, argv.Length - (i - filled));
                    for (int j = i; j < (argv.Length + filled); j++)
                    {
                        o = argv[j - filled];
                        if (!ConvertParam(script, ref o, type, _explicit))
                            return null;
                        list.SetValue(o, j - i);
                    }
                    args[i] = list;
                    return args;
                }
            }
            return args;
        }

        /// <summary>
        /// In the explicit pass, null or any value whose runtime type differs from the target, even
        /// a subclass, is rejected. Otherwise JSConvert.ChangeType decides and may replace p with
        /// the converted value.
        /// </summary>
        private bool ConvertParam(JSScript script, ref Object p, Type type, bool _explicit)
        {
            if (_explicit)
            {
                if (p == null || p.GetType() != type)
                    return false;
            }
            else if (!JSConvert.ChangeType(script, ref p, type))
                return false;
            return true;
        }
    }
}
