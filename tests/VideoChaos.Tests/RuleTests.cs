/*
 * Exercises the rule types directly, without a hosted lobby. These are request gates and sequence
 * filters, carry staging, creature phase machines, extra and loot policies, line-of-sight checks
 * and the packet wire format. Most cases walk one object through a series of hand-fed times and
 * flags. Each assert depends on the state left by the earlier ones, so reordering them changes
 * what is proven.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class RuleTests
{
    /// <summary>
    /// Every other gate flag is fixed to true, so each call varies only held, busy, sender, serial,
    /// time and cooldown.
    /// </summary>
    static bool Admit(ActionGate gate, int serial, double now, ulong sender = 5, bool held = true, bool busy = false, double cooldown = 2) =>
        gate.Admit(true, true, held, true, busy, true, sender, serial, now, cooldown);

    /// <summary>
    /// Serial 2 is refused at 1.9 and admitted at 2.0, so the window includes its end. The 0.01
    /// cooldown sent with serial 3 at 6.0 is raised to 0.25 s, so 6.2 is refused and 6.25 admitted.
    /// That admission carries a NaN cooldown, which counts as 2 s, so 8.2 falls before 8.25 and is
    /// refused. The window therefore follows the cooldown passed with the last admitted request.
    /// </summary>
    [Fact]
    public void ActionGateAdmitsOnePerCooldownAndNeverAReplay()
    {
        var gate = new ActionGate();
        Assert.False(Admit(gate, 1, 0, held: false));
        Assert.False(Admit(gate, 1, 0, busy: true));
        Assert.False(Admit(gate, 0, 0));
        Assert.False(Admit(gate, 1, double.NaN));
        Assert.True(Admit(gate, 1, 0));
        Assert.False(Admit(gate, 1, 5), "replayed serial");
        Assert.False(Admit(gate, 2, 1.9), "inside the cooldown");
        Assert.True(Admit(gate, 2, 2.0), "a refused request consumed no cooldown nor serial");
        Assert.True(Admit(gate, 1, 4.0, sender: 6), "serials count per sender");
        Assert.True(Admit(gate, 3, 6.0, cooldown: 0.01));
        Assert.False(Admit(gate, 4, 6.2), "cooldown is at least 0.25 s");
        Assert.True(Admit(gate, 4, 6.25, cooldown: double.NaN));
        Assert.False(Admit(gate, 5, 8.2), "a non-finite cooldown counts 2 s");
    }

    /// <summary>
    /// In Admit, argument three is the sequence, four the kind and five the source. After a reset
    /// at sequence 10, sequence 10 is refused and 12 admitted. Sequence 11 still passes for another
    /// source or another kind, because ordering is kept per kind and source. Restart clears that
    /// history, so sequence 1 passes again.
    /// </summary>
    [Fact]
    public void EffectSequenceRefusesOldEpochsAndReplaysPerKindAndSource()
    {
        var effects = new EffectSequence();
        Assert.False(effects.Reset(1, 0, 5));
        Assert.False(effects.Reset(2, 1, 5), "older epoch");
        Assert.True(effects.Reset(1, 2, 10));
        Assert.False(effects.Reset(2, 2, 10), "same epoch needs a newer sequence");
        Assert.False(effects.Admit(2, 2, 10, 129, 7), "at or below the reset floor");
        Assert.False(effects.Admit(2, 2, 11, 1, 7), "client kinds are not effects");
        Assert.False(effects.Admit(3, 2, 11, 129, 7), "wrong epoch");
        Assert.True(effects.Admit(2, 2, 12, 129, 7));
        Assert.False(effects.Admit(2, 2, 12, 129, 7), "replay");
        Assert.False(effects.Admit(2, 2, 11, 129, 7), "older than the last of this kind and source");
        Assert.True(effects.Admit(2, 2, 11, 129, 8), "another source");
        Assert.True(effects.Admit(2, 2, 11, 133, 7), "another kind");
        Assert.False(effects.Reset(2, 2, 12), "a reset must pass the newest admitted sequence");
        effects.Restart();
        Assert.True(effects.Admit(2, 2, 1, 129, 7));
    }

    /// <summary>
    /// Stage takes mode, actor, key, sequence, payload and clock. Mode 3, actor 0, sequence 0 and
    /// an infinite clock are each rejected. For key 10, sequence 4 stages. A replay of 4 is
    /// rejected even under another mode, and 5 replaces it, leaving only 5 current.
    /// </summary>
    [Fact]
    public void CarryInboxStagesFreshIntentsAndForgetsOnlyTheActorsOwn()
    {
        var inbox = new CarryInbox<string>(2);
        Assert.Equal(CarryStage.Rejected, inbox.Stage(3, 1, 10, 1, "bad mode", 0));
        Assert.Equal(CarryStage.Rejected, inbox.Stage(1, 0, 10, 1, "no actor", 0));
        Assert.Equal(CarryStage.Rejected, inbox.Stage(1, 1, 10, 0, "no sequence", 0));
        Assert.Equal(CarryStage.Rejected, inbox.Stage(1, 1, 10, 1, "clock", double.PositiveInfinity));
        Assert.Equal(CarryStage.Pending, inbox.Stage(1, 1, 10, 4, "take", 1));
        Assert.True(inbox.TryGet(10, out var entry) && entry.Payload == "take" && entry.Until == 9);
        Assert.Equal(CarryStage.Rejected, inbox.Stage(0, 1, 10, 4, "replay", 1));
        Assert.Equal(CarryStage.Pending, inbox.Stage(0, 1, 10, 5, "drop", 1));
        Assert.True(inbox.Current(10, 5) && !inbox.Current(10, 4));
        // With capacity 2, key 11 fills the second slot, so a third key, 12, is rejected.
        Assert.Equal(CarryStage.Pending, inbox.Stage(1, 1, 11, 1, "second", 1));
        Assert.Equal(CarryStage.Rejected, inbox.Stage(1, 1, 12, 1, "over capacity", 1));
        // Mode 2 answers Forgotten in both cases, but it removes the entry only when the actor
        // matches the one that staged it. Key 11 is then the one entry left in the snapshot.
        Assert.Equal(CarryStage.Forgotten, inbox.Stage(2, 9, 10, 6, "other actor", 1));
        Assert.True(inbox.TryGet(10, out _));
        Assert.Equal(CarryStage.Forgotten, inbox.Stage(2, 1, 10, 6, "own", 1));
        Assert.False(inbox.TryGet(10, out _));
        Assert.Single(inbox.Snapshot());

        // LootSequence rejects item 0 and remembers at most 512 item ids. After ids 1 to 512, a
        // new id 513 is refused, while id 512 still accepts its next value.
        var loot = new LootSequence();
        Assert.False(loot.Admit(0, 1));
        for (ulong item = 1; item <= 512; item++) Assert.True(loot.Admit(item, 1));
        Assert.False(loot.Admit(513, 1), "history is bounded");
        Assert.True(loot.Admit(512, 2), "known items still advance");
    }

    /// <summary>
    /// The crate biter goes from Idle at 30 m to Hunting at 17 m, and it warns at 2 m but not at
    /// 2.5 m. It lunges 0.55 s after the warning at 0.2, bites once, recovers at 1.25 and hunts
    /// again at 2.05. Its next warning at 3.55 counts as attack 2. Interrupt forces Recovering, and
    /// with the second argument false it falls back to Idle.
    /// </summary>
    [Fact]
    public void CreatureBrainHuntsWarnsLungesBitesOnceAndRecovers()
    {
        var crate = new CreatureBrain(CreatureKind.Kistenbeisser);
        crate.Tick(0, false, 30, false);
        Assert.Equal(CreaturePhase.Idle, crate.Phase);
        crate.Tick(0, true, 17, false);
        Assert.Equal(CreaturePhase.Hunting, crate.Phase);
        crate.Tick(0.1, true, 2.5, false);
        Assert.Equal(CreaturePhase.Hunting, crate.Phase);
        crate.Tick(0.2, true, 2, false);
        Assert.Equal(CreaturePhase.Warning, crate.Phase);
        Assert.False(crate.TryBite());
        crate.Tick(0.75, true, 2, false);
        Assert.Equal(CreaturePhase.Lunging, crate.Phase);
        Assert.True(crate.TryBite());
        Assert.False(crate.TryBite(), "one bite per lunge");
        crate.Tick(1.25, true, 2, false);
        Assert.Equal(CreaturePhase.Recovering, crate.Phase);
        crate.Tick(2.05, true, 2, false);
        Assert.Equal(CreaturePhase.Hunting, crate.Phase);
        crate.Tick(2.1, true, 2, false);
        Assert.Equal(CreaturePhase.Hunting, crate.Phase);
        crate.Tick(3.55, true, 2, false);
        Assert.Equal(CreaturePhase.Warning, crate.Phase);
        Assert.Equal(2, crate.Attack);
        crate.Interrupt(3.6);
        Assert.Equal(CreaturePhase.Recovering, crate.Phase);
        crate.Tick(4.1, false, 30, false);
        Assert.Equal(CreaturePhase.Idle, crate.Phase);

        // The rabbit stays Idle at 5 m; at 3.2 m it needs a second tick to reach Warning.
        var rabbit = new CreatureBrain(CreatureKind.Hoehlenkaninchen);
        rabbit.Tick(0, true, 5, false);
        Assert.Equal(CreaturePhase.Idle, rabbit.Phase);
        rabbit.Tick(0, true, 3.2, false);
        rabbit.Tick(0.1, true, 3.2, false);
        Assert.Equal(CreaturePhase.Warning, rabbit.Phase);

        // Being observed freezes the mask. The freeze still holds at 0.3 s, after observation
        // stopped, and ends by 0.4 s. After Kill, neither Tick nor Interrupt moves it out of Dead.
        var mask = new CreatureBrain(CreatureKind.Maskenmann);
        mask.Tick(0, true, 1, false, observed: true);
        Assert.Equal(CreaturePhase.Frozen, mask.Phase);
        mask.Tick(0.3, true, 1, false);
        Assert.Equal(CreaturePhase.Frozen, mask.Phase);
        mask.Tick(0.4, true, 1, false);
        Assert.Equal(CreaturePhase.Hunting, mask.Phase);
        mask.Kill();
        mask.Tick(1, true, 1, true);
        mask.Interrupt(1);
        Assert.Equal(CreaturePhase.Dead, mask.Phase);
    }

    /// <summary>
    /// With the fifth argument set once, the box turns from Hunting to Fleeing. Fleeing still holds
    /// at 0.5 and becomes Recovering by 0.75. At 2.4 m it warns at 1.1 and lunges at 1.85, which is
    /// 0.75 s later, and it bites only once per lunge.
    /// </summary>
    [Fact]
    public void NovelPolicyFleesLightInspectsLootAndFollowsOnlyNoise()
    {
        var box = new NovelEnemyPolicy(CreatureKind.Flimmerkasten);
        box.Tick(0, true, 5, false, false, false);
        Assert.Equal(CreaturePhase.Hunting, box.Phase);
        box.Tick(0.1, true, 5, false, true, false);
        Assert.Equal(CreaturePhase.Fleeing, box.Phase);
        box.Tick(0.5, true, 5, false, false, false);
        Assert.Equal(CreaturePhase.Fleeing, box.Phase);
        box.Tick(0.75, true, 5, false, false, false);
        Assert.Equal(CreaturePhase.Recovering, box.Phase);
        box.Tick(1.0, true, 2.4, false, false, false);
        Assert.Equal(CreaturePhase.Hunting, box.Phase);
        box.Tick(1.1, true, 2.4, false, false, false);
        Assert.Equal(CreaturePhase.Warning, box.Phase);
        box.Tick(1.85, true, 2.4, false, false, false);
        Assert.Equal(CreaturePhase.Lunging, box.Phase);
        Assert.True(box.TryBite());
        Assert.False(box.TryBite());

        // The customs guard freezes on the tick where the sixth argument is set. It returns to
        // Idle once the second argument is false.
        var customs = new NovelEnemyPolicy(CreatureKind.Zollwaechter);
        customs.Tick(0, true, 2.2, false, false, false);
        customs.Tick(0.1, true, 2.2, false, false, false);
        Assert.Equal(CreaturePhase.Hunting, customs.Phase);
        customs.Tick(0.2, true, 1, false, false, true);
        Assert.Equal(CreaturePhase.Frozen, customs.Phase);
        customs.Tick(0.3, false, 1, false, false, false);
        Assert.Equal(CreaturePhase.Idle, customs.Phase);

        // The duck hunts only on a tick with the fourth argument set and drops back to Idle on the
        // next tick without it. A NaN distance keeps it Idle even with that argument set.
        var duck = new NovelEnemyPolicy(CreatureKind.Entenwaechter);
        duck.Tick(0, true, 1, false, false, false);
        Assert.Equal(CreaturePhase.Idle, duck.Phase);
        duck.Tick(0.1, true, 1, true, false, false);
        Assert.Equal(CreaturePhase.Hunting, duck.Phase);
        duck.Tick(0.2, true, 1, false, false, false);
        Assert.Equal(CreaturePhase.Idle, duck.Phase);
        duck.Tick(0.3, true, double.NaN, true, false, false);
        Assert.Equal(CreaturePhase.Idle, duck.Phase);
    }

    /// <summary>
    /// At the boundaries, 7 committed areas pass and 8 fail, and a fuse time of 2.9 against 3 fails
    /// while 3 passes. The cloud includes distance 3.2 and excludes 3.21. Lifetimes are 5 s for the
    /// grenade, 8 s for the disco ball and 0 for the potato.
    /// </summary>
    [Fact]
    public void ExtraPolicyCommitsAreasOnlyWhenDueAndCountsPlayersInTheCloud()
    {
        Assert.True(ExtraPolicy.CanCommit(true, true, true, true, 7, 3, 3));
        Assert.False(ExtraPolicy.CanCommit(true, true, true, true, 8, 3, 3), "eight areas at most");
        Assert.False(ExtraPolicy.CanCommit(true, true, true, true, 0, 2.9, 3), "before the fuse ends");
        Assert.False(ExtraPolicy.CanCommit(true, true, false, true, 0, 3, 3), "picked up");
        Assert.False(ExtraPolicy.CanCommit(false, true, true, true, 0, 3, 3), "clients never commit");
        Assert.False(ExtraPolicy.CanCommit(true, true, true, false, 0, 3, 3), "ship not landed");
        Assert.False(ExtraPolicy.CanCommit(true, true, true, true, 0, double.NaN, 3));
        Assert.True(ExtraPolicy.InCloud(true, true, 3.2, true));
        Assert.False(ExtraPolicy.InCloud(true, true, 3.21, true));
        Assert.False(ExtraPolicy.InCloud(true, false, 1, true), "other realm");
        Assert.False(ExtraPolicy.InCloud(true, true, 1, false), "behind a wall");
        Assert.False(ExtraPolicy.InCloud(false, true, 1, true), "dead players");
        Assert.Equal((5f, 8f, 0f), (ExtraPolicy.Lifetime(ChaosKind.Pupsgranate), ExtraPolicy.Lifetime(ChaosKind.DiscoKugel), ExtraPolicy.Lifetime(ChaosKind.Kartoffel)));
        Assert.False(ExtraPolicy.Loose(false, false, false, false, true), "still parented to a hand or anchor");
    }

    /// <summary>
    /// Reach 0.9 is accepted and 0.91 refused; a NaN distance is refused as well.
    /// </summary>
    [Fact]
    public void LootPolicyAndCombatSightGuardTheirReach()
    {
        Assert.True(LootPolicy.CanTake(true, true, true, true, true, true, false, 0.9f, true));
        Assert.False(LootPolicy.CanTake(true, true, true, true, true, true, false, 0.91f, true), "out of reach");
        Assert.False(LootPolicy.CanTake(true, true, true, false, true, true, false, 0.5f, true), "hands full");
        Assert.False(LootPolicy.CanTake(true, true, true, true, true, true, true, 0.5f, true), "in the ship");
        Assert.False(LootPolicy.CanTake(true, true, true, true, true, false, false, 0.5f, true), "other realm");
        Assert.False(LootPolicy.CanTake(true, true, true, true, true, true, false, float.NaN, true));

        // A Game is built only for its side effects before the physics queries; the instance
        // itself is not used.
        new Game();
        var scene = Physics.defaultPhysicsScene;
        Vector3 eye = new(0, 1, 0);
        Assert.True(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(0, 1, 5), 6, 0.9f, 1));
        // Seen from (0,1,0), the target at (3,1,3) lies at a cosine of about 0.71 from forward,
        // below the 0.9 limit. The target at (0,1,7) is 7 m away, beyond the 6 m reach.
        Assert.False(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(3, 1, 3), 6, 0.9f, 1), "outside the cone");
        Assert.False(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(0, 1, 7), 6, 0.9f, 1), "beyond reach");
        Assert.False(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(0, 1, 5), 6, 1.1f, 1), "invalid cone");
        Game.Wall(new Vector3(0, 1, 2.5f), new Vector3(2, 2, 0.2f));
        Assert.False(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(0, 1, 5), 6, 0.9f, 1), "wall");
        // Mask 1 holds only layer 0 and sees the wall as blocking, while mask 2 holds only layer 1
        // and ignores it, so the wall must sit on layer 0.
        Assert.True(CombatSight.Visible(scene, eye, Vector3.forward, new Vector3(0, 1, 5), 6, 0.9f, 2), "the wall's layer is not in the mask");
    }

    static ChaosPacket Read(byte[] bytes) => ChaosPacket.Read(new FastBufferReader(bytes, Allocator.Temp));
    /// <summary>
    /// The using declaration disposes the packet's writer once its bytes have been copied into the
    /// array.
    /// </summary>
    static byte[] Bytes(ChaosPacket packet) { using var writer = packet.Write(); return writer.ToArray(); }

    [Fact]
    public void PacketRoundTripsEveryFieldAndRefusesBadPayloads()
    {
        var sent = new ChaosPacket { Kind = ChaosMessage.Area, Source = ulong.MaxValue, Target = 3, Epoch = 4, Sequence = 9, Slot = -1,
            Code = 12, Amount = -7, Position = new Vector3(1, 2, 3), Vector = new Vector3(-4, 5, -6), Rotation = Quaternion.Euler(0, 90, 0) };
        byte[] wire = Bytes(sent);
        // The first two bytes are a header, here 1 and 138 for an Area packet. The ulong Source
        // follows in bytes 2 to 9, in BitConverter's byte order.
        Assert.Equal(new byte[] { 1, 138 }, wire[..2]);
        Assert.Equal(BitConverter.GetBytes(ulong.MaxValue), wire[2..10]);
        var back = Read(wire);
        Assert.Equal((sent.Kind, sent.Source, sent.Target, sent.Epoch, sent.Sequence, sent.Slot, sent.Code, sent.Amount, sent.Position, sent.Vector, sent.Rotation),
            (back.Kind, back.Source, back.Target, back.Epoch, back.Sequence, back.Slot, back.Code, back.Amount, back.Position, back.Vector, back.Rotation));

        byte[] Patched(int index, byte value) { var copy = (byte[])wire.Clone(); copy[index] = value; return copy; }
        // Patching either header byte (byte 0 to 2, byte 1 to 3 or 139) must fail the read, and so
        // must cutting off the last byte. The loop then re-encodes the packet with one bad field
        // at a time and expects each read to fail. The bad fields are Slot 256 or -2, a negative
        // Epoch or Sequence, a NaN position, a 1e6 vector component and an infinite rotation.
        Assert.Throws<ArgumentException>(() => Read(Patched(0, 2)));
        Assert.Throws<ArgumentException>(() => Read(Patched(1, 3)));
        Assert.Throws<ArgumentException>(() => Read(Patched(1, 139)));
        Assert.ThrowsAny<Exception>(() => Read(wire[..^1]));
        foreach (var bad in new Func<ChaosPacket, ChaosPacket>[] {
                     p => { p.Slot = 256; return p; }, p => { p.Slot = -2; return p; }, p => { p.Epoch = -1; return p; },
                     p => { p.Sequence = -1; return p; }, p => { p.Position.y = float.NaN; return p; },
                     p => { p.Vector.z = 1e6f; return p; }, p => { p.Rotation.x = float.PositiveInfinity; return p; } })
            Assert.Throws<ArgumentException>(() => Read(Bytes(bad(sent))));
    }
}
