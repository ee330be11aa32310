/*
 * Runs one networked creature on top of the game's EnemyAI base. The host decides behaviour each
 * frame in HostTick, which hands off to NovelTick for kinds that Summons.Novel selects, to
 * GoblinTick for the Schrottwichtel, and to CreatureBrain for the rest. Clients skip that logic
 * and ease toward the poses and phases that Apply reads from ChaosNet packets. Both sides share
 * the movement helpers: a NavMeshAgent plans paths but never moves the transform, and Move, Walk
 * and Gravity push the body through collision sweeps. Setup is lazy and repeatable through
 * Initialize, and the host rebroadcasts state every 0.1 s and again on each phase change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace VideoChaos;

public sealed class ChaosCreature : EnemyAI
{
    /// <summary>
    /// Scratch hit buffer handed to ChaosCollision.Sweep on every Move, so each step reuses the
    /// same 24 slots instead of a fresh array.
    /// </summary>
    private readonly RaycastHit[] sweeps = new RaycastHit[24];
    /// <summary>
    /// Maps a packed key of player id and hit id to the realtime of the last accepted hit; HitEnemy
    /// reads it to drop repeats and trims it once it holds 64 entries.
    /// </summary>
    private readonly Dictionary<long, float> hits = new Dictionary<long, float>();
    /// <summary>
    /// Every transform under the visual, keyed by its name; with duplicate names the last one
    /// visited wins, because Initialize assigns by index. Animate, AnimateNovel, CarryAnchor and
    /// the eye lookup all read from it.
    /// </summary>
    private readonly Dictionary<string, Transform> joints =
        new Dictionary<string, Transform>();
    /// <summary>
    /// Reused line-of-sight buffer, resized when the player list changes length; after
    /// SensePlayers, only the first entries up to its returned count belong to that call.
    /// </summary>
    internal PlayerControllerB[] SensedPlayers { get; private set; } =
        Array.Empty<PlayerControllerB>();

    /// <summary>
    /// Chooses size, speed, damage, warning cue, sense widths and which AI path HostTick runs.
    /// </summary>
    public CreatureKind Kind;
    /// <summary>
    /// Item currently carried; while set, GoblinTick stays in its carry branch, Walk uses the
    /// faster goblin speed and Animate holds both arms at -55 degrees.
    /// </summary>
    internal GrabbableObject Loot;
    /// <summary>
    /// Both policies are built in Initialize for every kind; one drives movement, but HitEnemy and
    /// KillEnemy update both.
    /// </summary>
    private CreatureBrain brain;
    private NovelEnemyPolicy novel;
    /// <summary>
    /// Phase as last received from the host; Phase returns it on clients.
    /// </summary>
    private CreaturePhase remotePhase;
    /// <summary>
    /// Host-side phase for the Schrottwichtel, which CreatureBrain does not drive; written by
    /// GoblinTick, HitEnemy and KillEnemy.
    /// </summary>
    private CreaturePhase goblinPhase;
    private GrabbableObject lootTarget;
    /// <summary>
    /// Object recently dropped or given up on, skipped by the loot search until ignoreUntil.
    /// </summary>
    private GrabbableObject ignoredLoot;
    /// <summary>
    /// Goblin timers, all compared against Time.time: search and grab throttles, carry deadline and
    /// rest after a release.
    /// </summary>
    private float nextLootSearch, nextGrabAttempt, carryUntil, restUntil;
    /// <summary>
    /// targetSince and targetStart mark when and where the goblin committed to a target; they drive
    /// the six-second give-up rule.
    /// </summary>
    private float targetSince, ignoreUntil;
    private Vector3 fleeDestination, targetStart;
    /// <summary>
    /// Excludes this creature's own colliders, root and children, from the movement sweep so it
    /// does not collide with itself.
    /// </summary>
    private Func<Collider, bool> ignoreBody;
    private Transform visual;
    /// <summary>
    /// known is the last sensed target or noise point; pose is the client's interpolation goal;
    /// lastPosition feeds Animate's speed estimate; dash is the fixed lunge direction.
    /// </summary>
    private Vector3 known, pose, lastPosition, dash;
    private Quaternion rotation;
    /// <summary>
    /// vertical is upward speed in metres per second used by Gravity; gait is the running phase
    /// angle for leg swing.
    /// </summary>
    private float interestUntil, nextSense, nextPath, nextNav, nextSend, vertical,
        gait;
    private float phaseAt, nextGaze;
    /// <summary>
    /// Last gaze result; refreshed only for the Maskenmann, so other kinds pass false to the brain.
    /// </summary>
    private bool observed;
    private bool initialized, enrolled, havePose;

    /// <summary>
    /// Set for creatures placed by the natural spawner; these take isOutside from their enemy type
    /// and carry a spawn budget that must be refunded.
    /// </summary>
    public bool NaturalSpawn;
    /// <summary>
    /// True while this creature holds one budget unit for naturalBudgetRound; ReleaseNaturalBudget
    /// clears it so the refund happens once.
    /// </summary>
    private bool naturalBudgetCharged;
    private RoundManager naturalBudgetRound;

    /// <summary>
    /// The host reads its own state, the goblin phase or LocalPhase, while clients read the phase
    /// last sent to them.
    /// </summary>
    internal CreaturePhase Phase => IsServer
        ? Kind == CreatureKind.Schrottwichtel ? goblinPhase : LocalPhase
        : remotePhase;
    private CreaturePhase LocalPhase => Summons.Novel(Kind)
        ? novel.Phase : brain.Phase;
    /// <summary>
    /// Returns null when the visual has no joint named carryAnchor; DropFloor and EmergencyDrop
    /// handle that case.
    /// </summary>
    internal Transform CarryAnchor => joints.TryGetValue("carryAnchor", out var anchor)
        ? anchor : null;
    /// <summary>
    /// Zero until KillEnemy sets it four seconds ahead; HostTick despawns the body once Time.time
    /// passes it.
    /// </summary>
    internal float DespawnAt { get; private set; }

    /// <summary>
    /// Returns how many visible players were written to the front of SensedPlayers, or 0 when there
    /// is no round or no eye yet.
    /// </summary>
    internal int SensePlayers(float width, int range, float proximity)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || eye == null) return 0;
        if (SensedPlayers.Length != players.Length)
            SensedPlayers = new PlayerControllerB[players.Length];
        return GetAllPlayersInLineOfSightNonAlloc(
            SensedPlayers, width, range, eye, proximity, WorldMask);
    }

    /// <summary>
    /// Kinds not listed fall through to 0.23 m; the values size both the NavMeshAgent and the
    /// collision sweep.
    /// </summary>
    internal static float BodyRadius(CreatureKind kind) =>
        kind == CreatureKind.Flimmerkasten ? 0.34f
        : kind == CreatureKind.Zollwaechter ? 0.32f
        : kind == CreatureKind.Entenwaechter ? 0.37f
        : kind == CreatureKind.Maskenmann ? 0.26f
        : kind == CreatureKind.Kistenbeisser ? 0.31f
        : 0.23f;

    /// <summary>
    /// Kinds not listed fall through to 0.7 m; the Schrottwichtel gets its own height here but the
    /// default radius above.
    /// </summary>
    internal static float BodyHeight(CreatureKind kind) =>
        kind == CreatureKind.Flimmerkasten ? 1.35f
        : kind == CreatureKind.Zollwaechter ? 1.7f
        : kind == CreatureKind.Entenwaechter ? 0.86f
        : kind == CreatureKind.Maskenmann ? 1.85f
        : kind == CreatureKind.Schrottwichtel ? 1.05f
        : kind == CreatureKind.Kistenbeisser ? 0.8f
        : 0.7f;

    private float Radius => BodyRadius(Kind);
    private float Height => BodyHeight(Kind);
    /// <summary>
    /// Falls back to a mask built from layer names when no StartOfRound exists.
    /// </summary>
    private int WorldMask => StartOfRound.Instance != null
        ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
        : LayerMask.GetMask("Default", "Room", "Colliders");

    public override void Awake()
    {
        gameObject.hideFlags = HideFlags.None;
        // Base setup is skipped when no RoundManager exists yet.
        if (RoundManager.Instance != null) base.Awake();
    }

    /// <summary>
    /// Idempotent setup guarded by initialized; Start, OnNetworkSpawn, Update, Apply, HitEnemy and
    /// KillEnemy all call it, so whichever runs first configures the creature.
    /// </summary>
    private void Initialize()
    {
        if (initialized) return;
        initialized = true;
        brain = new CreatureBrain(Kind);
        novel = new NovelEnemyPolicy(Kind);
        ignoreBody = c => c.transform == transform || c.transform.IsChildOf(transform);
        thisNetworkObject = GetComponent<NetworkObject>();
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        // The agent starts disabled and is turned on by EnsureNav only after the body is found
        // standing on the mesh.
        agent.enabled = false;
        agent.radius = Radius;
        agent.height = Height;
        agent.baseOffset = 0f;
        agent.acceleration = 20f;
        agent.angularSpeed = 440f;
        agent.stoppingDistance = Kind == CreatureKind.Schrottwichtel ? 0.5f : 0.7f;
        // The agent only plans: Walk moves the transform itself and writes agent.nextPosition back
        // each frame.
        agent.updatePosition = false;
        agent.updateRotation = false;
        path1 = new NavMeshPath();
        agentMask = -1;
        removedPowerLevel = true;
        // Natural spawns take their side from the enemy type here as well as in AdoptNaturalSpawn.
        if (NaturalSpawn) isOutside = enemyType.isOutsideEnemy;
        enemyBehaviourStates ??= Array.Empty<EnemyBehaviourState>();
        ventAnimationFinished = true;
        exitVentAnimationTime = 0f;
        stunNormalizedTimer = -1f;
        postStunInvincibilityTimer = -1f;
        // Host claims ownership index 0; clients mark it unknown.
        currentOwnershipOnThisClient = IsServer ? 0 : -1;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        // Reuses a prebuilt visual child if present, otherwise ChaosVisuals builds one for this
        // kind.
        visual = transform.Find("CreatureVisual");
        if (visual == null)
            visual = ChaosVisuals.Creature(Kind, transform).transform;
        // The loop variable shadows the transform property inside this loop only.
        foreach (var transform in visual.GetComponentsInChildren<Transform>(true))
            joints[transform.name] = transform;
        // Creatures without an eye joint sense and are sensed from their root position.
        eye = joints.TryGetValue("eye", out var eyePoint) ? eyePoint : transform;
        meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // An AudioSource is added if none exists; SFX and voice then share this one source.
        if (creatureVoice == null)
            creatureVoice = gameObject.AddComponent<AudioSource>();
        creatureVoice.playOnAwake = false;
        creatureVoice.spatialBlend = 1f;
        creatureVoice.minDistance = 1f;
        creatureVoice.maxDistance = 24f;
        creatureSFX = creatureVoice;
        // Seeding pose and lastPosition with the spawn point keeps the first interpolation and the
        // first speed estimate from starting at the world origin.
        pose = lastPosition = transform.position;
        rotation = transform.rotation;
    }

    /// <summary>
    /// Needs a RoundManager and a spawned network object; the Contains check stops duplicate list
    /// entries, and each successful enrol takes the next value of numberOfEnemiesInScene as its
    /// index.
    /// </summary>
    private void Enroll()
    {
        var round = RoundManager.Instance;
        if (enrolled || round == null || !IsSpawned) return;
        if (!round.SpawnedEnemies.Contains(this)) round.SpawnedEnemies.Add(this);
        thisEnemyIndex = round.numberOfEnemiesInScene++;
        enrolled = true;
    }

    /// <summary>
    /// Removes the creature from the round's list so that list no longer holds it.
    /// </summary>
    private void Unenroll()
    {
        RoundManager.Instance?.SpawnedEnemies?.Remove(this);
        enrolled = false;
    }

    public override void Start()
    {
        Initialize();
        Enroll();
    }

    /// <summary>
    /// Natural spawns on the host skip enrolling here; Update's Enroll call picks them up on a
    /// later frame.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Initialize();
        AdoptNaturalSpawn();
        if (!NaturalSpawn || !IsServer) Enroll();
        ChaosNet.Register(this);
        // The host announces the new creature at once with the change flag set.
        if (IsServer) ChaosNet.CreatureChanged(this, true);
    }

    /// <summary>
    /// The budget is refunded and any carried item dropped before unregistering from ChaosNet and
    /// letting the base despawn.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        ReleaseNaturalBudget();
        EmergencyDrop();
        Unenroll();
        if (agent != null) agent.enabled = false;
        ChaosNet.Unregister(this);
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Repeats the despawn cleanup because destruction can happen without a network despawn;
        // the budget flag and the Loot null checks keep it from acting twice.
        ReleaseNaturalBudget();
        EmergencyDrop();
        Unenroll();
        removedPowerLevel = true;
        inSpecialAnimationWithPlayer = null;
        try
        {
            base.OnDestroy();
        }
        // Base cleanup can fail once the round manager is gone.
        catch (NullReferenceException) when (RoundManager.Instance == null)
        {
        }
    }

    /// <summary>
    /// Runs on host and clients: timers and ship state update locally, then the host thinks while
    /// clients interpolate, and both resolve carrying and animate.
    /// </summary>
    public override void Update()
    {
        Initialize();
        if (!IsSpawned) return;
        Enroll();
        // A frame hitch of 0.5 s is treated as 0.08 s, so movement, gravity and timers advance at
        // most 80 ms per frame.
        var dt = Mathf.Clamp(Time.deltaTime, 0f, 0.08f);
        timeSinceSpawn += dt;
        var shipBounds = StartOfRound.Instance?.shipBounds;
        if (shipBounds != null) isInsidePlayerShip = shipBounds.bounds.Contains(transform.position);
        // Stun timers count down while above -1 and so come to rest just below it.
        if (stunNormalizedTimer > -1f) stunNormalizedTimer -= dt;
        if (postStunInvincibilityTimer > -1f) postStunInvincibilityTimer -= dt;
        if (IsServer) HostTick(dt);
        else if (havePose)
        {
            // Frame-rate independent smoothing: at 60 fps, blend is 1 - e^-0.3, about 0.26 of the
            // remaining gap per frame.
            var blend = 1f - Mathf.Exp(-dt * 18f);
            transform.position = Vector3.Lerp(transform.position, pose, blend);
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, blend);
        }
        // Carry resolution and animation run on every peer so the held item and limbs look the
        // same everywhere.
        ChaosNet.ResolveCarry(this);
        Animate(dt);
    }

    private void HostTick(float dt)
    {
        var round = StartOfRound.Instance;
        // While the ship leaves or the firing cutscene plays, the host neither moves the creature
        // nor sends updates.
        if (round == null || RoundManager.Instance == null ||
            round.shipIsLeaving || round.firingPlayersCutsceneRunning) return;
        // Dead bodies still fall, then despawn once DespawnAt passes; the guard on zero waits for
        // KillEnemy to set it.
        if (isEnemyDead)
        {
            Gravity(dt);
            if (DespawnAt > 0f && Time.time >= DespawnAt) NetworkObject.Despawn();
            return;
        }
        // Novel and goblin kinds return early because their own ticks handle the 0.1 s broadcast.
        if (Summons.Novel(Kind))
        {
            NovelTick(dt);
            return;
        }
        if (Kind == CreatureKind.Schrottwichtel)
        {
            GoblinTick(dt);
            if (Time.time >= nextSend)
            {
                nextSend = Time.time + 0.1f;
                ChaosNet.CreatureChanged(this, false);
            }
            return;
        }
        var before = brain.Phase;
        // A stun interrupts the brain and halts the body; gravity still applies.
        if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0)
        {
            brain.Interrupt(Time.time);
            Stop();
            Gravity(dt);
        }
        else
        {
            // Senses five times a second: targetPlayer becomes the nearest live, controlled player
            // inside a 110 degree, 18 m sight check, or null.
            if (Time.time >= nextSense)
            {
                nextSense = Time.time + 0.2f;
                targetPlayer = null;
                var best = float.PositiveInfinity;
                var sensed = SensePlayers(110f, 18, 1.2f);
                for (var i = 0; i < sensed; i++)
                {
                    var player = SensedPlayers[i];
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                        continue;
                    var distance = Vector3.Distance(transform.position, player.transform.position);
                    if (distance < best) { best = distance; targetPlayer = player; }
                }
                if (targetPlayer != null)
                {
                    known = targetPlayer.transform.position;
                    // Interest is renewed for three seconds if the kind is Kistenbeisser, the
                    // player is within 4 m, or the brain is already past Idle.
                    if (Kind == CreatureKind.Kistenbeisser || best <= 4f || brain.Phase != CreaturePhase.Idle)
                        interestUntil = Time.time + 3f;
                }
            }
            var visible = targetPlayer != null && !targetPlayer.isPlayerDead;
            // Only the Maskenmann runs the gaze check, about twelve times a second.
            if (Kind == CreatureKind.Maskenmann && Time.time >= nextGaze)
            {
                nextGaze = Time.time + 0.08f;
                observed = Watched();
            }
            // The brain gets sight, distance to the last known position, whether interest is still
            // live, and the gaze result.
            brain.Tick(Time.time, visible, Vector3.Distance(transform.position, known),
                Time.time < interestUntil, observed);
            if (brain.Phase != before)
            {
                phaseAt = Time.time;
                // Face with dt of 1 gives a slerp factor of 1 - e^-12, effectively an instant turn
                // toward the target.
                if (brain.Phase == CreaturePhase.Warning) { Stop(); Face(known - transform.position, 1f); }
                // Freezing cancels any upward speed so the body stops rising at once.
                if (brain.Phase == CreaturePhase.Frozen) { Stop(); vertical = Mathf.Min(vertical, 0f); }
                if (brain.Phase == CreaturePhase.Lunging)
                {
                    // The lunge direction is fixed once, on entry, from the flattened offset to
                    // the last known position; a near-zero offset falls back to facing forward.
                    dash = known - transform.position; dash.y = 0f;
                    dash = dash.sqrMagnitude > 0.001f ? dash.normalized : transform.forward;
                    // Initial hop speed: the Hoehlenkaninchen leaps at 3.8, the Maskenmann slides
                    // flat, others hop at 1.8.
                    vertical = Kind == CreatureKind.Hoehlenkaninchen ? 3.8f
                        : Kind == CreatureKind.Maskenmann ? 0f : 1.8f;
                    Stop();
                }
                // Phase changes are sent with the flag true; the periodic send below passes false.
                ChaosNet.CreatureChanged(this, true);
            }
            if (brain.Phase == CreaturePhase.Hunting)
                Walk(known, dt);
            else if (brain.Phase == CreaturePhase.Lunging)
            {
                // Lunges ignore the navmesh and slide straight along dash at a per-kind speed,
                // checking for a bite every frame.
                Move(dash * (Kind == CreatureKind.Hoehlenkaninchen ? 7f
                    : Kind == CreatureKind.Maskenmann ? 4.5f : 5.5f) * dt);
                Face(dash, dt);
                TryContact();
            }
            else Stop();
            Gravity(dt);
        }
        // Position and state go out at most every 0.1 s, about ten times a second.
        if (Time.time >= nextSend)
        {
            nextSend = Time.time + 0.1f;
            ChaosNet.CreatureChanged(this, false);
        }
    }

    // The two checks below test the eye and the body centre.
    private bool Watched() => WatchedBy(StartOfRound.Instance?.allPlayerScripts);

    /// <summary>
    /// Skips dead or uncontrolled players, those on the other side of the facility door and those
    /// without a camera; each camera tests against range 20 m and threshold 0.6 in
    /// CombatSight.Visible.
    /// </summary>
    internal bool WatchedBy(PlayerControllerB[] players)
    {
        if (players == null) return false;
        foreach (var player in players)
        {
            if (player == null || !player.isPlayerControlled ||
                player.isPlayerDead || player.isInsideFactory == isOutside ||
                player.gameplayCamera == null) continue;
            var camera = player.gameplayCamera.transform;
            if (CombatSight.Visible(Physics.defaultPhysicsScene, camera.position,
                        camera.forward, eye.position, 20f, 0.6f, WorldMask) ||
                CombatSight.Visible(Physics.defaultPhysicsScene, camera.position,
                        camera.forward, transform.position +
                        Vector3.up * 1.05f, 20f, 0.6f, WorldMask))
                return true;
        }
        return false;
    }

    // ---------- goblin: scatter, scavenge, store, flee ----------

    private void GoblinTick(float dt)
    {
        // Stun or a rest period puts the goblin in Recovering and makes it let go of any loot.
        var before = goblinPhase;
        if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0 || Time.time < restUntil)
        {
            if (Loot != null) ReleaseLoot();
            goblinPhase = CreaturePhase.Recovering;
            Stop();
            Gravity(dt);
        }
        else if (Loot != null)
        {
            // Loot that was despawned, taken by a player or moved off the
            // carry anchor is released at once.
            if (!Loot.IsSpawned || EnemyLoot.PlayerHolding(Loot) ||
                Loot.parentObject != CarryAnchor)
            {
                // A forced release skips the ignore window that ReleaseLoot sets and rests two
                // seconds.
                ChaosNet.ReleaseLoot(this, true);
                restUntil = Time.time + 2f;
                goblinPhase = CreaturePhase.Idle;
                Stop();
            }
            else if (Time.time >= carryUntil)
            {
                // Carry time ran out: the normal release marks the item ignored for 12 s and rests
                // three seconds.
                ReleaseLoot();
                restUntil = Time.time + 3f;
                goblinPhase = CreaturePhase.Idle;
                Stop();
            }
            else
            {
                goblinPhase = CreaturePhase.Fleeing;
                if (Time.time >= nextSense)
                {
                    // While fleeing, the goblin picks a new escape point once a second from the
                    // nearest player within 8 m that it can see in a 180 degree, 10 m check with a
                    // clear line to the body.
                    nextSense = Time.time + 1f;
                    PlayerControllerB nearest = null;
                    var best = 8f;
                    var sensed = SensePlayers(180f, 10, 8f);
                    for (var i = 0; i < sensed; i++)
                    {
                        var player = SensedPlayers[i];
                        if (player == null || !player.isPlayerControlled ||
                            player.isPlayerDead || player.isInsideFactory == isOutside)
                            continue;
                        var distance = Vector3.Distance(transform.position,
                            player.transform.position);
                        if (distance >= best) continue;
                        if (Physics.Linecast(eye.position,
                                player.transform.position + Vector3.up * 0.5f, WorldMask,
                                QueryTriggerInteraction.Ignore)) continue;
                        best = distance;
                        nearest = player;
                    }
                    // With no one in sight, the goblin keeps running the way it faces.
                    Vector3 away = nearest != null
                        ? transform.position - nearest.transform.position
                        : transform.forward;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = transform.forward;
                    var destination = transform.position + away.normalized * 5f;
                    // The 5 m escape point is snapped to the navmesh within 2 m, but only if the
                    // snapped point sits within 1 m of the goblin's height; otherwise the raw
                    // point is kept.
                    fleeDestination = NavMesh.SamplePosition(destination,
                        out var hit, 2f, -1) &&
                        Mathf.Abs(hit.position.y - transform.position.y) < 1f
                            ? hit.position : destination;
                }
                Walk(fleeDestination, dt);
                Gravity(dt);
            }
        }
        else
        {
            if (Time.time >= nextLootSearch)
            {
                // Searches every 0.8 s for the nearest loose, spawned item within 18 m on the
                // goblin's side, outside the ship and elevator, skipping the ignored item until
                // its window ends.
                nextLootSearch = Time.time + 0.8f;
                // Repeatedly picking the same loose object while standing still
                // is retried for a little while, then cooled off. Moving or
                // choosing another object clears the window.
                lootTarget = Object.FindObjectsOfType<GrabbableObject>()
                    .Where(g => g != null && g.IsSpawned && EnemyLoot.Loose(g)
                        && !g.isInShipRoom && !g.isInElevator && g.isInFactory != isOutside &&
                        (g != ignoredLoot || Time.time >= ignoreUntil) &&
                        Vector3.Distance(transform.position, g.transform.position) < 18f)
                    .OrderBy(g => Vector3.Distance(transform.position, g.transform.position))
                    .FirstOrDefault();
                // For example, a target chosen at t=10 while the goblin stays put keeps
                // targetSince at 10; with no grab by t=16 it is ignored for 12 s, but moving over
                // 0.5 m restarts the window at the next search.
                if (lootTarget != null && (targetSince <= 0f ||
                    Vector3.Distance(targetStart, transform.position) > 0.5f))
                {
                    targetSince = Time.time;
                    targetStart = transform.position;
                }
            }
            if (lootTarget != null && EnemyLoot.Loose(lootTarget) && lootTarget.IsSpawned)
            {
                goblinPhase = CreaturePhase.Hunting;
                Walk(lootTarget.transform.position, dt);
                var grabbed = false;
                // Grabs are tried within 0.9 m and at most every 0.8 s; ChaosNet.TakeLoot reports
                // whether the grab happened.
                if (Vector3.Distance(transform.position,
                        lootTarget.transform.position) <= 0.9f && Time.time >= nextGrabAttempt)
                {
                    nextGrabAttempt = Time.time + 0.8f;
                    grabbed = ChaosNet.TakeLoot(this, lootTarget);
                }
                if (grabbed)
                {
                    // A successful grab gives ten seconds of carrying before the timed release.
                    carryUntil = Time.time + 10f;
                    nextSense = 0f; // flee this very tick
                    lootTarget = null;
                    goblinPhase = CreaturePhase.Fleeing;
                }
                else if (Time.time - targetSince > 6f)
                {
                    // Abandoning a target after six seconds ignores it for 12 s and clears the
                    // window.
                    ignoredLoot = lootTarget;
                    ignoreUntil = Time.time + 12f;
                    lootTarget = null;
                    targetSince = 0f;
                    Stop();
                }
            }
            else
            {
                goblinPhase = CreaturePhase.Idle;
                Stop();
            }
            Gravity(dt);
        }
        // Phase changes are broadcast right away with the flag set; the periodic send happens in
        // HostTick.
        if (before != goblinPhase)
        {
            phaseAt = Time.time;
            ChaosNet.CreatureChanged(this, true);
        }
    }

    /// <summary>
    /// Normal release: the item is ignored for 12 s, ChaosNet releases it without the force flag,
    /// and the target and stuck window are cleared.
    /// </summary>
    internal void ReleaseLoot()
    {
        if (Loot == null) return;
        ignoredLoot = Loot;
        ignoreUntil = Time.time + 12f;
        ChaosNet.ReleaseLoot(this, false);
        lootTarget = null;
        targetSince = 0f;
    }

    /// <summary>
    /// Teardown path with no network call: the item is dropped to the floor only if it still hangs
    /// from the anchor and no player holds it; Loot is cleared either way.
    /// </summary>
    internal void EmergencyDrop()
    {
        if (Loot == null) return;
        if (Loot.parentObject == CarryAnchor && !EnemyLoot.PlayerHolding(Loot))
            EnemyLoot.Drop(Loot, CarryAnchor, Loot.transform.position,
                DropFloor(Loot), isOutside);
        Loot = null;
    }

    /// <summary>
    /// Casts 3 m down from 0.2 m above the anchor, or above a point 0.6 m up the body, and accepts
    /// a floor whose normal has y above 0.45; the item rests its vertical offset above the hit, at
    /// least 0.02 m, or 0.04 m without properties.
    /// </summary>
    internal Vector3 DropFloor(GrabbableObject item)
    {
        var aim = (CarryAnchor != null ? CarryAnchor.position
            : transform.position + Vector3.up * 0.6f) + Vector3.up * 0.2f;
        if (Physics.Raycast(aim, Vector3.down, out var hit, 3f, WorldMask,
                QueryTriggerInteraction.Ignore) && hit.normal.y > 0.45f)
            return hit.point + Vector3.up *
                Mathf.Max(0.02f, item.itemProperties?.verticalOffset ?? 0.04f);
        // Without a usable floor the item lands 0.1 m above the creature's feet.
        return transform.position + Vector3.up * 0.1f;
    }

    /// <summary>
    /// Checks every player on the creature's side; the first touching one ends the search whether
    /// or not the policy allows the bite, and a bite already landed this lunge stops the check.
    /// </summary>
    private void TryContact()
    {
        var novelKind = Summons.Novel(Kind);
        if ((novelKind ? novel.Bitten : brain.Bitten) ||
            StartOfRound.Instance?.allPlayerScripts == null) return;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
                player.isInsideFactory == isOutside || !Touching(player)) continue;
            // The Zollwaechter only bites players carrying scrap.
            if (Kind == CreatureKind.Zollwaechter &&
                !CarriesScrap(player, Object.FindObjectsOfType<GrabbableObject>())) continue;
            if (!(novelKind ? novel.TryBite() : brain.TryBite())) return;
            // Damage per kind: 6, 7, 5, 5, and 8 for the rest.
            ChaosNet.Bite(this, player, Kind == CreatureKind.Entenwaechter ? 6
                : Kind == CreatureKind.Zollwaechter ? 7
                : Kind == CreatureKind.Flimmerkasten ? 5
                : Kind == CreatureKind.Hoehlenkaninchen ? 5 : 8);
            return;
        }
    }

    /// <summary>
    /// Contact means within 1.1 m vertically, within 0.85 m on the ground plane for the
    /// Hoehlenkaninchen or 1.05 m for others, and with a clear line between the two bodies.
    /// </summary>
    internal bool Touching(PlayerControllerB player)
    {
        if (player == null || player.isPlayerDead) return false;
        var offset = player.transform.position - transform.position;
        if (Mathf.Abs(offset.y) > 1.1f) return false;
        offset.y = 0f;
        return offset.magnitude <= (Kind == CreatureKind.Hoehlenkaninchen ? 0.85f : 1.05f) &&
            !Physics.Linecast(transform.position + Vector3.up * 0.4f,
                player.transform.position + Vector3.up * 0.5f, WorldMask,
                QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Hearing radius is loudness times 20 m, capped at 24 m: loudness 0.5 is heard within 10 m,
    /// and anything below 0.15 is ignored.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness,
        int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!IsServer || !IsSpawned || isEnemyDead || noiseLoudness < 0.15f ||
            Vector3.Distance(transform.position, noisePosition) >
            Mathf.Min(24f, noiseLoudness * 20f)) return;
        // Among novel kinds only the Entenwaechter reacts to sound; it also records the noise
        // point its targeting depends on for four seconds.
        if (Summons.Novel(Kind) && Kind != CreatureKind.Entenwaechter) return;
        known = noisePosition;
        interestUntil = Time.time + 3f;
        if (Kind == CreatureKind.Entenwaechter)
        {
            noisePoint = noisePosition;
            noiseUntil = Time.time + 4f;
        }
    }

    /// <summary>
    /// Freezes the agent and syncs its simulated position to the body so it does not drift ahead;
    /// off the mesh there is nothing to stop.
    /// </summary>
    private void Stop()
    {
        if (agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.nextPosition = transform.position;
        }
    }

    /// <summary>
    /// Counts as carrying scrap if the held item, any inventory slot, or any item in the optional
    /// world list held or pocketed by this player is scrap.
    /// </summary>
    internal static bool CarriesScrap(PlayerControllerB player,
        GrabbableObject[] world = null)
    {
        if (player == null) return false;
        if (IsScrap(player.currentlyHeldObjectServer)) return true;
        if (player.ItemSlots != null && player.ItemSlots.Any(IsScrap)) return true;
        return world != null && world.Any(item => IsScrap(item) &&
            item.playerHeldBy == player && (item.isHeld || item.isPocketed));
    }
    internal static bool IsScrap(GrabbableObject item) =>
        item != null && item.itemProperties != null && item.itemProperties.isScrap;

    // ---------- novel creatures ----------

    private float noiseUntil, reviewUntil, nextReviewSearch;
    /// <summary>
    /// noisePoint is the duck's last heard sound; retreat is the Flimmerkasten's escape point from
    /// a light.
    /// </summary>
    private Vector3 noisePoint, retreat;
    private GrabbableObject reviewTarget;
    /// <summary>
    /// Keyed by NetworkObjectId so an item is not re-reviewed for 20 s; FindReview caps it at 64
    /// entries.
    /// </summary>
    private readonly Dictionary<ulong, float> inspected
        = new Dictionary<ulong, float>(); // object -> re-inspection cutoff

    /// <summary>
    /// Same shape as HostTick but with NovelEnemyPolicy, a wider 150 degree sense, per-kind target
    /// filters and the light and review inputs.
    /// </summary>
    private void NovelTick(float dt)
    {
        var before = novel.Phase;
        if (Time.time >= nextSense)
        {
            nextSense = Time.time + 0.2f;
            targetPlayer = null;
            var best = float.PositiveInfinity;
            // The world item scan runs only for the Zollwaechter and is shared by the scrap check
            // and FindReview within one sense tick.
            GrabbableObject[] things =
                Kind == CreatureKind.Zollwaechter ? Object.FindObjectsOfType<GrabbableObject>() : null;
            var sensed = SensePlayers(150f, 18, 1.2f);
            for (var i = 0; i < sensed; i++)
            {
                var player = SensedPlayers[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                // Wardens only pursue players who carry scrap.
                if (Kind == CreatureKind.Zollwaechter && !CarriesScrap(player, things)) continue;
                // Ducks only pursue players near a recent noise.
                if (Kind == CreatureKind.Entenwaechter && (Time.time >= noiseUntil ||
                    Vector3.Distance(player.transform.position, noisePoint) > 4f)) continue;
                var distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance >= best) continue;
                best = distance;
                targetPlayer = player;
            }
            // Without a target, the duck heads to its last noise point and other kinds keep their
            // previous known position.
            if (targetPlayer != null) known = targetPlayer.transform.position;
            else if (Kind == CreatureKind.Entenwaechter) known = noisePoint;
            if (Kind == CreatureKind.Zollwaechter) FindReview(things);
        }
        var lit = false;
        var source = Vector3.zero;
        // Light exposure is checked every frame, not on the sense throttle.
        if (Kind == CreatureKind.Flimmerkasten)
            lit = LitBy(StartOfRound.Instance?.allPlayerScripts, out source);
        // Reviewing holds only while the chosen item is still loose, on this side, and its six
        // seconds have not run out.
        var reviewing = Kind == CreatureKind.Zollwaechter && reviewTarget != null &&
            Time.time < reviewUntil && EnemyLoot.Loose(reviewTarget) &&
            reviewTarget.isInFactory != isOutside;
        if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0)
        {
            novel.Interrupt(Time.time);
            Stop();
            Gravity(dt);
        }
        else
        {
            novel.Tick(Time.time, targetPlayer != null && !targetPlayer.isPlayerDead,
                Vector3.Distance(transform.position, known), Time.time < noiseUntil,
                lit, reviewing);
            // Each lit frame moves the retreat point 3 m away from the light source on the ground
            // plane.
            if (lit)
            {
                var away = transform.position - source; away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                retreat = transform.position + away.normalized * 3f;
            }
            if (before != novel.Phase)
            {
                phaseAt = Time.time;
                if (novel.Phase == CreaturePhase.Warning)
                {
                    Stop();
                    Face(known - transform.position, 1f);
                }
                if (novel.Phase == CreaturePhase.Lunging)
                {
                    dash = known - transform.position; dash.y = 0f;
                    dash = dash.sqrMagnitude > 0.001f ? dash.normalized : transform.forward;
                    // Lunge hop speed: 1.4 for the duck, 0.8 for the Flimmerkasten, none for the
                    // Zollwaechter.
                    vertical = Kind == CreatureKind.Entenwaechter ? 1.4f
                        : Kind == CreatureKind.Flimmerkasten ? 0.8f : 0f;
                    Stop();
                }
                ChaosNet.CreatureChanged(this, true);
            }
            if (novel.Phase == CreaturePhase.Hunting) Walk(known, dt);
            else if (novel.Phase == CreaturePhase.Fleeing) Walk(retreat, dt);
            else if (novel.Phase == CreaturePhase.Lunging)
            {
                // The Zollwaechter lunges at 3.4 m/s, other novel kinds at 6.
                Move(dash * (Kind == CreatureKind.Zollwaechter ? 3.4f : 6f) * dt);
                Face(dash, dt);
                TryContact();
            }
            else Stop();
            Gravity(dt);
        }
        if (Time.time >= nextSend)
        {
            nextSend = Time.time + 0.1f;
            ChaosNet.CreatureChanged(this, false);
        }
    }

    /// <summary>
    /// Runs at most every 0.5 s and keeps an active review until it expires; otherwise it drops
    /// stale cooldowns and picks the nearest loose item within 1.8 m with a clear line from the
    /// eye.
    /// </summary>
    private void FindReview(GrabbableObject[] things)
    {
        if (Time.time < nextReviewSearch) return;
        nextReviewSearch = Time.time + 0.5f;
        if (reviewTarget != null && Time.time < reviewUntil) return;
        reviewTarget = null;
        foreach (var key in inspected.Where(p => Time.time >= p.Value)
                     .Select(p => p.Key).ToArray()) inspected.Remove(key);
        if (things == null) return;
        var target = things
            .Where(g => g != null && g.IsSpawned && EnemyLoot.Loose(g)
                        && g.isInFactory != isOutside && !g.isInShipRoom && !g.isInElevator
                        && !inspected.ContainsKey(g.NetworkObjectId)
                        && Vector3.Distance(transform.position, g.transform.position) <= 1.8f
                        && !Physics.Linecast(eye.position, g.transform.position + Vector3.up * 0.1f,
                            WorldMask, QueryTriggerInteraction.Ignore))
            .OrderBy(g => Vector3.Distance(transform.position, g.transform.position))
            .FirstOrDefault();
        if (target == null) return;
        reviewTarget = target;
        reviewUntil = Time.time + 6f;
        // At 64 entries, whichever key the dictionary enumerates first is evicted before the new
        // cooldown is stored.
        if (inspected.Count >= 64)
            inspected.Remove(inspected.Keys.First());
        inspected[target.NetworkObjectId] = Time.time + 20f;
    }

    /// <summary>
    /// Reports the first player whose spot light reaches the eye; a held, switched-on flashlight is
    /// used instead of the helmet light.
    /// </summary>
    internal bool LitBy(PlayerControllerB[] players, out Vector3 source)
    {
        source = Vector3.zero;
        if (players == null) return false;
        foreach (var player in players)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
                player.isInsideFactory == isOutside) continue;
            Light beam = null;
            // A held, switched-on flashlight wins over the helmet light.
            if (player.currentlyHeldObjectServer is FlashlightItem flashlight &&
                flashlight.isBeingUsed && !flashlight.isPocketed &&
                flashlight.flashlightBulb != null && flashlight.flashlightBulb.enabled)
                beam = flashlight.flashlightBulb;
            else if (player.helmetLight != null && player.helmetLight.enabled)
                beam = player.helmetLight;
            if (beam == null || beam.intensity <= 0f || !beam.enabled ||
                beam.type != LightType.Spot) continue;
            // Reach is capped at 8 m, and the cone threshold is the cosine of half the spot angle
            // clamped to 5 to 80 degrees: a 60 degree spot gives cos 30, about 0.866.
            var range = Mathf.Min(8f, beam.range);
            var cone = Mathf.Cos(Mathf.Clamp(beam.spotAngle * 0.5f, 5f, 80f) * Mathf.Deg2Rad);
            if (!CombatSight.Visible(Physics.defaultPhysicsScene,
                    beam.transform.position, beam.transform.forward, eye.position,
                    range, cone, WorldMask)) continue;
            source = beam.transform.position;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses Phase, so host and clients pose beaks, arms and heads from the same networked phase.
    /// </summary>
    private void AnimateNovel()
    {
        if (!Summons.Novel(Kind)) return;
        if (Kind == CreatureKind.Entenwaechter &&
            joints.TryGetValue("upperBeak", out var beak))
            beak.localRotation = Quaternion.Euler(Phase == CreaturePhase.Warning ? -24f :
                Phase == CreaturePhase.Lunging ? -38f : 0f, 0f, 0f);
        if (Kind == CreatureKind.Zollwaechter && joints.TryGetValue("rightArm", out var arm))
            arm.localRotation = Quaternion.Euler(Phase == CreaturePhase.Warning ? -65f :
                Phase == CreaturePhase.Lunging ? 35f : Phase == CreaturePhase.Frozen ? -30f : 0f, 0f, 0f);
        if (Kind == CreatureKind.Zollwaechter && Phase == CreaturePhase.Frozen &&
            joints.TryGetValue("head", out var head))
            head.localRotation = Quaternion.Euler(30f, 0f, 0f);
        if (Kind == CreatureKind.Flimmerkasten &&
            joints.TryGetValue("antenna", out var antenna))
            antenna.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 2f) * 6f);
    }

    /// <summary>
    /// Per-kind speeds, with the Flimmerkasten faster while fleeing and the goblin faster while
    /// carrying. On the mesh the agent plans while this code steps the body; off it, the creature
    /// walks straight toward the goal.
    /// </summary>
    internal void Walk(Vector3 destination, float dt)
    {
        EnsureNav();
        var speed = Kind == CreatureKind.Entenwaechter ? 3f
            : Kind == CreatureKind.Zollwaechter ? 2.2f
            : Kind == CreatureKind.Flimmerkasten
                ? LocalPhase == CreaturePhase.Fleeing ? 4.1f : 3.1f
            : Kind == CreatureKind.Kistenbeisser ? 2.6f
            : Kind == CreatureKind.Schrottwichtel
                ? Loot != null ? 3.8f : 2.8f
            : Kind == CreatureKind.Maskenmann ? 2.2f : 3.5f;
        if (agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = false;
            agent.speed = speed;
            // The path is refreshed every 0.25 s toward the destination snapped within 1 m; an
            // unreachable destination halts the agent.
            if (Time.time >= nextPath)
            {
                nextPath = Time.time + 0.25f;
                if (NavMesh.SamplePosition(destination, out var hit, 1f, agent.areaMask))
                    agent.SetDestination(hit.position);
                else agent.isStopped = true;
            }
            if (!agent.isStopped && !agent.pathPending)
            {
                // The step follows the agent's desired velocity, capped at speed times dt: at 3.5
                // m/s and dt 0.02 that is at most 0.07 m.
                var step = Vector3.ClampMagnitude(agent.desiredVelocity * dt, speed * dt);
                if (NavMesh.SamplePosition(transform.position + step, out var target, 0.25f, agent.areaMask))
                {
                    var sideways = target.position - transform.position - step;
                    sideways.y = 0f;
                    // Height follows the mesh only when the snapped point lies within 0.1 m
                    // sideways of the step, and the climb is limited to the same per-frame
                    // distance.
                    if (sideways.sqrMagnitude < 0.01f)
                        step.y = Mathf.Clamp(target.position.y - transform.position.y,
                            -speed * dt, speed * dt);
                }
                Move(step);
                Face(step, dt);
            }
            // Keeps the agent's simulated position on the body after the manual step.
            agent.nextPosition = transform.position;
            return;
        }
        var stop = Kind == CreatureKind.Schrottwichtel ? 0.5f : 0.8f;
        var flat = destination - transform.position;
        flat.y = 0f;
        if (flat.magnitude < stop) return;
        // Stops short of the goal: at 0.9 m away with stop 0.8, speed 3.5 and dt 0.02, the stride
        // is min(0.07, 0.1) = 0.07 m.
        var stride = flat.normalized * Mathf.Min(speed * dt, flat.magnitude - stop);
        // Off the mesh, only step where there is solid ground at about the
        // same height.
        if (Physics.Raycast(transform.position + stride + Vector3.up * 0.5f,
                Vector3.down, out var ground, 1f, WorldMask,
                QueryTriggerInteraction.Ignore) && ground.normal.y > 0.6f &&
            Mathf.Abs(ground.point.y - transform.position.y) < 0.3f)
        {
            Move(stride);
            Face(stride, dt);
        }
    }

    /// <summary>
    /// Off the mesh the agent is disabled, and reattaching is tried once a second; it needs mesh
    /// within 0.35 m reachable by a clear line at knee height.
    /// </summary>
    private void EnsureNav()
    {
        if (agent.enabled && agent.isOnNavMesh) return;
        if (agent.enabled) agent.enabled = false;
        if (Time.time < nextNav) return;
        nextNav = Time.time + 1f;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        if (!NavMesh.SamplePosition(transform.position, out var hit, 0.35f, filter) ||
            Physics.Linecast(transform.position + Vector3.up * 0.4f,
                hit.position + Vector3.up * 0.4f, WorldMask,
                QueryTriggerInteraction.Ignore)) return;
        // This local shadows the vertical speed field; it is the snap offset onto the mesh.
        var vertical = hit.position - transform.position;
        if (vertical.magnitude > 0.35f) return;
        Move(vertical);
        var before = transform.position;
        agent.enabled = true;
        // If enabling still leaves the agent off the mesh, it is disabled again and the body
        // restored.
        if (!agent.isOnNavMesh) { agent.enabled = false; transform.position = before; return; }
        // Unity's two-call attach can leave agent.position untouched.
        agent.Warp(before);
        transform.position = before;
        agent.nextPosition = before;
    }

    /// <summary>
    /// The sweep returns how far the body may actually travel toward the requested movement,
    /// colliding with the world but not itself.
    /// </summary>
    private void Move(Vector3 movement) =>
        transform.position += ChaosCollision.Sweep(Physics.defaultPhysicsScene,
            transform.position, Radius, Height, movement, sweeps, WorldMask,
            ignoreBody);

    /// <summary>
    /// Skipped while standing on the mesh with no upward speed outside a lunge; otherwise speed
    /// drops 18 m/s each second down to -18 m/s, so a 3.8 hop reaches 0.2 after 0.2 s.
    /// </summary>
    internal void Gravity(float dt)
    {
        if (vertical <= 0f && agent.enabled && agent.isOnNavMesh && LocalPhase != CreaturePhase.Lunging) return;
        // A dash vector can be oriented into terrain; suspend the mesh until
        // the normal sweep has elevated the body.
        if (LocalPhase == CreaturePhase.Lunging && agent.enabled)
            agent.enabled = false;
        vertical = Mathf.Max(-18f, vertical - 18f * dt);
        Move(Vector3.up * (vertical * dt));
    }

    /// <summary>
    /// Yaw only; the slerp factor 1 - e^(-12 dt) makes turning frame-rate independent.
    /// </summary>
    private void Face(Vector3 direction, float dt)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(direction), 1f - Mathf.Exp(-dt * 12f));
    }

    /// <summary>
    /// Client side of the sync. The phase code is clamped into the enum range, a change to Warning
    /// plays the kind's cue, and HP, death and side come from the packet.
    /// </summary>
    internal void Apply(ChaosPacket p)
    {
        Initialize();
        if (IsServer) return;
        var phase = (CreaturePhase)Mathf.Clamp(p.Code, 0, (int)CreaturePhase.Dead);
        if (phase != remotePhase)
        {
            remotePhase = phase;
            phaseAt = Time.time;
            if (phase == CreaturePhase.Warning)
                ChaosPresentation.Sound(WarningCue(Kind), p.Position);
        }
        pose = p.Position;
        rotation = p.Rotation;
        enemyHP = Mathf.Clamp(p.Amount, 0, 100);
        isEnemyDead = phase == CreaturePhase.Dead;
        // A Target of 1 marks the creature as outside.
        isOutside = p.Target == 1UL;
        // The first packet places the body directly instead of easing in from the spawn point.
        if (!havePose)
        {
            havePose = true;
            transform.SetPositionAndRotation(pose, rotation);
        }
        serverPosition = pose;
    }

    /// <summary>
    /// Speed is estimated from how far the transform moved since last frame, so it works from
    /// interpolated client motion as well as host movement.
    /// </summary>
    private void Animate(float dt)
    {
        var speed = dt > 0.0001f
            ? Vector3.Distance(transform.position, lastPosition) / dt : 0f;
        lastPosition = transform.position;
        // Gait advances at 4 rad/s at rest and up to 24 rad/s at 5 m/s or more.
        gait += dt * (4f + Mathf.Min(speed, 5f) * 4f);
        // Standstill creatures (frozen, winding up, parked goblins) hold the
        // neutral pose instead of trotting on the spot.
        var moving = Mathf.Clamp01(speed / 2f);
        var step = Mathf.Sin(gait);
        // Lid opening in degrees: 35 on Warning, 65 on a lunge, 8 otherwise.
        var open = Phase == CreaturePhase.Warning ? 35
            : Phase == CreaturePhase.Lunging ? 65 : 8;
        if (Phase == CreaturePhase.Dead)
        {
            // Slumped: body rolled onto its side.
            visual.localRotation = Quaternion.Euler(0f, 0f, 80f);
            visual.localPosition = Vector3.up *
                (Kind == CreatureKind.Kistenbeisser ? 0.33f : 0.26f);
            return;
        }
        // The bob reaches 2.5 cm at full stride and fades with speed toward zero.
        visual.localPosition = Vector3.up * Mathf.Abs(step) * 0.025f * moving;
        if (joints.TryGetValue("lid", out var lid))
            lid.localRotation = Quaternion.Euler(-open, 0f, 0f);
        if (joints.TryGetValue("head", out var head))
            head.localRotation = Phase == CreaturePhase.Frozen ? Quaternion.identity
                : Quaternion.Euler(Phase == CreaturePhase.Warning ? 12 : 0,
                    Mathf.Sin(Time.time * 1.3f) * 5f, 0f);
        // Pass 0 drives the left side and pass 1 the right; front and back legs swing in opposite
        // directions.
        for (var i = 0; i < 2; i++)
        {
            if (joints.TryGetValue(i == 0 ? "leftLeg" : "rightLeg", out var leg))
                leg.localRotation = Quaternion.Euler(step * (i == 0 ? 28 : -28) * moving, 0f, 0f);
            if (joints.TryGetValue(i == 0 ? "backLeftLeg" : "backRightLeg", out var backLeg))
                backLeg.localRotation = Quaternion.Euler(step * (i == 0 ? -28 : 28) * moving, 0f, 0f);
            if (joints.TryGetValue(i == 0 ? "leftEar" : "rightEar", out var ear))
                ear.localRotation = Quaternion.Euler(Phase == CreaturePhase.Warning
                    ? -35f : Mathf.Sin(Time.time * 2f + i) * 8f, 0f, i == 0 ? -12 : 12);
            if (joints.TryGetValue(i == 0 ? "leftArm" : "rightArm", out var arm))
                arm.localRotation = Quaternion.Euler(Loot != null ? -55f
                    : step * (i == 0 ? -22 : 22) * moving, 0f, 0f);
        }
        AnimateNovel();
    }

    /// <summary>
    /// Host only; zero or negative force is ignored, and the damage dealt is clamped to 1 to 100.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        Initialize();
        if (!IsServer || isEnemyDead || force <= 0) return;
        // The same hit from the same player counts once within 150 ms.
        var key = ((long)(playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1) << 32)
            ^ (uint)hitID;
        var now = Time.realtimeSinceStartup;
        if (hits.TryGetValue(key, out var previous) && now - previous < 0.15f) return;
        // Entries are trimmed only when the table holds 64, and then only those older than 150 ms.
        if (hits.Count >= 64)
            foreach (var stale in hits.Where(h => now - h.Value >= 0.15f)
                         .Select(h => h.Key).ToArray()) hits.Remove(stale);
        hits[key] = now;
        // A hit makes the goblin drop its loot and pause for 0.9 s.
        if (Kind == CreatureKind.Schrottwichtel)
        {
            ReleaseLoot();
            restUntil = Time.time + 0.9f;
            goblinPhase = CreaturePhase.Recovering;
        }
        enemyHP = Math.Max(0, enemyHP - Mathf.Clamp(force, 1, 100));
        if (enemyHP <= 0) { KillEnemy(); return; }
        // Both policies are interrupted regardless of kind, and any item review ends.
        brain.Interrupt(Time.time);
        novel.Interrupt(Time.time);
        reviewUntil = 0f;
        // A hit gives the duck a noise point at the attacker for four seconds.
        if (Kind == CreatureKind.Entenwaechter && playerWhoHit != null)
        {
            noisePoint = playerWhoHit.transform.position;
            noiseUntil = Time.time + 4f;
        }
        ChaosNet.CreatureChanged(this, true);
    }

    /// <summary>
    /// Host only and once: refunds the budget, drops loot, zeroes HP, kills both policies, stops
    /// and unhooks the agent, and schedules despawn four seconds later.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        Initialize();
        if (!IsServer || isEnemyDead) return;
        ReleaseNaturalBudget();
        ReleaseLoot();
        enemyHP = 0;
        isEnemyDead = true;
        brain.Kill();
        novel.Kill();
        goblinPhase = CreaturePhase.Dead;
        Stop();
        if (agent.enabled) agent.enabled = false;
        // Clearing vertical speed lets the body settle under gravity instead of finishing a hop.
        vertical = 0f;
        DespawnAt = Time.time + 4f;
        ChaosNet.CreatureChanged(this, true);
    }

    /// <summary>
    /// The budget counts as charged only on a host with a RoundManager, and the round is kept so
    /// the refund goes back to the same one.
    /// </summary>
    private void AdoptNaturalSpawn()
    {
        if (!NaturalSpawn) return;
        isOutside = enemyType.isOutsideEnemy;
        naturalBudgetCharged = IsServer && RoundManager.Instance != null;
        if (naturalBudgetCharged) naturalBudgetRound = RoundManager.Instance;
    }

    /// <summary>
    /// The flag is cleared before refunding so nested teardown calls cannot refund twice.
    /// </summary>
    private void ReleaseNaturalBudget()
    {
        if (!naturalBudgetCharged) return;
        naturalBudgetCharged = false;
        NaturalSpawns.Refund(naturalBudgetRound, enemyType);
        naturalBudgetRound = null;
    }

    /// <summary>
    /// Sound ids handed to ChaosPresentation.Sound when a client sees Warning; kinds not listed use
    /// the growl.
    /// </summary>
    internal static int WarningCue(CreatureKind kind)
    {
        const int Growl = 5;
        return kind == CreatureKind.Hoehlenkaninchen ? Growl
            : kind == CreatureKind.Maskenmann ? 7
            : kind == CreatureKind.Kistenbeisser ? 4
            : kind == CreatureKind.Entenwaechter ? 11
            : kind == CreatureKind.Zollwaechter ? 12
            : kind == CreatureKind.Flimmerkasten ? 13 : Growl;
    }
}
