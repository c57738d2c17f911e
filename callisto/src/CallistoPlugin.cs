using System;
using System.Collections.Generic;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// A loaded plugin: its folder name and its IPlugin.
    /// </summary>
    class CallistoPlugin
    {
        public string Name;
        public IPlugin Plugin;

        public void Dispose()
        {
            this.Plugin = null;
        }
    }

    /// <summary>
    /// A user's custom data, kept apart for each plugin: GetData is the dictionary of the
    /// plugin that is currently running.
    /// </summary>
    class CallistoCustomDataManager
    {
        private Dictionary<string, Dictionary<string, object>> data = new Dictionary<string, Dictionary<string, object>>();

        public Dictionary<string, object> GetData
        {
            get
            {
                if (!this.data.ContainsKey(CallistoPluginManager.CurrentPlugin))
                    this.data[CallistoPluginManager.CurrentPlugin] = new Dictionary<string, object>();

                return this.data[CallistoPluginManager.CurrentPlugin];
            }
        }

        public void DeleteData(string plugin_name)
        {
            this.data.Remove(plugin_name);
        }
    }

    /// <summary>
    /// The host's Zip object.
    /// </summary>
    class CallistoPluginCompress : ICompress
    {
        public byte[] Compress(byte[] data) { return Zip.Compress(data); }
        public byte[] Decompress(byte[] data) { return Zip.Decompress(data); }
    }
}
