/*
 * Runs a host-authoritative network layer for chaos items and summoned creatures over one named
 * message channel. Clients send Use requests. The host checks them, waits out each item's windup
 * and resolves the effect: stuns, cork projectiles, compass readings, placed areas or creature
 * summons. It then broadcasts packets that every peer applies in Apply, and the host gets its own
 * copy through local loopback in Send. Packet kinds at or above Reset come only from the host and
 * pass an epoch and sequence filter. The host raises the epoch on a round change or ship
 * departure, so results from before that point are dropped. Update drives the per-frame work:
 * binding the handler, handling round changes, retrying carry intents and, on the host, ticking
 * item states, corks and areas.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos;

public sealed class ChaosNet : MonoBehaviour
{
    /// <summary>
    /// Both the handler registration in Update and every send use this name, so all peers must
    /// agree on it for any packet to arrive.
    /// </summary>
    private const string Channel = "ZenbeTia.VideoChaos.v1";
    /// <summary>
    /// Keyed by NetworkObjectId. It is static so components can register before this behaviour has
    /// an instance. It is wiped in Update when the session ends.
    /// </summary>
    private static readonly Dictionary<ulong, ChaosItem> items = new();
    private static readonly Dictionary<ulong, ChaosCreature> creatures = new();
    /// <summary>
    /// Holds the last Creature packet seen per actor id. An actor that registers after its packet
    /// arrived is brought up to date from here. Apply caps it at 128 entries.
    /// </summary>
    private readonly Dictionary<ulong, ChaosPacket> creaturePoses = new();
    /// <summary>
    /// Carry intents that could not be applied yet because the item or actor was not present
    /// locally. Update retries them until each entry's Until time.
    /// </summary>
    private readonly CarryInbox<ChaosPacket> pendingCarry = new(128);
    /// <summary>
    /// Set in Awake. OnDestroy clears it only if it still points at this object, so a newer
    /// instance is not orphaned.
    /// </summary>
    private static ChaosNet instance;
    /// <summary>
    /// Host-side use state per item id. Handle refuses to create more than 256 entries.
    /// </summary>
    private readonly Dictionary<ulong, ItemState> states = new();
    /// <summary>
    /// Host-simulated cork projectiles. Their ids carry bit 63, so they never collide with area
    /// ids, which carry bit 62.
    /// </summary>
    private readonly Dictionary<ulong, Cork> corks = new();
    private readonly EffectSequence effects = new();
    /// <summary>
    /// Ids whose Impact has already been applied. Later unreliable Projectile updates for those ids
    /// are ignored, so a cork is not redrawn after it hit something. finishedOrder gives FIFO
    /// eviction at 4096 entries.
    /// </summary>
    private readonly HashSet<ulong> finished = new();
    private readonly Queue<ulong> finishedOrder = new();
    /// <summary>
    /// Per-sender time before which another Sync request is ignored. This throttles a client to one
    /// full snapshot every 0.5 s.
    /// </summary>
    private readonly Dictionary<ulong, float> syncDue = new();
    private NetworkManager manager;
    private CustomMessagingManager messaging;
    private StartOfRound round;
    /// <summary>
    /// Preallocated buffers for the NonAlloc physics queries. A sweep returns at most 24 enemy hits
    /// and an overlap at most 32 colliders, and anything beyond that is not seen.
    /// </summary>
    private readonly RaycastHit[] enemyHits = new RaycastHit[24];
    private readonly Collider[] enemyColliders = new Collider[32];
    /// <summary>
    /// Starts at 1. The host increments it on each round change and departure; clients adopt the
    /// host's value when they accept a Reset.
    /// </summary>
    private int epoch = 1;
    /// <summary>
    /// Sequence source for every Packet. Hit also draws the hit id for HitEnemyClientRpc from it.
    /// </summary>
    private int serial;
    /// <summary>
    /// Separate counter for this client's Use requests, which the host's ActionGate checks per
    /// sender.
    /// </summary>
    private int requestSerial;
    private ulong corkSerial;
    /// <summary>
    /// Whether the sample items have already been spawned for the current round.
    /// </summary>
    private bool delivered;
    /// <summary>
    /// Host flag, true from the first frame the ship is leaving or the firing cutscene runs until
    /// neither holds.
    /// </summary>
    private bool leaving;
    private readonly Dictionary<ulong, PartyArea> areas = new();
    private ulong areaSerial;
    /// <summary>
    /// True only on a listening server or host. Plain clients and offline menus get false.
    /// </summary>
    private static bool Server => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    private void Awake()
    {
        instance = this;
    }

    internal static void Register(ChaosItem item)
    {
        items[item.NetworkObjectId] = item;
    }

    /// <summary>
    /// Also drops the host's use state, so a despawned item cannot resolve a pending windup later.
    /// </summary>
    internal static void Unregister(ChaosItem item)
    {
        var id = item.NetworkObjectId;
        items.Remove(id);
        instance?.states.Remove(id);
    }

    /// <summary>
    /// Host only. It cancels a pending windup so Resolve will not run. AwaitingDrop is cleared only
    /// when the item is still or again in a hand, so an item already on the floor still finishes
    /// its drop in FinishDrop.
    /// </summary>
    internal static void Cancel(ChaosItem item)
    {
        if (!Server || instance == null || item == null)
            return;
        if (!instance.states.TryGetValue(item.NetworkObjectId, out var state))
            return;
        state.Pending = false;
        if (item.isHeld || item.playerHeldBy != null)
            state.AwaitingDrop = false;
    }

    /// <summary>
    /// Replaces any earlier actor with the same id. It then replays the last cached pose, because a
    /// Creature packet may arrive before the actor registers.
    /// </summary>
    internal static void Register(ChaosCreature actor)
    {
        creatures[actor.NetworkObjectId] = actor;
        if (instance != null && instance.creaturePoses.TryGetValue(actor.NetworkObjectId, out var pending))
            actor.Apply(pending);
    }

    /// <summary>
    /// The registry entry is removed only if it is this exact actor. A stale actor unregistering
    /// late cannot evict a replacement registered under the same id.
    /// </summary>
    internal static void Unregister(ChaosCreature actor)
    {
        if (creatures.TryGetValue(actor.NetworkObjectId, out var current) && current == actor)
            creatures.Remove(actor.NetworkObjectId);
        instance?.creaturePoses.Remove(actor.NetworkObjectId);
    }

    /// <summary>
    /// Host only. reliable chooses sequenced reliable delivery; otherwise the pose goes out
    /// unreliably. The warning cue is played here on the host only when a reliable update reports
    /// the Warning phase.
    /// </summary>
    internal static void CreatureChanged(ChaosCreature actor, bool reliable)
    {
        if (!Server || instance == null || actor == null || !actor.IsSpawned)
            return;
        var p = instance.CreaturePacket(actor);
        instance.Broadcast(p, reliable);
        if (reliable && actor.Phase == CreaturePhase.Warning)
            ChaosPresentation.Sound(ChaosCreature.WarningCue(actor.Kind), actor.transform.position);
    }

    /// <summary>
    /// Host only. The creature must be alive, spawned, lunging and touching the player.
    /// </summary>
    internal static void Bite(ChaosCreature actor, PlayerControllerB player, int amount)
    {
        if (!Server || instance == null || actor == null || !actor.IsSpawned || actor.isEnemyDead ||
            actor.Phase != CreaturePhase.Lunging || player == null || !actor.Touching(player))
            return;
        // Damage is clamped to 0..8, so a request of 12 deals 8. Zero or negative requests stop
        // here.
        amount = Mathf.Clamp(amount, 0, 8);
        if (amount == 0)
            return;
        // Players found through InternBridge are damaged directly on the host. Every other player
        // is damaged by its owning client after it rechecks the Hurt packet in Apply.
        if (InternBridge.Find(player) != null)
        {
            player.DamagePlayer(amount, causeOfDeath: CauseOfDeath.Mauling);
            return;
        }
        var p = instance.Packet(ChaosMessage.Hurt, actor.NetworkObjectId);
        p.Slot = (int)player.playerClientId;
        p.Amount = amount;
        // Records the actor's position at send time. The receiver only applies damage if its
        // player is within 2.5 m of this point.
        p.Position = actor.transform.position;
        instance.Send(player.actualClientId, p);
    }

    /// <summary>
    /// Code carries the phase, Amount the enemy HP, and Target 1 means the actor is outside. Apply
    /// stores and forwards the whole packet to ChaosCreature.Apply.
    /// </summary>
    private ChaosPacket CreaturePacket(ChaosCreature actor)
    {
        var p = Packet(ChaosMessage.Creature, actor.NetworkObjectId);
        p.Code = (byte)actor.Phase;
        p.Amount = actor.enemyHP;
        p.Target = actor.isOutside ? 1UL : 0UL;
        p.Position = actor.transform.position;
        p.Rotation = actor.transform.rotation;
        return p;
    }

    internal static bool TakeLoot(ChaosCreature actor, GrabbableObject item)
    {
        if (instance == null || actor == null || item == null) return false;
        // The visibility test is a linecast from the actor's eye to the item against world
        // geometry. A creature without an eye transform never sees loot.
        float distance = Vector3.Distance(actor.transform.position, item.transform.position);
        bool visible = actor.eye != null && !Physics.Linecast(actor.eye.position,
            item.transform.position, instance.WorldMask, QueryTriggerInteraction.Ignore);
        // LootPolicy makes the decision. The inputs are host role, actor alive, both spawned,
        // actor free, item loose, same inside/outside side, item outside the ship and elevator,
        // distance and visibility.
        if (!LootPolicy.CanTake(Server, !actor.isEnemyDead,
            actor.IsSpawned && item.IsSpawned, actor.Loot == null,
            EnemyLoot.Loose(item), item.isInFactory != actor.isOutside,
            item.isInShipRoom || item.isInElevator, distance, visible)) return false;
        if (!EnemyLoot.Attach(actor, item)) return false;
        // Loot is set on the host before the broadcast. Clients set it when the mode 1 Carry
        // packet reaches TryCarry.
        actor.Loot = item;
        var p = instance.CarryPacket(actor, item, 1);
        instance.Broadcast(p);
        return true;
    }

    /// <summary>
    /// Amount is the mode: 1 take, 0 drop, 2 forget. Code 1 marks an outside actor. Vector is the
    /// item's current position and Position the floor point from DropFloor, and a drop on clients
    /// uses both.
    /// </summary>
    private ChaosPacket CarryPacket(ChaosCreature actor, GrabbableObject item, int mode)
    {
        var p = Packet(ChaosMessage.Carry, actor.NetworkObjectId);
        p.Target = item.NetworkObjectId;
        p.Amount = mode;
        p.Code = actor.isOutside ? 1 : 0;
        p.Vector = item.transform.position;
        p.Position = actor.DropFloor(item);
        return p;
    }

    internal static void ReleaseLoot(ChaosCreature actor, bool forget)
    {
        // Host only. It does nothing when the actor carries no loot.
        if (instance == null || !Server || actor == null || actor.Loot == null) return;
        var item = actor.Loot;
        // A despawned item cannot be sent by id, so Loot is cleared locally with no broadcast.
        if (!item.IsSpawned)
        {
            actor.Loot = null;
            return;
        }
        // Loot is not cleared here. The returning broadcast clears it, through TryCarry for a drop
        // or through Apply when Stage reports the intent as forgotten.
        var p = instance.CarryPacket(actor, item, forget ? 2 : 0);
        instance.Broadcast(p);
    }

    // Actor registration can race its NetworkObject.Spawn().  Resolve only this
    // actor's still-fresh intents instead of applying every in-flight carry.
    internal static void ResolveCarry(ChaosCreature actor)
    {
        if (instance == null || actor == null) return;
        // TryCarry removes inbox entries as it goes, so iteration runs over Snapshot rather than
        // the inbox itself.
        foreach (var it in instance.pendingCarry.Snapshot())
            if (it.Actor == actor.NetworkObjectId) instance.TryCarry(it.Payload);
    }

    private void TryCarry(ChaosPacket p)
    {
        // A packet whose sequence is no longer the latest for its target item is discarded
        // together with its inbox entry. An older drop therefore cannot undo a newer take.
        if (!pendingCarry.Current(p.Target, p.Sequence))
        {
            pendingCarry.Remove(p.Target);
            return;
        }
        // If the item is not spawned locally yet, the entry stays in the inbox so Update can retry
        // it until it expires.
        if (manager == null || manager.SpawnManager == null ||
            !manager.SpawnManager.SpawnedObjects.TryGetValue(p.Target, out var networkObject))
            return;
        var item = networkObject.GetComponent<GrabbableObject>();
        if (item == null) return;
        creatures.TryGetValue(p.Source, out var creature);
        if (p.Amount == 1)
        {
            // A take waits, staying pending, until the actor exists, is a Schrottwichtel, is alive
            // and is spawned. A failed Attach drops the intent instead of retrying it forever.
            if (creature == null || creature.Kind != CreatureKind.Schrottwichtel ||
                creature.isEnemyDead || !creature.IsSpawned) return;
            if (!EnemyLoot.Attach(creature, item))
            {
                pendingCarry.Remove(p.Target);
                return;
            }
            creature.Loot = item;
        }
        else
        {
            // Mode 0 physically drops the item at the anchor or the recorded floor point, with
            // Code 1 meaning outside. Mode 2 only forgets the link without moving the item.
            if (p.Amount == 0)
                EnemyLoot.Drop(item, creature?.CarryAnchor, p.Vector, p.Position,
                    p.Code == 1);
            if (creature != null && creature.Loot == item) creature.Loot = null;
        }
        pendingCarry.Remove(p.Target);
    }

    /// <summary>
    /// Only the owning client of a spawned, held item can request a use. The host checks the epoch
    /// stamped here against its own and drops requests made before a Reset was adopted.
    /// </summary>
    internal static void Use(ChaosItem item)
    {
        if (instance == null || item == null || !item.IsSpawned || !item.IsOwner || item.playerHeldBy == null)
            return;
        var p = new ChaosPacket
        {
            Kind = ChaosMessage.Use,
            Source = item.NetworkObjectId,
            Slot = (int)item.playerHeldBy.playerClientId,
            Epoch = instance.epoch,
            Sequence = ++instance.requestSerial,
            Rotation = Quaternion.identity
        };
        instance.SendHost(p);
    }

    private void SendHost(ChaosPacket p)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening) return;
        // On the host the request is handled in place, with the local client id as sender, so it
        // passes the same ownership checks as a remote request.
        if (manager.IsServer)
        {
            Handle(manager.LocalClientId, p);
            return;
        }
        using FastBufferWriter writer = p.Write();
        manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
    }

    private void Send(ulong client, ChaosPacket p, bool reliable = true)
    {
        if (manager == null || !manager.IsServer || messaging == null) return;
        // A packet addressed to the host's own client loops back with ServerClientId as sender.
        // Handle only accepts host-only kinds from that sender.
        if (client == manager.LocalClientId)
        {
            Handle(NetworkManager.ServerClientId, p);
            return;
        }
        using FastBufferWriter writer = p.Write();
        // Reliable packets use ReliableSequenced. Unreliable ones such as pose and cork streaming
        // use UnreliableSequenced and may be lost but are never reordered.
        messaging.SendNamedMessage(Channel, client, writer, reliable ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced);
    }

    private void Broadcast(ChaosPacket p, bool reliable = true)
    {
        if (!Server || manager == null) return;
        // The host's own client is in ConnectedClientsIds, so every broadcast is also applied
        // locally through the loopback in Send.
        foreach (var client in manager.ConnectedClientsIds)
            Send(client, p, reliable);
    }

    private ChaosPacket Packet(ChaosMessage kind, ulong source = 0)
    {
        // Slot -1 means no player, and Player(-1) returns null. Each packet takes the next serial,
        // which the receiving effect sequence uses for ordering.
        return new ChaosPacket { Kind = kind, Source = source, Epoch = epoch, Sequence = ++serial, Slot = -1, Rotation = Quaternion.identity };
    }

    private void Receive(ulong sender, FastBufferReader reader)
    {
        // Malformed or failing packets are logged and discarded, so one bad message cannot break
        // the handler.
        try { Handle(sender, ChaosPacket.Read(reader)); }
        catch (Exception e) { Plugin.Log.LogWarning("VideoChaos-Nachricht verworfen: " + e.Message); }
    }

    private void Handle(ulong sender, ChaosPacket p)
    {
        // Kinds from Reset upward are host-to-client. From any other sender they are ignored.
        if (p.Kind >= ChaosMessage.Reset)
        {
            if (sender != NetworkManager.ServerClientId) return;
            if (p.Kind == ChaosMessage.Reset)
            {
                // effects.Reset decides whether this Reset is newer than the current state. Only
                // an accepted one adopts the epoch and clears the client caches.
                if (!effects.Reset(epoch, p.Epoch, p.Sequence)) return;
                epoch = p.Epoch;
                finished.Clear();
                finishedOrder.Clear();
                creaturePoses.Clear();
                pendingCarry.Clear();
                ChaosPresentation.Clear();
                return;
            }
            // Admit filters duplicates and packets from another epoch, keyed by epoch, sequence,
            // kind and source.
            if (!effects.Admit(epoch, p.Epoch, p.Sequence, (byte)p.Kind, p.Source)) return;
            Apply(p);
            return;
        }
        // Below Reset only Sync and Use exist, and only the host handles them.
        if (!Server) return;
        if (p.Kind == ChaosMessage.Sync)
        {
            if (syncDue.TryGetValue(sender, out var due) && Time.time < due) return;
            syncDue[sender] = Time.time + 0.5f;
            // Reset goes first so the client clears its caches before the snapshot of corks,
            // creatures with their loot, and areas arrives over the same sequenced channel.
            Send(sender, Packet(ChaosMessage.Reset));
            foreach (var cork in corks.Values)
                Send(sender, CorkPacket(cork));
            foreach (var actor in creatures.Values)
                if (actor != null && actor.IsSpawned)
                {
                    Send(sender, CreaturePacket(actor));
                    if (actor.Loot != null && actor.Loot.IsSpawned)
                        Send(sender, CarryPacket(actor, actor.Loot, 1));
                }
            foreach (var area in areas.Values) Send(sender, AreaPacket(area));
            return;
        }
        // A Use must carry the current epoch and arrive while a round exists, the ship is not
        // leaving and no firing cutscene runs.
        if (p.Kind != ChaosMessage.Use || p.Epoch != epoch || round == null || leaving || round.firingPlayersCutsceneRunning)
            return;
        if (!items.TryGetValue(p.Source, out var item) || item == null || !item.IsSpawned || item.OwnerClientId != sender)
            return;
        var player = Player(p.Slot);
        // The slot must resolve to a player whose client id equals the slot and who holds the
        // item, so a client cannot act for another seat.
        if (player == null || (long)player.playerClientId != p.Slot || item.playerHeldBy != player)
            return;
        var spec = ChaosCatalog.Get(item.Kind);
        if (spec == null) return;
        var holding = item.isHeld && !item.isPocketed && player.currentlyHeldObjectServer == item;
        var control = player.isPlayerControlled && !player.isPlayerDead;
        var busy = player.inTerminalMenu || player.isClimbingLadder || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation;
        // A first use creates state only if the item is in hand, the player is in control and not
        // busy, and fewer than 256 states exist. Later uses leave those checks to Gate.
        if (!states.TryGetValue(p.Source, out var state))
        {
            if (!holding || !control || busy || states.Count >= 256) return;
            state = new ItemState { Item = item };
            states.Add(p.Source, state);
        }
        // Gate also applies the item's cooldown and the per-sender request sequence.
        if (!state.Gate.Admit(Server, item.OwnerClientId == sender, holding, control, busy, !leaving, sender, p.Sequence, Time.time, spec.Cooldown))
            return;
        state.Slot = p.Slot;
        state.Owner = sender;
        state.Epoch = epoch;
        // Effects resolve after the windup. For example, a use at t = 10.0 with a 0.4 s windup is
        // resolved by the first Update at or after t = 10.4.
        state.Due = Time.time + spec.Windup;
        state.Pending = true;
        // Amount is left unset here, and Apply animates the item for Action packets whose Amount
        // is 0.
        var cast = Packet(ChaosMessage.Action, p.Source);
        cast.Code = (byte)item.Kind;
        cast.Position = player.transform.position;
        Broadcast(cast);
    }

    private static PlayerControllerB Player(int slot)
    {
        // Returns null for a missing round, a negative slot or a slot past the end of
        // allPlayerScripts.
        if (StartOfRound.Instance?.allPlayerScripts == null || slot < 0 || slot >= StartOfRound.Instance.allPlayerScripts.Length)
            return null;
        return StartOfRound.Instance.allPlayerScripts[slot];
    }

    private void Apply(ChaosPacket p)
    {
        // Action packets branch on Amount: 0 animates, 1 is a noise cue, 2 a tip, 3 a flash, and 4
        // to 6 go to ApplyExtraAction.
        switch (p.Kind)
        {
            case ChaosMessage.Action:
                if (p.Amount == 0 && items.TryGetValue(p.Source, out var item) && item != null)
                    item.Animate();
                if (p.Amount == 1)
                {
                    ChaosPresentation.Sound(p.Code, p.Position);
                    // Cue 1 is heard over 28 m at loudness 1, cue 3 over 20 m at 0.9, and any
                    // other cue over 18 m at 0.8. Target 1 marks the noise as inside the closed
                    // ship, and each cue uses its own noise id starting at 7651.
                    var range = p.Code == 1 ? 28 : p.Code == 3 ? 20 : 18;
                    var loud = p.Code == 1 ? 1 : p.Code == 3 ? 0.9f : 0.8f;
                    RoundManager.Instance?.PlayAudibleNoise(p.Position, range, loud, 0, p.Target == 1, 7651 + p.Code);
                }
                // Tips appear only for the local player named by Slot. Code 2 follows the
                // four-creature limit, 3 a drop that was not confirmed, 4 use before landing, 5
                // the area limit, and any other code a lack of free floor.
                if (p.Amount == 2 && Player(p.Slot) == round?.localPlayerController)
                    HUDManager.Instance?.DisplayTip("VideoChaos", p.Code == 2 ? "Schon vier Begegnungen aktiv. Erst einen Gegner besiegen." :
                        p.Code == 3 ? "Ablegen nicht bestaetigt. Der Gegenstand bleibt erhalten." :
                        p.Code == 4 ? "Erst nach der Landung aktivieren." : p.Code == 5 ?
                        "Schon acht Chaos-Effekte aktiv. Gegenstand bleibt erhalten; kurz warten." :
                        "Zu wenig freier Boden. Gegenstand an einer freien Stelle erneut benutzen.");
                // The flash visual and sound play here. The stunned enemies arrive separately as
                // Impact packets from Hit.
                if (p.Amount == 3 && p.Code == (byte)ChaosKind.Blitzknipse)
                {
                    ChaosPresentation.Flash(p.Position, p.Vector);
                    ChaosPresentation.Sound(6, p.Position);
                    RoundManager.Instance?.PlayAudibleNoise(p.Position, 12f,
                        0.45f, 0, p.Target == 1, 7657);
                }
                ApplyExtraAction(p);
                break;
            case ChaosMessage.Projectile:
                // Cork updates are unreliable and may still be in flight after the Impact, so
                // finished ids are ignored.
                if (!finished.Contains(p.Source)) ChaosPresentation.Projectile(p.Source, p.Position, p.Vector);
                break;
            case ChaosMessage.Impact:
                // The id is recorded before any visual so later Projectile packets for it are
                // ignored.
                Finish(p.Source);
                // Code 1 draws thunder between Vector and Position. Blitzknipse gets no impact
                // effect because its flash was already shown. Every other kind draws an impact at
                // the id.
                if (p.Code == 1)
                {
                    ChaosPresentation.Thunder(p.Vector, p.Position);
                    ChaosPresentation.Sound(0, p.Position);
                }
                else if (p.Code != (byte)ChaosKind.Blitzknipse)
                    ChaosPresentation.Impact(p.Source, p.Position);
                if (p.Target != 0 && manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(p.Target, out var networkObject))
                {
                    var enemy = networkObject.GetComponent<EnemyAI>();
                    var spec = ChaosCatalog.Get((ChaosKind)p.Code);
                    if (enemy != null && !enemy.isEnemyDead && spec != null)
                    {
                        // The stun lasts the spec's Stun clamped to 0..1.5 s. The stunning player
                        // comes from Slot, so cork hits with Slot -1 pass null.
                        enemy.SetEnemyStunned(true, Mathf.Clamp(spec.Stun, 0, 1.5f), Player(p.Slot));
                    }
                }
                break;
            case ChaosMessage.Impulse:
                var local = Player(p.Slot);
                // Only the client that owns the player applies the push.
                if (local == null || local.isPlayerDead || !local.IsOwner)
                    break;
                // Each push adds at most 3. Further pushes are skipped once the force reaches 9,
                // so stacking stays below 12: at 8.5, adding 3 gives 11.5, and the next push is
                // skipped.
                if (local.externalForceAutoFade.magnitude < 9)
                    local.externalForceAutoFade += Vector3.ClampMagnitude(p.Vector, 3);
                break;
            case ChaosMessage.Creature:
                // At the 128 cap a new id evicts whichever key the dictionary enumerates first,
                // while updates to known ids never evict.
                if (creaturePoses.Count >= 128 && !creaturePoses.ContainsKey(p.Source))
                    creaturePoses.Remove(creaturePoses.Keys.First());
                creaturePoses[p.Source] = p;
                if (creatures.TryGetValue(p.Source, out var actor) && actor != null)
                    actor.Apply(p);
                break;
            case ChaosMessage.Hurt:
                var target = Player(p.Slot);
                // The receiving owner checks again: its player must be alive and locally owned,
                // and the ship must not be leaving.
                if (target == null || target.isPlayerDead || !target.IsOwner ||
                    round == null || round.shipIsLeaving)
                    break;
                // The actor must still be alive, and the player within 2.5 m of where the bite was
                // recorded, before damage applies.
                if (!creatures.TryGetValue(p.Source, out actor) || actor == null ||
                    !actor.IsSpawned || actor.isEnemyDead ||
                    Vector3.Distance(target.transform.position, p.Position) > 2.5f)
                    break;
                target.DamagePlayer(Mathf.Clamp(p.Amount, 0, 8), causeOfDeath: CauseOfDeath.Mauling);
                break;
            case ChaosMessage.Drop:
                var holder = Player(p.Slot);
                // The drop only proceeds if the named player still holds this exact item in hand
                // and not in a pocket.
                if (holder == null || holder.isPlayerDead || !items.TryGetValue(p.Source, out var offered) ||
                    offered == null || offered.playerHeldBy != holder || holder.currentlyHeldObjectServer != offered ||
                    offered.isPocketed || !offered.isHeld)
                    break;
                // On the host, InternBridge gets the first chance to drop the item. When it
                // handles the drop, the native inventory drop is skipped.
                if (Server && InternBridge.TryDrop(holder, offered))
                    break;
                NativeChaosInventory.TryDrop(holder, offered);
                break;
            case ChaosMessage.Compass:
                if (!items.TryGetValue(p.Source, out var compass) || compass == null || compass.Kind != ChaosKind.Spukkompass)
                    break;
                compass.Compass(p);
                // Danger readings (Code 2) use sound 4 and all others sound 0. The tip shows for
                // the player named by Slot, with Amount in metres.
                ChaosPresentation.Sound(p.Code == 2 ? 4 : 0, compass.transform.position);
                if (Player(p.Slot) == round?.localPlayerController)
                    HUDManager.Instance?.DisplayTip("Spukkompass", p.Code == 0
                        ? "Kein Signal."
                        : (p.Code == 1 ? "Beute" : p.Code == 2 ? "Gefahr" :
                            p.Code == 3 ? "Schiff" : "Ausgang") + ": etwa " + p.Amount + " m. Die Nadel zeigt die Richtung.");
                break;
            case ChaosMessage.Carry:
                // Code must be 0 or 1, the inside/outside flag, before the intent is staged.
                if (p.Code < 0 || p.Code > 1) break;
                // Stage records the intent with its mode and sequence. It can reject it, or report
                // a forget so the actor's link is cleared without moving the item.
                var outcome = pendingCarry.Stage(p.Amount, p.Source, p.Target, p.Sequence, p, Time.time);
                if (outcome == CarryStage.Rejected)
                    break;
                if (outcome == CarryStage.Forgotten)
                {
                    if (creatures.TryGetValue(p.Source, out var forgotten) && forgotten != null &&
                        forgotten.Loot != null && forgotten.Loot.NetworkObjectId == p.Target)
                        forgotten.Loot = null;
                    break;
                }
                TryCarry(p);
                break;
            case ChaosMessage.Area:
                // Amount is the remaining lifetime in milliseconds, and EndArea sends 0 to end the
                // zone.
                ChaosExtrasPresentation.Zone(p.Source, (ChaosKind)p.Code, p.Position, p.Amount, p.Target == 1);
                break;
        }
    }

    private void Finish(ulong id)
    {
        // A second Add for the same id returns false, so duplicates do not enter the queue. Past
        // 4096 entries the oldest ids are forgotten first.
        if (!finished.Add(id)) return;
        finishedOrder.Enqueue(id);
        while (finishedOrder.Count > 4096) finished.Remove(finishedOrder.Dequeue());
    }

    public void Update()
    {
        var current = NetworkManager.Singleton;
        // Session teardown runs once, because messaging being non-null is what marks an active
        // binding.
        if (current == null || !current.IsListening)
        {
            if (messaging != null)
            {
                messaging.UnregisterNamedMessageHandler(Channel);
                messaging = null;
                // Clear runs before the static registries are emptied, because it walks the
                // creature registry to drop or despawn actors.
                Clear();
                items.Clear();
                creatures.Clear();
                manager = null;
                round = null;
                epoch = 1;
                effects.Restart();
                serial = 0;
                requestSerial = 0;
                corkSerial = 0;
                delivered = false;
            }
            return;
        }
        // A new CustomMessagingManager means a new session, so the handler moves to it.
        if (current.CustomMessagingManager != messaging)
        {
            if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel);
            manager = current;
            messaging = current.CustomMessagingManager;
            messaging.RegisterNamedMessageHandler(Channel, Receive);
        }
        // A changed StartOfRound marks a new round. The host bumps the epoch and broadcasts Reset;
        // a client asks the host for a Sync snapshot instead.
        if (StartOfRound.Instance != round)
        {
            Clear();
            round = StartOfRound.Instance;
            delivered = false;
            if (Server) { epoch++; Broadcast(Packet(ChaosMessage.Reset)); }
            else SendHost(new ChaosPacket { Kind = ChaosMessage.Sync, Slot = -1, Rotation = Quaternion.identity });
        }
        // This runs on every peer. Expired intents are dropped, and the rest get another try now
        // that more objects may be spawned.
        foreach (var it in pendingCarry.Snapshot())
        {
            if (Time.time >= it.Until) pendingCarry.Remove(it.Item);
            else TryCarry(it.Payload);
        }
        if (!Server || round == null) return;
        var away = round.shipIsLeaving || round.firingPlayersCutsceneRunning;
        // On the first frame of departure everything is cleared and a new epoch is broadcast, so
        // pending windups, corks, areas and creatures end together.
        if (away && !leaving)
        {
            Clear();
            leaving = true;
            epoch++;
            Broadcast(Packet(ChaosMessage.Reset));
        }
        else if (!away) leaving = false;
        if (leaving) return;
        // The samples spawn once per round, only with the option on and after the host's local
        // player is controlled.
        if (!delivered && Plugin.Samples.Value && round.localPlayerController != null &&
            round.localPlayerController.isPlayerControlled && round.middleOfShipNode != null)
        {
            delivered = true;
            int i = 0;
            foreach (var prefab in Plugin.ItemPrefabs.Values)
            {
                // The spawn grid is three items wide with 0.55 m spacing. For item 4 the column is
                // 4 % 3 - 1 = 0 and the row is 4 / 3 = 1, giving offset (0, 0.35, 0.75) from the
                // ship's middle node.
                Vector3 pos = round.middleOfShipNode.position + new Vector3((i % 3 - 1) * 0.55f, 0.35f, 0.2f + i / 3 * 0.55f);
                GameObject copy = Instantiate(prefab, pos, Quaternion.identity);
                copy.GetComponent<NetworkObject>().Spawn();
                i++;
            }
        }
        // It iterates over a copy because stale entries are removed from states inside the loop.
        foreach (var pair in states.ToArray())
        {
            var state = pair.Value;
            if (state.Item == null || !state.Item.IsSpawned) { states.Remove(pair.Key); continue; }
            if (state.Pending && Time.time >= state.Due)
            {
                state.Pending = false;
                Resolve(state);
            }
            if (state.AwaitingDrop) FinishDrop(state);
            if (state.ArmedUntil > 0) TickFuse(state);
            // Kartoffel pulses: Resolve sets a 4 s window, and noise cue 3 fires every 0.8 s
            // inside it, about five pulses.
            if (state.Until > Time.time && Time.time >= state.NextPulse)
            {
                state.NextPulse = Time.time + 0.8f;
                Noise(state.Item, 3);
            }
        }
        // dt is capped at 0.1 s, so a frame hitch advances a cork by no more than a tenth of a
        // second of flight.
        foreach (var cork in corks.Values.ToArray()) Step(cork, Mathf.Clamp(Time.deltaTime, 0, 0.1f));
        StepAreas();
    }

    private void Resolve(ItemState state)
    {
        // Windups from an earlier epoch, despawned items, or items whose guard refuses are dropped
        // silently.
        if (state.Epoch != epoch || state.Item == null || !state.Item.IsSpawned || !state.Item.GuardAllows()) return;
        var player = Player(state.Slot);
        if (player == null || player.isPlayerDead) return;
        // Kartoffel resolves before the holding checks, so it still pulses even if it was put down
        // during the windup.
        if (state.Item.Kind == ChaosKind.Kartoffel)
        {
            state.Until = Time.time + 4;
            state.NextPulse = Time.time;
            return;
        }
        if (state.Item.OwnerClientId != state.Owner || !state.Item.isHeld || state.Item.isPocketed ||
            state.Item.playerHeldBy != player || player.currentlyHeldObjectServer != state.Item ||
            player.inTerminalMenu || player.isClimbingLadder || player.inSpecialInteractAnimation ||
            player.isGrabbingObjectAnimation) return;
        // Placed items and summons both need a landed ship. They do not act at once: the holder's
        // client is told to drop the item, and FinishDrop polls until the item is on the floor.
        if (ExtraPolicy.Placed(state.Item.Kind))
        {
            if (!round.shipHasLanded || round.inShipPhase) { Tip(state, 4); return; }
            if (areas.Count >= ExtraPolicy.AreaLimit) { Tip(state, 5); return; }
            state.AwaitingDrop = true;
            state.DropRequested = Time.time;
            var drop = Packet(ChaosMessage.Drop, state.Item.NetworkObjectId);
            drop.Slot = state.Slot;
            Send(player.actualClientId, drop);
            return;
        }
        if (Summons.Creature(state.Item.Kind, out _))
        {
            if (!round.shipHasLanded || round.inShipPhase) { Tip(state, 4); return; }
            if (creatures.Count >= 4) { Tip(state, 2); return; }
            state.AwaitingDrop = true;
            state.DropRequested = Time.time;
            var summon = Packet(ChaosMessage.Drop, state.Item.NetworkObjectId);
            summon.Slot = state.Slot;
            Send(player.actualClientId, summon);
            return;
        }
        // The remaining effects aim from the player's camera, so a player without one gets no
        // effect.
        var camera = player.gameplayCamera;
        if (camera == null) return;
        if (state.Item.Kind == ChaosKind.Donnerhammer)
        {
            Hammer(state, player, camera.transform);
            return;
        }
        if (state.Item.Kind == ChaosKind.Korkenkanone)
        {
            Fire(state, player, camera.transform);
            return;
        }
        if (state.Item.Kind == ChaosKind.Spukkompass)
        {
            Compass(state, player);
            return;
        }
        if (state.Item.Kind == ChaosKind.Blitzknipse)
        {
            Flash(state, player, camera.transform);
            return;
        }
        if (state.Item.Kind == ChaosKind.Konfettikanone)
        {
            ConfettiFire(state, player, camera.transform);
        }
    }

    private void Compass(ItemState state, PlayerControllerB player)
    {
        var origin = player.transform.position;
        var p = Packet(ChaosMessage.Compass, state.Item.NetworkObjectId);
        p.Slot = state.Slot;
        // The priorities are an enemy within 12 m on the player's side of the facility, then loose
        // scrap within 60 m on the same side and outside the ship, then the ship when outdoors,
        // then the nearest exit teleport. If none is found, Code stays 0.
        var enemy = RoundManager.Instance?.SpawnedEnemies?.Where(e => e != null && e.IsSpawned && !e.isEnemyDead && !Crew(e) &&
            e.isOutside != player.isInsideFactory && Vector3.Distance(origin, e.transform.position) < 12).OrderBy(e => Vector3.Distance(origin, e.transform.position)).FirstOrDefault();
        var loot = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g != null && g.IsSpawned && g.itemProperties != null && g.itemProperties.isScrap &&
            !g.isHeld && !g.isHeldByEnemy && g.parentObject == null && !g.isInShipRoom && !g.isInElevator && g.isInFactory == player.isInsideFactory &&
            Vector3.Distance(origin, g.transform.position) <= 60).OrderBy(g => Vector3.Distance(origin, g.transform.position)).FirstOrDefault();
        if (enemy != null) { p.Code = 2; p.Target = enemy.NetworkObjectId; p.Position = enemy.transform.position; }
        else if (loot != null) { p.Code = 1; p.Target = loot.NetworkObjectId; p.Position = loot.transform.position; }
        else if (!player.isInsideFactory && round.middleOfShipNode != null) { p.Code = 3; p.Position = round.middleOfShipNode.position; }
        else
        {
            var exit = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding)
                .OrderBy(e => Vector3.Distance(origin, e.transform.position)).FirstOrDefault();
            if (exit != null) { p.Code = 4; p.Position = exit.transform.position; }
        }
        // Amount is the rounded distance. Scrap 14.6 m away reads 15, and Code 0 sends 0.
        p.Amount = p.Code == 0 ? 0 : Mathf.RoundToInt(Vector3.Distance(origin, p.Position));
        Broadcast(p);
    }

    /// <summary>
    /// Uses the round's own collision mask when a round exists, otherwise the named default layers.
    /// </summary>
    private int WorldMask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : LayerMask.GetMask("Default", "Room", "Colliders");
    /// <summary>
    /// Excludes enemy types whose full type name starts with that namespace prefix, so those
    /// companions are never targeted.
    /// </summary>
    private static bool Crew(EnemyAI enemy) => enemy.GetType().FullName.StartsWith("LethalInternship.", StringComparison.Ordinal);

    private void Flash(ItemState state, PlayerControllerB player, Transform eye)
    {
        var spec = ChaosCatalog.Get(ChaosKind.Blitzknipse);
        var done = new HashSet<ulong>();
        // Gathers colliders on layer 19 within the spec's reach. Triggers are included.
        int count = Physics.OverlapSphereNonAlloc(eye.position, spec.Reach, enemyColliders, 1 << 19, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var enemy = enemyColliders[i].GetComponentInParent<EnemyAI>();
            // Several colliders can belong to one enemy, so done keeps each enemy to one hit. The
            // enemy must also be stunnable.
            if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead || Crew(enemy) || done.Contains(enemy.NetworkObjectId) ||
                enemy.enemyType == null || !enemy.enemyType.canBeStunned) continue;
            var point = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 0.6f;
            // The target point is the enemy's eye, or 0.6 m above its origin when it has none. It
            // must pass CombatSight within reach and with a 0.65 threshold along the look
            // direction.
            if (!CombatSight.Visible(Physics.defaultPhysicsScene, eye.position, eye.forward,
                point, spec.Reach, 0.65f, WorldMask))
                continue;
            done.Add(enemy.NetworkObjectId);
            Hit(enemy, spec, point, player);
            // At most four enemies are affected per flash.
            if (done.Count >= 4) break;
        }
        var flash = Packet(ChaosMessage.Action, state.Item.NetworkObjectId);
        flash.Code = (byte)ChaosKind.Blitzknipse;
        flash.Amount = 3;                                   // stun burst
        flash.Position = eye.position + eye.forward * 0.22f;
        if (Physics.Linecast(eye.position, flash.Position, WorldMask, QueryTriggerInteraction.Ignore))
            flash.Position = eye.position;                  // never cover your own rendering eyepoint
        flash.Vector = eye.forward;
        // Target 1 tells Apply to mark the noise as inside a closed ship.
        flash.Target = round.hangarDoorsClosed && state.Item.isInElevator ? 1UL : 0UL; // muffled in a closed lift
        Broadcast(flash);
    }

    private void Hammer(ItemState state, PlayerControllerB player, Transform eye)
    {
        var spec = ChaosCatalog.Get(state.Item.Kind);
        var done = new HashSet<ulong>();
        // The hammer's reach is a 1.8 m sphere centred 1.1 m ahead of the eye, and its 0.2 sight
        // threshold is far looser than the flash's.
        int count = Physics.OverlapSphereNonAlloc(eye.position + eye.forward * 1.1f, 1.8f, enemyColliders, 1 << 19, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var enemy = enemyColliders[i].GetComponentInParent<EnemyAI>();
            if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead || Crew(enemy) || done.Contains(enemy.NetworkObjectId)) continue;
            var point = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 0.6f;
            if (!CombatSight.Visible(Physics.defaultPhysicsScene, eye.position, eye.forward,
                point, spec.Reach, 0.2f, WorldMask))
                continue;
            done.Add(enemy.NetworkObjectId);
            Hit(enemy, spec, point, player);
            // At most three enemies are struck per swing.
            if (done.Count >= 3) break;
        }
        // Noise cue 1 plays even when nothing was hit.
        Noise(state.Item, 1);
    }

    private void Fire(ItemState state, PlayerControllerB player, Transform eye)
    {
        // No new cork is fired while 48 are in flight; the windup is spent with no effect.
        if (corks.Count >= 48) return;
        // The muzzle sits 0.35 m ahead, 0.08 m right and 0.07 m down from the eye. If geometry
        // lies between eye and muzzle, the cork starts at the eye so it does not spawn inside a
        // wall.
        var position = eye.position + eye.forward * 0.35f + eye.right * 0.08f - Vector3.up * 0.07f;
        if (Physics.Linecast(eye.position, position, WorldMask, QueryTriggerInteraction.Ignore))
            position = eye.position;
        var cork = new Cork
        {
            Id = (1UL << 63) | ++corkSerial,
            Position = position,
            Velocity = eye.forward.normalized * 18,
            Until = Time.time + 3.5f,
            Remaining = ChaosCatalog.Get(ChaosKind.Korkenkanone).Reach,
            NextSend = Time.time + 0.1f
        };
        corks.Add(cork.Id, cork);
        Broadcast(CorkPacket(cork));
        Noise(state.Item, 2);
        // The recoil of 1.8 opposite the look direction goes only to the shooter's client, which
        // applies it as an Impulse.
        var recoil = Packet(ChaosMessage.Impulse, state.Item.NetworkObjectId);
        recoil.Slot = state.Slot;
        recoil.Vector = -eye.forward.normalized * 1.8f;
        Send(player.actualClientId, recoil);
    }

    private ChaosPacket CorkPacket(Cork cork)
    {
        var p = Packet(ChaosMessage.Projectile, cork.Id);
        p.Position = cork.Position;
        p.Vector = cork.Velocity;
        p.Code = (byte)ChaosKind.Korkenkanone;
        return p;
    }

    private void Step(Cork cork, float dt)
    {
        if (Time.time >= cork.Until)
        {
            End(cork, cork.Position);
            return;
        }
        // Gravity here is a light 3 m/s².
        cork.Velocity += Vector3.down * (3 * dt);
        var delta = cork.Velocity * dt;
        if (delta.sqrMagnitude < 0.000001f) return;
        // The step is capped at the remaining distance budget, so the cork never flies past its
        // range.
        delta = Vector3.ClampMagnitude(delta, cork.Remaining);
        // The wall sweep runs first and limits the enemy sweep to the wall distance, so enemies
        // behind a wall cannot be hit through it.
        bool wall = Physics.SphereCast(cork.Position, 0.045f, delta.normalized,
            out var wallHit, delta.magnitude, WorldMask, QueryTriggerInteraction.Ignore);
        float length = wall ? wallHit.distance : delta.magnitude;
        EnemyAI target = null;
        var targetHit = default(RaycastHit);
        int count = Physics.SphereCastNonAlloc(cork.Position, 0.045f, delta.normalized,
            enemyHits, length, 1 << 19, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var hit = enemyHits[i];
            var enemy = hit.collider.GetComponentInParent<EnemyAI>();
            if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead || Crew(enemy)) continue;
            // Of all enemy hits along the step, the nearest one counts.
            if (target == null || hit.distance < targetHit.distance)
            {
                target = enemy;
                targetHit = hit;
            }
        }
        if (target != null)
        {
            // A hit on an enemy removes the cork at once. The Impact comes from Hit with the cork
            // id as source.
            Hit(target, ChaosCatalog.Get(ChaosKind.Korkenkanone), targetHit.point, null, cork.Id);
            corks.Remove(cork.Id);
            return;
        }
        if (wall)
        {
            cork.Remaining -= wallHit.distance;
            // With the post-increment, the first and second walls bounce the cork and the third
            // wall ends it.
            if (cork.Bounces++ >= 2)
            {
                End(cork, wallHit.point);
                return;
            }
            // The cork is pushed 0.055 m off the surface, slightly more than its 0.045 m radius,
            // so the next sweep does not start inside the wall. Each bounce keeps 58% of the
            // speed.
            cork.Position = wallHit.point + wallHit.normal * 0.055f;
            cork.Velocity = Vector3.Reflect(cork.Velocity, wallHit.normal) * 0.58f;
        }
        else
        {
            cork.Position += delta;
            cork.Remaining -= delta.magnitude;
        }
        if (cork.Remaining <= 0.001f)
        {
            End(cork, cork.Position);
            return;
        }
        // Position updates go out unreliably at most every 0.1 s, and clients render them as
        // Projectile packets.
        if (Time.time >= cork.NextSend)
        {
            cork.NextSend = Time.time + 0.1f;
            Broadcast(CorkPacket(cork), false);
        }
    }

    private void Hit(EnemyAI enemy, ChaosSpec spec, Vector3 point,
        PlayerControllerB player, ulong projectile = 0)
    {
        // Damage RPCs are sent only by the host and only to live, spawned enemies.
        if (!Server || enemy == null || !enemy.IsSpawned || enemy.isEnemyDead) return;
        // A zero-damage hit (Blitzknipse) sends no RPC at all.
        if (spec.Damage > 0)
            enemy.HitEnemyClientRpc(spec.Damage, -1, true, ++serial);
        // For corks the Impact source is the cork id, so clients retire that projectile. For melee
        // and area hits it is the enemy id.
        var p = Packet(ChaosMessage.Impact, projectile != 0 ? projectile : enemy.NetworkObjectId);
        p.Target = enemy.NetworkObjectId;
        p.Position = point;
        p.Code = (byte)spec.Kind;
        p.Slot = player != null ? (int)player.playerClientId : -1;
        // Vector defaults to the hit point. Apply uses Vector as the thunder start for Code 1.
        p.Vector = point;
        if (spec.Kind == ChaosKind.Donnerhammer && player != null &&
            player.currentlyHeldObjectServer is ChaosItem hammer &&
            hammer.Kind == ChaosKind.Donnerhammer)
        {
            // The strike cue plays at the actual swing pose.
            var head = hammer.transform.Find("ChaosVisual/hammerHead");
            p.Vector = head != null ? head.position : hammer.transform.position;
        }
        Broadcast(p);
    }

    /// <summary>
    /// Ends a cork that expired, ran out of range or hit a third wall. Target is left unset, so
    /// Apply stuns nothing.
    /// </summary>
    private void End(Cork cork, Vector3 point)
    {
        corks.Remove(cork.Id);
        var p = Packet(ChaosMessage.Impact, cork.Id);
        p.Position = point;
        p.Code = (byte)ChaosKind.Korkenkanone;
        Broadcast(p);
    }

    private void Noise(ChaosItem item, int cue)
    {
        if (item == null) return;
        var p = Packet(ChaosMessage.Action, item.NetworkObjectId);
        p.Position = item.transform.position;
        p.Code = cue;
        p.Amount = 1;
        // Target 1 marks the noise as inside the closed ship when the hangar doors are shut and
        // the item is in the elevator.
        p.Target = round != null && round.hangarDoorsClosed && item.isInElevator ? 1UL : 0UL;
        Broadcast(p);
    }

    private void FinishDrop(ItemState state)
    {
        var item = state.Item;
        var player = Player(state.Slot);
        // The drop is abandoned with reason 3 if the epoch changed, the player is gone or dead,
        // the item is over 4 m away, or 3 s passed since the request.
        if (state.Epoch != epoch || player == null || !player.isPlayerControlled || player.isPlayerDead ||
            Vector3.Distance(item.transform.position, player.transform.position) > 4 || Time.time - state.DropRequested > 3)
        {
            state.AwaitingDrop = false;
            Tip(state, 3);
            return;
        }
        // The host waits until the item is out of every hand and at least 0.45 s have passed, so
        // the drop has settled before the spot is tested.
        if (item.isHeld || item.playerHeldBy != null || Time.time - state.DropRequested < 0.45f) return;
        state.AwaitingDrop = false;
        if (ExtraPolicy.Placed(item.Kind))
        {
            FinishExtraDrop(state);
            return;
        }
        if (creatures.Count >= 4) { Tip(state, 2); return; }
        // Ground must lie within 2.5 m below a point 0.5 m above the item, with a surface normal y
        // of at least 0.65, roughly a slope under 49°.
        if (!Physics.Raycast(item.transform.position + Vector3.up * 0.5f, Vector3.down, out var ground, 2.5f, WorldMask, QueryTriggerInteraction.Ignore) ||
            ground.normal.y < 0.65f) { Tip(state, 1); return; }
        var point = ground.point + Vector3.up * 0.02f;
        if (!Summons.Creature(item.Kind, out var kind)) return;
        float radius = ChaosCreature.BodyRadius(kind) + 0.01f;
        float height = ChaosCreature.BodyHeight(kind);
        // The spot is refused if the creature's body capsule overlaps geometry, a wall blocks item
        // to spot, or another creature stands within 0.8 m.
        if (Physics.CheckCapsule(point + Vector3.up * radius, point + Vector3.up * (height - radius),
            radius, WorldMask, QueryTriggerInteraction.Ignore) ||
            Physics.Linecast(item.transform.position + Vector3.up * 0.2f, point + Vector3.up * 0.4f,
            WorldMask, QueryTriggerInteraction.Ignore) ||
            creatures.Values.Any(a => a != null && Vector3.Distance(a.transform.position, point) < 0.8f))
        { Tip(state, 1); return; }
        GameObject copy = null;
        try
        {
            // The creature is spawned facing opposite to the player's heading.
            copy = UnityEngine.Object.Instantiate(Plugin.CreaturePrefabs[kind], point,
                Quaternion.Euler(0, player.transform.eulerAngles.y + 180, 0));
            var actor = copy.GetComponent<ChaosCreature>();
            actor.isOutside = !item.isInFactory;
            copy.GetComponent<NetworkObject>().Spawn();
            CreatureChanged(actor, true);
            // The item is despawned only after the creature spawned and was announced, so a
            // failure earlier leaves the item in place.
            item.NetworkObject.Despawn();
        }
        catch (Exception e)
        {
            // A creature failure must never erase the player's item.
            if (copy != null)
            {
                var spawnedActor = copy.GetComponent<NetworkObject>();
                if (spawnedActor.IsSpawned) spawnedActor.Despawn();
                else UnityEngine.Object.Destroy(copy);
            }
            Plugin.Log.LogWarning("VideoChaos-Begegnung konnte nicht erscheinen; Item bleibt: " + e.Message);
            Tip(state, 1);
        }
    }

    /// <summary>
    /// Sends an Action with Amount 2 only to that player's client. Apply turns the reason code into
    /// a tip there.
    /// </summary>
    private void Tip(ItemState state, int reason)
    {
        var player = Player(state.Slot);
        if (player == null) return;
        var p = Packet(ChaosMessage.Action, state.Item.NetworkObjectId);
        p.Amount = 2;
        p.Code = reason;
        p.Slot = state.Slot;
        Send(player.actualClientId, p);
    }

    /// <summary>
    /// On a listening host, creatures first release their loot and then despawn. Elsewhere they
    /// only drop loot locally. Dead or unspawned entries are pruned after that.
    /// </summary>
    private void Clear()
    {
        foreach (var actor in creatures.Values.ToArray())
            if (actor != null && actor.IsSpawned)
            {
                if (Server && NetworkManager.Singleton.IsListening)
                {
                    actor.ReleaseLoot();
                    actor.NetworkObject.Despawn();
                }
                else actor.EmergencyDrop();
            }
        foreach (var id in creatures.Where(p => p.Value == null || !p.Value.IsSpawned).Select(p => p.Key).ToArray())
            creatures.Remove(id);
        states.Clear();
        corks.Clear();
        areas.Clear();
        creaturePoses.Clear();
        pendingCarry.Clear();
        syncDue.Clear();
        finished.Clear();
        finishedOrder.Clear();
        ChaosPresentation.Clear();
        // The epoch is not changed here. Callers that need one raise it themselves.
        leaving = false;
    }

    public void OnDestroy()
    {
        Clear();
        if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel);
        if (instance == this) instance = null;
    }

    /// <summary>
    /// A null item never counts as loose. Otherwise ExtraPolicy decides from hand, enemy, pocket
    /// and parent state.
    /// </summary>
    private static bool Loose(ChaosItem item) =>
        item != null && ExtraPolicy.Loose(item.isHeld, item.isHeldByEnemy, item.isPocketed,
            item.playerHeldBy != null, item.parentObject != null);

    private void FinishExtraDrop(ItemState state)
    {
        var item = state.Item;
        // The item must still lie loose on a landed ship's level. Otherwise the drop is silently
        // ignored.
        if (!Loose(item) || !round.shipHasLanded || round.inShipPhase) return;
        if (!Physics.Raycast(item.transform.position + Vector3.up * 0.4f, Vector3.down, out var ground,
            2.5f, WorldMask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.65f)
        { Tip(state, 1); return; }
        if (areas.Count >= ExtraPolicy.AreaLimit) { Tip(state, 5); return; }
        // Pupsgranate arms a 3 s fuse instead of starting its area at once, and TickFuse finishes
        // it later.
        if (item.Kind == ChaosKind.Pupsgranate)
        {
            state.ArmedUntil = Time.time + 3;
            FuseCue(state, 3);
            return;
        }
        // Passing the item lets StepAreas end an area tied to it, such as a DiscoKugel, as soon as
        // the item is picked up or gone.
        StartArea(item.Kind, ground.point, item.isInFactory, item);
    }

    // Fuse cue: Vector.x carries the remaining seconds.
    private void FuseCue(ItemState state, float remaining)
    {
        var p = Packet(ChaosMessage.Action, state.Item.NetworkObjectId);
        p.Amount = 5;
        p.Code = (byte)ChaosKind.Pupsgranate;
        p.Position = state.Item.transform.position;
        // A value of 0 cancels the fuse on clients, since FuseUntil becomes now and no fuse sound
        // plays.
        p.Vector = new Vector3(remaining, 0, 0);
        Broadcast(p);
    }

    private void TickFuse(ItemState state)
    {
        var item = state.Item;
        // Picking the grenade up, an epoch change or leaving the landed state defuses it and tells
        // clients.
        if (!Loose(item) || state.Epoch != epoch || !round.shipHasLanded || round.inShipPhase)
        {
            state.ArmedUntil = 0;
            FuseCue(state, 0);
            return;
        }
        if (Time.time < state.ArmedUntil) return;
        // The expiry time is kept before ArmedUntil is cleared, so CanCommit can judge how late
        // this tick runs.
        double expiry = state.ArmedUntil;
        state.ArmedUntil = 0;
        if (!ExtraPolicy.CanCommit(Server, item.IsSpawned, Loose(item),
            round.shipHasLanded && !round.inShipPhase, areas.Count, Time.time, expiry))
        {
            // The item survives the fuse.
            FuseCue(state, 0);
            Tip(state, 5);
            return;
        }
        if (!Physics.Raycast(item.transform.position + Vector3.up * 0.4f, Vector3.down, out var ground,
            2.5f, WorldMask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.65f)
        {
            FuseCue(state, 0);
            Tip(state, 1);
            return;
        }
        // The area is started without an item link so it outlives the grenade. If it cannot start,
        // the grenade is kept.
        var area = StartArea(item.Kind, ground.point, item.isInFactory, null);
        if (area == null) return;
        // If despawning fails, the area that was just started is ended again so the grenade and
        // its area do not both remain.
        try { item.NetworkObject.Despawn(); }
        catch (Exception e)
        {
            // Never delete the player's item before the replacement exists.
            EndArea(area);
            FuseCue(state, 0);
            Plugin.Log.LogWarning("Pupsgranate bleibt erhalten: " + e.Message);
        }
    }

    private PartyArea StartArea(ChaosKind kind, Vector3 position, bool inside, ChaosItem item)
    {
        // Kinds with no lifetime, non-host peers and a full area list all get null.
        float duration = ExtraPolicy.Lifetime(kind);
        if (!Server || duration <= 0 || areas.Count >= ExtraPolicy.AreaLimit) return null;
        // Area ids carry bit 62, a separate range from cork ids. Pulse starts at now, so the first
        // pulse fires on the next StepAreas.
        var area = new PartyArea { Id = (1UL << 62) | ++areaSerial, Kind = kind,
            Position = position, Inside = inside, Item = item,
            Until = Time.time + duration, Pulse = Time.time };
        areas.Add(area.Id, area);
        Broadcast(AreaPacket(area));
        return area;
    }

    private ChaosPacket AreaPacket(PartyArea area)
    {
        var p = Packet(ChaosMessage.Area, area.Id);
        p.Code = (byte)area.Kind;
        p.Position = area.Position;
        p.Target = area.Inside ? 1UL : 0UL;
        // The remaining lifetime is sent in milliseconds, rounded up and clamped to the full
        // lifetime. With 12.3456 s left of 20 s, Amount is 12346.
        p.Amount = Mathf.Clamp(Mathf.CeilToInt((area.Until - Time.time) * 1000), 0, Mathf.RoundToInt(ExtraPolicy.Lifetime(area.Kind) * 1000));
        return p;
    }

    private void EndArea(PartyArea area)
    {
        areas.Remove(area.Id);
        var p = AreaPacket(area);
        // Amount 0 tells clients to remove the zone.
        p.Amount = 0;
        Broadcast(p);
    }

    private void StepAreas()
    {
        foreach (var area in areas.Values.ToArray())
        {
            // Areas end at their Until time. A DiscoKugel also ends as soon as its item despawns
            // or is picked up.
            if (Time.time >= area.Until || (area.Kind == ChaosKind.DiscoKugel &&
                (area.Item == null || !area.Item.IsSpawned || !Loose(area.Item))))
            {
                EndArea(area);
                continue;
            }
            if (Time.time < area.Pulse) continue;
            // DiscoKugel pulses every 1.2 s and other areas every 0.9 s, each as an Action with
            // Amount 4.
            area.Pulse = Time.time + (area.Kind == ChaosKind.DiscoKugel ? 1.2f : 0.9f);
            var p = Packet(ChaosMessage.Action, area.Id);
            p.Amount = 4;
            p.Code = (byte)area.Kind;
            p.Position = area.Position + Vector3.up * 0.4f;
            p.Target = round.hangarDoorsClosed && round.shipBounds != null && round.shipBounds.bounds.Contains(area.Position) ? 1UL : 0UL;
            Broadcast(p);
        }
    }

    private void ApplyExtraAction(ChaosPacket p)
    {
        // Area pulses are heard over 25 m for DiscoKugel and 20 m otherwise. Pupsgranate also
        // plays sound 8.
        if (p.Amount == 4 && ExtraPolicy.Placed((ChaosKind)p.Code))
        {
            RoundManager.Instance?.PlayAudibleNoise(p.Position, p.Code == (byte)ChaosKind.DiscoKugel ? 25 : 20, 0.8f, 0, p.Target == 1, 7700 + p.Code);
            if (p.Code == (byte)ChaosKind.Pupsgranate) ChaosPresentation.Sound(8, p.Position);
        }
        else if (p.Amount == 5 && p.Code == (byte)ChaosKind.Pupsgranate && items.TryGetValue(p.Source, out var grenade) && grenade != null)
        {
            // The fuse time is clamped to 0..3 s, and the ticking sound plays only while time
            // remains.
            grenade.FuseUntil = Time.time + Mathf.Clamp(p.Vector.x, 0, 3);
            if (p.Vector.x > 0) ChaosPresentation.Sound(10, p.Position);
        }
        else if (p.Amount == 6 && p.Code == (byte)ChaosKind.Konfettikanone)
        {
            ChaosExtrasPresentation.Salvo(p.Position, p.Vector);
            ChaosPresentation.Sound(2, p.Position);
            RoundManager.Instance?.PlayAudibleNoise(p.Position, 22, 0.8f, 0, p.Target == 1, 7712);
        }
    }

    private void ConfettiFire(ItemState state, PlayerControllerB player, Transform eye)
    {
        var spec = ChaosCatalog.Get(ChaosKind.Konfettikanone);
        var done = new HashSet<ulong>();
        // Confetti uses the spec's reach with the tightest sight threshold here, 0.88, and hits at
        // most three enemies.
        int count = Physics.OverlapSphereNonAlloc(eye.position, spec.Reach, enemyColliders, 1 << 19, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var enemy = enemyColliders[i].GetComponentInParent<EnemyAI>();
            if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead || Crew(enemy) || done.Contains(enemy.NetworkObjectId)) continue;
            var point = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 0.6f;
            if (!CombatSight.Visible(Physics.defaultPhysicsScene, eye.position, eye.forward,
                point, spec.Reach, 0.88f, WorldMask))
                continue;
            done.Add(enemy.NetworkObjectId);
            Hit(enemy, spec, point, player);
            if (done.Count >= 3) break;
        }
        var blast = Packet(ChaosMessage.Action, state.Item.NetworkObjectId);
        blast.Code = (byte)ChaosKind.Konfettikanone;
        blast.Amount = 6;
        // The blast origin is 0.2 m ahead, or the eye itself when geometry is closer than that.
        blast.Position = eye.position + eye.forward * 0.2f;
        if (Physics.Linecast(eye.position, blast.Position, WorldMask, QueryTriggerInteraction.Ignore))
            blast.Position = eye.position;
        blast.Vector = eye.forward;
        blast.Target = round.hangarDoorsClosed && state.Item.isInElevator ? 1UL : 0UL;
        Broadcast(blast);
    }

    /// <summary>
    /// Host bookkeeping for one item: the validated holder and epoch of the last use, windup and
    /// pulse timers, drop and fuse progress, and the rate gate.
    /// </summary>
    private sealed class ItemState
    {
        internal ChaosItem Item;
        internal int Slot;
        /// <summary>
        /// Epoch at the time of use. Resolve, FinishDrop and TickFuse drop work whose epoch is
        /// stale.
        /// </summary>
        internal int Epoch;
        internal ulong Owner;
        /// <summary>
        /// Time at which the pending windup resolves.
        /// </summary>
        internal float Due;
        internal float NextPulse;
        /// <summary>
        /// End of the Kartoffel pulse window, used together with NextPulse.
        /// </summary>
        internal float Until;
        internal float DropRequested;
        /// <summary>
        /// Fuse expiry time. Zero means the grenade is not armed.
        /// </summary>
        internal float ArmedUntil;
        internal bool Pending;
        internal bool AwaitingDrop;
        internal readonly ActionGate Gate = new();
    }

    /// <summary>
    /// A host-side cork in flight: position, velocity, bounce count, lifetime, next network update
    /// time and remaining distance budget.
    /// </summary>
    private sealed class Cork
    {
        internal ulong Id;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal int Bounces;
        internal float Until;
        internal float NextSend;
        internal float Remaining;
    }

    /// <summary>
    /// A host-side placed area with its id, kind, floor position, inside flag, end time, next pulse
    /// time, and the item it is tied to, if any.
    /// </summary>
    private sealed class PartyArea
    {
        internal ulong Id;
        internal ChaosKind Kind;
        internal Vector3 Position;
        internal bool Inside;
        internal float Until;
        internal float Pulse;
        internal ChaosItem Item;
    }
}
