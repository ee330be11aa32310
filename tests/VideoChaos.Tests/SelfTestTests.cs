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
        while (!Engine.QuitRequested && Time.time < 40) Engine.Step();

        Assert.Empty(game.Errors);
        foreach (string suite in new[] { "Physics", "Asset", "Wire", "Loot", "Visual", "Gaze", "Navigation", "Extras", "Novel", "Natural" })
            Assert.Single(game.Lines, line => line.StartsWith("Runtime" + suite + "QA PASS:"));
        Assert.StartsWith("IsolatedValidation COMPLETE:10 suites", game.Lines.Last());
        Assert.True(Engine.QuitRequested && Time.time < 20);
        Assert.True(game.Lines.Count(line => line.StartsWith("VideoChaos QA | InitSceneLaunchOptions | Frame")) >= 2);
        var icons = Directory.GetFiles(Path.Combine(game.Folder, "BepInEx", "qa-icons"), "*.png");
        Assert.Equal(15, icons.Length);
        Assert.All(icons, icon => Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(icon)[..4]));
    }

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
