using System;
using System.Collections.Generic;

namespace smnetjs
{
	public class JSScript
	{
		internal JSScript(string name, JSRuntime runtime, JSPrototype global) { throw new NotImplementedException(); }
		public string Name { get; private set; }
		public IntPtr Context { get; private set; }
		public IntPtr Global { get; private set; }
		public List<JSObject> Objects { get; private set; }
		internal void EmbedObject(JSPrototype proto) { throw new NotImplementedException(); }
		public void SetErrorReporter(JSErrorReporter reporter) { throw new NotImplementedException(); }
		public void ClearErrorReporter() { throw new NotImplementedException(); }
		public void Create(string source) { throw new NotImplementedException(); }
		public void SetOperationLimit(uint limit) { throw new NotImplementedException(); }
		public T Eval<T>(string code) { throw new NotImplementedException(); }
		public T Eval<T>(string code, out bool success) { throw new NotImplementedException(); }
		public T CallFunction<T>(string name, params object[] args) { throw new NotImplementedException(); }
		public void CreateObject(object o) { throw new NotImplementedException(); }
		public void DestroyObject(object o) { throw new NotImplementedException(); }
		public void Dispose() { throw new NotImplementedException(); }
	}

	public static class JSConvert
	{
		public static int ToJSVal(JSScript script, object o) { throw new NotImplementedException(); }
		public static object FromJSVal(JSScript script, int v) { throw new NotImplementedException(); }
		public static bool ChangeType(JSScript script, ref object o, Type t) { throw new NotImplementedException(); }
	}
}
