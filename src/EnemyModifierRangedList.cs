/*
 * Keeps a case-insensitive set of prefab names that count as ranged, read from a comma-separated
 * config entry. Bind must run before IsRanged: it creates the entry, fills the set, and hooks a
 * refill for whenever the setting changes. IsRanged then checks an enemy's prefab name against
 * that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Runecarved
{
    internal static class EnemyModifierRangedList
    {
        private const string DefaultPrefabs = "Draugr_Ranged, Surtling, Hatchling, GoblinArcher, GoblinShaman, Gjall, DvergerMageFire, DvergerMageIce, Dverger, Charred_Archer, Charred_Mage, Charred_Twitcher";
        private static ConfigEntry<string> rangedPrefabs;
        /// <summary>
        /// The comparer ignores case, so "draugr_ranged" in the config matches a prefab named
        /// "Draugr_Ranged".
        /// </summary>
        private static readonly HashSet<string> Prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Bind(ConfigFile config)
        {
            rangedPrefabs = config.Bind(
                "Enemy Modifiers",
                "RangedPrefabs",
                DefaultPrefabs,
                "Comma-separated enemy prefab IDs eligible for Volley and Quickshot. Entries still require a projectile attack.");
            // Rebuilds the set on every setting change, so edits made while running apply at once.
            rangedPrefabs.SettingChanged += (sender, args) => Refresh();
            Refresh();
        }

        private static void Refresh()
        {
            // Clearing first drops entries that were removed from the config, and the set
            // collapses duplicates.
            Prefabs.Clear();
            foreach (string prefab in rangedPrefabs.Value.Split(','))
            {
                string trimmed = prefab.Trim();
                // Skips empty pieces, so "A,,B," yields only A and B.
                if (trimmed.Length > 0)
                {
                    Prefabs.Add(trimmed);
                }
            }
        }

        internal static bool IsRanged(GameObject enemy)
        {
            return enemy != null && Prefabs.Contains(Utils.GetPrefabName(enemy));
        }
    }
}
