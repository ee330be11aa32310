#if DEVELOPMENT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace VideoChaos;

/// Native runtime QA harness: multiple genuine creature prefabs walk with Unity's native agent solver
/// around a real closed NavMesh wall. It exercises the ChaosCreature walk and gravity code that ships,
/// but creates no network, host state, saves or mod API.
public sealed class RuntimeNavigationProbe : MonoBehaviour
{
    private sealed class Runner { internal ChaosCreature Actor = null!; internal Vector3 Goal; internal bool UsedNav; internal bool Done; internal float Low = 999f, High = -999f; }
    private readonly List<Runner> runners = [];
    private readonly List<GameObject> created = [];
    private NavMeshData? data; private NavMeshDataInstance registration; private Vector3 offset = new(8000,500,8000);
    private float deadline; private bool running; private int checks;

    private void Check(bool value, string name) { if (!value) throw new InvalidOperationException(name); ++checks; }
    public void Start()
    {
        try
        {
            var sources = new List<NavMeshBuildSource>();
            void Box(string name, Vector3 center, Vector3 size)
            {
                var o = new GameObject(name); created.Add(o); o.transform.position = offset + center; o.AddComponent<BoxCollider>().size = size;
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = size, transform = Matrix4x4.TRS(o.transform.position, Quaternion.identity, Vector3.one), area = 0 });
            }
            Box("QA_nav_floor", new Vector3(0, -.1f, 0), new Vector3(18, .2f, 18));
            Box("QA_nav_solid_wall", new Vector3(0, .9f, 0), new Vector3(4, 1.8f, .25f));
            Physics.SyncTransforms();
            var settings = NavMesh.GetSettingsByID(0); settings.agentRadius = .35f; settings.agentHeight = 2f; settings.agentClimb = .4f;
            data = NavMeshBuilder.BuildNavMeshData(settings, sources, new Bounds(offset, new Vector3(20, 6, 20)), Vector3.zero, Quaternion.identity);
            Check(data != null, "native runtime NavMesh builds from the actual floor/wall course");
            registration = NavMesh.AddNavMeshData(data); Check(registration.valid, "native test navigation data is registered");

            int n = 0;
            foreach (var pair in Plugin.CreaturePrefabs)
            {
                var cx = (n++ - (Plugin.CreaturePrefabs.Count - 1) / 2f) * .55f; var obj = UnityEngine.Object.Instantiate(pair.Value, offset + new Vector3(cx, .02f, -4f), Quaternion.identity); created.Add(obj);
                var ai = obj.GetComponent<ChaosCreature>(); ai.enabled = false; ai.Start(); Check(!ai.IsSpawned, ai.Kind + " course actor never starts a network object");
                runners.Add(new Runner { Actor = ai, Goal = offset + new Vector3(cx, .02f, 4f) });
            }
            deadline = Time.time + 18; running = true;
        }
        catch (Exception ex) { Fail(ex); }
    }

    public void Update()
    {
        if (!running) return;
        try
        {
            foreach (var r in runners) if (!r.Done)
            {
                var dt = Mathf.Clamp(Time.deltaTime, 0, .08f);
                r.Actor.Walk(r.Goal, dt); r.Actor.Gravity(dt);
                r.UsedNav |= r.Actor.agent.enabled && r.Actor.agent.isOnNavMesh;
                var relative = r.Actor.transform.position - offset;
                r.Low = Mathf.Min(r.Low, relative.y); r.High = Mathf.Max(r.High, relative.y);
                if (Mathf.Abs(relative.x) < 2.15f && Mathf.Abs(relative.z) < .13f) throw new InvalidOperationException(r.Actor.Kind + " crossed the physical wall");
                if (Vector3.Distance(r.Actor.transform.position, r.Goal) < .95f)
                {
                    Check(r.UsedNav, r.Actor.Kind + " acquired an actual native NavMesh path");
                    Check(r.Low >= .005f && r.High < .18f, r.Actor.Kind + " physical feet remain at ground height: " + r.Low + ".." + r.High);
                    Check(relative.z > 3f, r.Actor.Kind + " actually walked around the wall to its destination");
                    r.Done = true; r.Actor.agent.isStopped = true;
                }
            }
            if (runners.All(r => r.Done)) { Plugin.Log.LogInfo("RuntimeNavigationQA ranges: " + string.Join("; ", runners.Select(r => r.Actor.Kind + "=" + r.Low + ".." + r.High))); Plugin.Log.LogInfo("RuntimeNavigationQA PASS: " + checks + " actual NavMesh/walking/wall checks; no host/network/save created."); Cleanup(); }
            else if (Time.time >= deadline) throw new InvalidOperationException("native walk timed out: " + string.Join("; ", runners.Where(r => !r.Done).Select(r => r.Actor.Kind + " @ " + (r.Actor.transform.position - offset) + " nav=" + r.UsedNav + " range=" + r.Low + ".." + r.High)));
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void Fail(Exception ex) { Plugin.Log.LogError("RuntimeNavigationQA FAIL: " + ex); Cleanup(); }
    private void Cleanup()
    {
        running = false;
        foreach (var r in runners) if (r.Actor != null && r.Actor.agent != null) r.Actor.agent.enabled = false;
        foreach (var o in created) if (o != null) UnityEngine.Object.Destroy(o);
        created.Clear(); if (registration.valid) registration.Remove(); if (data != null) UnityEngine.Object.Destroy(data); UnityEngine.Object.Destroy(this);
    }
}

/// Live, non-lobby QA for the new model/inventory/state-gate semantics. No host, network, save or API;
/// the cloned actors are disabled and the local native item/light holders are destroyed afterwards.
public sealed class RuntimeNovelProbe : MonoBehaviour
{
    private int checks;
    private void Check(bool ok, string text) { if (!ok) throw new InvalidOperationException(text); ++checks; Plugin.Log.LogInfo("NovelQA PASS " + text); }
    public void Start()
    {
        var holder = new GameObject("VideoChaos_QA_NovelFixtures"); holder.SetActive(false); holder.transform.position = new Vector3(7300, 500, 7300);
        GameObject? wall = null;
        try
        {
            foreach (CreatureKind kind in new[] { CreatureKind.Entenwaechter, CreatureKind.Zollwaechter, CreatureKind.Flimmerkasten })
            {
                var created = UnityEngine.Object.Instantiate(Plugin.CreaturePrefabs[kind], holder.transform);
                var creature = created.GetComponent<ChaosCreature>(); creature.enabled = false; creature.Start(); creature.isOutside = true;
                Check(!creature.IsSpawned && creature.enemyType.enemyName == Summons.Name(kind) && creature.enemyHP >= 3, kind + " native enemy identity and HP");
                var meshes = created.GetComponentsInChildren<MeshRenderer>(true);
                var bounds = meshes[0].bounds; foreach (var r in meshes) bounds.Encapsulate(r.bounds);
                Check(meshes.Length >= 12 && meshes.All(r => r.sharedMaterial != null) && bounds.min.y - created.transform.position.y >= -.005f && bounds.max.y - created.transform.position.y < ChaosCreature.BodyHeight(kind) + .03f, kind + " own meshes fit actual feet/height envelope");
                var hit = created.GetComponentInChildren<EnemyAICollisionDetect>(true);
                Check(hit != null && hit.mainScript == creature && creature.eye != created.transform && creature.eye.position.y > created.transform.position.y + .4f, kind + " cloned native hitbox and genuine eye joint");
                creature.Apply(new ChaosPacket { Code = 6, Amount = 3, Position = created.transform.position, Rotation = Quaternion.identity, Target = 1 });
                Check(creature.Phase == CreaturePhase.Fleeing && !creature.isEnemyDead, kind + " client native phase/pose supports new behavior");
            }
            foreach (ChaosKind itemKind in new[] { ChaosKind.Quietschei, ChaosKind.Aktenkoffer, ChaosKind.MiniFernseher })
            {
                var prefab = Plugin.ItemPrefabs[itemKind]; var collider = prefab.GetComponent<BoxCollider>(); var item = prefab.GetComponent<ChaosItem>();
                var meshes = prefab.GetComponentsInChildren<MeshRenderer>(true); var bounds = meshes[0].bounds; foreach (var r in meshes) bounds.Encapsulate(r.bounds);
                var expected = new Bounds(collider.center, collider.size + Vector3.one * .01f);
                Check(expected.Contains(prefab.transform.InverseTransformPoint(bounds.min)) && expected.Contains(prefab.transform.InverseTransformPoint(bounds.max)) && Math.Abs(bounds.min.y + item.itemProperties.verticalOffset) < .01f, itemKind + " actual pickup/floor envelope");
                Check(Summons.Creature(itemKind, out var related) && Plugin.CreaturePrefabs.ContainsKey(related) && !item.AiSafeToTest, itemKind + " maps to registered native enemy and avoids blind bot experiments");
            }
            var creatureForBeam = UnityEngine.Object.Instantiate(Plugin.CreaturePrefabs[CreatureKind.Flimmerkasten], holder.transform).GetComponent<ChaosCreature>(); creatureForBeam.enabled = false; creatureForBeam.Start(); creatureForBeam.isOutside = true;
            var player = new GameObject("QA_native_scrap_and_light_holder"); player.transform.SetParent(holder.transform, false); player.AddComponent<Unity.Netcode.NetworkObject>(); var controller = player.AddComponent<PlayerControllerB>(); controller.enabled = false; controller.isPlayerControlled = true; controller.isPlayerDead = false; controller.isInsideFactory = false;
            var torch = new GameObject("QA_inactive_torch"); torch.transform.SetParent(holder.transform, false); var flashlight = torch.AddComponent<FlashlightItem>(); flashlight.enabled = false; flashlight.isBeingUsed = true; flashlight.isPocketed = false;
            var beam = new GameObject("QA_torch_beam"); beam.transform.SetParent(torch.transform, false); var light = beam.AddComponent<Light>(); light.type = LightType.Spot; light.range = 8f; light.spotAngle = 60f; light.intensity = 1f; light.enabled = true; flashlight.flashlightBulb = light;
            light.transform.SetPositionAndRotation(creatureForBeam.eye.position - Vector3.forward * 3f, Quaternion.identity);
            controller.currentlyHeldObjectServer = flashlight;
            Check(creatureForBeam.LitBy(new[] { controller }, out var origin) && origin == light.transform.position, "native active flashlight beam repels at actual eye position");
            light.transform.rotation = Quaternion.Euler(0, 180, 0);
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "pointing actual beam away does not repel");
            light.transform.rotation = Quaternion.identity; light.enabled = false;
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "switched-off native lamp does not repel");
            light.enabled = true; flashlight.isBeingUsed = false;
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "unused torch state does not invent light");
            flashlight.isBeingUsed = true; light.range = 2f;
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "actual native light range limits fear");
            light.range = 8f; controller.isInsideFactory = true;
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "different factory realm cannot shine through world separation");
            controller.isInsideFactory = false; controller.isPlayerDead = true;
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "dead holder cannot supply a live carried beam");
            controller.isPlayerDead = false; wall = new GameObject("QA_novel_closed_wall"); wall.transform.position = creatureForBeam.eye.position - Vector3.forward * 1.5f;
            var blocker = wall.AddComponent<BoxCollider>(); blocker.size = new Vector3(2, 3, .2f); Physics.SyncTransforms();
            Check(!creatureForBeam.LitBy(new[] { controller }, out _), "real closed wall blocks actual flashlight fear query");
            blocker.enabled = false; Physics.SyncTransforms();
            Check(creatureForBeam.LitBy(new[] { controller }, out _), "opening real wall restores beam reach");
            flashlight.isPocketed = true; controller.helmetLight = light;
            Check(creatureForBeam.LitBy(new[] { controller }, out _), "native helmet beam remains supported when torch is pocketed");
            controller.helmetLight = null; controller.currentlyHeldObjectServer = null;
            controller.ItemSlots = new GrabbableObject[2];
            Check(!ChaosCreature.CarriesScrap(controller, null), "native empty inventory is not a customs target");
            var scrap = new GameObject("QA_inactive_scrap"); scrap.transform.SetParent(holder.transform, false); var prop = scrap.AddComponent<PhysicsProp>(); prop.enabled = false;
            prop.itemProperties = ScriptableObject.CreateInstance<Item>(); prop.itemProperties.isScrap = true; controller.ItemSlots[1] = prop;
            Check(ChaosCreature.CarriesScrap(controller, null), "actual native inventory scrap qualifies customs target");
            controller.ItemSlots[1] = null; prop.playerHeldBy = controller; prop.isPocketed = true;
            Check(ChaosCreature.CarriesScrap(controller, new GrabbableObject[] { prop }), "native pocketed bot-held scrap qualifies without fake slot contents");
            prop.playerHeldBy = null; prop.isPocketed = false;
            Check(!ChaosCreature.CarriesScrap(controller, new GrabbableObject[] { prop }), "genuinely dropped scrap releases customs target");
            controller.currentlyHeldObjectServer = prop; prop.itemProperties.isScrap = false;
            Check(!ChaosCreature.CarriesScrap(controller, null), "held tools are not falsely classified as scrap");
            var clipMethod = typeof(ChaosPresentation).GetMethod("Clip", BindingFlags.Static | BindingFlags.NonPublic)!;
            foreach (int code in new[] { 11, 12, 13 })
            {
                var clip = (AudioClip)clipMethod.Invoke(null, new object[] { code })!; var data = new float[clip.samples]; clip.GetData(data, 0);
                Check(clip.channels == 1 && clip.length <= 1f && data.All(n => ExtraPolicy.Finite(n) && Math.Abs(n) <= .65f) && data.Any(n => Math.Abs(n) > .01f), "original native enemy cue " + code + " finite, bounded and nonempty");
                Check(Math.Abs(data[0]) < 1e-6 && Math.Abs(data[^1]) < 1e-6, "enemy cue " + code + " has smooth endpoints");
            }
            Plugin.Log.LogInfo("RuntimeNovelQA PASS: " + checks + " native enemy-model/light/inventory/audio checks; no lobby, network/save/API.");
        }
        catch (Exception ex) { Plugin.Log.LogError("RuntimeNovelQA FAIL: " + ex); }
        finally { if (wall != null) UnityEngine.Object.Destroy(wall); UnityEngine.Object.Destroy(holder); UnityEngine.Object.Destroy(this); }
    }
}
#endif
