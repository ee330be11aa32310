/*
 * Runs a one-shot self-test of the natural-spawn setup as soon as the component starts. Each entry
 * in NaturalSpawns.Types is checked against its prefab, the summon prefab of the same kind and its
 * LethalLib registration. LethalLib's non-public AddEnemyToLevel is then called twice per type on
 * five throwaway SelectableLevel objects to check the list split, duplicates and weights. An
 * inactive RoundManager exercises NaturalSpawns.Refund, the creature's private
 * ReleaseNaturalBudget through reflection, and the weighted index chooser with a fixed-seed
 * Random. Every check throws on failure and logs on success, and the finally block destroys the
 * levels, the fixture and the probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos;

/// <summary>Local LethalLib/NGO probe. It never opens a lobby, fills a server RPC queue, spawns on a moon, or saves.</summary>
public sealed class RuntimeNaturalProbe : MonoBehaviour
{
    /// <summary>
    /// Counts only passed checks, for the final PASS line.
    /// </summary>
    int checks;

    void Check(bool ok, string text)
    {
        if (!ok) throw new InvalidOperationException(text);
        checks++;
        Plugin.Log.LogInfo("NaturalQA PASS " + text);
    }

    public void Start()
    {
        GameObject fixtureGo = new("QA_NaturalSpawnFixtures");
        fixtureGo.SetActive(false);
        List<SelectableLevel> levels = [];
        try
        {
            Check(NaturalSpawns.Types.Count == 3, "three natural types in addition to seven existing summon types");
            Check(Plugin.CreaturePrefabs!.Count == 7, "original item-summoned prefab set remains intact");
            // AddEnemyToLevel is non-public, so it is looked up by name; if the lookup fails, the
            // next check stops the run before any Invoke.
            MethodInfo? add = typeof(LethalLib.Modules.Enemies).GetMethod("AddEnemyToLevel", BindingFlags.NonPublic | BindingFlags.Static);
            Check(add != null, "installed native LethalLib moon registration method available");
            foreach (KeyValuePair<CreatureKind, EnemyType> item in NaturalSpawns.Types)
            {
                EnemyType type = item.Value;
                GameObject prefab = type.enemyPrefab!;
                ChaosCreature component = prefab.GetComponent<ChaosCreature>();
                ChaosCreature body = Plugin.CreaturePrefabs[item.Key].GetComponent<ChaosCreature>();
                Check(prefab != body.gameObject && component.NaturalSpawn && component.Kind == item.Key,
                    "distinct natural network prefab " + item.Key);
                Check(prefab.GetComponent<NetworkObject>() != null && component.enemyType == type,
                    "native prefab/type reference matches " + item.Key);
                Check(type.PowerLevel == 1 && type.MaxCount == 1 && type.spawnInGroupsOf == 1,
                    "native budget and per-round limit " + item.Key);
                // The curve is sampled at four points in [0, 1], and every sample must be positive
                // so the type can appear at any time of day.
                Check(type.probabilityCurve != null && new[] { 0, .2f, .5f, 1 }.All(t => type.probabilityCurve.Evaluate(t) > 0),
                    "usable real time-probability curve " + item.Key);
                Check(type.isOutsideEnemy == NaturalSpawns.Outside(item.Key)
                    && type.isDaytimeEnemy == NaturalSpawns.Outside(item.Key),
                    "correct native realm/time flags " + item.Key);
                // The summon prefab must not be marked natural and must cost zero power, so
                // releasing it returns nothing to a budget it never drew from.
                Check(!body.NaturalSpawn && body.enemyType.PowerLevel == 0, "summoning cannot refund an uncharged native budget " + item.Key);
                Check(prefab.GetComponent<UnityEngine.AI.NavMeshAgent>().height == ChaosCreature.BodyHeight(item.Key),
                    "native spawn agent uses actual body height " + item.Key);
                LethalLib.Modules.Enemies.SpawnableEnemy registered =
                    LethalLib.Modules.Enemies.spawnableEnemies.Single(s => s.enemy == type);
                // The cast of -1 gives a LevelTypes key with every bit set, and that entry must
                // carry a positive weight.
                Check(registered.spawnType == NaturalSpawns.Zone(item.Key)
                    && registered.levelRarities[unchecked((LethalLib.Modules.Levels.LevelTypes)(-1))] > 0,
                    "actual LethalLib registration has nonzero weight " + item.Key);
                // The clone is created under the inactive fixture and started by hand, so it
                // initializes without ever being network-spawned.
                GameObject clone = Instantiate(prefab, fixtureGo.transform);
                ChaosCreature native = clone.GetComponent<ChaosCreature>();
                native.enabled = false;
                native.Start();
                Check(!native.IsSpawned && native.NaturalSpawn && native.isOutside == type.isOutsideEnemy,
                    "inactive native clone retains origin/realm without starting network " + item.Key);
            }

            foreach (string moonName in new[] { "ExperimentationLevel", "AssuranceLevel", "VideoChaosCustomMoonLevel", "CompanyBuildingLevel", "GordionLevel" })
            {
                SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
                levels.Add(level);
                level.name = moonName;
                // Lists start empty so the counts below reflect only the two AddEnemyToLevel calls
                // per type.
                level.Enemies = []; level.DaytimeEnemies = []; level.OutsideEnemies = [];
                foreach (EnemyType type in NaturalSpawns.Types.Values)
                {
                    LethalLib.Modules.Enemies.SpawnableEnemy registered =
                        LethalLib.Modules.Enemies.spawnableEnemies.Single(entry => entry.enemy == type);
                    add!.Invoke(null, [registered, level]);
                    add.Invoke(null, [registered, level]); // normalization must not duplicate any native list
                }
                // The one type with Outside true is flagged both outside and daytime, so it is
                // expected in DaytimeEnemies rather than OutsideEnemies.
                Check(level.Enemies.Count == 2 && level.DaytimeEnemies.Count == 1 && level.OutsideEnemies.Count == 0,
                    "actual moon lists are correctly split and duplicate-free " + moonName);
                bool company = moonName is "CompanyBuildingLevel" or "GordionLevel";
                // The last two moon names must end with zero rarity for every entry, and all other
                // moons with positive rarity.
                Check(level.Enemies.Concat(level.DaytimeEnemies).All(e => company ? e.rarity == 0 : e.rarity > 0),
                    "native normalized moon overrides/weights " + moonName);
            }

            GameObject roundGo = new("QA_InactiveRoundManager"); roundGo.transform.SetParent(fixtureGo.transform, false);
            RoundManager round = roundGo.AddComponent<RoundManager>();
            foreach (KeyValuePair<CreatureKind, EnemyType> item in NaturalSpawns.Types)
            {
                // Distinct starting values let each pool be told apart after the refund.
                round.currentEnemyPower = 4; round.currentDaytimeEnemyPower = 3; round.currentOutsideEnemyPower = 2;
                round.currentEnemyPowerNoDeaths = 7; round.currentDaytimeEnemyPowerNoDeaths = 8; round.currentOutsideEnemyPowerNoDeaths = 9;
                item.Value.numberSpawned = 1; round.cannotSpawnMoreInsideEnemies = true;
                // Refund subtracts the type's power of 1 from its own pool: an indoor type moves
                // currentEnemyPower from 4 to 3, a daytime type moves currentDaytimeEnemyPower
                // from 3 to 2, and the outside pool stays at 2.
                NaturalSpawns.Refund(round, item.Value);
                bool day = item.Value.isDaytimeEnemy;
                Check(round.currentEnemyPower == (day ? 4 : 3)
                    && round.currentDaytimeEnemyPower == (day ? 2 : 3)
                    && round.currentOutsideEnemyPower == 2,
                    "death refunds only its native pool " + item.Key);
                Check(round.currentEnemyPowerNoDeaths == 7 && round.currentDaytimeEnemyPowerNoDeaths == 8
                    && round.currentOutsideEnemyPowerNoDeaths == 9 && item.Value.numberSpawned == 1,
                    "refund preserves native lifetime limits " + item.Key);
                if (!day) Check(!round.cannotSpawnMoreInsideEnemies, "indoor budget reopens after natural enemy death " + item.Key);
                // With both pools at zero, a second refund must clamp rather than go below zero.
                round.currentEnemyPower = round.currentDaytimeEnemyPower = 0;
                NaturalSpawns.Refund(round, item.Value);
                Check(round.currentEnemyPower == 0 && round.currentDaytimeEnemyPower == 0,
                    "native budgets cannot become negative " + item.Key);

                ChaosCreature instance = Instantiate(item.Value.enemyPrefab, fixtureGo.transform).GetComponent<ChaosCreature>();
                instance.enabled = false;
                instance.Start();
                const BindingFlags privateFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                // The private fields are set by reflection to simulate a creature whose budget was
                // charged against this round, without spawning it.
                typeof(ChaosCreature).GetField("naturalBudgetCharged", privateFlags).SetValue(instance, true);
                typeof(ChaosCreature).GetField("naturalBudgetRound", privateFlags).SetValue(instance, round);
                MethodInfo release = typeof(ChaosCreature).GetMethod("ReleaseNaturalBudget", privateFlags)!;
                // Both pools start at 3, so one release must drop the matching pool to 2.
                round.currentEnemyPower = 3; round.currentDaytimeEnemyPower = 3;
                release.Invoke(instance, null);
                Check((day ? round.currentDaytimeEnemyPower : round.currentEnemyPower) == 2,
                    "booked host allocation survives detached NGO properties during cleanup " + item.Key);
                // The pool stays at 2, which shows that the first release cleared the charge.
                release.Invoke(instance, null);
                Check((day ? round.currentDaytimeEnemyPower : round.currentEnemyPower) == 2,
                    "repeated death/despawn cleanup cannot refund twice " + item.Key);
                item.Value.numberSpawned = 0;
            }

            // Seed 731 makes the 400 draws repeat identically each run; with weights 0, 12, 12 and
            // 10, index 0 must never be chosen.
            System.Random random = new(731);
            int inside = 0, outdoor = 0, dayCount = 0;
            for (int i = 0; i < 400; i++)
            {
                int selected = round.GetRandomWeightedIndex([0, 12, 12, 10], random);
                if (selected == 1) inside++;
                else if (selected == 2) outdoor++;
                else if (selected == 3) dayCount++;
                else throw new InvalidOperationException("native chooser selected disabled entry");
            }
            Check(inside > 0 && outdoor > 0 && dayCount > 0,
                "actual native weighted RNG can choose all enabled enemies and skips zero weight");
            // Confirms that NGO was never started listening by any of the steps above.
            Check(!(NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening),
                "no network session opened for native spawn fixtures");
            Plugin.Log.LogInfo($"RuntimeNaturalQA PASS: {checks} actual LethalLib moon-table/prefab/realm/budget/random checks; no lobby/spawn/save/API.");
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"RuntimeNaturalQA FAIL: {error}");
        }
        finally
        {
            // The levels list is declared outside the try, so any level created before a failure
            // is still destroyed.
            foreach (SelectableLevel level in levels) UnityEngine.Object.Destroy(level);
            UnityEngine.Object.Destroy(fixtureGo);
            UnityEngine.Object.Destroy(this);
        }
    }
}
