/*
 * Two static classes, exposed to scripts through JSEmbedded as "Script" and "File". The Script
 * members hand names on to ScriptPool to create, load, save or kill scripts, and run code in
 * another script's scope. The File members read and write text under Callisto.DataPath plus the
 * current script name plus "\data\". Most names coming from a script must be strings of a minimum
 * length that contain no "..", "/", "\" or space, which keeps each path one level inside that
 * folder. ScriptPool.CurrentScript chooses the folder, so eval and include switch it while the
 * target script runs. Failures mostly return false or null instead of throwing.
 */
using System;
using System.Linq;
using System.IO;
using smnetjs;

namespace CallistoScript.Statics
{
    /* Script */
    [JSEmbedded(Name = "JSScriptClass", AccessibleName = "Script")]
    static class JSScriptClass
    {
        /// <summary>
        /// Any string is handed to ScriptPool.CreateScript and then reported as true; a non-string
        /// gives false.
        /// </summary>
        public static bool create(object arg)
        {
            if (arg is string)
            {
                ScriptPool.CreateScript((string)arg, true);
                return true;
            }
            return false;
        }

        public static string eval(object arg1, object arg2)
        {
            // Returns null unless Callisto.Script.ScriptInRoom is set, before the arguments are
            // even looked at.
            if (!Callisto.Script.ScriptInRoom) return null;

            if (arg1 is string && arg2 is string)
            {
                // The target script is matched by exact name in the pool; an unknown name gives
                // null.
                Script s = ScriptPool.Pool.Find(x => x.Name == (string)arg1);
                if (s != null)
                {
                    // CurrentScript decides which data folder file calls use, so it is switched to
                    // the target for the evaluation and restored afterwards, also when the
                    // evaluated code throws.
                    string tmp = ScriptPool.CurrentScript;
                    ScriptPool.CurrentScript = (string)arg1;
                    // The evaluation result is requested as a string.
                    try { return s.Scope.Eval<string>((string)arg2); }
                    finally { ScriptPool.CurrentScript = tmp; }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the first argument as both script name and file name, so save("bot", src) calls
        /// SaveScript("bot", "bot", src); the boolean result is dropped.
        /// </summary>
        public static void save(object arg1, object arg2)
        {
            if (arg1 is string && arg2 is string) save(arg1, arg1, arg2);
        }

        /// <summary>
        /// Both names must be non-empty and free of the illegal fragments, a looser length rule
        /// than File's; the third argument is source text and is not checked.
        /// </summary>
        public static bool save(object arg1, object arg2, object arg3)
        {
            string[] illegals = { "..", "/", "\\", " " };
            if (arg1 is string && arg2 is string && arg3 is string)
                if (((string)arg1).Length > 0 && illegals.Count(x => ((string)arg1).Contains(x)) == 0)
                    if (((string)arg2).Length > 0 && illegals.Count(x => ((string)arg2).Contains(x)) == 0)
                        return ScriptPool.SaveScript((string)arg1, (string)arg2, (string)arg3);

            return false;
        }

        /// <summary>
        /// Fetches a sub-script's source through ScriptPool.GetSourceFromSubScript and evaluates it
        /// in the named script's scope. Nothing happens when the source is null or the script is
        /// not in the pool.
        /// </summary>
        public static void include(object arg1, object arg2)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (arg1 is string && arg2 is string)
                if (((string)arg1).Length > 0 && illegals.Count(x => ((string)arg1).Contains(x)) == 0)
                    if (((string)arg2).Length > 0 && illegals.Count(x => ((string)arg2).Contains(x)) == 0)
                        ok = true;

            if (ok)
            {
                string source = ScriptPool.GetSourceFromSubScript((string)arg1, (string)arg2);
                if (source != null)
                {
                    Script s = ScriptPool.Pool.Find(x => x.Name == (string)arg1);
                    if (s != null)
                    {
                        // The current script is switched to the target for the evaluation and
                        // restored in finally, just as in eval.
                        string tmp = ScriptPool.CurrentScript;
                        ScriptPool.CurrentScript = (string)arg1;
                        try { s.Scope.Eval<Action>(source); }
                        finally { ScriptPool.CurrentScript = tmp; }
                    }
                }
            }
        }

        /// <summary>
        /// A name passing the checks is handed to ScriptPool.LoadScript, whose result is returned.
        /// </summary>
        public static bool load(object arg)
        {
            string[] illegals = { "..", "/", "\\", " " };
            if (arg is string)
                if (((string)arg).Length > 0 && illegals.Count(x => ((string)arg).Contains(x)) == 0)
                    return ScriptPool.LoadScript((string)arg);

            return false;
        }

        /// <summary>
        /// Any string is passed to ScriptPool.KillScript with true as the second argument.
        /// </summary>
        public static bool kill(object arg)
        {
            if (arg is string) return ScriptPool.KillScript((string)arg, true);
            return false;
        }
    }

    /* File Stuff */
    [JSEmbedded(Name = "JSFileClass", AccessibleName = "File")]
    static class JSFileClass
    {
        /// <summary>
        /// File names must be longer than 1 character, so "a" is rejected and "ab" is accepted. Any
        /// exception from the check yields false.
        /// </summary>
        public static bool exists(object filename)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    return File.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the name is rejected, the file is missing or reading throws, which
        /// scripts can tell apart from an empty file's "".
        /// </summary>
        public static string load(object filename)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    if (File.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename))
                        return File.ReadAllText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Overwrites the whole file with the text. A null text throws inside the try, so it gives
        /// false instead of an exception.
        /// </summary>
        public static bool save(object filename, object text)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    if (!Directory.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data"))
                        Directory.CreateDirectory(Callisto.DataPath + ScriptPool.CurrentScript + "\\data");

                    File.WriteAllText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename, text.ToString());

                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Writes into another script's data folder. That script's folder under Callisto.DataPath
        /// must already exist, or false is returned; only its "data" subfolder is created here.
        /// </summary>
        public static bool save(object filename, object scriptname, object text)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;

            if (filename is string && scriptname is string)
            {
                if (((string)scriptname).Length > 1 && illegals.Count(x => ((string)scriptname).Contains(x)) == 0)
                    ok = true;
                else return false;

                // ok is reset so it now tracks only the file name check, since a bad script name
                // already returned false.
                ok = false;
                if (!Directory.Exists(Callisto.DataPath + (string)scriptname)) return false;

                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

                if (ok)
                {
                    try
                    {
                        if (!Directory.Exists(Callisto.DataPath + (string)scriptname + "\\data"))
                            Directory.CreateDirectory(Callisto.DataPath + (string)scriptname + "\\data");

                        File.WriteAllText(Callisto.DataPath + (string)scriptname + "\\data\\" + (string)filename, text.ToString());
                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes only within the current script's folder; false when the data folder or the file
        /// is missing, or when deletion throws.
        /// </summary>
        public static bool kill(object filename)
        {
             string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    if (!Directory.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data")) return false;

                    if (File.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename))
                    {
                        File.Delete(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Unlike save, a null text is rejected up front. The file is created when missing and
        /// appended to otherwise.
        /// </summary>
        public static bool append(object filename, object text)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string && text != null)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    if (!Directory.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data"))
                        Directory.CreateDirectory(Callisto.DataPath + ScriptPool.CurrentScript + "\\data");

                    StreamWriter sw;
                    if (!File.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename)) sw = File.CreateText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);
                    else sw = File.AppendText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);

                    // No separator is added, so append("log", "a") twice leaves "aa" in the file.
                    sw.Write(text.ToString());
                    sw.Flush();
                    sw.Close();

                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Same as append except that WriteLine adds a line terminator after the text, so two calls
        /// with "x" leave "x" on two separate lines.
        /// </summary>
        public static bool appendLine(object filename, object text)
        {
            string[] illegals = { "..", "/", "\\", " " };
            bool ok = false;
            if (filename is string && text != null)
                if (((string)filename).Length > 1 && illegals.Count(x => ((string)filename).Contains(x)) == 0)
                    ok = true;

            if (ok)
            {
                try
                {
                    if (!Directory.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data"))
                        Directory.CreateDirectory(Callisto.DataPath + ScriptPool.CurrentScript + "\\data");

                    StreamWriter sw;
                    if (!File.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename)) sw = File.CreateText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);
                    else sw = File.AppendText(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + (string)filename);

                    sw.WriteLine(text.ToString());
                    sw.Flush();
                    sw.Close();

                    return true;
                }
                catch { }
            }
            return false;
        }
    }
}
