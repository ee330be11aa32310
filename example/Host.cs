// The host's part, as BepInEx and the game would play it: BepInEx's paths, console log and plugin
// loading, the game's launch scene, and Unity's frame loop at a fixed step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VideoChaos.Example
{
    public static class Host
    {
        /// <summary>BepInEx's start: its folder under <paramref name="workingFolder"/> and a console log listener.</summary>
        public static void StartBepInEx(string workingFolder, bool console = true)
        {
            Paths.BepInExRootPath = Path.Combine(workingFolder, "BepInEx");
            if (console && !BepInEx.Logging.Logger.Listeners.OfType<ConsoleLogListener>().Any())
                BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        }

        /// <summary>The game's first scene, where the plugins are loaded.</summary>
        public static void LaunchScene() => SceneManager.LoadScene("InitSceneLaunchOptions");

        /// <summary>Loads every [BepInPlugin] of the assembly on one manager object, as BepInEx's chainloader does.</summary>
        public static GameObject LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                manager.AddComponent(type);
            return manager;
        }

        /// <summary>The other mods the host has, by assembly name; only these resolve for a plugin.</summary>
        public static readonly Dictionary<string, Assembly> Mods = new Dictionary<string, Assembly>();
        static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        /// <summary>Loads another mod from mods/ beside the host, in its own load context, as its own plugin folder would.</summary>
        public static Assembly LoadMod(string name)
        {
            if (!loaded.TryGetValue(name, out var assembly))
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "mods", name + ".dll");
                loaded[name] = assembly = new AssemblyLoadContext(name).LoadFromAssemblyPath(path);
            }
            return Have(name, assembly);
        }

        /// <summary>Makes <paramref name="assembly"/> the one that resolves as <paramref name="name"/>.</summary>
        public static Assembly Have(string name, Assembly assembly) => Mods[name] = assembly;
        static Host() => AssemblyLoadContext.Default.Resolving += Resolve;
        static Assembly Resolve(AssemblyLoadContext context, AssemblyName name) => Mods.TryGetValue(name.Name, out var mod) ? mod : null;

        /// <summary>Unity's frame loop: frames until Application.Quit or <paramref name="seconds"/> of game time.</summary>
        public static void Run(float seconds)
        {
            while (!Engine.QuitRequested && Time.time < seconds) Engine.Step();
            Engine.ApplicationQuit();
        }
    }
}
