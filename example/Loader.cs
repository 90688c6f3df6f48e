using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Sanity;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Starts plug-ins as the mod loader does: the other mods named first, each loaded and its plugin
    /// component added to a new object and registered, then Sanity itself.
    /// </summary>
    internal static class Loader
    {
        internal static Plugin Plugin { get; private set; }

        internal static void Start(string root, IEnumerable<string> mods)
        {
            Paths.BepInExRootPath = root;
            foreach (string mod in mods)
            {
                try { Register(Assembly.Load(mod)); }
                catch (Exception e) when (e is System.IO.FileNotFoundException || e is InvalidOperationException)
                {
                    Console.WriteLine($"error: no mod called {mod}");
                }
            }
            Plugin = (Plugin)Register(typeof(Plugin).Assembly);
        }

        private static BaseUnityPlugin Register(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            GameObject host = new GameObject(type.FullName);
            MethodInfo add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
            BaseUnityPlugin plugin = (BaseUnityPlugin)add.Invoke(host, null);
            Chainloader.PluginInfos[plugin.Info.GUID] = new PluginInfo { Instance = plugin };
            return plugin;
        }
    }
}
