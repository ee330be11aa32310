/*
 * Drives the chaos items end to end through the Game harness. Each test hosts a lobby and places
 * creatures, walls and a held item at fixed positions. It then calls Game.Use, sometimes followed
 * by ChaosNet.Use, and advances time with Seconds or Frames. Afterwards it checks enemy HP, stun
 * timers, HUD tip text, named effect objects and the noise ids an Ear heard. The Seconds spans
 * before each assert mark windup, fuse and lifetime windows, so changing them changes what is
 * proven. Positions sit just inside or outside cone, reach and wall limits.
 */
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class ItemTests
{
    static readonly Vector3 Ahead = new(0, 0, 10);

    /// <summary>
    /// Hosting must spawn one sample of every ready catalog kind inside the ship. The sorted kind
    /// lists are compared, so a missing or doubled sample fails. The second lobby shows that
    /// ShipSamples = false in the config suppresses all of them.
    /// </summary>
    [Fact]
    public void ShipSamplesArriveOncePerLobbyAndHoldingShowsTheTips()
    {
        var game = new Game().Host();
        game.Seconds(1);
        var samples = Object.FindObjectsOfType<ChaosItem>();
        Assert.Equal(ChaosCatalog.Ready.Select(s => s.Kind).OrderBy(k => k), samples.Select(i => i.Kind).OrderBy(k => k));
        Assert.All(samples, item => Assert.True(item.IsSpawned && item.transform.IsChildOf(game.Lobby.Ship) && item.isInShipRoom));

        var held = game.Hold(ChaosKind.Blitzknipse);
        Assert.Equal(ChaosHelp.Hud(ChaosKind.Blitzknipse), game.Lobby.Hud.controlTipLines);
        // The held item is compared exactly against the camera position plus a world-axis offset
        // of 0.08 right, 0.08 down and 0.12 forward.
        Assert.Equal(held.transform.position, game.Player.gameplayCamera.transform.position + new Vector3(.08f, -.08f, .12f));

        var none = new Game("[Shop]\nShipSamples = false\n").Host();
        none.Seconds(1);
        Assert.Empty(Object.FindObjectsOfType<ChaosItem>());
    }

    /// <summary>
    /// Four masks stand 0.6 m apart across the hammer's line. At 0.3 s all still have 4 HP, which
    /// is the windup. By 0.42 s exactly three are at 2 HP and stunned while one keeps 4, so one
    /// strike reaches three targets at most.
    /// </summary>
    [Fact]
    public void DonnerhammerStrikesAtMostThreeVisibleEnemiesAfterTheWindup()
    {
        var game = new Game().Host();
        var masks = new[] { -0.9f, -0.3f, 0.3f, 0.9f }.Select(x => game.Summon(CreatureKind.Maskenmann, new Vector3(x, 0.02f, 11.8f))).ToList();
        // The ear stands far down the line at z 35, so the strike's noise is checked at range.
        var ear = Ear.At(new Vector3(0, 0, 35));
        var hammer = game.Hold(ChaosKind.Donnerhammer, new Vector3(0, 0.6f, 11.8f));
        Game.Use(hammer);
        game.Seconds(0.3f);
        Assert.All(masks, m => Assert.Equal(4, m.enemyHP));
        game.Seconds(0.12f);
        Assert.Equal(3, masks.Count(m => m.enemyHP == 2 && m.stunNormalizedTimer > 0));
        Assert.Single(masks, m => m.enemyHP == 4);
        Assert.NotNull(GameObject.Find("VideoChaos_ThunderArc"));
        Assert.Contains(7652, ear.Heard);
    }

    /// <summary>
    /// The cork must stop at the first enemy. The front mask at z 14 goes from 4 to 3 HP and is
    /// stunned, the back one at z 16 keeps 4, and the cork object is gone once it has hit.
    /// </summary>
    [Fact]
    public void KorkenkanoneHitsTheFirstEnemyAndKicksTheShooterBack()
    {
        var game = new Game().Host();
        var front = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 14));
        var back = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 16));
        var cannon = game.Hold(ChaosKind.Korkenkanone, new Vector3(0, 1.2f, 14));
        Game.Use(cannon);
        game.Seconds(0.2f);
        Assert.NotNull(GameObject.Find("ChaosCork"));
        // Recoil is applied as an external force equal to the camera's backward direction times
        // 1.8, checked with Vector3 equality after 0.2 s.
        Assert.True(game.Player.externalForceAutoFade == -game.Player.gameplayCamera.transform.forward * 1.8f);
        game.Seconds(0.5f);
        Assert.Equal((3, 4), (front.enemyHP, back.enemyHP));
        Assert.True(front.stunNormalizedTimer > 0);
        Assert.Null(GameObject.Find("ChaosCork"));
    }

    [Fact]
    public void KorkenkanoneCorkBouncesOffWallsAtMostTwice()
    {
        var game = new Game().Host();
        // Two 0.2 m thick walls face each other at z 11.5 and z 8.5. The cork still exists at 0.5
        // s, so it did not stop at its first wall contact. The final impact must lie between z
        // 11.3 and 11.4, which is the face of the z 11.5 wall turned toward the other wall, at
        // 11.5 - 0.1 = 11.4.
        Game.Wall(new Vector3(0, 1.5f, 11.5f), new Vector3(4, 3, 0.2f));
        Game.Wall(new Vector3(0, 1.5f, 8.5f), new Vector3(4, 3, 0.2f));
        var cannon = game.Hold(ChaosKind.Korkenkanone, new Vector3(0, 1.8f, 11.4f));
        Game.Use(cannon);
        game.Seconds(0.5f);
        Assert.NotNull(GameObject.Find("ChaosCork"));
        game.Seconds(1.5f);
        var impact = GameObject.Find("ChaosImpact");
        Assert.NotNull(impact);
        Assert.InRange(impact.transform.position.z, 11.3f, 11.4f);
    }

    /// <summary>
    /// The second use at 1.5 s is sent through both Game.Use and ChaosNet.Use and falls inside the
    /// cooldown. The ear at z 28 must therefore count exactly five 7654 noises over 9.5 s, with no
    /// extra pulses from the repeated request.
    /// </summary>
    [Fact]
    public void KartoffelPulsesNoiseForFourSecondsAndASecondUseInsideTheCooldownDoesNothing()
    {
        var game = new Game().Host();
        var ear = Ear.At(new Vector3(0, 0, 28));
        var potato = game.Hold(ChaosKind.Kartoffel);
        Game.Use(potato);
        game.Seconds(1.5f);
        Game.Use(potato);
        ChaosNet.Use(potato);
        game.Seconds(8);
        Assert.Equal(5, ear.Heard.Count(id => id == 7654));

        // Using a compass that is lying loose rather than held must leave the HUD tip header
        // empty.
        var loose = game.Item(ChaosKind.Spukkompass);
        Game.Use(loose);
        ChaosNet.Use(loose);
        game.Seconds(1);
        Assert.Equal("", game.Lobby.Hud.tipHeader);
    }

    /// <summary>
    /// The readings fit distances measured from a point near z 10 on the line x = 0. The mask at z
    /// 18 reads 8 m, and moved to z 20 it reads 10 m. Scrap at x 30, z 10 reads 30 m, and the exit
    /// at z 4 reads 6 m.
    /// </summary>
    [Fact]
    public void SpukkompassPointsAtEnemyThenLootThenShipThenExit()
    {
        var game = new Game().Host();
        var compass = game.Hold(ChaosKind.Spukkompass);
        var mask = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 18));
        game.Look(mask.transform.position);
        Game.Use(compass);
        game.Seconds(0.3f);
        Assert.Equal(("Spukkompass", "Gefahr: etwa 8 m. Die Nadel zeigt die Richtung."), (game.Lobby.Hud.tipHeader, game.Lobby.Hud.tipBody));
        Assert.True(compass.CompassHasSignal && compass.CompassMode == 2);
        mask.transform.position = new Vector3(0, 0.02f, 20);
        // CompassDistance follows the moved mask within one frame, without a new use.
        game.Frames(1);
        Assert.InRange(compass.CompassDistance, 9.9f, 10.1f);

        // Each later stage removes the previous target and waits 2.5 s before the next use. The
        // compass then falls through its order: loot once no enemy is left, the ship once no loot
        // is left, and the exit once the player is inside the factory.
        mask.NetworkObject.Despawn();
        var scrap = new GameObject("Scrap");
        scrap.transform.position = new Vector3(30, 0, 10);
        scrap.AddComponent<NetworkObject>();
        var prop = scrap.AddComponent<PhysicsProp>();
        // A bare PhysicsProp with isScrap set, outside the factory and network-spawned, is enough
        // for the compass to treat it as loot.
        prop.itemProperties = ScriptableObject.CreateInstance<Item>();
        prop.itemProperties.isScrap = true;
        prop.isInFactory = false;
        scrap.GetComponent<NetworkObject>().Spawn();
        game.Seconds(2.5f);
        Game.Use(compass);
        game.Seconds(0.3f);
        Assert.Equal("Beute: etwa 30 m. Die Nadel zeigt die Richtung.", game.Lobby.Hud.tipBody);

        scrap.GetComponent<NetworkObject>().Despawn();
        game.Seconds(2.5f);
        Game.Use(compass);
        game.Seconds(0.3f);
        Assert.StartsWith("Schiff: etwa 12 m", game.Lobby.Hud.tipBody);

        game.Player.isInsideFactory = true;
        var exit = new GameObject("Exit").AddComponent<EntranceTeleport>();
        exit.transform.position = new Vector3(0, 0, 4);
        game.Seconds(2.5f);
        Game.Use(compass);
        game.Seconds(0.3f);
        Assert.StartsWith("Ausgang: etwa 6 m", game.Lobby.Hud.tipBody);
    }

    /// <summary>
    /// Five stunnable masks stand 0.8 m apart in view, from x -1.6 to 1.6, and only four of them
    /// get stunned. None loses HP. The unstunnable mask and the one behind the wall stay
    /// unaffected.
    /// </summary>
    [Fact]
    public void BlitzknipseStunsAtMostFourVisibleStunnableEnemies()
    {
        var game = new Game().Host();
        var visible = Enumerable.Range(0, 5).Select(i => game.Summon(CreatureKind.Maskenmann, new Vector3(-1.6f + i * 0.8f, 0.02f, 14))).ToList();
        var sturdy = game.Summon(CreatureKind.Maskenmann, new Vector3(0.4f, 0.02f, 15));
        // The enemy type is cloned before canBeStunned is cleared, so only this mask loses the
        // ability. Editing it in place could change other masks that share the same asset.
        sturdy.enemyType = Object.Instantiate(sturdy.enemyType);
        sturdy.enemyType.canBeStunned = false;
        var hidden = game.Summon(CreatureKind.Maskenmann, new Vector3(-3, 0.02f, 14));
        // This wall stands between the flash and the mask at x -3, so that mask is out of sight.
        Game.Wall(new Vector3(-3, 1.5f, 12.5f), new Vector3(1, 3, 0.2f));
        var camera = game.Hold(ChaosKind.Blitzknipse, new Vector3(0, 1, 14));
        Game.Use(camera);
        game.Seconds(0.25f);
        Assert.Equal(4, visible.Count(m => m.stunNormalizedTimer > 0));
        Assert.True(sturdy.stunNormalizedTimer <= 0 && hidden.stunNormalizedTimer <= 0);
        Assert.All(visible, m => Assert.Equal(4, m.enemyHP));
        Assert.NotNull(GameObject.Find("VideoChaos_CameraFlash"));
    }

    /// <summary>
    /// Four masks 0.4 m apart at z 15 sit inside the cone, and exactly three drop from 4 to 3 HP.
    /// The mask at x 3.5 lies outside the narrow cone. The mask at z 17 is covered by the 0.6 m
    /// wide wall at z 16.5.
    /// </summary>
    [Fact]
    public void KonfettikanoneHitsAtMostThreeInItsNarrowConeAndWallsShield()
    {
        var game = new Game().Host();
        var cone = Enumerable.Range(0, 4).Select(i => game.Summon(CreatureKind.Maskenmann, new Vector3(-0.6f + i * 0.4f, 0.02f, 15))).ToList();
        var wide = game.Summon(CreatureKind.Maskenmann, new Vector3(3.5f, 0.02f, 13.5f));
        var shielded = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 17));
        Game.Wall(new Vector3(0, 1, 16.5f), new Vector3(0.6f, 2, 0.2f));
        var cannon = game.Hold(ChaosKind.Konfettikanone, new Vector3(0, 1, 15));
        Game.Use(cannon);
        game.Seconds(0.25f);
        Assert.Equal(3, cone.Count(m => m.enemyHP == 3));
        Assert.Equal((4, 4), (wide.enemyHP, shielded.enemyHP));
        Assert.NotNull(GameObject.Find("VideoChaos_ConfettiSalvo"));
    }

    /// <summary>
    /// Reads the private static cloudAmount of ChaosExtrasPresentation through reflection. If that
    /// field is renamed, GetField returns null and the call throws NullReferenceException.
    /// </summary>
    static float CloudAmount() => (float)typeof(ChaosExtrasPresentation).GetField("cloudAmount", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    /// <summary>
    /// On use the grenade leaves the hand and its fuse runs: it is still spawned at 3.4 s and gone
    /// at 3.8 s. It leaves exactly one presentation holding the stink cloud. Moving the player to z
    /// 20 zeroes the cloud amount within a frame, and the presentation ends within five more
    /// seconds.
    /// </summary>
    [Fact]
    public void PupsgranateDropsFusesThenClouds()
    {
        var game = new Game().Host();
        var grenade = game.Hold(ChaosKind.Pupsgranate);
        Game.Use(grenade);
        game.Seconds(0.8f);
        Assert.Null(game.Player.currentlyHeldObjectServer);
        Assert.True(grenade.FuseUntil > Time.time && grenade.IsSpawned);
        game.Seconds(2.6f);
        Assert.True(grenade.IsSpawned);
        game.Seconds(0.4f);
        Assert.False(grenade);
        Assert.Equal(1, ChaosExtrasPresentation.Count);
        Assert.NotNull(GameObject.Find("VideoChaos_StinkCloud"));
        Assert.True(CloudAmount() > 0);
        game.Player.transform.position = new Vector3(0, 0, 20);
        game.Frames(1);
        Assert.Equal(0, CloudAmount());
        game.Seconds(5);
        Assert.Equal(0, ChaosExtrasPresentation.Count);

        // Later in a round the cloud's five seconds, read back from the clock, round up past 5000 ms.
        game = new Game().Host();
        while (Time.time < 121.33f) game.Frames(1);
        grenade = game.Hold(ChaosKind.Pupsgranate);
        Game.Use(grenade);
        game.Seconds(3.8f);
        Assert.False(grenade);
        Assert.Equal(1, ChaosExtrasPresentation.Count);
    }

    /// <summary>
    /// Grabbing the grenade during its fuse pulls FuseUntil back to now or earlier. Four seconds
    /// later the grenade still exists and no cloud presentation has opened.
    /// </summary>
    [Fact]
    public void PupsgranatePickedUpDuringTheFuseIsDefused()
    {
        var game = new Game().Host();
        var grenade = game.Hold(ChaosKind.Pupsgranate);
        Game.Use(grenade);
        game.Seconds(1);
        game.Player.GrabItem(grenade);
        game.Frames(2);
        Assert.True(grenade.FuseUntil <= Time.time);
        game.Seconds(4);
        Assert.True(grenade && grenade.IsSpawned);
        Assert.Equal(0, ChaosExtrasPresentation.Count);
    }

    /// <summary>
    /// During three seconds the ball's party plays audio, draws three line renderers and emits the
    /// 7712 noise two or three times. Picking the ball up ends every presentation but keeps the
    /// ball spawned.
    /// </summary>
    [Fact]
    public void DiscokugelPartiesUntilPickedUpAndStays()
    {
        var game = new Game().Host();
        var ear = Ear.At(new Vector3(0, 0, 30));
        var ball = game.Hold(ChaosKind.DiscoKugel);
        Game.Use(ball);
        game.Seconds(3);
        var party = GameObject.Find("VideoChaos_DiscoParty");
        Assert.True(party.GetComponent<AudioSource>().isPlaying);
        Assert.Equal(3, party.GetComponentsInChildren<LineRenderer>().Length);
        Assert.InRange(ear.Heard.Count(id => id == 7712), 2, 3);
        game.Player.GrabItem(ball);
        game.Frames(2);
        Assert.Equal(0, ChaosExtrasPresentation.Count);
        Assert.True(ball.IsSpawned);
    }

    /// <summary>
    /// Each summoning item maps to one creature kind. Single fails if a use produced no creature or
    /// more than one. The height range shows the creature was placed on the floor, at most 5 cm
    /// above zero.
    /// </summary>
    [Theory]
    [InlineData(ChaosKind.Polterkiste, CreatureKind.Kistenbeisser)]
    [InlineData(ChaosKind.Zauberhut, CreatureKind.Hoehlenkaninchen)]
    [InlineData(ChaosKind.Wichtelsack, CreatureKind.Schrottwichtel)]
    [InlineData(ChaosKind.AlteMaske, CreatureKind.Maskenmann)]
    [InlineData(ChaosKind.Quietschei, CreatureKind.Entenwaechter)]
    [InlineData(ChaosKind.Aktenkoffer, CreatureKind.Zollwaechter)]
    [InlineData(ChaosKind.MiniFernseher, CreatureKind.Flimmerkasten)]
    public void SummonItemIsDroppedAndBecomesItsCreatureOnTheFloor(ChaosKind item, CreatureKind creature)
    {
        var game = new Game().Host();
        var held = game.Hold(item);
        Game.Use(held);
        game.Seconds(1.6f);
        var summoned = Object.FindObjectsOfType<ChaosCreature>().Single();
        Assert.Equal(creature, summoned.Kind);
        Assert.True(summoned.IsSpawned && summoned.isOutside);
        Assert.InRange(summoned.transform.position.y, 0f, 0.05f);
        // A destroyed Unity object converts to false, so this shows the item was used up.
        Assert.False(held);
    }

    /// <summary>
    /// Three refusals each show a HUD tip and keep the item: the ship has not landed, four
    /// creatures are already active, and there is no free floor.
    /// </summary>
    [Fact]
    public void SummonIsRefusedWithATipBeforeLandingAtFourCreaturesAndWithoutFreeFloor()
    {
        var game = new Game().Host();
        game.Lobby.Round.shipHasLanded = false;
        var hat = game.Hold(ChaosKind.Zauberhut);
        Game.Use(hat);
        game.Seconds(1.2f);
        Assert.Equal("Erst nach der Landung aktivieren.", game.Lobby.Hud.tipBody);
        Assert.Same(hat, game.Player.currentlyHeldObjectServer);

        game.Lobby.Round.shipHasLanded = true;
        // Four masks at z 30, placed 2 m apart, bring the creature count up to the limit of four.
        var four = Enumerable.Range(0, 4).Select(i => game.Summon(CreatureKind.Maskenmann, new Vector3(i * 2 - 3, 0.02f, 30))).ToList();
        game.Seconds(6);
        Game.Use(hat);
        game.Seconds(1.2f);
        Assert.Equal("Schon vier Begegnungen aktiv. Erst einen Gegner besiegen.", game.Lobby.Hud.tipBody);
        Assert.Same(hat, game.Player.currentlyHeldObjectServer);

        foreach (var creature in four) creature.NetworkObject.Despawn();
        // A thin 2 by 2 m slab at height 0.95 over z 10 blocks the floor space the summon needs.
        Game.Wall(new Vector3(0, 0.95f, 10), new Vector3(2, 0.1f, 2));
        var mask = game.Hold(ChaosKind.AlteMaske);
        Game.Use(mask);
        game.Seconds(1.6f);
        Assert.Equal("Zu wenig freier Boden. Gegenstand an einer freien Stelle erneut benutzen.", game.Lobby.Hud.tipBody);
        Assert.True(mask.IsSpawned);
        Assert.Empty(Object.FindObjectsOfType<ChaosCreature>());
    }
}
