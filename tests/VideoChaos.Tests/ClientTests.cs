/*
 * Drives the plugin's network layer from both ends through the Game harness. As client 1, it feeds
 * hand-built ChaosPackets into the transport and checks what becomes visible. As host, it reads
 * back what lands in the outbox. Client cases share one rising sequence counter, and Joined leaves
 * the client at epoch 5 so default packets are accepted. Host cases start from
 * HostWithLootAndParty and check Sync answers and round resets, whose Reset packets carry the
 * epoch.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class ClientTests
{
    /// <summary>
    /// Pre-incremented, so the first packet gets 101. Resends take ++sequence too, because the
    /// client drops a sequence it has already accepted and any lower one.
    /// </summary>
    int sequence = 100;
    /// <summary>
    /// Slot -1 and the identity rotation are neutral defaults. The default epoch 5 matches the
    /// Reset that Joined delivers, so these packets count as current.
    /// </summary>
    ChaosPacket Packet(ChaosMessage kind, ulong source, int epoch = 5) =>
        new() { Kind = kind, Source = source, Epoch = epoch, Sequence = ++sequence, Slot = -1, Rotation = Quaternion.identity };

    Game Joined()
    {
        var game = new Game().Join();
        // Sets the client to epoch 5; later steps show that packets from an older epoch are
        // dropped.
        game.Deliver(Packet(ChaosMessage.Reset, 0));
        return game;
    }

    [Fact]
    public void ClientRequestsSyncThenAppliesResetCreatureCarryAndArea()
    {
        var game = new Game().Join();
        // Joining sends exactly one packet, a Sync addressed to client 0, the host.
        var sync = game.Sent().Single();
        Assert.Equal((0UL, ChaosMessage.Sync), (sync.Client, sync.Packet.Kind));
        game.Deliver(Packet(ChaosMessage.Reset, 0));

        // The pose arrives before any replica with id 500 exists. The replica spawned next must
        // still show it, so the client keeps state for ids that have not appeared yet.
        var pose = Packet(ChaosMessage.Creature, 500);
        pose.Code = (int)CreaturePhase.Hunting; pose.Amount = 2; pose.Target = 1; pose.Position = new Vector3(4, 0, 20);
        game.Deliver(pose);
        var goblin = Game.Replica<ChaosCreature>(Plugin.CreaturePrefabs[CreatureKind.Schrottwichtel], 500, Vector3.zero);
        // The pose's Code, Amount and Target show up here as Phase, enemyHP and isOutside.
        Assert.Equal((CreaturePhase.Hunting, 2, true), (goblin.Phase, goblin.enemyHP, goblin.isOutside));
        Assert.Equal(new Vector3(4, 0, 20), goblin.transform.position);
        pose = Packet(ChaosMessage.Creature, 500);
        pose.Code = (int)CreaturePhase.Fleeing; pose.Position = new Vector3(4, 0, 21); pose.Amount = 2; pose.Target = 1;
        game.Deliver(pose);
        // Half a second passes before the new z of 21 is checked, to one decimal place.
        game.Seconds(0.5f);
        Assert.Equal(CreaturePhase.Fleeing, goblin.Phase);
        Assert.Equal(21, goblin.transform.position.z, 1);

        var scrap = Game.Scrap(new Vector3(5, 0.1f, 21), replica: 600);
        var carry = Packet(ChaosMessage.Carry, 500);
        // Target names the scrap replica 600, and Amount 1 attaches it to the CarryAnchor of
        // creature 500, the packet's Source.
        carry.Target = 600; carry.Amount = 1; carry.Code = 1;
        game.Deliver(carry);
        Assert.Same(goblin.CarryAnchor, scrap.parentObject);
        carry = Packet(ChaosMessage.Carry, 500);
        // Amount 0 releases the scrap, and Position is where it must rest: y 0.05, checked after
        // half a second.
        carry.Target = 600; carry.Amount = 0; carry.Code = 1; carry.Vector = scrap.transform.position; carry.Position = new Vector3(5, 0.05f, 21);
        game.Deliver(carry);
        game.Seconds(0.5f);
        Assert.Null(scrap.parentObject);
        Assert.Equal(0.05f, scrap.transform.position.y, 2);

        var disco = Packet(ChaosMessage.Area, 7001);
        // Area effects are keyed by Source. After 1.1 s only one of the two remains, so the one
        // with Amount 1000 lapses within that time while Amount 5000 does not.
        disco.Code = (int)ChaosKind.DiscoKugel; disco.Amount = 1000; disco.Position = new Vector3(0, 0, 5);
        game.Deliver(disco);
        var cloud = Packet(ChaosMessage.Area, 7002);
        cloud.Code = (int)ChaosKind.Pupsgranate; cloud.Amount = 5000; cloud.Position = new Vector3(0, 0, 30);
        game.Deliver(cloud);
        Assert.Equal(2, ChaosExtrasPresentation.Count);
        game.Seconds(1.1f);
        Assert.Equal(1, ChaosExtrasPresentation.Count);
        cloud = Packet(ChaosMessage.Area, 7002);
        // Amount 0 from the same Source 7002 removes that area at once.
        cloud.Code = (int)ChaosKind.Pupsgranate; cloud.Amount = 0;
        game.Deliver(cloud);
        Assert.Equal(0, ChaosExtrasPresentation.Count);

        // With changes a copy, so cloud itself keeps Amount 0; each resend takes a fresh sequence.
        game.Deliver(cloud.With(ChaosMessage.Area, 5000, ++sequence));
        Assert.Equal(1, ChaosExtrasPresentation.Count);
        game.Deliver(Packet(ChaosMessage.Reset, 0, epoch: 6));
        Assert.Equal(0, ChaosExtrasPresentation.Count);
        // cloud still carries epoch 5, older than the Reset's 6, so nothing appears.
        game.Deliver(cloud.With(ChaosMessage.Area, 5000, ++sequence));
        Assert.Equal(0, ChaosExtrasPresentation.Count);
        cloud.Epoch = 6;
        game.Deliver(cloud.With(ChaosMessage.Area, 5000, ++sequence));
        Assert.Equal(1, ChaosExtrasPresentation.Count);
        // Shutting the network down clears all areas and destroys the replica; a destroyed Unity
        // object converts to false.
        game.Lobby.Network.Shutdown();
        game.Frames(2);
        Assert.Equal(0, ChaosExtrasPresentation.Count);
        Assert.False(goblin);
    }

    [Fact]
    public void ClientAppliesActionsCompassShotsImpulsesHurtAndDrop()
    {
        var game = Joined();
        var me = game.Player;
        // A trigger on layer 19 that records every noise id reaching it.
        var ear = Ear.At(new Vector3(0, 0, 20));
        var hammer = Game.Replica<ChaosItem>(Plugin.ItemPrefabs[ChaosKind.Donnerhammer], 701, new Vector3(0, 1, 30));
        var grenade = Game.Replica<ChaosItem>(Plugin.ItemPrefabs[ChaosKind.Pupsgranate], 702, new Vector3(1, 0, 30));
        var compass = Game.Replica<ChaosItem>(Plugin.ItemPrefabs[ChaosKind.Spukkompass], 703, new Vector3(2, 0, 30));
        var crate = Game.Replica<ChaosCreature>(Plugin.CreaturePrefabs[CreatureKind.Kistenbeisser], 500, new Vector3(2, 0, 12));

        var action = Packet(ChaosMessage.Action, 701);
        // Action with Amount 0 only animates the item's ChaosVisual child, checked after ten
        // frames.
        game.Deliver(action);
        game.Frames(10);
        Assert.NotEqual(Quaternion.identity, hammer.transform.Find("ChaosVisual").localRotation);
        // Amount 1 plays a sound at Position; the ear 10 m away must record id 7652.
        action = Packet(ChaosMessage.Action, 701); action.Amount = 1; action.Code = 1; action.Position = new Vector3(0, 0, 10);
        game.Deliver(action);
        Assert.Contains(7652, ear.Heard);
        Assert.NotNull(GameObject.Find("ChaosSound"));
        // Amount 2 shows a tip only to the player in Slot: slot 0 leaves the tip empty, and slot
        // 1, the local player, gets it.
        action = Packet(ChaosMessage.Action, 701); action.Amount = 2; action.Code = 4; action.Slot = 0;
        game.Deliver(action);
        Assert.Equal("", game.Lobby.Hud.tipBody);
        action = Packet(ChaosMessage.Action, 701); action.Amount = 2; action.Code = 4; action.Slot = 1;
        game.Deliver(action);
        Assert.Equal("Erst nach der Landung aktivieren.", game.Lobby.Hud.tipBody);
        action = Packet(ChaosMessage.Action, 701); action.Amount = 3; action.Code = (int)ChaosKind.Blitzknipse; action.Vector = Vector3.forward;
        game.Deliver(action);
        Assert.NotNull(GameObject.Find("VideoChaos_CameraFlash"));
        // Amount 5 arms the grenade, whose fuse must end more than 2.9 s from now.
        action = Packet(ChaosMessage.Action, 702); action.Amount = 5; action.Code = (int)ChaosKind.Pupsgranate; action.Vector = new Vector3(3, 0, 0);
        game.Deliver(action);
        Assert.True(grenade.FuseUntil > Time.time + 2.9f);
        action = Packet(ChaosMessage.Action, 701); action.Amount = 6; action.Code = (int)ChaosKind.Konfettikanone; action.Vector = Vector3.forward;
        game.Deliver(action);
        Assert.NotNull(GameObject.Find("VideoChaos_ConfettiSalvo"));

        var signal = Packet(ChaosMessage.Compass, 703);
        // Code 2 becomes CompassMode, and Amount 7 is the distance written into the tip text.
        signal.Code = 2; signal.Amount = 7; signal.Slot = 1; signal.Target = 500; signal.Position = crate.transform.position;
        game.Deliver(signal);
        Assert.True(compass.CompassHasSignal && compass.CompassMode == 2);
        Assert.Equal(("Spukkompass", "Gefahr: etwa 7 m. Die Nadel zeigt die Richtung."), (game.Lobby.Hud.tipHeader, game.Lobby.Hud.tipBody));

        var cork = Packet(ChaosMessage.Projectile, 1UL << 63 | 1);
        cork.Position = new Vector3(2, 1, 8); cork.Vector = Vector3.forward * 18;
        game.Deliver(cork);
        Assert.NotNull(GameObject.Find("ChaosCork"));
        // The impact shares the projectile's Source, so it removes that cork within a frame, shows
        // an impact and stuns Target 500.
        var impact = Packet(ChaosMessage.Impact, 1UL << 63 | 1);
        impact.Code = (int)ChaosKind.Korkenkanone; impact.Target = 500; impact.Position = crate.transform.position;
        game.Deliver(impact);
        game.Frames(1);
        Assert.Null(GameObject.Find("ChaosCork"));
        Assert.NotNull(GameObject.Find("ChaosImpact"));
        Assert.True(crate.stunNormalizedTimer > 0);
        impact = Packet(ChaosMessage.Impact, 500);
        impact.Code = (int)ChaosKind.Donnerhammer; impact.Target = 500; impact.Vector = Vector3.up;
        game.Deliver(impact);
        Assert.NotNull(GameObject.Find("VideoChaos_ThunderArc"));

        // Only the slot 1 kick reaches this client's player, and back * 9 sent must arrive as back
        // * 3; player 0's force stays zero.
        var kick = Packet(ChaosMessage.Impulse, 701); kick.Slot = 0; kick.Vector = Vector3.back * 9;
        game.Deliver(kick);
        kick = Packet(ChaosMessage.Impulse, 701); kick.Slot = 1; kick.Vector = Vector3.back * 9;
        game.Deliver(kick);
        Assert.Equal(Vector3.zero, game.Lobby.Round.allPlayerScripts[0].externalForceAutoFade);
        Assert.Equal(Vector3.back * 3, me.externalForceAutoFade);

        // Two Hurt packets of 5 for slot 1, from 3 m and 2 m away, must leave health at 95, so
        // only 5 damage is taken in all.
        var hurt = Packet(ChaosMessage.Hurt, 500); hurt.Slot = 1; hurt.Amount = 5; hurt.Position = me.transform.position + Vector3.forward * 3;
        game.Deliver(hurt);
        hurt = Packet(ChaosMessage.Hurt, 500); hurt.Slot = 1; hurt.Amount = 5; hurt.Position = me.transform.position + Vector3.forward * 2;
        game.Deliver(hurt);
        Assert.Equal(95, me.health);

        me.GrabItem(hammer);
        // Drop for slot 1 empties the local player's hands and releases the hammer.
        var drop = Packet(ChaosMessage.Drop, 701); drop.Slot = 1;
        game.Deliver(drop);
        Assert.Null(me.currentlyHeldObjectServer);
        Assert.False(hammer.isHeld);
    }

    [Fact]
    public void ClientRefusesForgedOldReplayedAndBrokenPackets()
    {
        var game = Joined();
        // A packet whose effect is visible: it sets the tip text whenever it is accepted.
        var tip = Packet(ChaosMessage.Action, 1); tip.Amount = 2; tip.Code = 4; tip.Slot = 1;
        // Sender 1 is not the host, so the packet is dropped. Its sequence stays unused, as the
        // later accepted delivery of the same packet shows.
        game.Deliver(tip, sender: 1);
        Assert.Equal("", game.Lobby.Hud.tipBody);
        // Assigning copies the packet, so tip keeps epoch 5 while old carries the older epoch 4.
        var old = tip; old.Epoch = 4; old.Sequence = ++sequence;
        game.Deliver(old);
        Assert.Equal("", game.Lobby.Hud.tipBody);
        game.Deliver(tip);
        Assert.Equal("Erst nach der Landung aktivieren.", game.Lobby.Hud.tipBody);
        game.Lobby.Hud.tipBody = "";
        // A replay of the accepted sequence and then a lower one; both must leave the cleared tip
        // empty.
        game.Deliver(tip);
        var older = tip; older.Sequence -= 1;
        game.Deliver(older);
        Assert.Equal("", game.Lobby.Hud.tipBody);

        using (var writer = tip.With(ChaosMessage.Action, 2, ++sequence).Write())
        {
            var bytes = writer.ToArray();
            // All but the last three bytes of a valid packet are delivered, so reading it has to
            // fail.
            game.Lobby.Network.CustomMessagingManager.Receive(Game.Channel, 0, bytes[..^3]);
        }
        var bad = tip; bad.Slot = 300; bad.Sequence = ++sequence;
        game.Deliver(bad);
        // Exactly two discard lines, for the truncated bytes and slot 300; the forged, old and
        // replayed packets add none with this prefix.
        Assert.Equal(2, game.Lines.Count(l => l.StartsWith("VideoChaos-Nachricht verworfen")));
        Assert.Equal("", game.Lobby.Hud.tipBody);
    }

    /// <summary>A host with client 1 connected, a goblin carrying scrap and a disco party going.</summary>
    static (Game, ChaosCreature, PhysicsProp) HostWithLootAndParty()
    {
        // Client 1 is connected so host sends have a receiver. The goblin must hold the scrap
        // within a second, and the used disco item keeps one area running.
        var game = new Game().Host();
        game.Lobby.Network.ConnectClient(1);
        var goblin = game.Summon(CreatureKind.Schrottwichtel, new Vector3(5, 0.02f, 20));
        var scrap = Game.Scrap(new Vector3(5.5f, 0.1f, 20));
        game.Seconds(1);
        Assert.Same(scrap, goblin.Loot);
        var disco = game.Hold(ChaosKind.DiscoKugel);
        Game.Use(disco);
        game.Seconds(1);
        return (game, goblin, scrap);
    }

    [Fact]
    public void HostAnswersASyncWithItsStateAtMostTwiceASecond()
    {
        var (game, _, _) = HostWithLootAndParty();
        // The cork fired here is still in flight 0.3 s later, so the Sync answer must include a
        // Projectile.
        var cannon = game.Hold(ChaosKind.Korkenkanone, new Vector3(0, 30, 40));
        Game.Use(cannon);
        game.Seconds(0.3f);
        // Cleared so only packets answering the syncs below are counted.
        game.Lobby.Network.Outbox.Clear();

        var sync = new ChaosPacket { Kind = ChaosMessage.Sync, Slot = -1, Rotation = Quaternion.identity };
        game.Deliver(sync, sender: 1);
        // Two back-to-back syncs yield a single Reset.
        game.Deliver(sync, sender: 1);
        // Distinct keeps first occurrences in order, so the answer to client 1 starts with Reset,
        // followed by projectiles, creatures, carries and areas.
        Assert.Equal(new[] { ChaosMessage.Reset, ChaosMessage.Projectile, ChaosMessage.Creature, ChaosMessage.Carry, ChaosMessage.Area },
            game.Sent().Where(s => s.Client == 1).Select(s => s.Packet.Kind).Distinct());
        Assert.Single(game.Sent(), s => s.Packet.Kind == ChaosMessage.Reset);
        // After 0.55 s another Sync is answered, which bounds answers to two a second.
        game.Seconds(0.55f);
        game.Deliver(sync, sender: 1);
        Assert.Equal(2, game.Sent().Count(s => s.Packet.Kind == ChaosMessage.Reset));
    }

    [Fact]
    public void RoundResetDespawnsCreaturesDropsLootClearsViewsAndRaisesTheEpoch()
    {
        var (game, goblin, scrap) = HostWithLootAndParty();
        Assert.Equal(1, ChaosExtrasPresentation.Count);
        // The epoch in use is the highest one seen in any sent packet.
        int epoch = game.Sent().Max(s => s.Packet.Epoch);
        game.Lobby.Network.Outbox.Clear();

        // A leaving ship triggers the reset within one frame.
        game.Lobby.Round.shipIsLeaving = true;
        game.Frames(1);
        Assert.False(goblin);
        Assert.Null(scrap.parentObject);
        Assert.Equal(0, ChaosExtrasPresentation.Count);
        var reset = game.Sent().Single(s => s.Packet.Kind == ChaosMessage.Reset);
        // The Reset goes to client 1 and raises the epoch by exactly one.
        Assert.Equal((1UL, epoch + 1), (reset.Client, reset.Packet.Epoch));

        game.Lobby.Network.Outbox.Clear();
        // Replacing StartOfRound with a new one holding only the local player counts as another
        // round, raising the epoch again.
        Object.DestroyImmediate(game.Lobby.Round);
        var next = new GameObject("NextRound").AddComponent<StartOfRound>();
        next.allPlayerScripts = new[] { game.Player };
        game.Frames(1);
        Assert.Equal(epoch + 2, game.Sent().Single(s => s.Packet.Kind == ChaosMessage.Reset).Packet.Epoch);
    }
}

static class PacketExtensions
{
    /// <summary>
    /// Sets kind, amount and sequence in one call. Because the packet is passed by value, as the
    /// copies made by assignment in these cases show, the caller's packet stays as it was.
    /// </summary>
    internal static ChaosPacket With(this ChaosPacket packet, ChaosMessage kind, int amount, int sequence)
    {
        packet.Kind = kind; packet.Amount = amount; packet.Sequence = sequence;
        return packet;
    }
}
