/*
 * Manages running scripts, their files under Callisto.DataPath and their timers through shared
 * static state. Pool holds one Script per name, Timers holds pending callbacks tagged with the
 * owning script's name, and CurrentScript names the script whose code is running so AddTimer can
 * tag new timers. Each entry into script code here (onLoad, onUnload, timer callbacks) saves
 * CurrentScript, sets it to the target, resets Global.printCount and restores the old name
 * afterwards. LoadScript builds on CreateScript and tears the entry down again on failure, and
 * CheckTimers must be called repeatedly to fire due timers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ICallisto;
using smnetjs;
using CallistoScript.Statics;

namespace CallistoScript
{
    class ScriptPool
    {
        /// <summary>
        /// Names stay unique because CreateScript destroys any entry with the same name before
        /// adding a new one.
        /// </summary>
        internal static List<Script> Pool;
        internal static List<ScriptTimer> Timers;
        internal static string CurrentScript;

        //gets unix time in milliseconds since 1970
        private static double UnixTime
        {
            get
            {
                // The subtraction ignores DateTime.Kind, so this is UTC milliseconds since the
                // epoch, the unit used by ScriptTimer.StartTime.
                return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            }
        }

        //checks that a path resolves to a location below the given base folder
        private static bool IsInside(string basePath, string path)
        {
            try
            {
                // An empty base resolves to the current directory with a trailing separator.
                string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." + Path.DirectorySeparatorChar : basePath);
                string full = Path.GetFullPath(path);
                // The strict length test rejects a path equal to the base itself, such as an empty
                // script name, and a name like "..\x" resolves above the base and fails the prefix
                // test; case is ignored.
                return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // GetFullPath throws on malformed paths, and those count as outside.
                return false;
            }
        }

        public static bool LoadScript(string script_name)
        {
            if (!IsInside(Callisto.DataPath, Callisto.DataPath + script_name)) return false;

            // Only an existing script folder can be loaded.
            if (!Directory.Exists(Callisto.DataPath + script_name)) return false;
            
            // With false, CreateScript replaces any running script of this name without firing
            // onUnload or onLoad; onLoad is called below only after the code has evaluated.
            if (CreateScript(script_name, false))
            {
                // Finds the entry CreateScript has just appended.
                Script script = Pool.Find(x => x.Name == script_name);
                string oldScript = CurrentScript;
                // Set before Eval so timers registered by the top-level code are owned by this
                // script.
                CurrentScript = script_name;

                try
                {
                    // The main file lies inside the folder and has the folder's name, e.g.
                    // DataPath + "bot\bot".
                    if (File.Exists(Callisto.DataPath + script_name + "\\" + script_name))
                    {
                        string code = File.ReadAllText(Callisto.DataPath + script_name + "\\" + script_name);
                        bool success = false;

                        script.Scope.Eval<string>(code, out success);
                        if (!success)
                        {
                            CurrentScript = oldScript;
                            // A failed evaluation discards the new scope without firing onUnload.
                            KillScript(script_name, false);
                            return false;
                        }
                        
                        Global.printCount = 0;
                        // The script's own code may have loaded, created or killed scripts, so
                        // onLoad goes to this script, and only while it is still in the pool.
                        if (Pool.Contains(script))
                            script.Scope.CallFunction<Action>("onLoad");
                        CurrentScript = oldScript;
                        return true;
                    }
                    //file does not exist
                    CurrentScript = oldScript;
                    // With no main file the empty entry is removed and control falls through to
                    // return false.
                    KillScript(script_name, false);
                }
                catch
                {
                    // Exceptions from reading the file or from onLoad roll back the same way.
                    CurrentScript = oldScript;
                    KillScript(script_name, false);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when no script has this name. With fire_unload, onUnload runs first, under
        /// the script's own name, while its scope still exists.
        /// </summary>
        public static bool KillScript(string script_name, bool fire_unload)
        {
            Script script = Pool.Find(x => x.Name == script_name);

            if (script != null)
            {
                if (fire_unload)
                {
                    string oldScript = CurrentScript;
                    CurrentScript = script.Name;
                    Global.printCount = 0;
                    script.Scope.CallFunction<Action>("onUnload");
                    CurrentScript = oldScript;
                }

                //remove script users before killing script
                Pool.FindAll(x => x.Name == script_name).ForEach(x => JSUserPools.RemoveUsersFromScript(x));

                Javascript.Engine.DestroyScript(script.Scope);
                Pool.RemoveAll(x => x.Name == script_name);
                // Timers are matched by owner name, so every timer this script registered is
                // dropped with it.
                Timers.RemoveAll(x => x.Script == script_name);
                return true;
            }           

            return false;
        }

        public static void ListScripts(ICallisto.IUser userobj)
        {
            foreach (Script script in Pool)
                Callisto.Print(userobj, script.Name);
        }

        public static bool CreateScript(string script_name, bool fire_load)
        {
            // Names shorter than two characters are refused.
            if (script_name == null || script_name.Length < 2) return false;
            if (!IsInside(Callisto.DataPath, Callisto.DataPath + script_name)) return false;

            string oldScript = CurrentScript;

            //if the script already exists, kill it first
            var tmpScript = Pool.Find(x => x.Name == script_name);
            // Teardown mirrors KillScript without onUnload.
            if (tmpScript != null)
            {
                Pool.FindAll(x => x.Name == script_name).ForEach(x => JSUserPools.RemoveUsersFromScript(x));

                //kills the existing script and deletes all timer objects
                Javascript.Engine.DestroyScript(tmpScript.Scope);
                Pool.RemoveAll(x => x.Name == script_name);
                Timers.RemoveAll(x => x.Script == script_name);
            }

            try
            {
                //create directory for the script
                if (!Directory.Exists(Callisto.DataPath + script_name)) 
                    Directory.CreateDirectory(Callisto.DataPath + script_name);
            }
            catch
            {
                // Any same-named script has already been destroyed by this point, so a failed
                // folder creation leaves no script under this name.
                return false;
            }
            
            //create a new pool entry
            Pool.Add(new Script(script_name));

            if (fire_load)
            {
                // The print counter is reset before each handler call, so every handler starts at
                // zero. onLoad runs under the new script's name, and the caller's is put back.
                Global.printCount = 0;
                CurrentScript = script_name;
                // The last pool entry is the one just added.
                Pool[Pool.Count - 1].Scope.CallFunction<Action>("onLoad");
                CurrentScript = oldScript;
            }

            return true;
        }

        public static bool SaveScript(string script_name, string subscript_name, string source)
        {
            try
            {
                // The script folder must lie under DataPath and the subscript under that folder,
                // so a subscript name like "..\other\x" is refused. A subscript named like the
                // script overwrites the main file that LoadScript evaluates.
                if (!IsInside(Callisto.DataPath, Callisto.DataPath + script_name) ||
                    !IsInside(Callisto.DataPath + script_name + "\\", Callisto.DataPath + script_name + "\\" + subscript_name))
                    return false;

                //create directory for the script if it doesnt exist
                if (!Directory.Exists(Callisto.DataPath + script_name))
                    Directory.CreateDirectory(Callisto.DataPath + script_name);

                // Any IO exception lands in the catch and yields false.
                File.WriteAllText(Callisto.DataPath + script_name + "\\" + subscript_name, source);

                return true;
            }
            catch
            {
            }

            return false;
        }

        public static string GetSourceFromSubScript(string script_name, string subscript_name)
        {
            try
            {
                // Same containment checks as SaveScript; null means outside, missing or
                // unreadable.
                if (!IsInside(Callisto.DataPath, Callisto.DataPath + script_name) ||
                    !IsInside(Callisto.DataPath + script_name + "\\", Callisto.DataPath + script_name + "\\" + subscript_name))
                    return null;

                if (File.Exists(Callisto.DataPath + script_name + "\\" + subscript_name))
                    return File.ReadAllText(Callisto.DataPath + script_name + "\\" + subscript_name);
            }
            catch
            {
            }

            return null;
        }

        public static void CheckTimers()
        {
            if (Timers.Count > 0)
            {
                //no need to run timers if theres no script running
                if (!Callisto.Script.ScriptEnabled) Timers.Clear();

                // One timestamp serves the whole pass so the due test here and the removal below
                // agree.
                double time = UnixTime;

                //check timer that are time out and change context to specified script
                Timers.FindAll(x => x.StartTime + x.Timeout <= time).ForEach(x =>
                    {
                        Script script = ScriptPool.Pool.Find(y => y.Name == x.Script);
                        // If the owner script is gone the callback is skipped, but the timer is
                        // still reset or removed below.
                        if (script != null)
                        {
                            string oldScript = CurrentScript;
                            CurrentScript = x.Script;
                            Global.printCount = 0;
                            // The callback is source text evaluated in the owner's scope.
                            script.Scope.Eval<Action>(x.Callback);
                            CurrentScript = oldScript;
                        }

                        // Example: StartTime 1000, Timeout 500, time 1600 is due; a repeating
                        // timer moves to StartTime 1600, and 2100 > 1600 keeps it, while a
                        // one-shot stays at 1500 <= 1600 and is removed below.
                        if (x.Repeat) x.StartTime = time;
                    }
                );

                //remove those that has timed out
                Timers.RemoveAll(x => x.StartTime + x.Timeout <= time);
            }
        }

        /// <summary>
        /// Returns the smallest non-negative ident unused across all scripts' timers, e.g. 2 when
        /// 0, 1 and 3 are taken. Timeout is in milliseconds from now.
        /// </summary>
        public static int AddTimer(int timeout, string callback, bool repeat)
        {
            int ident = 0;

            //assign a unique ident
            while (Timers.Find(x => x.Ident == ident) != null)
                ident++;

            Timers.Add(new ScriptTimer() { Callback = callback, Script = CurrentScript, StartTime = UnixTime, Timeout = timeout, Repeat = repeat, Ident = ident });

            return ident;
        }

        /// <summary>
        /// Removes only when both ident and repeat flag match, whatever script owns the timer;
        /// returns whether anything was removed.
        /// </summary>
        public static bool KillTimer(int ident, bool repeat)
        {
            return Timers.RemoveAll(x => x.Ident == ident && x.Repeat == repeat) > 0;
        }
    }

    /// <summary>
    /// A timer is due once StartTime + Timeout, both in milliseconds, reaches the current UnixTime.
    /// </summary>
    class ScriptTimer
    {
        public double StartTime { get; set; }        
        public int Timeout { get; set; }
        public string Script { get; set; }
        public string Callback { get; set; }
        public bool Repeat { get; set; }
        public int Ident { get; set; }
    }

}
