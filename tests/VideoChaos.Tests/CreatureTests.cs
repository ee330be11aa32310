/*
 * Spawns each creature kind on a host and checks its behaviour through the phases it passes, its
 * position, the items it takes and the damage it deals. Watch records the phase each frame it
 * changes, and InOrder accepts those lists when the expected phases appear as a subsequence, so
 * brief extra phases do not break a case. Summon places creatures outside, facing 180°. The
 * natural-spawn case instantiates the registered prefab directly and finds it inside. Seconds and
 * Frames advance the engine by a fixed frame time.
 */
using System.Linq;
using System.Reflection;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class CreatureTests
{
    /// <summary>
    /// Walks phases once, moving to the next expected phase on each match. For example, Hunting,
    /// Warning, Hunting, Lunging against Hunting, Lunging passes, because Warning and the second
    /// Hunting are skipped. On failure the message lists every recorded phase.
    /// </summary>
    static void InOrder(System.Collections.Generic.List<CreaturePhase> phases, params CreaturePhase[] expected)
    {
        int at = 0;
        foreach (var phase in phases) if (at < expected.Length && phase == expected[at]) at++;
        Assert.True(at == expected.Length, string.Join(",", phases));
    }

    [Theory]
    [InlineData(CreatureKind.Kistenbeisser, 8)]
    [InlineData(CreatureKind.Hoehlenkaninchen, 5)]
    public void BiterHuntsWarnsLungesBitesOnceAndRecovers(CreatureKind kind, int bite)
    {
        var game = new Game().Host();
        var biter = game.Summon(kind, new Vector3(0, 0.02f, 13.5f));
        game.Look(biter.transform.position);
        InOrder(game.Watch(biter, 3f), CreaturePhase.Hunting, CreaturePhase.Warning, CreaturePhase.Lunging, CreaturePhase.Recovering);
        // One full cycle within three seconds costs exactly one bite: 100 - 8 for the crate biter,
        // 100 - 5 for the rabbit.
        Assert.Equal(100 - bite, game.Player.health);

        // Health equal to one bite and standing 3 m in front of it, so the next bite must kill,
        // with cause Mauling.
        game.Player.health = bite;
        game.Player.transform.position = biter.transform.position + biter.transform.forward * 3;
        game.Look(biter.transform.position);
        game.Watch(biter, 4f);
        Assert.True(game.Player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Mauling, game.Player.causeOfDeath);
    }

    [Fact]
    public void MaskenmannFreezesWhileWatchedAndHuntsOtherwise()
    {
        var game = new Game().Host();
        var mask = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 16));
        game.Look(mask.transform.position);
        // While looked at it stays Frozen the whole two seconds and its z holds at 16 to two
        // decimals.
        Assert.Equal(new[] { CreaturePhase.Frozen }, game.Watch(mask, 2f));
        Assert.Equal(16, mask.transform.position.z, 2);
        // Looking at a point near the origin turns the gaze away, so it hunts and closes in past z
        // 15.5.
        game.Look(new Vector3(0, 1.6f, 0));
        Assert.Contains(CreaturePhase.Hunting, game.Watch(mask, 1f));
        Assert.True(mask.transform.position.z < 15.5f);
        game.Look(mask.transform.position);
        // Being looked at again freezes it within ten frames.
        game.Frames(10);
        Assert.Equal(CreaturePhase.Frozen, mask.Phase);
    }

    [Fact]
    public void SchrottwichtelStealsLooseScrapFleesAndDropsItAfterTenSeconds()
    {
        var game = new Game().Host();
        var scrap = Game.Scrap(new Vector3(3, 0.1f, 14));
        var goblin = game.Summon(CreatureKind.Schrottwichtel, new Vector3(0, 0.02f, 18));
        // The loose scrap 3 m off must be taken within two seconds.
        game.Seconds(2);
        Assert.Same(goblin.CarryAnchor, scrap.parentObject);
        Assert.True(scrap.isHeldByEnemy && goblin.Loot == scrap);
        float before = Vector3.Distance(goblin.transform.position, game.Player.transform.position);
        game.Seconds(2);
        Assert.Equal(CreaturePhase.Fleeing, goblin.Phase);
        // Two seconds of fleeing must add more than 3 m of distance from the player.
        Assert.True(Vector3.Distance(goblin.transform.position, game.Player.transform.position) > before + 3);
        // Ten seconds in, it still holds the loot; by twelve it has been dropped onto the floor, y
        // between 0 and 0.1.
        game.Seconds(6);
        Assert.NotNull(goblin.Loot);
        game.Seconds(2);
        Assert.Null(scrap.parentObject);
        Assert.False(scrap.isHeldByEnemy);
        Assert.InRange(scrap.transform.position.y, 0f, 0.1f);
    }

    [Fact]
    public void SchrottwichtelDropsOnHitOrStunAndNeverTakesHeldOrShipScrap()
    {
        var game = new Game().Host();
        var held = Game.Scrap(new Vector3(0, 0.1f, 10.5f));
        // Scrap in a player's hand and scrap marked as in the ship room are both left alone for
        // four seconds.
        game.Player.GrabItem(held);
        var inShip = Game.Scrap(new Vector3(0, 0.1f, 1));
        inShip.isInShipRoom = true;
        var goblin = game.Summon(CreatureKind.Schrottwichtel, new Vector3(1, 0.02f, 3));
        game.Seconds(4);
        Assert.Null(goblin.Loot);
        Assert.Same(game.Player, held.playerHeldBy);

        var loose = Game.Scrap(goblin.transform.position + new Vector3(1, 0.08f, 0));
        game.Seconds(2);
        Assert.Same(loose, goblin.Loot);
        // A hit of 1 drops the loot within two frames and leaves enemyHP at 2.
        goblin.HitEnemy(1, game.Player, true, 77);
        game.Frames(2);
        Assert.Null(loose.parentObject);
        Assert.Equal(2, goblin.enemyHP);

        // Thirteen seconds later it has taken the same scrap again, and a stun then drops it.
        game.Seconds(13);
        Assert.Same(loose, goblin.Loot);
        goblin.SetEnemyStunned(true, 1f);
        game.Frames(2);
        Assert.Null(goblin.Loot);
        Assert.Null(loose.parentObject);
    }

    [Fact]
    public void EntenwaechterIsCalmInSilenceAndAttacksPlayersNearANoise()
    {
        var game = new Game().Host();
        var duck = game.Summon(CreatureKind.Entenwaechter, new Vector3(0, 0.02f, 15));
        game.Look(duck.transform.position);
        // Without noise it stays Idle for three seconds even while watched.
        Assert.Equal(new[] { CreaturePhase.Idle }, game.Watch(duck, 3f));
        game.Lobby.Rounds.PlayAudibleNoise(game.Player.transform.position, 10, 0.8f);
        InOrder(game.Watch(duck, 3f), CreaturePhase.Hunting, CreaturePhase.Warning, CreaturePhase.Lunging);
        // A noise at the player starts an attack, and the single lunge costs 6 health, 100 to 94.
        Assert.Equal(94, game.Player.health);
        game.Seconds(3);
        Assert.Equal(CreaturePhase.Idle, duck.Phase);
    }

    [Fact]
    public void ZollwaechterHuntsOnlyScrapCarriersAndStopsToInspectLooseLoot()
    {
        var game = new Game().Host();
        var customs = game.Summon(CreatureKind.Zollwaechter, new Vector3(0, 0.02f, 16));
        game.Look(customs.transform.position);
        Assert.Equal(new[] { CreaturePhase.Idle }, game.Watch(customs, 2f));
        var scrap = Game.Scrap(new Vector3(0, 0.1f, 10.5f));
        game.Player.GrabItem(scrap);
        // The scrap is grabbed and then taken out of the hand and marked pocketed, so the player
        // carries scrap without holding it.
        game.Player.currentlyHeldObjectServer = null;
        scrap.isPocketed = true;
        Assert.Contains(CreaturePhase.Hunting, game.Watch(customs, 1f));
        // Loose scrap 0.8 m beside it makes it stop to inspect, which shows as Frozen.
        Game.Scrap(customs.transform.position + new Vector3(0.8f, 0.08f, 0));
        Assert.Contains(CreaturePhase.Frozen, game.Watch(customs, 1f));
    }

    [Fact]
    public void FlimmerkastenFleesASwitchedOnBeamAndHuntsInTheDark()
    {
        var game = new Game().Host();
        var box = game.Summon(CreatureKind.Flimmerkasten, new Vector3(0, 0.02f, 16));
        game.Look(box.transform.position + Vector3.up * 0.5f);
        var helmet = game.Player.gameplayCamera.gameObject.AddComponent<Light>();
        // A spot helmet light on the camera, switched off at first so the box first hunts in the
        // dark.
        helmet.type = LightType.Spot; helmet.range = 10; helmet.spotAngle = 60; helmet.enabled = false;
        game.Player.helmetLight = helmet;
        Assert.Equal(CreaturePhase.Hunting, game.Watch(box, 0.5f).Last());
        helmet.enabled = true;
        float before = box.transform.position.z;
        Assert.Equal(CreaturePhase.Fleeing, game.Watch(box, 1f).Last());
        // After the beam is switched on it flees and gains more than 1 m of z within a second.
        Assert.True(box.transform.position.z > before + 1);
    }

    [Fact]
    public void WeaponHitsCountOnceStunInterruptsAndTheDeadAreDespawned()
    {
        var game = new Game().Host();
        var crate = game.Summon(CreatureKind.Kistenbeisser, new Vector3(0, 0.02f, 14));
        game.Look(crate.transform.position);
        game.Seconds(1.3f);
        Assert.Equal(CreaturePhase.Warning, crate.Phase);
        var swing = new Collider[8];
        // Searches only layer 19 and includes triggers, and exactly one collider in the sphere
        // must carry an IHittable.
        int found = Physics.OverlapSphereNonAlloc(crate.transform.position + Vector3.up * 0.4f, 1f, swing, 1 << 19, QueryTriggerInteraction.Collide);
        var hittable = swing.Take(found).Select(c => c.GetComponent<IHittable>()).Single(h => h != null);
        // Both calls use hit id 5 and report true, yet enemyHP ends at 3, so the repeated id does
        // not cost a second point. The hit also interrupts the Warning into Recovering.
        Assert.True(hittable.Hit(1, Vector3.forward, game.Player, true, 5));
        Assert.True(hittable.Hit(1, Vector3.forward, game.Player, true, 5));
        Assert.Equal(3, crate.enemyHP);
        Assert.Equal(CreaturePhase.Recovering, crate.Phase);

        game.Seconds(0.6f);
        Assert.NotEqual(CreaturePhase.Recovering, crate.Phase);
        // Leaving Recovering takes 0.6 s; a stun puts it back and keeps it there for at least 0.8
        // s.
        crate.SetEnemyStunned(true, 1f);
        game.Frames(2);
        Assert.Equal(CreaturePhase.Recovering, crate.Phase);
        game.Seconds(0.8f);
        Assert.Equal(CreaturePhase.Recovering, crate.Phase);
        // A new hit id, 6, with 3 damage kills it outright.
        hittable.Hit(3, Vector3.forward, game.Player, true, 6);
        Assert.Equal(CreaturePhase.Dead, crate.Phase);
        Assert.True(crate.isEnemyDead);
        // The body stays spawned for 3.8 s after death and is gone by 4.1 s, removed from
        // SpawnedEnemies as well.
        game.Seconds(3.8f);
        Assert.True(crate.IsSpawned);
        game.Seconds(0.3f);
        Assert.False(crate);
        Assert.DoesNotContain(crate, game.Lobby.Rounds.SpawnedEnemies);
    }

    [Fact]
    public void NaturalSpawnsJoinMoonListsAndAreRefundedOnce()
    {
        var game = new Game().Host();
        // AddEnemyToLevel is non-public, so it is reached through reflection and called once for
        // each registered enemy.
        var add = typeof(Enemies).GetMethod("AddEnemyToLevel", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var (moon, company) in new[] { ("AssuranceLevel", false), ("CompanyBuildingLevel", true) })
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = moon;
            foreach (var enemy in Enemies.spawnableEnemies) add.Invoke(null, new object[] { enemy, level });
            Assert.Equal(new[] { "Zollwaechter", "Flimmerkasten" }, level.Enemies.Select(e => e.enemyType.enemyName));
            Assert.Equal("Entenwaechter", level.DaytimeEnemies.Single().enemyType.enemyName);
            Assert.Empty(level.OutsideEnemies);
            // Rarities follow the inside list and then the daytime entry: 12, 10, 12 on the
            // ordinary moon and all zero on the company building.
            Assert.Equal(company ? new[] { 0, 0, 0 } : new[] { 12, 10, 12 }, level.Enemies.Concat(level.DaytimeEnemies).Select(e => e.rarity));
        }

        var type = NaturalSpawns.Types[CreatureKind.Zollwaechter];
        game.Lobby.Rounds.currentEnemyPower = 1;
        game.Lobby.Rounds.cannotSpawnMoreInsideEnemies = true;
        // Instantiated and spawned directly rather than through Summon, so isOutside stays false.
        var natural = Object.Instantiate(type.enemyPrefab, new Vector3(20, 0.02f, 20), Quaternion.identity);
        natural.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        var creature = natural.GetComponent<ChaosCreature>();
        Assert.False(creature.isOutside);
        // Killing it returns its power, taking it from 1 to 0, and lifts the inside-spawn block.
        creature.HitEnemy(5, null, false, 1);
        Assert.Equal(0, game.Lobby.Rounds.currentEnemyPower);
        Assert.False(game.Lobby.Rounds.cannotSpawnMoreInsideEnemies);
        // Power set back to 1 must still read 1 after the body despawns, so the refund happens
        // only once.
        game.Lobby.Rounds.currentEnemyPower = 1;
        game.Seconds(4.5f);
        Assert.False(creature);
        Assert.Equal(1, game.Lobby.Rounds.currentEnemyPower);
    }
}
