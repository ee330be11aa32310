/*
 * Runs in-game self-checks of the mod's extra items, procedural audio, area messages and creature
 * sight, logging a PASS or FAIL summary for each probe. RuntimeExtrasProbe waits until the other
 * probe components on its GameObject are gone, or 25 seconds pass. It then runs the model, audio
 * and message checks in one block, and checks area lifetime, the disco view and cleanup over later
 * frames. Check throws on the first failed assertion, which ends that block and is logged as a
 * FAIL. RuntimeGazeProbe builds an inactive fixture of fake players, a wall and a creature, and
 * swaps StartOfRound.Instance for its own. Its finally block restores that instance and destroys
 * everything it created.
 */
using LethalLib.Modules;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VideoChaos;

public sealed class RuntimeExtrasProbe : MonoBehaviour
{
    /// <summary>
    /// Counts only passed checks; the final summary reports it.
    /// </summary>
    int checks;
    void Check(bool ok, string message)
    {
        // Throwing rather than returning false aborts the rest of the enclosing try block, so
        // later checks never run on a broken state.
        if (!ok) throw new InvalidOperationException(message);
        checks++;
        Plugin.Log.LogInfo("ExtrasQA PASS " + message);
    }
    public IEnumerator Start()
    {
        // Unscaled time keeps the 25-second wait running even if the game's time scale is zero.
        float deadline = Time.unscaledTime + 25;
        // A destroyed component compares as false in Unity, so the loop ends once every listed
        // probe has removed itself. RuntimeGazeProbe, for example, destroys itself in its finally
        // block.
        while ((GetComponent<RuntimeVisualProbe>() || GetComponent<RuntimeNavigationProbe>() ||
                GetComponent<RuntimeWireProbe>() || GetComponent<RuntimeLootProbe>() || GetComponent<RuntimeAssetProbe>() ||
                GetComponent<RuntimeGazeProbe>()) && Time.unscaledTime < deadline) yield return null;
        bool failed = false;
        // The first check fails only when the wait ended by timeout, so the extras never run
        // alongside an unfinished probe.
        try { Check(Time.unscaledTime < deadline, "existing native suites completed before separate extras fixture"); Models(); Audio(); Messages(); }
        catch (Exception error) { Plugin.Log.LogError("RuntimeExtrasQA FAIL: " + error); failed = true; }
        // After an early failure the timed stages are skipped, and shared presentation state is
        // cleared before the probe removes itself.
        if (failed) { ChaosPresentation.Clear(); Destroy(this); yield break; }

        yield return null;
        try
        {
            // A lifetime of 40 is meant to lapse within the 0.1-second wait below, unlike the 1000
            // used for the disco zone.
            ChaosExtrasPresentation.Zone(991, ChaosKind.Pupsgranate, new Vector3(9100, 500, 9100), 40);
            Check(ChaosExtrasPresentation.Count == 1, "short native cloud starts");
        }
        catch (Exception error) { Plugin.Log.LogError("RuntimeExtrasQA FAIL: " + error); failed = true; }
        yield return new WaitForSeconds(.1f);
        try
        {
            // No Clear has run since the zone was created, so an empty count shows the zone
            // expired by itself.
            Check(ChaosExtrasPresentation.Count == 0, "native area TTL expires automatically");
            ChaosExtrasPresentation.Zone(992, ChaosKind.DiscoKugel, new Vector3(9100, 500, 9100), 1000);
            // GameObject.Find returns null when the named view is missing, and the GetComponent
            // call on it then throws, which is caught as a FAIL.
            GameObject disco = GameObject.Find("VideoChaos_DiscoParty");
            AudioSource sound = disco.GetComponent<AudioSource>();
            // A spatialBlend of 1 is fully 3D sound, so together with maxDistance 25 the beat
            // fades out beyond 25 metres.
            Check(sound && sound.loop && sound.spatialBlend == 1 && sound.maxDistance == 25 && sound.volume <= .45f, "native disco audio is bounded positional beat");
            Check(disco.GetComponentsInChildren<LineRenderer>().Length == 3 && disco.GetComponentInChildren<Light>().range == 5, "native disco has three beams and a bounded actual light");
            ChaosExtrasPresentation.Clear();
        }
        catch (Exception error) { Plugin.Log.LogError("RuntimeExtrasQA FAIL: " + error); failed = true; }

        // Unity's Destroy takes effect at the end of the frame, so one frame must pass before Find
        // can show the disco view is gone.
        yield return null;
        try
        {
            Check(ChaosExtrasPresentation.Count == 0 && GameObject.Find("VideoChaos_DiscoParty") == null, "round/reset cleanup removes native disco view and audio");
            // The failed flag is never reset, so the summary is skipped if any earlier stage
            // failed, even though this final check ran.
            if (!failed) Plugin.Log.LogInfo("RuntimeExtrasQA PASS: " + checks + " native model/audio/message/TTL checks; no lobby/network/save/API.");
        }
        catch (Exception error) { Plugin.Log.LogError("RuntimeExtrasQA FAIL: " + error); }
        // Runs on every path that reaches here, so leftover views are removed even after a failed
        // stage.
        ChaosPresentation.Clear(); Destroy(this);
    }
    /// <summary>
    /// For each of the three item prefabs, checks the renderer materials, pickup collider fit,
    /// floor offset and AI flags. It then checks the disco ball mirror mesh and one cannon salvo.
    /// </summary>
    void Models()
    {
        foreach (ChaosKind kind in new[] { ChaosKind.Pupsgranate, ChaosKind.Konfettikanone, ChaosKind.DiscoKugel })
        {
            GameObject item = Plugin.ItemPrefabs[kind];
            ChaosItem behaviour = item.GetComponent<ChaosItem>();
            BoxCollider collider = item.GetComponent<BoxCollider>();
            MeshRenderer[] parts = item.GetComponentsInChildren<MeshRenderer>(true);
            Check(parts.Length >= 4 && parts.All(r => r.sharedMaterial && r.sharedMaterial.shader),
                kind + " own meshes have actual native materials");
            // Starts from the first renderer and encapsulates every part, giving one world-space
            // box around the whole model.
            Bounds bounds = parts[0].bounds;
            foreach (MeshRenderer part in parts) bounds.Encapsulate(part.bounds);
            // Pads the collider box by 0.012 in total, which is 0.006 on each side, so the model
            // may touch the collider surface.
            Bounds fit = new(collider.center, collider.size + Vector3.one * .012f);
            // Only the two corners are moved into the item's local space, where the collider's
            // center and size are defined.
            Check(fit.Contains(item.transform.InverseTransformPoint(bounds.min)) &&
                  fit.Contains(item.transform.InverseTransformPoint(bounds.max)), kind + " pickup collider encloses model envelope");
            // The lowest model point plus verticalOffset must lie in [-0.006, 0.025). For example,
            // a model bottom at -0.05 with an offset of 0.06 gives 0.01, which passes.
            Check(bounds.min.y + behaviour.itemProperties.verticalOffset >= -.006f &&
                  bounds.min.y + behaviour.itemProperties.verticalOffset < .025f,
                kind + " declared floor offset keeps actual model on ground");
            // Konfettikanone must be the only ranged kind, and no kind may be flagged safe to
            // test.
            Check(behaviour.AiIsRangedWeapon == (kind == ChaosKind.Konfettikanone) && !behaviour.AiSafeToTest,
                kind + " optional bot capability and safe-test metadata");
        }

        // If any child in this path is missing, Find returns null and the following call throws,
        // failing the check.
        Mesh mirror = Plugin.ItemPrefabs[ChaosKind.DiscoKugel].transform.Find("ChaosVisual/mirrorAssembly/individualMirrorTiles").GetComponent<MeshFilter>().sharedMesh;
        Vector3[] v = mirror.vertices; int[] t = mirror.triangles; bool faces = true;
        for (int i = 0; i < t.Length; i += 3)
        {
            // The cross product's length is twice the triangle's area. A squared length under
            // 1e-10 means the area is below about 5e-6, so the face is treated as degenerate.
            Vector3 area = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
            if (area.sqrMagnitude < 1e-10f) faces = false;
        }
        // 96 tiles × 4 vertices = 384 vertices, and 96 tiles × 2 triangles × 3 indices = 576
        // indices, so each tile is its own quad.
        Check(v.Length == 384 && t.Length == 576 && faces, "96 independent mirror tiles have finite nonzero triangle faces");

        ParticleSystem salvo = ChaosExtrasPresentation.Salvo(new Vector3(9100, 500, 9100), Vector3.forward).GetComponent<ParticleSystem>();
        // A particleCount of 70 right after creation requires the salvo to emit its burst at once,
        // within the cap of 80.
        Check(salvo.main.maxParticles == 80 && !salvo.main.loop && salvo.particleCount == 70 &&
              salvo.GetComponent<ParticleSystemRenderer>().renderMode == ParticleSystemRenderMode.Mesh,
            "new cannon burst is actual bounded mesh particles");
        ChaosExtrasPresentation.Clear();
    }

    /// <summary>
    /// Gets the private static Clip method by reflection and checks cues 8, 9 and 10. Each must be
    /// mono at 22050 Hz, last at most about 2.5 s, have finite samples within ±0.65, not be silent,
    /// and begin and end at zero.
    /// </summary>
    void Audio()
    {
        // If Clip is renamed or its signature changes, the null result makes Invoke throw, which
        // Start logs as a FAIL.
        MethodInfo clip = typeof(ChaosPresentation).GetMethod("Clip", BindingFlags.Static | BindingFlags.NonPublic)!;
        foreach (int id in new[] { 8, 9, 10 })
        {
            AudioClip value = (AudioClip)clip.Invoke(null, new object[] { id })!;
            // The samples property counts frames per channel, so this buffer holds the whole clip
            // only for mono audio; channels is checked on the next line.
            float[] samples = new float[value.samples]; value.GetData(samples, 0);
            Check(value.channels == 1 && value.frequency == 22050 && value.length > 0 && value.length <= 2.51f &&
                  samples.All(n => ExtraPolicy.Finite(n) && Mathf.Abs(n) <= .65f) &&
                  samples.Any(n => Mathf.Abs(n) > .02f), "new procedural audio cue " + id + " finite and bounded");
            Check(Mathf.Abs(samples[0]) < 1e-6f && Mathf.Abs(samples[samples.Length - 1]) < 1e-6f, "new procedural audio cue " + id + " has smooth zero endpoints");
        }
    }
    /// <summary>
    /// Drives ChaosNet's private Handle directly with chosen sender ids and packets, using the
    /// current epoch read by reflection so the packets are not dropped as coming from another
    /// epoch.
    /// </summary>
    void Messages()
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // ChaosNet must sit on this same GameObject, because Handle is an instance method and
        // needs a live target.
        ChaosNet net = GetComponent<ChaosNet>();
        MethodInfo handle = typeof(ChaosNet).GetMethod("Handle", flags)!;
        void Deliver(ulong sender, ChaosPacket packet) => handle.Invoke(net, new object[] { sender, packet });
        int epoch = (int)typeof(ChaosNet).GetField("epoch", flags)!.GetValue(net)!;

        ChaosExtrasPresentation.Clear();
        ChaosPacket start = new() { Kind = ChaosMessage.Area, Epoch = epoch, Sequence = 1001, Source = 7722,
            Slot = -1, Code = (byte)ChaosKind.DiscoKugel, Amount = 4000, Position = new Vector3(9100, 500, 9100), Rotation = Quaternion.identity };
        // Sender 17 is expected to be refused, while sender 0 (Netcode's server client id) is
        // accepted below.
        Deliver(17, start);
        Check(ChaosExtrasPresentation.Count == 0, "actual handler rejects forged new area before view creation");
        // The reset carries Sequence 1000, one below the start's 1001, and is sent from sender 0
        // before the start is replayed.
        ChaosPacket reset = start; reset.Kind = ChaosMessage.Reset; reset.Sequence = 1000; Deliver(0, reset);
        Deliver(0, start); Check(ChaosExtrasPresentation.Count == 1, "authenticated new area enters actual presentation path");
        // Same source and position as the start, but a higher Sequence (1002) and Amount 0, which
        // marks the end of the area.
        ChaosPacket end = start; end.Sequence = 1002; end.Amount = 0;
        Deliver(17, end); Check(ChaosExtrasPresentation.Count == 1, "forged end cannot remove live area");
        // Once end 1002 is accepted, replaying start 1001 must not bring the view back, so
        // ordering is kept per source.
        Deliver(0, end); Deliver(0, start); Check(ChaosExtrasPresentation.Count == 0, "newer end blocks reordered same-source start");

        // Lifetimes 5001 and 8001 must be refused and Donnerhammer is not an area kind. Lifetimes
        // 1000 and 4000 are accepted elsewhere, so the limit lies between 4000 and 5001.
        ChaosExtrasPresentation.Zone(1, ChaosKind.Pupsgranate, Vector3.zero, 5001);
        ChaosExtrasPresentation.Zone(2, ChaosKind.DiscoKugel, Vector3.zero, 8001);
        ChaosExtrasPresentation.Zone(3, ChaosKind.Donnerhammer, Vector3.zero, 100);
        Check(ChaosExtrasPresentation.Count == 0, "invalid zone kind and overlong lifetimes rejected");
        // Twelve distinct sources request a view, but only eight may stay live.
        for (ulong source = 1; source <= 12; source++)
            ChaosExtrasPresentation.Zone(source, ChaosKind.Pupsgranate, new Vector3(9100, 500, 9100), 1000);
        Check(ChaosExtrasPresentation.Count == 8, "native area views obey shared hard budget");
        ChaosExtrasPresentation.Clear();
        // Clears ChaosNet's private state and restarts its effect sequence, so the forged sequence
        // numbers above do not carry over.
        typeof(ChaosNet).GetMethod("Clear", flags)!.Invoke(net, null);
        ((EffectSequence)typeof(ChaosNet).GetField("effects", flags)!.GetValue(net)!).Restart();
    }
}

public sealed class RuntimeGazeProbe : MonoBehaviour
{
    /// <summary>
    /// Builds the fixture, runs every check in one pass, and always restores the global round
    /// instance in finally.
    /// </summary>
    public void Start()
    {
        GameObject holder = new("VideoChaos_QA_GazeFixture");
        // Deactivating the holder before adding children means the added components do not wake or
        // run while being set up.
        holder.SetActive(false);
        holder.transform.position = new(7000, 500, 7000);
        GameObject wall = null;
        int checks = 0;
        void Check(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException(text);
            checks++;
        }
        // Each fake player is a disabled PlayerControllerB under the holder. Its camera child is
        // placed at the given point facing the given direction, and the body stays at the holder's
        // origin unless moved.
        PlayerControllerB Player(string name, Vector3 position, Vector3 forward)
        {
            GameObject body = new(name);
            body.transform.SetParent(holder.transform, false);
            body.AddComponent<NetworkObject>().AutoObjectParentSync = false;
            PlayerControllerB script = body.AddComponent<PlayerControllerB>();
            script.enabled = false;
            script.isPlayerControlled = true;
            script.isPlayerDead = false;
            script.isInsideFactory = false;
            GameObject cameraObject = new("QA_inactive_camera");
            cameraObject.transform.SetParent(body.transform, false);
            script.gameplayCamera = cameraObject.AddComponent<Camera>();
            cameraObject.transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward));
            return script;
        }
        EnemyType clone = null;
        // StartOfRound.Instance is swapped through reflection so the sight queries read the
        // fixture's roster; the previous value is saved first.
        PropertyInfo instanceProperty = typeof(StartOfRound).GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)!;
        StartOfRound previousRound = StartOfRound.Instance;
        try
        {
            GameObject body = Object.Instantiate(Plugin.CreaturePrefabs[CreatureKind.Maskenmann], holder.transform);
            ChaosCreature mask = body.GetComponent<ChaosCreature>();
            // The holder is inactive, so Start is called by hand to initialise the creature,
            // including its eye.
            mask.enabled = false; mask.isOutside = true; mask.Start();
            // Observer A stands 3 m behind the eye facing it. Observer B stands 3 m in front
            // facing away, until it is turned around below.
            PlayerControllerB currentObserver = Player("QA_observer_A", mask.eye.position - Vector3.forward * 3, Vector3.forward);
            PlayerControllerB otherObserver = Player("QA_observer_B", mask.eye.position + Vector3.forward * 3, Vector3.forward);
            Check(!currentObserver.gameObject.activeInHierarchy && !currentObserver.IsSpawned && !otherObserver.IsSpawned,
                "native player fixtures remain inactive and unspawned");

            Check(mask.WatchedBy(new[] { currentObserver }), "actual native camera facing the mask observes it");
            currentObserver.gameplayCamera.transform.rotation = Quaternion.LookRotation(Vector3.back);
            Check(!mask.WatchedBy(new[] { currentObserver }), "turning the actual camera away releases observation");

            otherObserver.gameplayCamera.transform.rotation = Quaternion.LookRotation(Vector3.back);
            Check(mask.WatchedBy(new[] { currentObserver, otherObserver }), "another actual player camera can keep the mask frozen independently");
            otherObserver.gameplayCamera.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Check(!mask.WatchedBy(new[] { currentObserver, otherObserver }), "both players looking away leave the mask unobserved");

            currentObserver.gameplayCamera.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            currentObserver.isPlayerDead = true;
            Check(!mask.WatchedBy(new[] { currentObserver }), "dead native players cannot freeze the creature");
            currentObserver.isPlayerDead = false; currentObserver.isPlayerControlled = false;
            Check(!mask.WatchedBy(new[] { currentObserver }), "inactive native player slots cannot freeze the creature");
            currentObserver.isPlayerControlled = true; currentObserver.isInsideFactory = true;
            Check(!mask.WatchedBy(new[] { currentObserver }), "different factory realms cannot observe each other");
            currentObserver.isInsideFactory = false;

            wall = new GameObject("QA_gaze_wall");
            // The wall sits halfway between observer A and the eye, 1.5 m from each.
            wall.transform.position = mask.eye.position - Vector3.forward * 1.5f;
            BoxCollider wallCollider = wall.AddComponent<BoxCollider>();
            wallCollider.size = new(2, 3, .2f);
            // Physics queries do not see a new or moved collider until transforms are synced, so
            // this is needed before asking again.
            Physics.SyncTransforms();
            Check(!mask.WatchedBy(new[] { currentObserver }), "actual closed wall blocks both head and chest gaze paths");
            wallCollider.enabled = false; Physics.SyncTransforms();
            Check(mask.WatchedBy(new[] { currentObserver }), "removing the actual wall restores observation");

            // The camera is moved to 21 m from the eye, just past the 20 m limit named in the
            // check.
            currentObserver.gameplayCamera.transform.position = mask.eye.position - Vector3.forward * 21;
            Check(!mask.WatchedBy(new[] { currentObserver }), "observation respects the actual twenty-metre limit");

            mask.Apply(new() { Code = (byte)CreaturePhase.Frozen, Amount = 4, Position = mask.transform.position, Rotation = Quaternion.identity, Target = 1 });
            Check(mask.Phase == CreaturePhase.Frozen && !mask.isEnemyDead,
                "native client pose accepts the frozen state without treating it as death");
            Check(!mask.WatchedBy(null) && !mask.WatchedBy(new PlayerControllerB[0]),
                "missing or empty player lists cannot create observers");

            GameObject roundObject = new("QA_inactive_sight_round");
            roundObject.transform.SetParent(holder.transform, false);
            StartOfRound round = roundObject.AddComponent<StartOfRound>();
            round.enabled = false;
            // A layer mask of 1 includes only the Default layer, which the fixture's objects use.
            round.collidersAndRoomMaskAndDefault = 1;
            instanceProperty.SetValue(null, round);
            // The EnemyType asset is cloned so that setting canSeeThroughFog does not change the
            // shared asset; finally destroys the clone.
            clone = Object.Instantiate(mask.enemyType);
            clone.canSeeThroughFog = true;
            mask.enemyType = clone;
            PlayerControllerB[] players = new PlayerControllerB[6];
            for (int index = 0; index < players.Length; index++)
            {
                // Places six players 3 m in front of the creature, with x offsets from -0.625 to
                // 0.625 in steps of 0.25. Each camera is set 1.5 m above the feet, looking back at
                // the creature.
                Vector3 feet = mask.transform.position + new Vector3((index - 2.5f) * .25f, 0, 3);
                players[index] = Player("QA_sight_" + index, feet + Vector3.up * 1.5f, Vector3.back);
                players[index].transform.position = feet;
                players[index].gameplayCamera.transform.position = feet + Vector3.up * 1.5f;
            }
            round.allPlayerScripts = players;
            // Player 4 is held in an animation with the creature and player 5 is sinking, so both
            // become untargetable.
            players[4].inAnimationWithEnemy = mask;
            players[5].sinkingValue = .9f;
            // The base game query still returns all six players, while SensePlayers below must
            // leave players 4 and 5 out.
            Check(mask.GetAllPlayersInLineOfSight(180, 10, mask.eye, 8, 1).Length == 6,
                "native allocating query reproduces its four-visible-player shortcut in an extended lobby");
            Check(mask.SensePlayers(180, 10, 8) == 4 && mask.SensedPlayers.Take(4).All(p => p != players[4] && p != players[5]),
                "production counted vision excludes both native-untargetable slots from the six-player fixture");
            // Keeps the buffer reference so the next call can be checked for reusing the same
            // array rather than allocating a new one.
            PlayerControllerB[] buffer = mask.SensedPlayers;
            Check(mask.SensePlayers(180, 10, 8) == 4 && buffer == mask.SensedPlayers, "stable lobby size reuses the native sight buffer");
            players[4].inAnimationWithEnemy = null;
            players[5].sinkingValue = 0;
            Check(mask.SensePlayers(180, 10, 8) == 6, "all six eligible players remain visible without truncation");
            players[0].isPlayerDead = true;
            players[1].isInsideFactory = true;
            Check(mask.SensePlayers(180, 10, 8) == 4 && mask.SensedPlayers.Take(4).All(p => p != players[0] && p != players[1]),
                "counted vision excludes dead players and other factory realms");
            // A roster of one player makes the sight buffer shrink to length 1.
            round.allPlayerScripts = new[] { players[2] };
            Check(mask.SensePlayers(180, 10, 8) == 1 && mask.SensedPlayers.Length == 1, "changed lobby capacity safely resizes the sight buffer");
            round.allPlayerScripts = null;
            Check(mask.SensePlayers(180, 10, 8) == 0, "missing player roster has no visual threats");

            Plugin.Log.LogInfo("RuntimeGazeQA PASS: " + checks + " actual native camera/player/wall checks; no host/network/save created.");
        }
        catch (Exception error) { Plugin.Log.LogError("RuntimeGazeQA FAIL: " + error); }
        finally
        {
            // Restored first so the game's real round instance is back even if a later Destroy
            // call throws.
            instanceProperty.SetValue(null, previousRound);
            if (clone) Destroy(clone);
            if (wall) Destroy(wall);
            Destroy(holder);
            Destroy(this);
        }
    }
}
