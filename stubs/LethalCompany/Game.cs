// Stand-in for Lethal Company's behaviours the plugin leans on: EnemyAI, GrabbableObject and its
// kinds, PlayerControllerB, StartOfRound, RoundManager, HUDManager and GameNetworkManager. Data holders
// with the few behaviours the plugin uses; a round's scene is what the host's part builds.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside, isInsidePlayerShip, removedPowerLevel, ventAnimationFinished, movingTowardsTargetPlayer, moveTowardsDestination;
    public Transform eye;
    public NavMeshAgent agent;
    public NavMeshPath path1;
    public int agentMask = -1;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public float exitVentAnimationTime, stunNormalizedTimer = -1f, postStunInvincibilityTimer = -1f, timeSinceSpawn, stunnedIndefinitely;
    public int currentOwnershipOnThisClient = -1, thisEnemyIndex;
    public MeshRenderer[] meshRenderers;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public AudioSource creatureVoice, creatureSFX;
    public NetworkObject thisNetworkObject;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer, stunnedByPlayer;
    public Vector3 serverPosition;

    public virtual void Awake() { }
    public virtual void Start() { }
    public virtual void Update() { }
    public override void OnDestroy() => RoundManager.Instance.SpawnedEnemies.Remove(this);
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>
    /// Only marks the enemy dead; the destroy argument is ignored, while the game also despawns the
    /// enemy when destroy is true.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    /// <summary>
    /// Calls the client RPC directly, so the hit runs at once on this instance alone and
    /// hitDirection is dropped; the game sends it through the server to every client.
    /// </summary>
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemyClientRpc(force, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1, playHitSFX, hitID);

    /// <summary>The RPC every client runs for a hit: the player index is resolved and HitEnemy called.</summary>
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        var player = players != null && playerWhoHit >= 0 && playerWhoHit < players.Length ? players[playerWhoHit] : null;
        if (!isEnemyDead) HitEnemy(force, player, playHitSFX, hitID);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * enemyType.stunTimeMultiplier : 0f;
        stunnedByPlayer = setToStunned ? setStunnedByPlayer : null;
    }

    public bool PlayerIsTargetable(PlayerControllerB player) =>
        player != null && player.isPlayerControlled && !player.isPlayerDead && player.inAnimationWithEnemy == null && player.sinkingValue < 0.73f
        && player.isInsideFactory != isOutside;

    bool InSight(PlayerControllerB player, float width, int range, Transform eyeObject, float proximityAwareness, int layerMask)
    {
        if (!PlayerIsTargetable(player)) return false;
        var from = eyeObject != null ? eyeObject : eye != null ? eye : transform;
        var target = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position;
        float distance = Vector3.Distance(from.position, target);
        if (distance > range || Physics.Linecast(from.position, target, layerMask, QueryTriggerInteraction.Ignore)) return false;
        return distance < proximityAwareness || Vector3.Angle(from.forward, target - from.position) <= width / 2f;
    }

    /// <summary>The players this enemy sees; once four are seen the whole roster is returned; null when none.</summary>
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityAwareness = -1f, int layerMask = -1)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return null;
        var seen = new List<PlayerControllerB>();
        foreach (var player in players)
        {
            if (!InSight(player, width, range, eyeObject, proximityAwareness, layerMask)) continue;
            seen.Add(player);
            if (seen.Count == 4) return players;
        }
        return seen.Count > 0 ? seen.ToArray() : null;
    }

    /// <summary>Writes the targetable players in sight into <paramref name="buffer"/> and returns their count.</summary>
    public int GetAllPlayersInLineOfSightNonAlloc(PlayerControllerB[] buffer, float width = 45f, int range = 60, Transform eyeObject = null, float proximityAwareness = -1f, int layerMask = -1)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || buffer == null) return 0;
        int count = 0;
        foreach (var player in players)
            if (count < buffer.Length && InSight(player, width, range, eyeObject, proximityAwareness, layerMask)) buffer[count++] = player;
        return count;
    }
}

public class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
}

public abstract class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isHeldByEnemy, isPocketed, isBeingUsed;
    public bool hasHitGround, reachedFloorTarget, isInElevator, isInShipRoom, isInFactory = true;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;
    public Vector3 originalScale = Vector3.one, startFallingPosition, targetFloorPosition;
    public float fallTime = 1f;
    public int floorYRot = -1, scrapValue;

    public virtual void Update()
    {
        if (parentObject != null || isHeld || fallTime >= 1f) return;
        // Dropped: fall to the floor target within a quarter second, positions local to the current container.
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (fallTime >= 1f) { hasHitGround = true; reachedFloorTarget = true; }
    }
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties != null ? itemProperties.rotationOffset : Vector3.zero);
        transform.position = parentObject.position + parentObject.rotation * (itemProperties != null ? itemProperties.positionOffset : Vector3.zero);
    }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void SetControlTipsForItem() { }
    public virtual void GrabItemFromEnemy(EnemyAI enemy) { }
    public virtual void DiscardItemFromEnemy() { }
    public void EnablePhysics(bool enable)
    {
        if (propColliders == null) return;
        foreach (var c in propColliders) if (c != null && !c.isTrigger) c.enabled = enable;
    }
}

public class PhysicsProp : GrabbableObject { }

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Collider shipBounds;
    public Transform elevatorTransform, middleOfShipNode, propsContainer;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving, firingPlayersCutsceneRunning, hangarDoorsClosed;
    void Awake() { if (Instance == null) Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    static StartOfRound() => Engine.Resetting += () => Instance = null;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public int numberOfEnemiesInScene;
    public float currentEnemyPower, currentDaytimeEnemyPower, currentOutsideEnemyPower;
    public float currentEnemyPowerNoDeaths, currentDaytimeEnemyPowerNoDeaths, currentOutsideEnemyPowerNoDeaths;
    public bool cannotSpawnMoreInsideEnemies;
    readonly Collider[] heard = new Collider[64];
    void Awake() { if (Instance == null) Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    static RoundManager() => Engine.Resetting += () => Instance = null;

    /// <summary>Reaches the noise listeners on enemy colliders in range; a closed ship halves the range.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        int count = Physics.OverlapSphereNonAlloc(noisePosition, noiseRange, heard, LayerMask.GetMask("Enemies", "EnemiesNotRendered"), QueryTriggerInteraction.Collide);
        foreach (var listener in heard.Take(count).SelectMany(c => c.GetComponents<INoiseListener>()).Distinct().ToList())
            listener.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    /// <summary>Picks an index with probability proportional to its weight; zero weights are never picked.</summary>
    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        randomSeed ??= new System.Random();
        int total = weights.Where(w => w > 0).Sum();
        if (total <= 0) return randomSeed.Next(0, weights.Length);
        int roll = randomSeed.Next(0, total);
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            if (roll < weights[i]) return i;
            roll -= weights[i];
        }
        return weights.Length - 1;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public string tipHeader = "", tipBody = "";
    public string[] controlTipLines = Array.Empty<string>();
    void Awake() { if (Instance == null) Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    static HUDManager() => Engine.Resetting += () => Instance = null;
    /// <summary>
    /// Only stores the two texts; isWarning, useSave and prefsKey are ignored and nothing is shown,
    /// while the game displays the tip and, with useSave, shows it only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    { tipHeader = headerText; tipBody = bodyText; }
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) =>
        controlTipLines = allLines?.ToArray() ?? Array.Empty<string>();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() { if (Instance == null) Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    static GameNetworkManager() => Engine.Resetting += () => Instance = null;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory;
        public bool inTerminalMenu, isClimbingLadder, inSpecialInteractAnimation, isGrabbingObjectAnimation;
        public int health = 100;
        public float sinkingValue;
        public Camera gameplayCamera;
        public Light helmetLight;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public EnemyAI inAnimationWithEnemy;
        public Vector3 externalForceAutoFade;
        public AudioSource movementAudio;
        public CauseOfDeath causeOfDeath;

        /// <summary>
        /// At zero health this only sets isPlayerDead and causeOfDeath; hasDamageSFX, callRPC,
        /// deathAnimation, fallDamage and force are ignored, and no body or death sync follows,
        /// unlike the game.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health > 0) return;
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
        }

        /// <summary>The game's pick-up: the item goes into a free slot and the hand, and shows its control tips.</summary>
        public void GrabItem(GrabbableObject item)
        {
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.isInFactory = isInsideFactory;
            item.parentObject = gameplayCamera != null ? gameplayCamera.transform : transform;
            item.fallTime = 1f;
            item.EnablePhysics(false);
            int slot = Array.IndexOf(ItemSlots, null);
            if (slot >= 0) ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            item.SetControlTipsForItem();
        }

        /// <summary>Drops the held item at the player's feet: it falls to the floor below.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            // placeObject, parentObjectTo, placePosition and matchRotationOfParent are ignored, so
            // the item always falls to the floor under the player, while the game can place it at
            // a given spot or under a given parent.
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            var round = StartOfRound.Instance;
            var from = item.transform.position;
            var floor = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 80f, round != null ? round.collidersAndRoomMaskAndDefault : -5, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * (item.itemProperties != null ? item.itemProperties.verticalOffset : 0f) : transform.position;
            bool ship = round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(floor);
            var container = ship ? round.elevatorTransform : round?.propsContainer;
            item.parentObject = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.isInElevator = item.isInShipRoom = ship;
            item.isInFactory = isInsideFactory;
            item.transform.SetParent(container, true);
            item.transform.position = from;
            item.startFallingPosition = container != null ? container.InverseTransformPoint(from) : from;
            item.targetFloorPosition = container != null ? container.InverseTransformPoint(floor) : floor;
            item.hasHitGround = item.reachedFloorTarget = false;
            item.fallTime = 0f;
            item.EnablePhysics(true);
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
        }
    }
}
