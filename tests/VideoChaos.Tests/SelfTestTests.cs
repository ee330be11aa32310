/*
 * Runs the plugin's built-in runtime self-test with RuntimeProbe on and checks its log output, its
 * quit behaviour and the files it writes under BepInEx. The first test steps the engine by hand
 * until the self-test asks to quit, watching the navigation course near (8000, 500, 8000). The
 * second leaves the game running and follows the render preview path.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class SelfTestTests
{
    [Fact]
    public void IsolatedSelfTestPassesAllTenSuitesAndQuits()
    {
        var game = new Game("[Diagnostics]\nRuntimeProbe = true\nQuitAfterValidation = true\n").Load();
        var lanes = new System.Collections.Generic.Dictionary<ChaosCreature, float>();
        // The 40 s bound ends the loop if quit is never requested; a later assert demands quit
        // before 20 s.
        while (!Engine.QuitRequested && Time.time < 40)
        {
            Engine.Step();
            foreach (var actor in Object.FindObjectsOfType<ChaosCreature>())
                if ((actor.transform.position - new Vector3(8000, 500, 8000)).magnitude < 10) lanes.TryAdd(actor, actor.transform.position.x - 8000);
        }

        Assert.Empty(game.Errors);
        foreach (string suite in new[] { "Physics", "Asset", "Wire", "Loot", "Visual", "Gaze", "Navigation", "Extras", "Novel", "Natural" })
            Assert.Single(game.Lines, line => line.StartsWith("Runtime" + suite + "QA PASS:"));
        Assert.StartsWith("IsolatedValidation COMPLETE:10 suites", game.Lines.Last());
        // Every creature of the navigation course starts behind the wall (4 m wide) it must walk around.
        Assert.Equal(7, lanes.Count);
        Assert.All(lanes.Values, x => Assert.InRange(x, -2f, 2f));
        Assert.True(Engine.QuitRequested && Time.time < 20);
        Assert.True(game.Lines.Count(line => line.StartsWith("VideoChaos QA | InitSceneLaunchOptions | Frame")) >= 2);
        // There must be 15 icon files, matching the 15 registered items, and each must begin with
        // the four PNG signature bytes.
        var icons = Directory.GetFiles(Path.Combine(game.Folder, "BepInEx", "qa-icons"), "*.png");
        Assert.Equal(15, icons.Length);
        Assert.All(icons, icon => Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(icon)[..4]));
    }

    /// <summary>
    /// Without QuitAfterValidation, all ten suites still pass within 12 s and the game keeps
    /// running. RenderPreview ends in a single unavailable warning and no error. It leaves neither
    /// the studio object nor a RuntimeRenderPreview component, yet still creates the qa-renders
    /// folder.
    /// </summary>
    [Fact]
    public void SelfTestWithoutQuitRunsOnAndRenderPreviewEndsInItsWarning()
    {
        var game = new Game("[Diagnostics]\nRuntimeProbe = true\nRenderPreview = true\n").Load();
        game.Seconds(12);
        Assert.Equal(10, game.Lines.Count(line => line.Contains("QA PASS:")));
        Assert.False(Engine.QuitRequested);
        Assert.Empty(game.Errors);
        Assert.Single(game.Lines, line => line.StartsWith("NativeRenderPreview unavailable:"));
        Assert.Null(GameObject.Find("VideoChaos_NativeRenderStudio"));
        Assert.Null(GameObject.Find("VideoChaos_Runtime").GetComponent<RuntimeRenderPreview>());
        Assert.True(Directory.Exists(Path.Combine(game.Folder, "BepInEx", "qa-renders")));
    }
}
