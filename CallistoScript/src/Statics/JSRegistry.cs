/*
 * Gives each script its own persistent key/value store in the current user's registry, under
 * Software\callisto plus the name held in ScriptPool.CurrentScript. Scripts see it as Registry.
 * Because the subkey comes from that shared field, it must name the running script before any
 * method here is called. setValue encodes each value as a string with a two-letter type prefix
 * (DT, IN, ST), and getValue strips the prefix and converts the value back. Missing keys or values
 * return false or null rather than throwing.
 */
using ICallisto;
using Microsoft.Win32;
using smnetjs;
using System;

namespace CallistoScript.Statics
{
    [JSEmbedded(Name="JSRegistry", AccessibleName="Registry")]
    static class JSRegistry  
    {
        public static bool exists(string key)
        {
            string scriptname = ScriptPool.CurrentScript;

            // The parent key is opened only to check that it exists and is closed at once. If it
            // is absent, there can be no script subkey.
            RegistryKey callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto", false);
            if (callisto_key == null)
                return false;

            callisto_key.Close();

            callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto\" + scriptname, false);
            if (callisto_key == null)
                return false;
            
            // GetValue returns null when the value name does not exist, which becomes false below.
            object value = callisto_key.GetValue(key);

            callisto_key.Close();

            if (value == null)
                return false;

            return true;
        }

        public static object getValue(string key)
        {
            string scriptname = ScriptPool.CurrentScript;

            RegistryKey callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto", false);
            if (callisto_key == null)
                return null;

            callisto_key.Close();

            callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto\" + scriptname, false);
            if (callisto_key == null)
                return null;

            object value = callisto_key.GetValue(key);

            callisto_key.Close();

            if (value == null)
                return null;

            // Values are expected to be prefixed strings as written by setValue.
            string val = (string)value;

            switch (val.Substring(0, 2))
            {
                // add some prefixes to the string to determind types
                // DT - DateTime
                // IN - Integer
                // ST - String

                case "DT":
                    
                    // unixtime to datetime is annoying

                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    // Worked example: "DT86400" holds seconds since 1970-01-01, so it decodes to
                    // 1970-01-02 00:00:00.
                    return dt.AddSeconds(double.Parse(val.Substring(2)));

                case "IN":

                    // Worked example: "IN42" decodes to the integer 42.
                    return int.Parse(val.Substring(2));

                case "ST":

                    return val.Substring(2);
            }
            // An unknown prefix returns null, the same result as a missing value.
            return null;
        }

        public static bool setValue(string key, object value)
        {
            string scriptname = ScriptPool.CurrentScript;

            RegistryKey callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto", false);
            // The parent key is created if needed, because CreateSubKey cannot be relied on to
            // build the script subkey alone here. The returned handle is closed immediately.
            if (callisto_key == null)
                Registry.CurrentUser.CreateSubKey(@"Software\callisto").Close();
            else
                callisto_key.Close();

            callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto\" + scriptname, true);

            if (callisto_key == null)
            {
                Registry.CurrentUser.CreateSubKey(@"Software\callisto\" + scriptname).Close();
                // The new subkey is reopened writable so the SetValue calls below can write to it.
                callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto\" + scriptname, true);
            }

            if (value is DateTime)
            {
                DateTime dt = (DateTime)value;
                DateTime utc_time = new DateTime(1970, 1, 1, 0, 0, 0);
                // TotalSeconds keeps fractions, so 1970-01-01 00:01:30.5 is stored as "DT90.5".
                TimeSpan s = dt - utc_time;

                callisto_key.SetValue(key, "DT" + s.TotalSeconds);
                callisto_key.Close();
                return true;
            }

            if (value is int)
            {
                callisto_key.SetValue(key, "IN" + (int)value);
                callisto_key.Close();
                return true;
            }

            if (value is string)
            {
                callisto_key.SetValue(key, "ST" + (string)value);
                callisto_key.Close();
                return true;
            }

            // Any type other than DateTime, int or string writes nothing and returns false.
            callisto_key.Close();
            return false;
        }

        public static bool deleteValue(string key)
        {
            string scriptname = ScriptPool.CurrentScript;

            RegistryKey callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto", false);
            if (callisto_key == null)
                return false;
            
            callisto_key.Close();

            callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto\" + scriptname, true);
            if (callisto_key == null)
                return false;

            try
            {
                // Passing true makes a missing value throw, so deleting an absent key reports
                // false.
                callisto_key.DeleteValue(key, true);
            }
            catch
            {    
                callisto_key.Close();
                return false;
            }

            callisto_key.Close();
            return true;
        }

        public static bool clear()
        {
            string scriptname = ScriptPool.CurrentScript;

            // The parent is opened writable because deleting a child key needs write access on its
            // parent.
            RegistryKey callisto_key = Registry.CurrentUser.OpenSubKey(@"Software\callisto", true);
            if (callisto_key == null)
                return false;

            try
            {
                // Removes every value this script stored in one step. A missing subkey throws and
                // yields false.
                callisto_key.DeleteSubKey(scriptname, true);
            }
            catch
            {
                callisto_key.Close();
                return false;
            }

            callisto_key.Close();
            return true;
        }
    }
}
