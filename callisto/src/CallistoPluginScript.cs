/*
 * Exposes the script switches and level from Settings through IScript, reading the current setting
 * each time a property is accessed.
 */
using ICallisto;

namespace callisto
{
    class CallistoPluginScript : IScript
    {
        public bool ScriptEnabled { get { return Settings.js_enabled; } }
        public int ScriptLevel { get { return Settings.script_level; } }
        public bool ScriptInRoom { get { return Settings.js_inroom_enabled; } }
        public bool ScriptInfinite { get { return Settings.js_infinite_enabled; } }
    }
}
