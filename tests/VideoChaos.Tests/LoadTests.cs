/*
 * Loads the plugin through the Game harness and checks what registration leaves behind. That
 * covers the startup log line, the written config file, LethalLib's shop and enemy lists, and the
 * plugin's prefab tables. The second test edits the first run's config text and loads again, so
 * values in the file must win over the defaults on the next load.
 */
using System.IO;
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace VideoChaos.Tests;

public class LoadTests
{
    [Fact]
    public void PluginRegistersItemsCreaturesAndNaturalSpawnsAndWritesItsConfig()
    {
        var game = new Game().Load();

        // The log line carries the counts asserted below: 15 items, 7 summoned creature types and
        // 3 natural spawn prefabs.
        Assert.Contains("VideoChaos 0.8.0: 15 Gegenstaende, 7 gerufene Gegnertypen + 3 natuerliche Spawn-Prefabs registriert; Laufzeit aktiv=True.", game.Lines);
        string config = File.ReadAllText(game.ConfigPath);
        foreach (string entry in new[] { "[Shop]", "ShipSamples = true", "[NaturalSpawns]", "Enabled = true", "EntenwaechterWeight = 12",
                     "ZollwaechterWeight = 12", "FlimmerkastenWeight = 10", "[Diagnostics]", "RuntimeProbe = false", "RenderPreview = false" })
            Assert.Contains(entry, config);

        Assert.Equal(15, Items.shopItems.Count);
        // Each ready spec must appear once in the shop, since Single throws otherwise. Its entry
        // must carry the spec's price and info text, a 128 px wide icon and two tooltips. Its
        // prefab must have a NetworkObject and be the same object as the one in
        // Plugin.ItemPrefabs.
        foreach (ChaosSpec spec in ChaosCatalog.Ready)
        {
            var shop = Items.shopItems.Single(s => s.origItem.itemName == spec.Name);
            Assert.Equal(spec.Price, shop.price);
            Assert.Equal(ChaosHelp.Info(spec), shop.itemInfo.displayText);
            Assert.Equal(128, shop.origItem.itemIcon.rect.width);
            Assert.Equal(new[] { "Benutzen : Hauptaktion", spec.Description }, shop.origItem.toolTips);
            GameObject prefab = shop.origItem.spawnPrefab;
            Assert.Same(prefab, Plugin.ItemPrefabs[spec.Kind]);
            Assert.Equal(spec.Name, prefab.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            Assert.NotNull(prefab.GetComponent<NetworkObject>());
        }
        Assert.Equal(7, Plugin.CreaturePrefabs.Count);
        Assert.Equal(3, Enemies.spawnableEnemies.Count);
        // Loading alone spawns no items; ship samples appear only once a lobby is hosted.
        Assert.Empty(Object.FindObjectsOfType<ChaosItem>());
    }

    [Fact]
    public void HandEditedConfigHoldsAndDisablesNaturalSpawns()
    {
        var first = new Game().Load();
        // Setting ZollwaechterWeight to 0 removes that type from LethalLib's spawnable list,
        // taking it from 3 to 2. NaturalSpawns.Types still holds all three types.
        string edited = File.ReadAllText(first.ConfigPath).Replace("ShipSamples = true", "ShipSamples = false").Replace("ZollwaechterWeight = 12", "ZollwaechterWeight = 0");
        var second = new Game(edited).Load();
        Assert.False(Plugin.Samples.Value);
        Assert.Contains("ShipSamples = false", File.ReadAllText(second.ConfigPath));
        Assert.Equal(2, Enemies.spawnableEnemies.Count);
        Assert.Equal(3, NaturalSpawns.Types.Count);

        // With Enabled = false, no natural spawn is registered at all, whatever the weights say.
        new Game(edited.Replace("Enabled = true", "Enabled = false")).Load();
        Assert.Empty(Enemies.spawnableEnemies);
    }
}
