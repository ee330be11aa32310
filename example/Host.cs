// The host's part, as BepInEx and the game would play it: BepInEx's paths, console log and plugin
// loading, the game's launch scene, and Unity's frame loop at a fixed step.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>Unity's frame loop: frames until Application.Quit or <paramref name="seconds"/> of game time.</summary>
        public static void Run(float seconds)
        {
            while (!Engine.QuitRequested && Time.time < seconds) Engine.Step();
            Engine.ApplicationQuit();
        }
    }
}
