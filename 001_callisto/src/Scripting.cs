namespace callisto
{
    class Scripting
    {
        public static ICallisto.IPlugin ScriptEngine;

        public static void Init()
        {
            try {
            ScriptEngine = new CallistoScript.Javascript();
            ScriptEngine.Host = new CallistoPluginHost(Settings.Path + "Scripts\\");
            } catch { ScriptEngine = (ICallisto.IPlugin)new TmpNullPlugin().GetTransparentProxy(); }
        }
    }
    // TEMPORARY stand-in until the script engine (issues 3, 4) lands.
    class TmpNullPlugin : System.Runtime.Remoting.Proxies.RealProxy
    {
        public TmpNullPlugin() : base(typeof(ICallisto.IPlugin)) { }
        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg)
        {
            var m = (System.Runtime.Remoting.Messaging.IMethodCallMessage)msg;
            var rt = ((System.Reflection.MethodInfo)m.MethodBase).ReturnType;
            object r = rt == typeof(bool) ? (object)true : rt == typeof(string) ? m.Args[m.ArgCount - 1] : rt.IsValueType && rt != typeof(void) ? System.Activator.CreateInstance(rt) : null;
            return new System.Runtime.Remoting.Messaging.ReturnMessage(r, m.Args, m.ArgCount, m.LogicalCallContext, m);
        }

    }
}
