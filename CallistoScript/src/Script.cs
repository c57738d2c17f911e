using ICallisto;
using smnetjs;
using System;
using System.Text;

namespace CallistoScript
{
    /// <summary>
    /// One loaded script: its own scope in the shared engine, plus the name used to find it in the
    /// pool and to key its registry storage.
    /// </summary>
    class Script
    {
        private JSScript scope;
        public JSScript Scope { get { return scope; } }

        private string name;
        public string Name { get { return name; } }

        /// <summary>
        /// Order matters here: the scope is created, the pooled users are added, then the default
        /// handlers are defined. The script file's own code is not evaluated in this constructor.
        /// </summary>
        public Script(string name)
        {
            // init the scope

            scope = Javascript.Engine.InitScript(name, typeof(CallistoScript.Statics.Global));

            // add an empty script so ensure no internal methods hang
            // callback dependant, this is VERY important!!!
            scope.Create(string.Empty);

            // Limit this scope to a set number of operations
            // This is very helpful at stopping memory leaks or deadlocks from rogue code
            // if it needs more than this, something is wrong with the script, so the limit is really a failsafe mechanism
            if (Callisto.Script.ScriptInfinite == false)
                scope.SetOperationLimit(20000);

            // Create all the defined user pool objects

            JSUserPools.AddUsersToScript(this);

            this.name = name;

            BuildEvents();
        }

        /// <summary>
        /// Calls function_name on obj with args converted to a single JS value, then runs the
        /// engine's garbage collector. The 4-byte buffer takes the call's return value and is freed
        /// straight after, so that result is not used.
        /// </summary>
        public void DoCallback(string function_name, IntPtr obj, object args)
        {
            int[] argv = new int[1];
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);

            argv[0] = JSConvert.ToJSVal(scope, args);

            JS.JS_CallFunctionName(scope.Context, obj, function_name, 1, argv, buffer);
            JS.JS_GC(scope.Context);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Every event the plugin raises gets a default here. The ones that return true or the text
        /// unchanged leave the host's decision as it is when a script defines no handler of its
        /// own.
        /// </summary>
        private void BuildEvents()
        {
            // this fixes bug that makes "missing function" error appear in the log file
            // this adds defined callbacks without the user actually implementing them

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("function onLoad() { }");
            sb.AppendLine("function onUnload() { }");
            sb.AppendLine("function onTimer() { }");
            sb.AppendLine("function onJoinCheck(userobj) { return true; }");
            sb.AppendLine("function onRejected(userobj, type) { return null; }");
            sb.AppendLine("function onJoin(userobj) { }");
            sb.AppendLine("function onPart(userobj) { }");
            sb.AppendLine("function onTextReceived(userobj, text) { }");
            sb.AppendLine("function onTextBefore(userobj, text) { return text; }");
            sb.AppendLine("function onTextAfter(userobj, text) { }");
            sb.AppendLine("function onEmoteReceived(userobj, text) { }");
            sb.AppendLine("function onEmoteBefore(userobj, text) { return text; }");
            sb.AppendLine("function onEmoteAfter(userobj, text) { }");
            sb.AppendLine("function onCommand(userobj, command, target, args) { }");
            sb.AppendLine("function onAvatarReceived(userobj) { return true; }");
            sb.AppendLine("function onPersonalReceived(userobj, text) { return true; }");
            sb.AppendLine("function onHelp(userobj) { }");
            sb.AppendLine("function onVroomJoinCheck(userobj, vroom) { return true; }");
            sb.AppendLine("function onVroomJoin(userobj) { }");
            sb.AppendLine("function onVroomPart(userobj) { }");
            sb.AppendLine("function onFlood(userobj) { return true; }");
            sb.AppendLine("function onFileReceived(userobj, file, type) { }");
            sb.AppendLine("function onPM(userobj, target, pm) { return true; }");
            sb.AppendLine("function onBotPM(userobj, text) { }");
            sb.AppendLine("function onLoginRequested(userobj) { }");
            sb.AppendLine("function onLinkJoin(room) { }");
            sb.AppendLine("function onLinkPart(room) { }");
            sb.AppendLine("function onLinkError(room, msg) { }");
            sb.AppendLine("function onLinkCommand(userobj, command, target, args) { }");
            // The default HTTP handler prints the page text.
            sb.AppendLine("function onHttpReceived(page, code) { print(page); }");
            sb.AppendLine("function onHttpImageReceived(img, code) { }");

            scope.Eval<Action>(sb.ToString());
        }
    }
}
