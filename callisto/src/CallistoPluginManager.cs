using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ICallisto;
using System.Windows.Forms;

namespace callisto
{
    /// <summary>
    /// CallistoPlugin Container.
    /// </summary>
    class CallistoPluginManager
    {
        /// <summary>
        /// The plugin that is currently being executed 
        /// </summary>
        public static string CurrentPlugin = string.Empty;

        private List<CallistoPlugin> plugins = new List<CallistoPlugin>();

        /// <summary>
        /// Returns a list of all plugins
        /// </summary>
        public CallistoPlugin[] GetPlugins { get { return plugins.ToArray(); } }

        /// <summary>
        /// Loads a plugin into Callisto
        /// </summary>
        /// <param name="item">The plugin listbox item</param>
        /// <returns>True if loaded, false if not.</returns>
        public bool LoadPlugin(PluginListboxItem item)
        {
            bool found = false;
            try
            {
                Assembly assembly = Assembly.Load(File.ReadAllBytes(item.path + "\\" + item.plugin_name + ".dll"));

                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsPublic)
                    {
                        if (!type.IsAbstract)
                        {
                            Type typeInterface = type.GetInterface("ICallisto.IPlugin", true);

                            if (typeInterface != null)
                            {
                                // Every plugin class in the DLL gets its own entry and host.
                                CallistoPlugin plugin = new CallistoPlugin();
                                plugin.Name = item.plugin_name;
                                plugin.Plugin = (IPlugin)Activator.CreateInstance(assembly.GetType(type.ToString()));
                                plugin.Plugin.Host = new CallistoPluginHost(item.path + "\\");
                                plugins.Add(plugin);
                                found = true;
                                CurrentPlugin = plugin.Name;
                                try
                                {
                                    plugin.Plugin.OnPluginLoaded();
                                }
                                catch (Exception ex)
                                {
                                    ServerEvents.OnError(plugin, ex);
                                }
                            }
                            typeInterface = null;
                        }
                    }
                }

                assembly = null;
            }
            catch { }
            // A DLL without a plugin class, or one that fails to load, counts as not loaded.
            return found;
        }

        /// <summary>
        /// Kills a running plugin
        /// </summary>
        /// <param name="item">The plugin listbox item</param>
        public void KillPlugin(PluginListboxItem item)
        {
            foreach (CallistoPlugin plugin in plugins.FindAll(delegate(CallistoPlugin x) { return x.Name == item.plugin_name; }))
            {
                CurrentPlugin = plugin.Name;
                try
                {
                    plugin.Plugin.OnPluginKilled();
                }
                catch (Exception ex)
                {
                    ServerEvents.OnError(plugin, ex);
                }
                
                plugin.Dispose();
                plugins.RemoveAll(delegate(CallistoPlugin x) { return x.Name == item.plugin_name; });

                // Remove the persistant plugin data from the users (the pools exist once the
                // server has started).
                if (UserPool.Pool != null)
                    foreach (UserObject userobj in UserPool.Pool)
                        if (userobj.Connected)
                            if (userobj.logged_in)
                                userobj.custom_data_manager.DeleteData(item.plugin_name);

                if (WebPool.Pool != null)
                    foreach (WebUser userobj in WebPool.Pool)
                        userobj.custom_data_manager.DeleteData(item.plugin_name);

                // Remove the persistant plugin data from the linked users
                if (CallistoServer.Linker != null)
                {
                    foreach (LinkedUserObject userobj in CallistoServer.Linker.linked_users)
                        userobj.custom_data_manager.DeleteData(item.plugin_name);
                }
            }
        }



    }
}
