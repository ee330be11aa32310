using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;
using VideoChaos.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VideoChaos.Tests;

/// <summary>A fresh player with BepInEx in a temporary folder; the plugin loaded as the host loads it.</summary>
internal sealed class Game : ILogListener
{
    internal readonly List<string> Lines = new();
    internal readonly List<string> Errors = new();
    internal readonly string Folder;
    internal Plugin Plugin { get; private set; }

    internal Game(string config = null)
    {
        Engine.Reset();
        Plugin.ItemPrefabs.Clear();
        Plugin.CreaturePrefabs.Clear();
        NaturalSpawns.Types.Clear();
        Items.shopItems.Clear();
        Enemies.spawnableEnemies.Clear();
        HoarderBugAI.grabbableObjectsInMap.Clear();
        foreach (var old in BepInEx.Logging.Logger.Listeners.OfType<Game>().ToList()) BepInEx.Logging.Logger.Listeners.Remove(old);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Folder = Path.Combine(Path.GetTempPath(), "videochaos-tests", Guid.NewGuid().ToString("N"));
        Host.StartBepInEx(Folder, console: false);
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, config);
        }
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "zenbetia.videochaos.cfg");

    internal Game Load()
    {
        Host.LaunchScene();
        Plugin = Host.LoadPlugins(typeof(Plugin).Assembly).GetComponent<Plugin>();
        return this;
    }

    internal void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(); }
    internal void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / Engine.FrameTime));

    public void LogEvent(object sender, LogEventArgs entry)
    {
        Lines.Add(entry.Data?.ToString() ?? "");
        if ((entry.Level & LogLevel.Error) != 0) Errors.Add(entry.Data?.ToString());
    }
    public void Dispose() { }
}
