/*
 * Registers this mod's shop items and enemy types as network prefabs at load, then builds one
 * persistent runtime object that carries the networking, presentation and optional diagnostic
 * components. Awake runs BuildCreature and BuildItem, which each build a prefab with colliders, a
 * scan node and game metadata, and store it in the static ItemPrefabs or CreaturePrefabs
 * dictionaries. Creature kinds that spawn naturally are built a second time and handed to
 * NaturalSpawns instead of those dictionaries. RuntimeAssetProbe, which is only added when the
 * RuntimeProbe setting is on, reads both dictionaries back, instantiates every entry and checks
 * that the wiring made here survives cloning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace VideoChaos {
    [BepInPlugin("zenbetia.videochaos", "VideoChaos", "0.8.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("zenbetia.lethalai", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Set first in Awake so every later step and other classes can log through the plugin's
        /// logger.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Samples;

        /// <summary>
        /// Keyed by kind and filled only by BuildItem; Add throws if the catalog yields the same
        /// kind twice, so each kind is registered once.
        /// </summary>
        internal static readonly Dictionary<ChaosKind, GameObject> ItemPrefabs = new Dictionary<ChaosKind, GameObject>();
        /// <summary>
        /// Holds only the summoned variants, because BuildCreature returns before its Add when
        /// building a natural variant.
        /// </summary>
        internal static readonly Dictionary<CreatureKind, GameObject> CreaturePrefabs = new Dictionary<CreatureKind, GameObject>();
        Harmony harmony;
        GameObject runtime;

        /// <summary>
        /// The order matters within this method: prefabs are created before the runtime object
        /// exists, and the Harmony patches go in last.
        /// </summary>
        void Awake() {
            Log = Logger;
            Samples = Config.Bind("Shop", "ShipSamples", true,
                "Je Lobby je ein Exemplar der fertigen Gegenstaende im Schiff bereitstellen.");

            // Seven summoned creature kinds, each under a "Creature." prefab name.
            BuildCreature(CreatureKind.Kistenbeisser, false);
            BuildCreature(CreatureKind.Hoehlenkaninchen, false);
            BuildCreature(CreatureKind.Schrottwichtel, false);
            BuildCreature(CreatureKind.Maskenmann, false);
            BuildCreature(CreatureKind.Entenwaechter, false);
            BuildCreature(CreatureKind.Zollwaechter, false);
            BuildCreature(CreatureKind.Flimmerkasten, false);
            // Binds the natural-spawn settings before the three natural builds below, which call
            // into NaturalSpawns.
            NaturalSpawns.Configure(Config);
            // Natural and Chaos enemies are registered independently.
            foreach (var kind in new[] { CreatureKind.Entenwaechter, CreatureKind.Zollwaechter, CreatureKind.Flimmerkasten })
                BuildCreature(kind, true);

            // One shop item per entry in ChaosCatalog.Ready.
            foreach (var spec in ChaosCatalog.Ready)
                BuildItem(spec);

            // HideAndDontSave together with DontDestroyOnLoad keeps this object and its components
            // alive across scene loads and out of the hierarchy and scene saves.
            runtime = new GameObject("VideoChaos_Runtime");
            runtime.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runtime);
            var net = runtime.AddComponent<ChaosNet>();
            runtime.AddComponent<ChaosPresentation>();
            runtime.AddComponent<ChaosExtrasPresentation>();

            var probe = Config.Bind("Diagnostics", "RuntimeProbe", false,
                "Nur fuer den isolierten Spieltest: Szenen-/Frame-Diagnose anzeigen und protokollieren.");
            // Every probe component depends on this single setting.
            if (probe.Value) {
                Application.runInBackground = true;
                runtime.AddComponent<RuntimeProbe>();
                runtime.AddComponent<RuntimePhysicsProbe>();
                runtime.AddComponent<RuntimeAssetProbe>();
                runtime.AddComponent<RuntimeWireProbe>();
                runtime.AddComponent<RuntimeLootProbe>();
                runtime.AddComponent<RuntimeVisualProbe>();
                runtime.AddComponent<RuntimeGazeProbe>();
                runtime.AddComponent<RuntimeNavigationProbe>();
            }
            // Independent of the RuntimeProbe switch, so the render preview can run on its own.
            if (Config.Bind("Diagnostics", "RenderPreview", false,
                    "Eigene 3D-Modelle in einer getrennten HDRP-Studiokamera als PNG erzeugen; keine Fensteraufnahme.").Value)
                runtime.AddComponent<RuntimeRenderPreview>();
            // GetComponent<RuntimeProbe>() is non-null only when probe.Value was true, so these
            // three probes follow the same switch.
            if (runtime.GetComponent<RuntimeProbe>() != null) runtime.AddComponent<RuntimeExtrasProbe>();
            if (runtime.GetComponent<RuntimeProbe>() != null) runtime.AddComponent<RuntimeNovelProbe>();
            if (runtime.GetComponent<RuntimeProbe>() != null) runtime.AddComponent<RuntimeNaturalProbe>();
            // Because && short-circuits, the QuitAfterValidation entry is not even bound, and so
            // does not show up in the config file, unless the runtime probe is active.
            if (runtime.GetComponent<RuntimeProbe>() != null &&
                Config.Bind("Diagnostics", "QuitAfterValidation", false,
                    "Nur isoliertes Testprofil: nach allen bestandenen Pruefungen an der Startauswahl regulaer beenden; nie in einer aktiven Sitzung.").Value)
                runtime.AddComponent<RuntimeValidationExit>();
            harmony = new Harmony("zenbetia.videochaos.bot-aim");
            BotAimBridge.Install(harmony);
            // Both counts exclude the natural variants, which are reported through
            // NaturalSpawns.Types.
            Log.LogInfo($"VideoChaos 0.8.0: {ItemPrefabs.Count} Gegenstaende, {CreaturePrefabs.Count} gerufene Gegnertypen + {NaturalSpawns.Types.Count} natuerliche Spawn-Prefabs registriert; Laufzeit aktiv={net.isActiveAndEnabled}.");
        }

        /// <summary>
        /// The null-conditional covers the case where Awake failed before the Harmony instance was
        /// created.
        /// </summary>
        public void OnApplicationQuit() => harmony?.UnpatchSelf();

        /// <summary>
        /// Builds one networked, grabbable shop item from a catalog spec and registers it with
        /// LethalLib. The prefab's name includes the kind, so names stay unique as long as kinds
        /// are unique.
        /// </summary>
        static void BuildItem(ChaosSpec spec) {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("ZenbeTia.VideoChaos.Item." + spec.Kind + ".v1");
            prefab.layer = 6;
            prefab.tag = "PhysicsProp";
            // The asset probe checks later that these two flags survive Instantiate.
            var network = prefab.GetComponent<NetworkObject>();
            network.AutoObjectParentSync = false;
            network.DontDestroyWithOwner = true;

            var visual = ChaosVisuals.Item(spec.Kind, prefab.transform);
            var audio = prefab.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1;
            // Kinematic and gravity-free at build time.
            var body = prefab.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var collider = prefab.AddComponent<BoxCollider>();
            // The chain sets the size for seven kinds and gives any other kind a small default
            // box. For example, Korkenkanone gets (.17, .40, .52) here and, from the next chain,
            // its center becomes (0, .015, .09).
            collider.size = spec.Kind == ChaosKind.Donnerhammer ? new Vector3(.42f, .76f, .23f)
                : spec.Kind == ChaosKind.Korkenkanone ? new Vector3(.17f, .40f, .52f)
                : spec.Kind == ChaosKind.Polterkiste ? new Vector3(.42f, .32f, .39f)
                : spec.Kind == ChaosKind.Zauberhut ? new Vector3(.47f, .35f, .47f)
                : spec.Kind == ChaosKind.Spukkompass ? new Vector3(.28f, .08f, .28f)
                : spec.Kind == ChaosKind.Wichtelsack ? new Vector3(.32f, .42f, .27f)
                : spec.Kind == ChaosKind.Blitzknipse ? new Vector3(.32f, .44f, .30f)
                : new Vector3(.17f, .17f, .22f);
            // Kinds missing from this chain keep a zero center; Polterkiste, for example, gets its
            // own size but a centered box.
            collider.center = spec.Kind == ChaosKind.Donnerhammer ? Vector3.up * .06f
                : spec.Kind == ChaosKind.Korkenkanone ? new Vector3(0, .015f, .09f)
                : spec.Kind == ChaosKind.Zauberhut ? Vector3.up * .055f
                : spec.Kind == ChaosKind.Blitzknipse ? new Vector3(0, .02f, .025f) : Vector3.zero;
            // These seven overrides replace both the default size and the zero center for kinds
            // that the chains do not cover.
            if (spec.Kind == ChaosKind.AlteMaske) { collider.size = new Vector3(.21f, .10f, .30f); collider.center = Vector3.up * .015f; }
            if (spec.Kind == ChaosKind.Pupsgranate) { collider.size = new Vector3(.23f, .35f, .24f); collider.center = new Vector3(0, .05f, 0); }
            if (spec.Kind == ChaosKind.Konfettikanone) { collider.size = new Vector3(.24f, .42f, .61f); collider.center = new Vector3(0, .005f, .09f); }
            if (spec.Kind == ChaosKind.DiscoKugel) { collider.size = new Vector3(.31f, .40f, .31f); collider.center = new Vector3(0, .035f, 0); }
            if (spec.Kind == ChaosKind.Quietschei) { collider.size = new Vector3(.21f, .25f, .24f); collider.center = new Vector3(0, .01f, .01f); }
            if (spec.Kind == ChaosKind.Aktenkoffer) { collider.size = new Vector3(.43f, .36f, .16f); collider.center = new Vector3(0, .04f, 0); }
            if (spec.Kind == ChaosKind.MiniFernseher) { collider.size = new Vector3(.30f, .32f, .21f); collider.center = new Vector3(0, .02f, 0); }

            var properties = ScriptableObject.CreateInstance<Item>();
            properties.name = "ZenbeTia.VideoChaos." + spec.Kind + ".Asset";
            properties.itemName = spec.Name;
            properties.spawnPrefab = prefab;
            properties.itemIcon = ChaosIcons.Create(spec.Kind);
            // Donnerhammer is the one kind with a different weight; every other kind uses 1.04.
            properties.weight = spec.Kind == ChaosKind.Donnerhammer ? 1.12f : 1.04f;
            properties.itemSpawnsOnGround = true;
            properties.canBeGrabbedBeforeGameStart = true;
            properties.twoHanded = false;
            properties.requiresBattery = false;
            properties.automaticallySetUsingPower = false;
            properties.syncUseFunction = false;
            properties.syncInteractLRFunction = false;
            properties.holdButtonUse = false;
            properties.isScrap = false;
            // The price is set here and also passed to RegisterShopItem below.
            properties.creditsWorth = spec.Price;
            properties.positionOffset = new Vector3(.08f, -.08f, .12f);
            properties.rotationOffset = Vector3.zero;
            // Same pattern as the collider: the chain picks a per-kind offset with .10 as the
            // default, and the blocks below override it. For example, Konfettikanone ends up at
            // .21 with a zero resting rotation.
            properties.verticalOffset = spec.Kind == ChaosKind.Donnerhammer ? .32f
                : spec.Kind == ChaosKind.Korkenkanone ? .19f
                : spec.Kind == ChaosKind.Polterkiste ? .16f
                : spec.Kind == ChaosKind.Zauberhut ? .125f
                : spec.Kind == ChaosKind.Spukkompass ? .04f
                : spec.Kind == ChaosKind.Wichtelsack ? .20f
                : spec.Kind == ChaosKind.Blitzknipse ? .19f : .10f;
            if (spec.Kind == ChaosKind.AlteMaske) properties.verticalOffset = .04f;
            if (spec.Kind == ChaosKind.Pupsgranate || spec.Kind == ChaosKind.Konfettikanone || spec.Kind == ChaosKind.DiscoKugel) {
                properties.restingRotation = Vector3.zero;
                properties.verticalOffset = spec.Kind == ChaosKind.Pupsgranate ? .12f
                    : spec.Kind == ChaosKind.Konfettikanone ? .21f : .16f;
            }
            // Quietschei gets .11, while Aktenkoffer and MiniFernseher share .13.
            if (spec.Kind == ChaosKind.Quietschei || spec.Kind == ChaosKind.Aktenkoffer || spec.Kind == ChaosKind.MiniFernseher) {
                properties.restingRotation = Vector3.zero;
                properties.verticalOffset = spec.Kind == ChaosKind.Quietschei ? .11f : .13f;
            }
            // Grab and drop use the same clip.
            properties.grabSFX = ChaosPresentation.Clink;
            properties.dropSFX = properties.grabSFX;
            // Index 1 must stay the spec description, because RuntimeAssetProbe checks toolTips[1]
            // against it.
            properties.toolTips = new[] { "Benutzen : Hauptaktion", spec.Description };

            var chaos = prefab.AddComponent<ChaosItem>();
            chaos.Kind = spec.Kind;
            chaos.itemProperties = properties;
            chaos.grabbable = true;
            chaos.grabbableToEnemies = true;
            chaos.propBody = body;
            chaos.propColliders = new Collider[] { collider };
            // The first MeshRenderer found under the generated visual becomes the item's main
            // renderer.
            chaos.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>();
            chaos.originalScale = Vector3.one;

            // The child is parented with worldPositionStays false, so it sits at the prefab
            // origin. It has a 0.25 trigger cube and is readable from 0 to 18 units with line of
            // sight.
            var scanObject = new GameObject("ScanNode") { layer = 22 };
            scanObject.transform.SetParent(prefab.transform, false);
            var scanCollider = scanObject.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = Vector3.one * .25f;
            var scan = scanObject.AddComponent<ScanNodeProperties>();
            scan.headerText = spec.Name;
            scan.subText = spec.Description;
            scan.nodeType = 0;
            scan.minRange = 0;
            scan.maxRange = 18;
            scan.requiresLineOfSight = true;

            // A read-only terminal info page: buyItemIndex -1, zero cost and no confirmation.
            // RuntimeAssetProbe checks exactly these values.
            var info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "VideoChaos_Info_" + spec.Kind;
            info.displayText = ChaosHelp.Info(spec);
            info.clearPreviousText = true;
            info.maxCharactersToType = 50;
            info.buyItemIndex = -1;
            info.itemCost = 0;
            info.isConfirmationNode = false;
            // No buy or confirmation nodes are passed; only the info node is supplied.
            Items.RegisterShopItem(properties, null, null, info, spec.Price);
            ItemPrefabs.Add(spec.Kind, prefab);
        }

        /// <summary>
        /// Builds one enemy prefab. natural selects between the summoned path, which ends in
        /// CreaturePrefabs, and the natural-spawn path, which ends in NaturalSpawns. The two paths
        /// use different prefab names, so the same kind can be registered on both.
        /// </summary>
        static void BuildCreature(CreatureKind kind, bool natural = false) {
            var prefab = NetworkPrefabs.CreateNetworkPrefab((natural ? "ZenbeTia.VideoChaos.Natural." : "ZenbeTia.VideoChaos.Creature.") + kind + ".v1");
            prefab.layer = 19; // Enemies
            ChaosVisuals.Creature(kind, prefab.transform);
            // Added disabled, and sized below from the same per-kind body dimensions that the
            // hitbox and scan node use.
            var agent = prefab.AddComponent<NavMeshAgent>();
            agent.enabled = false;

            var creature = prefab.AddComponent<ChaosCreature>();
            creature.Kind = kind;
            creature.NaturalSpawn = natural;
            creature.agent = agent;
            agent.radius = ChaosCreature.BodyRadius(kind);
            agent.height = ChaosCreature.BodyHeight(kind);
            agent.baseOffset = 0;
            // First-pass HP and name. Any kind not named in the chain on the next line falls back
            // to "Hoehlenkaninchen".
            creature.enemyHP = kind == CreatureKind.Kistenbeisser || kind == CreatureKind.Maskenmann ? 4 : 3;

            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = kind == CreatureKind.Maskenmann ? "Maskenmann" : kind == CreatureKind.Schrottwichtel ? "Schrottwichtel" : kind == CreatureKind.Kistenbeisser ? "Kistenbeisser" : "Hoehlenkaninchen";
            // For kinds Summons.Novel accepts, name and HP are overwritten. For example,
            // Zollwaechter starts at 3 HP and the fallback name, and would end at 5 HP with
            // Summons.Name(kind).
            if (Summons.Novel(kind)) {
                type.enemyName = Summons.Name(kind);
                creature.enemyHP = kind == CreatureKind.Flimmerkasten ? 4 : kind == CreatureKind.Zollwaechter ? 5 : 3;
            }
            type.enemyPrefab = prefab;
            type.canDie = true;
            type.canBeStunned = true;
            type.stunTimeMultiplier = 1;
            type.stunSFX = ChaosPresentation.Clink;
            type.hitBodySFX = ChaosPresentation.Clink;
            type.PowerLevel = 0;
            // The creature and its EnemyType point at each other: type.enemyPrefab is this prefab
            // and creature.enemyType is this type.
            creature.enemyType = type;

            // An actual EnemyAICollisionDetect lets the game's weapons register
            // hits on this creature.
            var damageObject = new GameObject("NativeEnemyHitbox") { layer = 19 };
            damageObject.transform.SetParent(prefab.transform, false);
            var damage = damageObject.AddComponent<CapsuleCollider>();
            // The capsule is slightly larger than the body. Centering it at half its height puts
            // its bottom at the prefab pivot: a body height of 1.0 gives height 1.05, center
            // 0.525, spanning 0 to 1.05.
            damage.radius = ChaosCreature.BodyRadius(kind) + 0.02f;
            damage.height = ChaosCreature.BodyHeight(kind) + 0.05f;
            damage.center = Vector3.up * (damage.height * 0.5f);
            damage.isTrigger = true;
            var detect = damageObject.AddComponent<EnemyAICollisionDetect>();
            // References to the creature on this child are remapped by Instantiate, and the probe
            // verifies that clones point at themselves.
            detect.mainScript = creature;
            detect.alwaysAllowHitting = true;
            detect.onlyCollideWhenGrounded = false;
            // The same child also carries the noise relay, bound to the same creature.
            damageObject.AddComponent<ChaosNoiseRelay>().Actor = creature;

            var scanObject = new GameObject("CreatureScanNode") { layer = 22 };
            scanObject.transform.SetParent(prefab.transform, false);
            // Placed at 55% of the body height with a 0.25 trigger sphere, readable from 0 to 16
            // units with line of sight.
            scanObject.transform.localPosition = Vector3.up * (ChaosCreature.BodyHeight(kind) * .55f);
            var collider = scanObject.AddComponent<SphereCollider>();
            collider.radius = .25f;
            collider.isTrigger = true;
            var scan = scanObject.AddComponent<ScanNodeProperties>();
            scan.headerText = type.enemyName;
            // Default hint texts for the first kinds; the four lines below overwrite them for
            // their kinds.
            scan.subText = kind == CreatureKind.Schrottwichtel
                ? "Traegt losen Scrap davon. Treffer lassen die Beute fallen."
                : kind == CreatureKind.Kistenbeisser ? "Achtung: Die Kiste beisst!" : "Auf Abstand ruhig. Vorsicht vor dem Sprung!";
            if (kind == CreatureKind.Maskenmann) scan.subText = "Er bewegt sich, wenn ihn niemand ansieht.";
            if (kind == CreatureKind.Entenwaechter) scan.subText = "Folgt echtem Laerm. Ruhe beruhigt den Waechter.";
            if (kind == CreatureKind.Zollwaechter) scan.subText = "Jagt sichtbare Scrap-Traeger. Lose Beute lenkt ihn ab.";
            if (kind == CreatureKind.Flimmerkasten) scan.subText = "Taschenlampenstrahlen treiben ihn zurueck. Waende blockieren Licht.";
            scan.nodeType = 1;
            scan.minRange = 0;
            scan.maxRange = 16;
            scan.requiresLineOfSight = true;
            // Natural variants are prepared and registered with NaturalSpawns and then return
            // early. They are never added to CreaturePrefabs, so the asset probe's creature loop
            // does not see them.
            if (natural) {
                NaturalSpawns.Prepare(kind, type);
                NaturalSpawns.Register(kind, type);
                return;
            }
            CreaturePrefabs.Add(kind, prefab);
        }
    }

    // Diagnostic check: every registered item and creature prefab is cloned under
    // an inactive root and validated; item icons are written out as PNG files.
    public sealed class RuntimeAssetProbe : MonoBehaviour {
        /// <summary>
        /// Runs once: the finally block destroys the probe component along with every clone it
        /// made.
        /// </summary>
        public void Start() {
            var root = new GameObject("VideoChaos_QA_InactiveClones");
            // Clones are created under an inactive root, so they are not active in the hierarchy
            // while they are first inspected.
            root.SetActive(false);
            int checks = 0;
            // Counts each passed check and throws with the check's label on the first failure. The
            // catch below logs it and the remaining checks are skipped.
            void Check(bool ok, string name) { if (!ok) throw new InvalidOperationException(name); checks++; }
            var clones = new List<GameObject>();
            try {
                // Icons are written under the BepInEx root in a qa-icons folder, overwriting any
                // earlier PNG of the same name.
                string iconDirectory = Path.Combine(BepInEx.Paths.BepInExRootPath, "qa-icons");
                Directory.CreateDirectory(iconDirectory);
                foreach (var entry in Plugin.ItemPrefabs) {
                    var original = entry.Value.GetComponent<ChaosItem>();
                    var icon = original.itemProperties.itemIcon;
                    var spec = ChaosCatalog.Get(entry.Key);
                    // Single throws if the item has no matching shop entry or more than one, which
                    // also ends up as a logged failure.
                    var shop = Items.shopItems.Single(s => s.origItem == original.itemProperties);
                    Check(shop.itemInfo != null && shop.itemInfo.displayText.Contains(spec.Name)
                        && shop.itemInfo.buyItemIndex == -1 && !shop.itemInfo.isConfirmationNode
                        && shop.itemInfo.itemCost == 0 && shop.itemInfo.clearPreviousText
                        && original.itemProperties.toolTips[1] == spec.Description
                        && ChaosHelp.Hud(entry.Key).All(t => t.Length <= 50),
                        entry.Key + " real shop INFO is linked, read-only and keeps full bot metadata alongside short HUD hints");
                    // The icon must be 128 by 128 and contain both fully transparent and fully
                    // opaque pixels.
                    Check(icon != null && icon.rect.width == 128 && icon.rect.height == 128,
                        entry.Key + " native sprite dimensions");
                    var pixels = icon.texture.GetPixels32();
                    Check(pixels.Any(p => p.a == 0) && pixels.Any(p => p.a == 255),
                        entry.Key + " icon has visible pixels and transparent background");
                    File.WriteAllBytes(Path.Combine(iconDirectory, entry.Key + ".png"), icon.texture.EncodeToPNG());

                    // The clone must keep the shared Item asset, its kind, and a spawnPrefab that
                    // still points at the original prefab.
                    var clone = Instantiate(entry.Value, root.transform);
                    clones.Add(clone);
                    var live = clone.GetComponent<ChaosItem>();
                    var net = clone.GetComponent<Unity.Netcode.NetworkObject>();
                    Check(live.Kind == entry.Key && live.itemProperties == original.itemProperties
                        && live.itemProperties.spawnPrefab == entry.Value,
                        entry.Key + " clone preserves native item asset and kind");
                    Check(net != null && !net.AutoObjectParentSync && net.DontDestroyWithOwner && clone.activeSelf,
                        entry.Key + " clone retains native cargo-compatible network flags");
                    Plugin.Log.LogInfo("RuntimeAssetQA clone " + entry.Key + ": hideFlags=" + clone.hideFlags
                        + "; activeSelf=" + clone.activeSelf + "; asset=" + live.itemProperties.name);
                    // The component is disabled before detaching, because moving the clone off the
                    // inactive root makes it active in the hierarchy.
                    live.enabled = false;
                    clone.transform.SetParent(null, true);
                    // FindObjectsOfType only returns components on active objects, which is why
                    // the clone is detached first and moved back under the root afterwards.
                    Check(clone.hideFlags == HideFlags.None
                        && Array.IndexOf(UnityEngine.Object.FindObjectsOfType<ChaosItem>(), live) >= 0,
                        entry.Key + " live clone leaves prefab hide flags and is discoverable by normal game queries");
                    clone.transform.SetParent(root.transform, true);
                }
                foreach (var entry in Plugin.CreaturePrefabs) {
                    // Each summoned creature is cloned and checked for its metadata, its hit and
                    // hearing references, and its scan node.
                    var clone = Instantiate(entry.Value, root.transform);
                    clones.Add(clone);
                    var live = clone.GetComponent<ChaosCreature>();
                    var hit = clone.GetComponentInChildren<EnemyAICollisionDetect>(true);
                    var noise = clone.GetComponentInChildren<ChaosNoiseRelay>(true);
                    Check(live.Kind == entry.Key && live.enemyHP > 0 && live.enemyType != null && live.enemyType.canDie,
                        entry.Key + " clone retains native enemy metadata");
                    Check(hit != null && hit.mainScript == live && noise != null && noise.Actor == live,
                        entry.Key + " cloned hit and hearing references point at the clone, never the inert prefab");
                    var scan = clone.GetComponentInChildren<ScanNodeProperties>(true);
                    Check(scan != null && scan.headerText == live.enemyType.enemyName && scan.nodeType == 1 && scan.requiresLineOfSight,
                        entry.Key + " native scanner uses the actual creature name and line-of-sight rule");
                    live.enabled = false;
                    clone.transform.SetParent(null, true);
                    Check(clone.hideFlags == HideFlags.None
                        && Array.IndexOf(UnityEngine.Object.FindObjectsOfType<ChaosCreature>(), live) >= 0,
                        entry.Key + " live clone is visible to native enemy discovery");
                    // The creature clone is deactivated here instead of being reparented.
                    clone.SetActive(false);
                }
                Plugin.Log.LogInfo("RuntimeAssetQA PASS: " + checks
                    + " actual Unity clone/icon checks; no host/network/save created.");
            }
            catch (Exception error) { Plugin.Log.LogError("RuntimeAssetQA FAIL: " + error); }
            finally {
                // Each clone is destroyed separately; the null check skips any that are already
                // gone. Destroying the root and this component then ends the probe.
                foreach (var clone in clones) if (clone != null) Destroy(clone);
                Destroy(root);
                Destroy(this);
            }
        }
    }
}
