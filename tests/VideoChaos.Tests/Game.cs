using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;
using VideoChaos.Example;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VideoChaos.Tests;

/// <summary>A fresh player with BepInEx in a temporary folder; the plugin loaded as the host loads it.</summary>
internal sealed class Game : ILogListener
{
    internal readonly List<string> Lines = new();
    internal readonly List<string> Errors = new();
    internal readonly string Folder;
    internal Plugin Plugin { get; private set; }

    /// <summary>
    /// Plugin, engine and library registries are static and outlive a Game, so each one is emptied
    /// first. The assembly attribute disables parallel tests because they share this state.
    /// </summary>
    internal Game(string config = null)
    {
        Engine.Reset();
        Plugin.ItemPrefabs.Clear();
        Plugin.CreaturePrefabs.Clear();
        NaturalSpawns.Types.Clear();
        Items.shopItems.Clear();
        Enemies.spawnableEnemies.Clear();
        HoarderBugAI.grabbableObjectsInMap.Clear();
        Example.Host.Mods.Clear();
        // Listeners from earlier Game instances are removed so each message lands only in the
        // current game's lists.
        foreach (var old in BepInEx.Logging.Logger.Listeners.OfType<Game>().ToList()) BepInEx.Logging.Logger.Listeners.Remove(old);
        BepInEx.Logging.Logger.Listeners.Add(this);
        // A new GUID folder per game keeps config files from one test out of the next.
        Folder = Path.Combine(Path.GetTempPath(), "videochaos-tests", Guid.NewGuid().ToString("N"));
        Example.Host.StartBepInEx(Folder, console: false);
        // The config file is written after BepInEx starts but before Load, so the plugin reads it
        // when it loads.
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, config);
        }
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "zenbetia.videochaos.cfg");

    internal Game Load()
    {
        // The scene exists before plugins load.
        Example.Host.LaunchScene();
        Plugin = Example.Host.LoadPlugins(typeof(Plugin).Assembly).GetComponent<Plugin>();
        return this;
    }

    internal Lobby Lobby { get; private set; }
    internal GameNetcodeStuff.PlayerControllerB Player => Lobby.Player;

    /// <summary>The plugin loaded, then a hosted round with the ship landed, as --lobby starts it.</summary>
    internal Game Host()
    {
        Load();
        Lobby = Lobby.Host();
        Frames(2);
        return this;
    }

    /// <summary>The plugin loaded, then a client that joined a hosted round as client 1.</summary>
    internal Game Join()
    {
        Load();
        Lobby = Lobby.Join(1);
        Frames(2);
        return this;
    }

    internal const string Channel = "ZenbeTia.VideoChaos.v1";

    /// <summary>The transport delivering a packet that <paramref name="sender"/> wrote.</summary>
    internal void Deliver(ChaosPacket packet, ulong sender = 0)
    {
        // ToArray copies the bytes, so the writer can be disposed when the method returns.
        using var writer = packet.Write();
        Lobby.Network.CustomMessagingManager.Receive(Channel, sender, writer.ToArray());
    }

    /// <summary>The packets waiting in the transport for other machines, read back.</summary>
    internal List<(ulong Client, ChaosPacket Packet)> Sent() => Lobby.Network.Outbox
        .Select(m => (m.Client, ChaosPacket.Read(new Unity.Netcode.FastBufferReader(m.Payload, Unity.Collections.Allocator.Temp)))).ToList();

    /// <summary>An object the host spawned, appearing on this client under the host's id.</summary>
    internal static T Replica<T>(GameObject prefab, ulong id, Vector3 at) where T : Component
    {
        var copy = Object.Instantiate(prefab, at, Quaternion.identity);
        // The copy takes the host's network id, with client 0 as its owner, instead of getting a
        // new one.
        copy.GetComponent<Unity.Netcode.NetworkObject>().SpawnAsReplica(id, 0);
        return copy.GetComponent<T>();
    }

    /// <summary>
    /// Only spawned items count. First throws when no spawned item of the kind exists.
    /// </summary>
    internal ChaosItem Item(ChaosKind kind) => Object.FindObjectsOfType<ChaosItem>().First(i => i.Kind == kind && i.IsSpawned);

    /// <summary>The local player picks up the ship's sample of this kind and turns toward <paramref name="look"/>.</summary>
    internal ChaosItem Hold(ChaosKind kind, Vector3? look = null)
    {
        var item = Item(kind);
        Player.GrabItem(item);
        if (look.HasValue) Look(look.Value);
        Frames(1);
        return item;
    }

    internal void Look(Vector3 target)
    {
        var eye = Player.gameplayCamera.transform;
        // The body only turns about the vertical, while the camera pitches to the exact target. A
        // target straight above or below the player leaves a zero flat vector, which LookRotation
        // cannot face.
        var flat = target - Player.transform.position; flat.y = 0;
        Player.transform.rotation = Quaternion.LookRotation(flat);
        eye.rotation = Quaternion.LookRotation(target - eye.position);
    }

    internal static void Use(ChaosItem item) => item.ItemActivate(true, true);

    /// <summary>A creature spawned on the host as a summon spawns it.</summary>
    internal ChaosCreature Summon(CreatureKind kind, Vector3 at)
    {
        // Turned 180° so the creature faces -z. isOutside is set before Spawn, so spawning already
        // sees it as outside.
        var copy = Object.Instantiate(Plugin.CreaturePrefabs[kind], at, Quaternion.Euler(0, 180, 0));
        copy.GetComponent<ChaosCreature>().isOutside = true;
        copy.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        return copy.GetComponent<ChaosCreature>();
    }

    /// <summary>Loose scrap lying on the floor outside, as the game's props lie.</summary>
    internal static PhysicsProp Scrap(Vector3 at, ulong replica = 0)
    {
        var body = new GameObject("Scrap") { layer = 6 };
        body.transform.position = at;
        body.AddComponent<Unity.Netcode.NetworkObject>();
        var collider = body.AddComponent<BoxCollider>();
        collider.size = Vector3.one * 0.2f;
        var prop = body.AddComponent<PhysicsProp>();
        prop.itemProperties = ScriptableObject.CreateInstance<Item>();
        prop.itemProperties.isScrap = true;
        prop.isInFactory = false;
        prop.propColliders = new Collider[] { collider };
        // A replica id of 0 means a host spawn. Any other id spawns a client copy under that id.
        if (replica == 0) body.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        else body.GetComponent<Unity.Netcode.NetworkObject>().SpawnAsReplica(replica, 0);
        return prop;
    }

    /// <summary>Runs frames and returns the phases the creature went through, in order.</summary>
    internal List<CreaturePhase> Watch(ChaosCreature creature, float seconds)
    {
        var phases = new List<CreaturePhase>();
        // Uses the same rounded-up frame count as Seconds.
        for (int i = 0; i < Mathf.CeilToInt(seconds / Engine.FrameTime); i++)
        {
            Engine.Step();
            // A phase is recorded only when it changes, and nothing is recorded once the creature
            // is destroyed.
            if (creature && (phases.Count == 0 || phases[phases.Count - 1] != creature.Phase)) phases.Add(creature.Phase);
        }
        return phases;
    }

    internal static GameObject Wall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("Wall");
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }

    internal void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(); }
    /// <summary>
    /// Rounds up to whole frames, so slightly more time than asked for can pass.
    /// </summary>
    internal void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / Engine.FrameTime));

    public void LogEvent(object sender, LogEventArgs entry)
    {
        // A null message is stored as an empty line, but as null in Errors.
        Lines.Add(entry.Data?.ToString() ?? "");
        if ((entry.Level & LogLevel.Error) != 0) Errors.Add(entry.Data?.ToString());
    }
    public void Dispose() { }
}

/// <summary>A noise listener on an enemy collider, as the game's noise reaches enemies.</summary>
internal sealed class Ear : MonoBehaviour, INoiseListener
{
    internal readonly List<int> Heard = new();
    internal static Ear At(Vector3 position)
    {
        // A trigger sphere on layer 19, the layer weapon hits are queried on.
        var body = new GameObject("Ear") { layer = 19 };
        body.transform.position = position;
        body.AddComponent<SphereCollider>().isTrigger = true;
        return body.AddComponent<Ear>();
    }
    /// <summary>
    /// Only the noise id is kept, so tests count noises by id.
    /// </summary>
    public void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => Heard.Add(noiseID);
}
