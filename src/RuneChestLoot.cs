/*
 * Adds rune items to chests when their default loot is generated. The Harmony postfix keeps only
 * containers whose prefab names match the loot chest prefixes. It maps the chest's biome to a rune
 * drop group and rolls a 25% chance. On success it adds as many runes as the chest world modifier
 * gives, choosing a tier for each one separately and adding it as a one-item stack. Setup problems
 * are logged once per id through a shared set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    internal static class RuneChestLoot
    {
        private const double RuneChance = 0.25;
        private static readonly System.Random Random = new System.Random();
        private static readonly HashSet<string> ReportedProblems = new HashSet<string>();

        private static void Postfix(Container __instance)
        {
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (!IsLootChest(prefabName))
            {
                return;
            }

            if (WorldGenerator.instance == null)
            {
                WarnOnce("world", "Cannot determine biome for rune chest loot: WorldGenerator is unavailable.");
                return;
            }

            // Unmapped biomes return before the random number is drawn. NextDouble is in [0, 1),
            // so only values below 0.25 continue, which is a 25% chance.
            if (!TryGetDropGroup(WorldGenerator.instance.GetBiome(__instance.transform.position), out DropGroup group) || Random.NextDouble() >= RuneChance)
            { return; }

            // The chest modifier yields 1, 2, 3 or 4. A 3x world therefore adds three runes, each
            // with its own tier roll.
            int copies = (int)RuneDropModifier.Chest.GetMultiplier();
            for (int copy = 0; copy < copies; copy++)
            {
                // The first failed add ends the loop, so a chest with no room logs one warning
                // rather than one for every remaining copy.
                if (!TryAddRune(__instance, prefabName, group))
                {
                    return;
                }
            }
        }

        private static bool TryAddRune(Container container, string prefabName, DropGroup group)
        {
            // A null tier ends all further additions for this chest, without a warning.
            string? tier = RuneDrops.SelectChestRune(group, Random.NextDouble());
            if (tier == null)
            {
                return false;
            }

            string runePrefabName = RuneGui.RunePrefabPrefix + tier;
            GameObject? runePrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(runePrefabName) : null;
            var itemDrop = runePrefab != null ? runePrefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                // The warning is keyed by prefab name, so each missing tier is reported once while
                // the game runs.
                WarnOnce(runePrefabName, $"Cannot add chest loot: rune prefab {runePrefabName} is unavailable.");
                return false;
            }

            Inventory inventory = container.m_inventory;
            var loot = itemDrop.m_itemData.Clone();
            // The drop prefab, a stack of 1 and the current world level are set on the cloned item
            // data before it goes into the inventory.
            loot.m_dropPrefab = runePrefab;
            loot.m_stack = 1;
            loot.m_worldLevel = (byte)Game.m_worldLevel;
            // The cheat mark follows the container's ZDO, except when the profile's bypass flag is
            // set.
            if (CheatUtils.IsCheated(container.m_nview.GetZDO()) && !PlayerProfile.s_bypassCheatChecks)
            {
                loot.m_cheated = true;
            }
            // When AddItem refuses the item, this warning is logged every time, and the chest's
            // existing loot is left as it is.
            if (!inventory.AddItem(loot))
            {
                Jotunn.Logger.LogWarning($"Could not add {runePrefabName} to chest {prefabName} at {container.transform.position}; no existing loot was replaced.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The prefix match ignores case, so for example "StoneChest" counts as well as
        /// "stonechest".
        /// </summary>
        private static bool IsLootChest(string prefabName) =>
            prefabName.StartsWith("TreasureChest", StringComparison.OrdinalIgnoreCase)
            || prefabName.StartsWith("loot_chest_", StringComparison.OrdinalIgnoreCase)
            || prefabName.StartsWith("stonechest", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Meadows and every other biome not listed here return false and get no chest rune. The
        /// caller ignores the Meadows value written to group in that case.
        /// </summary>
        private static bool TryGetDropGroup(Heightmap.Biome biome, out DropGroup group)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    group = DropGroup.BlackForest;
                    return true;
                case Heightmap.Biome.Swamp:
                    group = DropGroup.Swamp;
                    return true;
                case Heightmap.Biome.Mountain:
                    group = DropGroup.Mountain;
                    return true;
                case Heightmap.Biome.Plains:
                    group = DropGroup.Plains;
                    return true;
                case Heightmap.Biome.Mistlands:
                    group = DropGroup.Mistlands;
                    return true;
                case Heightmap.Biome.Ashlands:
                    group = DropGroup.Ashlands;
                    return true;
                default:
                    group = DropGroup.Meadows;
                    return false;
            }
        }

        /// <summary>
        /// HashSet.Add returns false for an id it already holds, so each id logs at most once.
        /// </summary>
        private static void WarnOnce(string id, string message)
        {
            if (ReportedProblems.Add(id))
            {
                Jotunn.Logger.LogWarning(message);
            }
        }
    }
}
