// A working replacement for LethalLib: network prefabs kept out of the live scene, the shop item list,
// registered enemies, and the placement of a registered enemy on a moon's spawn lists.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject root;
        /// <summary>A NetworkObject prefab under a hidden, inactive root: its scripts never run and no scene query finds it.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (root == null)
            {
                root = new GameObject("LethalLib_NetworkPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(root.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0, ExperimentationLevel = 1 << 2, AssuranceLevel = 1 << 3, VowLevel = 1 << 4, OffenseLevel = 1 << 5, MarchLevel = 1 << 6,
            RendLevel = 1 << 7, DineLevel = 1 << 8, TitanLevel = 1 << 9, AdamanceLevel = 1 << 10, ArtificeLevel = 1 << 11, EmbrionLevel = 1 << 12,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel | DineLevel | TitanLevel | AdamanceLevel | ArtificeLevel | EmbrionLevel,
            Modded = 1 << 13,
            All = -1
        }
    }

    public static class Items
    {
        public class ShopItem
        {
            public Item origItem;
            public TerminalNode itemInfo;
            public int price;
        }
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        /// <summary>
        /// The buyNode1 and buyNode2 arguments are dropped in this stub, and only the item, info
        /// node and price are stored; LethalLib uses the buy nodes to build the terminal's purchase
        /// pages for the item.
        /// </summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            shopItems.Add(new ShopItem { origItem = shopItem, itemInfo = itemInfo, price = shopItem.creditsWorth });
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities = new Dictionary<Levels.LevelTypes, int>();
            public Dictionary<string, int> customLevelRarities = new Dictionary<string, int>();
        }
        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        /// <summary>
        /// The infoNode and infoKeyword arguments are dropped in this stub; LethalLib uses them to
        /// add the enemy's entry to the terminal bestiary.
        /// </summary>
        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities = null,
            Dictionary<string, int> customLevelRarities = null, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) =>
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, spawnType = spawnType,
                levelRarities = levelRarities ?? new Dictionary<Levels.LevelTypes, int>(),
                customLevelRarities = customLevelRarities ?? new Dictionary<string, int>()
            });

        /// <summary>Puts a registered enemy on the moon's list for its spawn type, with the rarity for the moon's
        /// lower-case name before the one of its level type; a list never holds the enemy twice.</summary>
        static void AddEnemyToLevel(SpawnableEnemy spawnable, SelectableLevel level)
        {
            string name = level.name.ToLowerInvariant();
            int rarity;
            if (!spawnable.customLevelRarities.TryGetValue(name, out rarity))
            {
                var type = Enum.TryParse(level.name, out Levels.LevelTypes parsed) && parsed != Levels.LevelTypes.All ? parsed : Levels.LevelTypes.Modded;
                var match = spawnable.levelRarities.Where(r => (r.Key & type) != 0).ToList();
                if (match.Count == 0) return;
                rarity = match.First().Value;
            }
            var list = spawnable.spawnType == SpawnType.Daytime ? level.DaytimeEnemies
                : spawnable.spawnType == SpawnType.Outside ? level.OutsideEnemies : level.Enemies;
            if (list.Any(e => e.enemyType == spawnable.enemy)) return;
            list.Add(new SpawnableEnemyWithRarity { enemyType = spawnable.enemy, rarity = rarity });
        }
    }
}
