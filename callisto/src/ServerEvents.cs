/*
 * Sends server events to each plugin returned by Plugins.GetPlugins in turn, then to the script
 * engine. Each handler saves CallistoPluginManager.CurrentPlugin and sets it to the name of each
 * plugin just before calling it. It restores the saved value on every normal return. A plugin that
 * throws is reported to all plugins through OnError, and the loop moves on to the next one. In the
 * boolean checks, the first plugin returning false ends dispatch with a veto; otherwise the script
 * engine's answer is the result. Most user handlers also stop asking plugins once a UserObject is
 * no longer connected.
 */
using System;

namespace callisto
{
    class ServerEvents
    {
        /// <summary>
        /// Must be assigned before any event arrives, because every handler reads GetPlugins from
        /// it first. If it is null, each handler throws before any plugin or script runs.
        /// </summary>
        public static CallistoPluginManager Plugins;

       /// <summary>
       /// Admission check for a joining user. Any plugin returning false rejects at once, and the
       /// script engine is then not consulted. A plugin that throws counts as neither accepting nor
       /// rejecting.
       /// </summary>
       public static bool OnJoinCheck(ICallisto.IUser userobj)
       {
            // Read once at the start, and the loop walks this array.
            CallistoPlugin[] plugs = Plugins.GetPlugins;
	        // Saved so CurrentPlugin can be put back to whatever it held before this dispatch
	        // began.
	        string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                // A plugin may disconnect the user mid-loop, so the remaining plugins are skipped.
                // This is a break, not a return, so the script engine is still asked below.
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;
                // Set before each call so that CurrentPlugin names the plugin that is running.
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
		            bool success = p.Plugin.OnJoinCheck(userobj);
                    if (!success)
                    {
                        // Restored here because this early return skips the restore after the
                        // loop.
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
			            return false;
                    }
                }
                catch (Exception e)
                {
                    // The failure is broadcast and treated as no veto. OnError saves and restores
                    // CurrentPlugin itself, so it still holds this plugin's name afterwards until
                    // the next iteration sets it again.
                    OnError(p, e);
                }
            }

	        CallistoPluginManager.CurrentPlugin = cachedPlugin;
            // No plugin vetoed, so the script engine's answer decides the result.
            return Scripting.ScriptEngine.OnJoinCheck(userobj);
        }

        /// <summary>
        /// Same veto flow as OnJoinCheck, run when a user's avatar arrives.
        /// </summary>
        public static bool OnAvatarReceived(ICallisto.IUser userobj)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach(CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                bool success = p.Plugin.OnAvatarReceived(userobj);
                    if (!success)
                    {
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnAvatarReceived(userobj);
        }

        /// <summary>
        /// Veto flow again. msg is passed by value to each plugin and to the script engine, so here
        /// they can accept or reject it but cannot rewrite what the caller holds.
        /// </summary>
        public static bool OnPersonalReceived(ICallisto.IUser userobj, string msg)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    bool success = p.Plugin.OnPersonalReceived(userobj, msg);
                    if (!success)
                    {
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnPersonalReceived(userobj, msg);
        }

        /// <summary>
        /// Collects a rejection message through reason, shared by ref across plugins. Each plugin
        /// sees what earlier plugins left there and may replace it.
        /// </summary>
        public static void OnRejected(ICallisto.IUser userobj, ICallisto.NativeRejectionType type)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;
            // Starts empty, so if no plugin writes to it nothing is printed to the user.
            string reason = string.Empty;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnRejected(userobj, type, ref reason);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            // Printed once, after all plugins have run, and only if non-empty. For example, if
            // plugin A sets "banned" and plugin B leaves it alone, the user receives "banned".
            if (!string.IsNullOrEmpty(reason))
                userobj.SendPrint(reason);

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            // The script engine runs after the print, so any change it makes to reason is not sent
            // by this method.
            Scripting.ScriptEngine.OnRejected(userobj, type, ref reason);
        }

        /// <summary>
        /// Notification only: nothing is returned, and each plugin is called unless the user
        /// disconnects partway through.
        /// </summary>
        public static void OnJoin(ICallisto.IUser userobj)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnJoin(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnJoin(userobj);
        }

        /// <summary>
        /// Takes no user, so there is no connection check and every plugin is called once before
        /// the script engine.
        /// </summary>
        public static void STT()
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.STT();
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.STT();
        }

        /// <summary>
        /// Unlike most user events, it does not stop on a disconnected UserObject, so every plugin
        /// is notified of the part.
        /// </summary>
        public static void OnPart(ICallisto.IUser userobj)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnPart(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnPart(userobj);
        }

        /// <summary>
        /// Notification for received text. Plugins cannot change it here, and their results are not
        /// collected.
        /// </summary>
        public static void OnTextReceived(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnTextReceived(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnTextReceived(userobj, text);
        }

        /// <summary>
        /// Passes text through a chain: each plugin receives the previous plugin's output, and the
        /// script engine's return is the final result.
        /// </summary>
        public static string OnTextBefore(ICallisto.IUser userobj, string text)
        {
            // Text starting with #login returns empty before any plugin or script sees it, so the
            // password typed after it is not handed to them here.
            if (text.StartsWith("#login")) return string.Empty;

            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;


            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    // If a plugin throws, text keeps the value it had before that plugin, so one
                    // failing plugin does not blank the message.
                    text = p.Plugin.OnTextBefore(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnTextBefore(userobj, text);
        }

        /// <summary>
        /// Notification after the text is handled. The text cannot be changed here.
        /// </summary>
        public static void OnTextAfter(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnTextAfter(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnTextAfter(userobj, text);
        }

        /// <summary>
        /// Notification for a received emote, following the same pattern as OnTextReceived.
        /// </summary>
        public static void OnEmoteReceived(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnEmoteReceived(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnEmoteReceived(userobj, text);
        }

        /// <summary>
        /// Same chaining as OnTextBefore, but without the #login filter.
        /// </summary>
        public static string OnEmoteBefore(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    text = p.Plugin.OnEmoteBefore(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnEmoteBefore(userobj, text);
        }

        /// <summary>
        /// Notification after an emote is handled, mirroring OnTextAfter.
        /// </summary>
        public static void OnEmoteAfter(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnEmoteAfter(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnEmoteAfter(userobj, text);
        }

        /// <summary>
        /// Veto flow for entering the vroom given by its UInt16 number. Any plugin's false, or else
        /// the script engine's answer, is returned.
        /// </summary>
        public static bool OnVroomJoinCheck(ICallisto.IUser userobj, UInt16 vroom)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    bool success = p.Plugin.OnVroomJoinCheck(userobj, vroom);
                    if (!success)
                    {
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnVroomJoinCheck(userobj, vroom);
        }

        /// <summary>
        /// Notification once a user has entered a vroom, with the same early stop for a
        /// disconnected UserObject.
        /// </summary>
        public static void OnVroomJoin(ICallisto.IUser userobj)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnVroomJoin(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnVroomJoin(userobj);
        }

        public static void OnVroomPart(ICallisto.IUser userobj)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnVroomPart(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnVroomPart(userobj);
        }

        /// <summary>
        /// Handles help, login and version itself. Only other commands reach plugins and scripts,
        /// so plugins never receive a login password through this method.
        /// </summary>
        public static void OnCommand(ICallisto.IUser userobj, string command_text, ICallisto.IUser target, string args)
        {
            if (command_text == "help")
                OnHelp(userobj);
            else if (command_text.StartsWith("login "))
            {
                // Drops the six-character "login " prefix: for "login abc" the password is "abc".
                // A bare "login " leaves an empty string and does nothing.
                string pass = command_text.Substring(6);

                if (pass.Length > 0)
                {
                    // Whatever level PasswordManager returns replaces the user's level.
                    // OnLoginRequested then runs whether or not the password matched.
                    userobj.Level = PasswordManager.GetLevel(userobj,pass);
                    OnLoginRequested(userobj);
                }
            }
            else if (command_text == "version")
            {
                userobj.SendPrint("\u000314- Callisto Ares Chat Server");
                userobj.SendPrint("\u000314- Version 1.4.5");
            }
            else
            {
                // Reached only for commands not handled above, and it follows the usual
                // plugin-then-script order.
                CallistoPlugin[] plugs = Plugins.GetPlugins;
                string cachedPlugin = CallistoPluginManager.CurrentPlugin;

                foreach (CallistoPlugin p in plugs)
                {
                    if (userobj is UserObject && !((UserObject)userobj).Connected)
                        break;

                    CallistoPluginManager.CurrentPlugin = p.Name;
                    try
                    {
                        p.Plugin.OnCommand(userobj, command_text, target, args);
                    }
                    catch (Exception e)
                    {
                        OnError(p, e);
                    }
                }

                CallistoPluginManager.CurrentPlugin = cachedPlugin;
                Scripting.ScriptEngine.OnCommand(userobj, command_text, target, args);
            }
        }

        /// <summary>
        /// Counts an invalid attempt whenever the user's level is Normal at this point. Plugins and
        /// scripts are then notified in either case.
        /// </summary>
        public static void OnLoginRequested(ICallisto.IUser userobj)
        {
            if (userobj.Level == ICallisto.AdminLevel.Normal)
                CallistoPluginStats.invalid_login_attempts++;

            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnLoginRequested(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnLoginRequested(userobj);
        }

        /// <summary>
        /// Maps Settings.script_level to a requirement: 1 Mod, 2 Admin, 3 SuperAdmin, 4 local-host
        /// users only. Any other value, including 0, denies. The &gt;= tests rely on AdminLevel's
        /// numeric order.
        /// </summary>
        static bool CanScript(ICallisto.IUser userobj)
        {
            switch (Settings.script_level)
            {
                case 1:
                    return userobj.Level >= ICallisto.AdminLevel.Mod;
                case 2:
                    return userobj.Level >= ICallisto.AdminLevel.Admin;
                case 3:
                    return userobj.Level >= ICallisto.AdminLevel.SuperAdmin;
                case 4:
                    return userobj.IsLocalHost;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists the built-in commands as NoSuch packets, sent only to UserObject users, and then
        /// lets plugins and scripts add their own help.
        /// </summary>
        public static void OnHelp(ICallisto.IUser userobj)
        {
            if (userobj is UserObject)
            {
                ((UserObject)userobj).SendPacket(ChatPacketHelpers.NoSuch("#login <password>"));

                // The script commands are shown only when scripting is enabled and CanScript lets
                // this user run scripts.
                if (Settings.js_enabled)
                {
                    if (CanScript(userobj))
                    {
                        ((UserObject)userobj).SendPacket(ChatPacketHelpers.NoSuch("#loadscript <filename>"));
                        ((UserObject)userobj).SendPacket(ChatPacketHelpers.NoSuch("#killscript <filename>"));
                        ((UserObject)userobj).SendPacket(ChatPacketHelpers.NoSuch("#listscripts"));
                        ((UserObject)userobj).SendPacket(ChatPacketHelpers.NoSuch("#debug <on or off>"));
                    }
                }
            }

            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                // Unlike other handlers, this also stops for a WebUser that is no longer in use.
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;
                else if (userobj is WebUser && !((WebUser)userobj).InUse)
                    break;
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnHelp(userobj);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnHelp(userobj);
        }

        /// <summary>
        /// Notification for a received file, with its name and MIME type passed unchanged to every
        /// listener.
        /// </summary>
        public static void OnFileReceived(ICallisto.IUser userobj, string filename, ICallisto.MimeMessage type)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnFileReceived(userobj, filename, type);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnFileReceived(userobj, filename, type);
        }

        /// <summary>
        /// Veto flow for flood handling. A false from any plugin is returned at once; otherwise the
        /// script engine's answer is returned.
        /// </summary>
        public static bool OnFlood(ICallisto.IUser userobj, ICallisto.ProtoMessage msg)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    bool success = p.Plugin.OnFlood(userobj, msg);
                    if (!success)
                    {
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            return Scripting.ScriptEngine.OnFlood(userobj,msg);
        }

        /// <summary>
        /// Wraps text in one PMObject that is passed to every plugin and then to the script engine.
        /// </summary>
        public static string OnPM(ICallisto.IUser userobj, ICallisto.IUser target, string text)
        {
            PMObject new_text = new PMObject(text);

            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    // Only the boolean is checked here; any rewritten text is taken from new_text
                    // at the end.
                    bool success = p.Plugin.OnPM(userobj, target, new_text);
                    if (!success)
                    {
                        CallistoPluginManager.CurrentPlugin = cachedPlugin;
                        // A false from a plugin drops the message, and the empty string is the
                        // result.
                        return string.Empty;
                    }
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            // The script engine can still drop the message. Otherwise the PMObject's final text is
            // returned, which may differ from the original text.
            if (!Scripting.ScriptEngine.OnPM(userobj, target, new_text))
                return string.Empty;
            else
                return new_text.GetText();
        }

        /// <summary>
        /// Notification for a private message to the bot. The text is passed as a plain string, not
        /// a PMObject.
        /// </summary>
        public static void OnBotPM(ICallisto.IUser userobj, string text)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                if (userobj is UserObject && !((UserObject)userobj).Connected)
                    break;

                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnBotPM(userobj, text);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnBotPM(userobj, text);
        }

        /// <summary>
        /// Link events carry no user, so no connection check applies and every plugin is called.
        /// </summary>
        public static void OnLinkJoin(ICallisto.ILink room)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnLinkJoin(room);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnLinkJoin(room);
        }

        public static void OnLinkPart(ICallisto.ILink room)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnLinkPart(room);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnLinkPart(room);
        }

        /// <summary>
        /// Passes the link and its error code to every plugin and then to the script engine.
        /// </summary>
        public static void OnLinkError(ICallisto.ILink room, ICallisto.LinkError code)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnLinkError(room,code);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnLinkError(room, code);
        }

        /// <summary>
        /// Unlike OnCommand, it has no built-in commands and no connection check, so every command
        /// reaches all plugins and the script engine.
        /// </summary>
        public static void OnLinkCommand(ICallisto.IUser userobj, string command, ICallisto.IUser target, string args)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnLinkCommand(userobj,command,target,args);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnLinkCommand(userobj,command,target,args);
        }

        /// <summary>
        /// Calls every plugin and then the script engine on each timer tick. No user is involved.
        /// </summary>
        public static void OnTimer()
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnTimer();
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
            Scripting.ScriptEngine.OnTimer();
        }

        /// <summary>
        /// Only plugins are notified of the captcha state; the script engine is not called for this
        /// event.
        /// </summary>
        public static void OnCaptcha(ICallisto.IUser userobj, ICallisto.CaptchaState state)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {
                    p.Plugin.OnCaptcha(userobj, state);
                }
                catch (Exception e)
                {
                    OnError(p, e);
                }
            }

            CallistoPluginManager.CurrentPlugin = cachedPlugin;
        }

        /// <summary>
        /// Sends one plugin's exception to every plugin, including the one that threw, identifying
        /// it by plugin.Name.
        /// </summary>
        public static void OnError(CallistoPlugin plugin, Exception e)
        {
            CallistoPlugin[] plugs = Plugins.GetPlugins;
            string cachedPlugin = CallistoPluginManager.CurrentPlugin;

            foreach (CallistoPlugin p in plugs)
            {
                // CurrentPlugin names the plugin receiving the error, not the plugin that caused
                // it.
                CallistoPluginManager.CurrentPlugin = p.Name;
                try
                {                    
                    // Errors from these handlers are swallowed rather than passed back to OnError,
                    // so error reporting never calls itself again.
                    p.Plugin.OnError(plugin.Name,e);
                }
                catch {}
            }

            // Restores the name saved on entry, which is usually the failing plugin's name set by
            // the caller's loop.
            CallistoPluginManager.CurrentPlugin = cachedPlugin;
        }
    }
}
