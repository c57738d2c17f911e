/*
 * Creates the JavaScript plugin engine and gives it a host rooted at the Scripts folder under
 * Settings.Path.
 */
namespace callisto
{
    class Scripting
    {
        public static ICallisto.IPlugin ScriptEngine;

        public static void Init()
        {
            ScriptEngine = new CallistoScript.Javascript();
            ScriptEngine.Host = new CallistoPluginHost(Settings.Path + "Scripts\\");
        }

    }
}
