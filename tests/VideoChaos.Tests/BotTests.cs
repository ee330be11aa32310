using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using VideoChaos.Example;
using Xunit;

namespace VideoChaos.Tests;

public class BotTests
{
    const string Patched = "VideoChaos: Bot-Zielhoehe fuer die neuen Gegner angepasst.";

    /// <summary>A LethalAI of another version, loaded in its own context as the host loads mods: its Input takes the offset by reference.</summary>
    static Assembly LegacyLethalAi()
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("LethalAI"), typeof(object).Assembly);
        var type = assembly.DefineDynamicModule("LethalAI").DefineType("LethalAI.BotItemInteraction", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var input = type.DefineMethod("Input", MethodAttributes.Private | MethodAttributes.Static, typeof(Vector3), new[] { typeof(Transform), typeof(Vector3).MakeByRefType() });
        input.DefineParameter(1, ParameterAttributes.None, "movingTarget");
        input.DefineParameter(2, ParameterAttributes.None, "targetOffset");
        var il = input.GetILGenerator();
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldobj, typeof(Vector3));
        il.Emit(OpCodes.Ret);
        type.CreateType();
        var image = new MemoryStream();
        assembly.Save(image);
        image.Position = 0;
        return new AssemblyLoadContext("LethalAI.Legacy").LoadFromStream(image);
    }

    [Fact]
    public void LethalAiAimsAtTheCreaturesEyeAndTheBridgeIsSilentWithoutIt()
    {
        Assert.DoesNotContain(Patched, new Game().Host().Lines);

        var game = new Game();
        var lethalAi = Host.LoadMod("LethalAI");
        game.Host();
        Assert.Contains(Patched, game.Lines);
        var aim = lethalAi.GetType("LethalAI.BotItemInteraction").GetMethod("AimPoint");
        Vector3 Aim(Transform target) => (Vector3)aim.Invoke(null, new object[] { target });
        var mask = game.Summon(CreatureKind.Maskenmann, new Vector3(0, 0.02f, 20));
        game.Frames(1);
        Assert.Equal(mask.eye.position, Aim(mask.transform));
        Assert.Equal(game.Player.transform.position + Vector3.up * 0.25f, Aim(game.Player.transform));
        Engine.ApplicationQuit();
        Assert.Equal(mask.transform.position + Vector3.up * 0.25f, Aim(mask.transform));

        var legacy = new Game();
        Host.Have("LethalAI", LegacyLethalAi());
        legacy.Load();
        Assert.DoesNotContain(Patched, legacy.Lines);
        Assert.Empty(legacy.Errors);
        Assert.Contains(legacy.Lines, l => l.StartsWith("VideoChaos 0.8.0: 15 Gegenstaende"));
    }

    static PlayerControllerB Intern(Game game)
    {
        var body = new GameObject("Intern");
        body.transform.position = new Vector3(10, 0, 10);
        var eye = new GameObject("InternCamera");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = Vector3.up * 1.6f;
        var intern = body.AddComponent<PlayerControllerB>();
        intern.gameplayCamera = eye.AddComponent<Camera>();
        intern.isPlayerControlled = true;
        intern.playerClientId = 1;
        body.AddComponent<NetworkObject>().SpawnWithOwnership(5);
        game.Lobby.Round.allPlayerScripts = new[] { game.Player, intern };
        return intern;
    }

    static void Hire(PlayerControllerB intern)
    {
        var provider = Host.LoadMod("LethalInternship.SharedAbstractions")
            .GetType("LethalInternship.SharedAbstractions.ManagerProviders.InternManagerProvider");
        var manager = provider.GetProperty("Instance").GetValue(null);
        provider.GetMethod("DismissAll").Invoke(manager, null);
        provider.GetMethod("Hire").Invoke(manager, new object[] { intern });
    }

    [Fact]
    public void InternsAreBittenDirectlyAndDropThroughTheirOwnHands()
    {
        var game = new Game().Host();
        var intern = Intern(game);
        Hire(intern);
        var crate = game.Summon(CreatureKind.Kistenbeisser, new Vector3(10, 0.02f, 13));
        game.Seconds(3);
        Assert.Equal(92, intern.health);
        crate.NetworkObject.Despawn();

        var box = game.Item(ChaosKind.Polterkiste);
        intern.GrabItem(box);
        Game.Use(box);
        game.Seconds(1.6f);
        Assert.Null(intern.currentlyHeldObjectServer);
        Assert.Equal(CreatureKind.Kistenbeisser, UnityEngine.Object.FindObjectsOfType<ChaosCreature>().Single().Kind);

        var unhired = new Game().Host();
        var stranger = Intern(unhired);
        unhired.Summon(CreatureKind.Kistenbeisser, new Vector3(10, 0.02f, 13));
        unhired.Seconds(3);
        Assert.Equal(100, stranger.health);
    }

    [Fact]
    public void BotMetadataFollowsTheCatalogAndGuardsBlockOrCancelTheUse()
    {
        var game = new Game().Host();
        foreach (var spec in ChaosCatalog.Ready)
        {
            var item = game.Item(spec.Kind);
            Assert.Equal(spec.Kind is ChaosKind.Kartoffel or ChaosKind.Spukkompass, item.AiSafeToTest);
            Assert.Equal(spec.Kind is ChaosKind.Donnerhammer or ChaosKind.Korkenkanone or ChaosKind.Blitzknipse or ChaosKind.Konfettikanone, item.AiIsRangedWeapon);
            Assert.Equal((spec.Reach, spec.Windup + 0.2f), (item.AiUseRangeMeters, item.AiUseDurationSeconds));
        }
        var ear = Ear.At(new Vector3(0, 0, 20));
        var potato = game.Item(ChaosKind.Kartoffel);
        Assert.False(potato.AiCanUse);
        game.Player.GrabItem(potato);
        Assert.True(potato.AiCanUse);

        potato.AiUseGuard = () => false;
        Game.Use(potato);
        potato.AiUseGuard = () => throw new InvalidOperationException("bot busy");
        Game.Use(potato);
        Assert.True(potato.AiCanUse);
        potato.AiUseGuard = () => true;
        Game.Use(potato);
        Assert.False(potato.AiCanUse);
        potato.AiUseGuard = () => false;
        game.Seconds(2);
        Assert.Empty(ear.Heard);

        game.Seconds(9);
        potato.AiUseGuard = null;
        Game.Use(potato);
        game.Seconds(0.5f);
        potato.AiCancelUse();
        game.Seconds(2);
        Assert.Empty(ear.Heard);
        game.Seconds(8);
        Game.Use(potato);
        game.Seconds(2);
        Assert.NotEmpty(ear.Heard);
    }
}
