using ICallisto;
using smnetjs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CallistoScript
{
    /// <summary>
    /// Plugin entry point that passes every server event to each loaded script in pool order. All
    /// scripts share one engine, so each handler sets ScriptPool.CurrentScript before a call;
    /// statics such as the registry use that name to pick the running script.
    /// </summary>
    public class Javascript : IPlugin
    {
        #region Base Events

        /// <summary>
        /// Static so that Script instances can create their scopes through Javascript.Engine. It is
        /// replaced each time a plugin instance is constructed.
        /// </summary>
        internal static JSRuntime Engine = null;
        /// <summary>
        /// Guids of users who asked for script error reports with "debug on". An entry is dropped
        /// on "debug off", or when that user parts while still passing CanScript.
        /// </summary>
        private List<string> js_error_people = new List<string>();

        /// <summary>
        /// The pools are reset and every embedded type is registered before any script can load,
        /// because Script's constructor creates its scope from Engine.
        /// </summary>
        public Javascript()
        {
            ScriptPool.Pool = new List<CallistoScript.Script>();
            ScriptPool.Timers = new List<CallistoScript.ScriptTimer>();
            ScriptPool.CurrentScript = string.Empty;

            Engine = new JSRuntime();

            // register all of the embedded and wrapped objects in the pool
            Engine.Embed(typeof(CallistoFont));

            Engine.Embed(typeof(CallistoScript.Objects.Avatar));
            Engine.Embed(typeof(CallistoScript.Objects.CallistoBannedUser));
            Engine.Embed(typeof(CallistoScript.Objects.CallistoLinkedRoom));
            Engine.Embed(typeof(CallistoScript.Objects.CallistoPM));
            Engine.Embed(typeof(CallistoScript.Objects.CallistoUser));
            Engine.Embed(typeof(CallistoScript.Objects.List));
            Engine.Embed(typeof(CallistoScript.Objects.Scribble));

            Engine.Embed(typeof(CallistoScript.Statics.JSFileClass));
            Engine.Embed(typeof(CallistoScript.Statics.JSRoomClass));
            Engine.Embed(typeof(CallistoScript.Statics.JSScriptClass));
            Engine.Embed(typeof(CallistoScript.Statics.JSRegistry));

            // Hooked once per engine, so errors from every script come through this one handler.
            Engine.OnScriptError += new JSErrorEventHandler(OnScriptError);
        }

        /// <summary>
        /// Error reports go by PM to each connected user in js_error_people. CanScript is checked
        /// again at send time, so a user who loses rights after "debug on" stops getting reports
        /// but stays in the list.
        /// </summary>
        private void OnScriptError(JSScript script, string msg, JS.JSErrorReport report)
        {
            // Walks the host's chain of users from FirstUser through NextUser until null.
            IUser user = Callisto.FirstUser;
            while (user != null)
            {
                if (js_error_people.Contains(user.Guid))
                {
                    if (CanScript(user))
                        Callisto.SendPM(user, script.Name, msg + " at line " + report.lineno);
                }
                user = user.NextUser;
            }
        }

        public UserControl GUI
        {
            get { return null; }
        }

        private IHost callback;
        public IHost Host
        {
            get { return callback; }
            set
            {
                callback = value;
                // Callisto is handed the host here, since the plugin reaches the server through
                // Callisto.
                Callisto.Set(callback);
            }
        }

        /// <summary>
        /// Timers are checked first, then queued HTTP replies are delivered one at a time through
        /// the engine on this thread.
        /// </summary>
        public void STT()
        {
            // this updates the timer class for any defined
            // timers in the JS objects
            ScriptPool.CheckTimers();

            // process the http requests

            // For HTTP requests to run into the Engine which is not threadsafe, we must use the JSHttpClient class
            // to add the request response into a list
            // we then take that list, search out any requests and run their callbacks respectively

            try
            {
                // A reply is removed only after its callback has run or its script is found gone.
                // If anything outside the inner catch throws, the loop stops and that reply stays
                // at the head of the queue for the next tick.
                while (JSHttpClient.pending.Count > 0)
                {
                    JSHttpResponse response = JSHttpClient.pending[0];

                    try
                    {
                        // Replies are matched to scripts by name. A reply whose script is no
                        // longer in the pool is dropped without a callback.
                        Script s = ScriptPool.Pool.Find(x => x.Name == response.ScriptName);

                        if (s != null)
                        {
                            // The name that was current before this reply is put back once the
                            // callback returns.
                            string curr_script = ScriptPool.CurrentScript;
                            ScriptPool.CurrentScript = s.Name;

                            // Reset before every call into a script, here and in each handler
                            // below, so the count starts at zero for each callback.
                            CallistoScript.Statics.Global.printCount = 0;

                            try
                            {
                                switch (response.RequestType)
                                {
                                    case JSHttpType.HTML:
                                        // HTML replies go to onHttpReceived with the page text and
                                        // the tag the script passed with its request. Both image
                                        // kinds go to onHttpImageReceived and differ only in the
                                        // wrapper object.
                                        s.Scope.CallFunction<Action>("onHttpReceived", response.Html, response.Code);
                                        break;

                                    case JSHttpType.Avatar:
                                        s.Scope.CallFunction<Action>("onHttpImageReceived", new CallistoScript.Objects.Avatar(response.Binary), response.Code);
                                        break;

                                    case JSHttpType.Scribble:
                                        s.Scope.CallFunction<Action>("onHttpImageReceived", new CallistoScript.Objects.Scribble(response.Binary, true), response.Code);
                                        break;
                                }
                            }
                            catch { }

                            // A failing callback still reaches this restore and the removal below,
                            // because its exception is swallowed above.
                            ScriptPool.CurrentScript = curr_script;
                        }

                        JSHttpClient.pending.RemoveAt(0);
                    }
                    catch { break; }
                }
            }
            catch { }
        }

        #endregion

        #region Callback Events

        /// <summary>
        /// A captcha has been attempted by the server
        /// </summary>
        /// <param name="userobj">User who answered captcha</param>
        /// <param name="state">The results</param>
        public void OnCaptcha(IUser userobj, CaptchaState state) { }

        /// <summary>
        /// A plugin has been loaded
        /// </summary>
        public void OnPluginLoaded() { }

        /// <summary>
        /// A plugin has been killed
        /// </summary>
        public void OnPluginKilled()
        {
            // build list of all scripts we have currently
            // have to use a loop to avoid pool issues
            // copying list causes issues here
            List<string> script_names = new List<string>();
            // Names are copied out first because KillScript takes scripts out of the pool, and
            // that would break a loop over the pool itself.
            ScriptPool.Pool.ForEach(x => script_names.Add(x.Name));

            script_names.ForEach(x =>
            {
                try
                {
                    // Each kill is wrapped so that one failing script does not stop the rest from
                    // being unloaded.
                    ScriptPool.KillScript(x, false);
                }
                catch { }
            });
        }

        /// <summary>
        /// The server has activated
        /// </summary>
        public void OnServerStarted()
        {
            // initialize maxuser and persist pools
            JSUserPools.Init();

            CallistoScript.Statics.Global.printCount = 0;

            // The user pools are set up first, because the Script constructor adds the pooled
            // users to each new scope.
            ScriptPool.LoadScript("autorun.js");
        }

        /// <summary>
        /// The server has deactivated
        /// </summary>
        public void OnServerStopped() { }

        /// <summary>
        /// The server clock's ticks - this is the smallest ever period
        /// </summary>
        public void OnTimer()
        {
            // One try wraps the whole loop. An exception from any script ends dispatch for this
            // event, so scripts after it in the pool are not called. The same holds for every
            // handler below.
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    // this is similar to OnTextReceived BUT it does not require a user object,
                    // it is considered similar to a page's onLoad function

                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // onTimer takes no arguments, unlike the user events.
                        s.Scope.CallFunction<Action>("onTimer");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user attempted to join but needs to be checked
        /// </summary>
        /// <param name="userobj">User object</param>
        /// <returns>Whether the user is allowed to join</returns>
        public bool OnJoinCheck(IUser userobj)
        {
            // add the user to any JS object pools

            JSUserPools.AddUser(userobj);

            // The user was added to the pools just above so that GetJSUser can find it here.
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        // When GetJSUser returns null, this script is not asked and counts as
                        // allowing the join.
                        CallistoScript.Objects.CallistoUser cu = JSUserPools.GetJSUser(userobj);

                        if (cu != null)
                        {
                            // RefOwner links the wrapper to the live IUser only for this call. It
                            // is cleared on both exits, so the wrapper does not keep the user
                            // after the handler returns.
                            cu.RefOwner = userobj;

                            if (ScriptPool.Pool[i].Scope.CallFunction<bool>("onJoinCheck", cu) == false)
                            {
                                cu.RefOwner = null;
                                // The first script that returns false rejects the join, and later
                                // scripts are not asked.
                                return false;
                            }

                            cu.RefOwner = null;
                        }
                    }
                }
            }
            catch { }

            // Also reached after an exception, so a script that throws lets the user in.
            return true;
        }

        /// <summary>
        /// A user has been rejected by the server
        /// </summary>
        /// <param name="userobj">Who was rejected</param>
        /// <param name="type">The reason for rejection</param>
        /// <param name="msg">The rejection message sent to the client</param>
        public void OnRejected(IUser userobj, NativeRejectionType type, ref string msg)
        {
            // NOTE: rejected users will not have a reference object, so its useless in scripting to have them

            string message = null;

            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The first script that returns a non-null string replaces the rejection
                        // message and ends the loop. If every script returns null, msg is left
                        // unchanged. The rejection type is passed as its enum name.
                        message = s.Scope.CallFunction<string>("onRejected", JSUserPools.GetJSUser(userobj), type.ToString());

                        if (message != null)
                        {
                            msg = message;
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has verified they are to join the client
        /// </summary>
        /// <param name="userobj">The user</param>
        public void OnJoin(IUser userobj)
        {
            // this must go here as onjoincheck is not called on linked users
            if (userobj.IsLinked)
                JSUserPools.AddUser(userobj);

            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onJoin", JSUserPools.GetJSUser(userobj));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has left the client
        /// </summary>
        /// <param name="userobj">The user</param>
        public void OnPart(IUser userobj)
        {
            // Remove it from the js_error_people list in case
            // they turned it on

            if (CanScript(userobj))
                if (js_error_people.Contains(userobj.Guid))
                    js_error_people.Remove(userobj.Guid);

            // Scripts get onPart before the user is removed from the pools at the end, so
            // GetJSUser still finds them.
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        CallistoScript.Objects.CallistoUser cu = JSUserPools.GetJSUser(userobj);
                        if (cu != null)
                        {
                            cu.RefOwner = userobj;
                            ScriptPool.Pool[i].Scope.CallFunction<Action>("onPart", cu);
                            cu.RefOwner = null;
                        }
                    }
                }
            }
            catch { }

            // remove user from any JS object pools

            JSUserPools.RemoveUser(userobj);
        }

        /// <summary>
        /// A user has sent public text to the room
        /// </summary>
        /// <param name="userobj">Who sent it</param>
        /// <param name="text">The text they sent</param>
        public void OnTextReceived(IUser userobj, string text)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onTextReceived", JSUserPools.GetJSUser(userobj), text);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has sent text to the room, before it is sent to anyone
        /// </summary>
        /// <param name="userobj">Who sent the text</param>
        /// <param name="text">The text sent</param>
        /// <returns>Modified text (return null to use original values, this is for alteration by the script)</returns>
        public string OnTextBefore(IUser userobj, string text)
        {
            // Each script sees the text as changed by the scripts before it, and null keeps the
            // current text. For example, if script A returns "hi!" and script B returns null,
            // "hi!" is sent.
            string ret_text = text;

            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        string modified = s.Scope.CallFunction<string>("onTextBefore", JSUserPools.GetJSUser(userobj), ret_text);

                        if (modified != null)
                            ret_text = modified;
                    }
                }
            }
            catch { }

            // If a script throws, the text as altered up to that point is returned.
            return ret_text;
        }

        /// <summary>
        /// A user sent text to the room, and it has been sent to everyone already
        /// </summary>
        /// <param name="userobj">Who sent it</param>
        /// <param name="text">The text send</param>
        public void OnTextAfter(IUser userobj, string text)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onTextAfter", JSUserPools.GetJSUser(userobj), text);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has sent an emote to the room
        /// </summary>
        /// <param name="userobj">Who sent the emote</param>
        /// <param name="text">Format is NAME SAYS .* $INPUT</param>
        public void OnEmoteReceived(IUser userobj, string text)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onEmoteReceived", JSUserPools.GetJSUser(userobj), text);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has sent an emote to the room, before it has been announced
        /// </summary>
        /// <param name="userobj">Who sent the emote</param>
        /// <param name="text">Format is NAME SAYS .* $INPUT</param>
        /// <returns>Modified text (return null to use original values)</returns>
        public string OnEmoteBefore(IUser userobj, string text)
        {
            // Same chaining as OnTextBefore. Each script receives the emote as altered by the
            // earlier ones, and null leaves it as it is.
            string ret_text = text;

            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        string modified = s.Scope.CallFunction<string>("onEmoteBefore", JSUserPools.GetJSUser(userobj), ret_text);

                        if (modified != null)
                            ret_text = modified;
                    }
                }
            }
            catch { }

            return ret_text;
        }

        /// <summary>
        /// The client has sent an emote to the room, and it has been sent to everyone already
        /// </summary>
        /// <param name="userobj">Who sent the emote</param>
        /// <param name="text">Format is NAME SAYS .* $INPUT</param>
        public void OnEmoteAfter(IUser userobj, string text)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onEmoteAfter", JSUserPools.GetJSUser(userobj), text);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has sent a command to the room
        /// </summary>
        /// <param name="userobj">Who sent it</param>
        /// <param name="command_text">The command</param>
        /// <param name="target">The target, if there is one</param>
        /// <param name="args">The remainder of the text that the user didnt parse</param>
        public void OnCommand(IUser userobj, string command_text, IUser target, string args)
        {
            // This returns before the built-in commands below as well, so with scripting disabled,
            // loadscript, killscript, listscripts and debug are ignored too.
            if (Callisto.Script.ScriptEnabled == false)
                return;

            try
            {
                for (int i = 0; i < ScriptPool.Pool.Count; i++)
                {
                    ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                    CallistoScript.Statics.Global.printCount = 0;

                    Script s = ScriptPool.Pool[i];

                    s.Scope.CallFunction<Action>("onCommand", JSUserPools.GetJSUser(userobj), command_text, target == null ? null : JSUserPools.GetJSUser(target), args);
                }
            }
            catch { }

            // Note: Some of these triggers do not allow /scriptdebug since clients must always be able to turn it off

            // the reason this is here is because if we bind it to an event in the script, we could load too many scripts and never be able to load any others
            // ie. script1.js->/loadscript script1.js->recursive loadscript

            string[] bad_names = { "..", "/", "\\", " " };

            // Built-ins run after the scripts have seen the command, and only for users that
            // CanScript allows.
            if (CanScript(userobj))
            {
                if (command_text.StartsWith("loadscript "))
                {
                    // 11 is the length of "loadscript " with its trailing space, so filename is
                    // everything after it.
                    string filename = command_text.Substring(11);
                    // The name must end in ".js" with at least one character before it, and must
                    // contain none of bad_names. So "a.js" loads, but "../a.js" and "my script.js"
                    // do not.
                    if (filename.Length > 3 && filename.EndsWith(".js"))
                        if (bad_names.Count(x => filename.Contains(x)) == 0)
                            ScriptPool.LoadScript(filename);
                }

                if (command_text.StartsWith("killscript "))
                    ScriptPool.KillScript(command_text.Substring(11), true);

                if (command_text == "listscripts")
                    ScriptPool.ListScripts(userobj);

                if (command_text == "debug on")
                {
                    // Guarded so a user is listed once, however often debug is turned on.
                    if (!js_error_people.Contains(userobj.Guid))
                        js_error_people.Add(userobj.Guid);

                    Callisto.Print("JS Debug Mode Enabled");
                }

                if (command_text == "debug off")
                {
                    if (js_error_people.Contains(userobj.Guid))
                        js_error_people.Remove(userobj.Guid);

                    Callisto.Print("JS Debug Mode Disabled");
                }
            }
        }

        /// <summary>
        /// ScriptLevel 1, 2 and 3 require at least Mod, Admin or SuperAdmin. Level 4 allows only
        /// local-host users. Any other value is refused.
        /// </summary>
        internal static bool CanScript(IUser userobj)
        {
            // Linked users never get script rights, whatever their level.
            if (userobj.IsLinked)
                return false;

            switch (Callisto.Script.ScriptLevel)
            {
                case 1:
                    return userobj.Level >= ICallisto.AdminLevel.Mod;

                case 2:
                    return userobj.Level >= ICallisto.AdminLevel.Admin;

                case 3:
                    return userobj.Level >= ICallisto.AdminLevel.SuperAdmin;

                case 4:
                    return userobj.IsLocalHost;
            }

            return false;
        }

        /// <summary>
        /// A user has activated the /help command
        /// </summary>
        /// <param name="userobj"></param>
        public void OnHelp(IUser userobj)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onHelp", JSUserPools.GetJSUser(userobj));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has attempted to join a vroom, this event allows a plugin to deny the user that request
        /// </summary>
        /// <param name="userobj">The user</param>
        /// <param name="vroom">The vroom they are attempting to join</param>
        /// <returns>Whether they can join the vroom</returns>
        public bool OnVroomJoinCheck(IUser userobj, ushort vroom)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The vroom number is widened to int for the script. The first false
                        // denies the join, and an exception leaves it allowed.
                        if (s.Scope.CallFunction<bool>("onVroomJoinCheck", JSUserPools.GetJSUser(userobj), (int)vroom) == false)
                            return false;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A user has joined a vroom
        /// </summary>
        /// <param name="userobj">The user</param>
        public void OnVroomJoin(IUser userobj)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onVroomJoin", JSUserPools.GetJSUser(userobj));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has left a vroom
        /// </summary>
        /// <param name="userobj">Who left</param>
        public void OnVroomPart(IUser userobj)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onVroomPart", JSUserPools.GetJSUser(userobj));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has violated the flood detection script, this allows plugins to deny enforcement
        /// </summary>
        /// <param name="userobj">The user</param>
        /// <param name="msg">The flood data</param>
        /// <returns>Whether you wish to deny the enforcement</returns>
        public bool OnFlood(IUser userobj, ProtoMessage msg)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The first script returning false ends the loop and false is returned to
                        // the host. Otherwise, including after an exception, true is returned.
                        if (s.Scope.CallFunction<bool>("onFlood", JSUserPools.GetJSUser(userobj), msg.ToString()) == false)
                            return false;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A user sent a file
        /// </summary>
        /// <param name="userobj">who sent it</param>
        /// <param name="filename">the name of the file</param>
        /// <param name="msg">additional mime data</param>
        public void OnFileReceived(IUser userobj, string filename, MimeMessage msg)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The mime data reaches scripts only as its string form.
                        s.Scope.CallFunction<Action>("onFileReceived", JSUserPools.GetJSUser(userobj), filename, msg.ToString());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has sent a PM to someone or to a bot
        /// </summary>
        /// <param name="userobj">The user</param>
        /// <param name="target">The target</param>
        /// <param name="pm">The object</param>
        /// <returns>Whether you wish to deny the target receiving the data (or if the target is a bot, whether you wish to send it to the bot)</returns>
        public bool OnPM(IUser userobj, IUser target, IPMObject pm)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // Each script gets a fresh CallistoPM wrapper. The first false ends the
                        // loop and is returned.
                        if (s.Scope.CallFunction<bool>("onPM",
                            JSUserPools.GetJSUser(userobj),
                            JSUserPools.GetJSUser(target),
                            new CallistoScript.Objects.CallistoPM(pm)) == false)
                            return false;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A user has requested to go through the client's login process
        /// </summary>
        /// <param name="userobj">The user</param>
        public void OnLoginRequested(IUser userobj)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onLoginRequested", JSUserPools.GetJSUser(userobj));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A plugin has caused an uncaught exception
        /// </summary>
        /// <param name="plugin_name">The plugin</param>
        /// <param name="e">The error</param>
        public void OnError(string plugin_name, Exception e) { }

        /// <summary>
        /// The server has linked to a room
        /// </summary>
        /// <param name="room">The room</param>
        public void OnLinkJoin(ILink room)
        {
            // The link pool is emptied before scripts run, so they see no linked users from an
            // earlier link.
            JSUserPools.ClearLinkPool();

            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onLinkJoin", new CallistoScript.Objects.CallistoLinkedRoom(room));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The server has left the room
        /// </summary>
        /// <param name="room">The room</param>
        public void OnLinkPart(ILink room)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onLinkPart", new CallistoScript.Objects.CallistoLinkedRoom(room));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The server received a link error
        /// </summary>
        /// <param name="room">The room</param>
        /// <param name="code">The error</param>
        public void OnLinkError(ILink room, LinkError code)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        s.Scope.CallFunction<Action>("onLinkError", new CallistoScript.Objects.CallistoLinkedRoom(room), code.ToString());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A commands was sent to the server by a room
        /// </summary>
        /// <param name="userobj">The room that sent the command</param>
        /// <param name="command">The command used</param>
        /// <param name="target">The user targeted (if there is one)</param>
        /// <param name="args">The remaining string of data the command did not parse</param>
        public void OnLinkCommand(IUser userobj, string command, IUser target, string args)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    // The target is optional: scripts get null when the command names none.
                    if (userobj != null)
                    {
                        for (int i = 0; i < ScriptPool.Pool.Count; i++)
                        {
                            ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                            CallistoScript.Statics.Global.printCount = 0;

                            Script s = ScriptPool.Pool[i];

                            s.Scope.CallFunction<Action>("onLinkCommand", JSUserPools.GetJSUser(userobj), command, target == null ? null : JSUserPools.GetJSUser(target), args);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A user has received an avatar (or hash string)
        /// </summary>
        /// <param name="userobj">The user</param>
        /// <returns>Whether the avatar request is allowed</returns>
        public bool OnAvatarReceived(IUser userobj)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The first false refuses the avatar. An exception leaves it allowed.
                        if (s.Scope.CallFunction<bool>("onAvatarReceived", JSUserPools.GetJSUser(userobj)) == false)
                            return false;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A user has received a personalization string
        /// </summary>
        /// <param name="userobj">The user</param>
        /// <param name="msg">The string</param>
        /// <returns>Whether it can be accepted by the server</returns>
        public bool OnPersonalReceived(IUser userobj, string msg)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    for (int i = 0; i < ScriptPool.Pool.Count; i++)
                    {
                        ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                        CallistoScript.Statics.Global.printCount = 0;

                        Script s = ScriptPool.Pool[i];

                        // The first false refuses the personal message. An exception leaves it
                        // accepted.
                        if (s.Scope.CallFunction<bool>("onPersonalReceived", JSUserPools.GetJSUser(userobj), msg) == false)
                            return false;
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A user has sent a PM command to the server
        /// </summary>
        /// <param name="userobj">Who sent it</param>
        /// <param name="text">The text of the PM</param>
        public void OnBotPM(IUser userobj, string text)
        {
            try
            {
                if (Callisto.Script.ScriptEnabled)
                {
                    // Without a sender there is nothing to wrap, so no script is called.
                    if (userobj != null)
                    {
                        for (int i = 0; i < ScriptPool.Pool.Count; i++)
                        {
                            ScriptPool.CurrentScript = ScriptPool.Pool[i].Name;

                            CallistoScript.Statics.Global.printCount = 0;

                            Script s = ScriptPool.Pool[i];

                            s.Scope.CallFunction<Action>("onBotPM", JSUserPools.GetJSUser(userobj), text);
                        }
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
