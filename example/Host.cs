using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Example
{
    /// <summary>KSP's part in starting a plug-in: it loads the plug-in's assembly from GameData and creates the
    /// add-ons of a scene by their KSPAddon attribute.</summary>
    public static class Host
    {
        /// <summary>The GameData folder above the running program, as in a game install.</summary>
        public static string GameData()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "GameData")))
                    return Path.Combine(dir.FullName, "GameData");
            throw new DirectoryNotFoundException("no GameData folder above " + AppContext.BaseDirectory);
        }

        public static Assembly LoadPlugin(string gameData) =>
            Assembly.LoadFrom(Path.Combine(gameData, "BrireRa", "Plugins", "BrireRa.dll"));

        public static void StartAddons(Assembly plugin, KSPAddon.Startup scene)
        {
            foreach (var type in plugin.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon != null && addon.startup == scene)
                    Scene.Track(new GameObject(type.Name)).AddComponent(type);
            }
        }
    }
}
