/*
 * Lists enemy prefabs with their biome and default, and binds one bool setting per prefab under
 * the section "Enemy Modifiers - <biome>". IsAllowed looks up the setting by the object's prefab
 * name. A prefab with no setting, including before Bind runs, gets false. Both settings and
 * defaults work only on exact, case-sensitive prefab names.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    internal static class EnemyModifierAllowlist
    {
        /// <summary>
        /// Each entry pairs a prefab name with the biome used for its config section and its
        /// default. A false default keeps that enemy out of new modifiers until a user enables it.
        /// </summary>
        private static readonly Dictionary<string, (string Biome, bool Allowed)> Enemies = new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
        {
            { "Boar", ("Meadows", false) },
            { "Neck", ("Meadows", false) },
            { "Greyling", ("Meadows", false) },
            { "Greydwarf", ("Black Forest", true) },
            { "Greydwarf_Shaman", ("Black Forest", true) },
            { "Greydwarf_Elite", ("Black Forest", true) },
            { "Skeleton", ("Black Forest", true) },
            { "Skeleton_Poison", ("Black Forest", true) },
            { "Ghost", ("Black Forest", true) },
            { "Troll", ("Black Forest", true) },
            { "Blob", ("Swamp", true) },
            { "BlobElite", ("Swamp", true) },
            { "Leech", ("Swamp", false) },
            { "Draugr", ("Swamp", true) },
            { "Draugr_Ranged", ("Swamp", true) },
            { "Draugr_Elite", ("Swamp", true) },
            { "Surtling", ("Swamp", false) },
            { "Wraith", ("Swamp", true) },
            { "Abomination", ("Swamp", true) },
            { "Wolf", ("Mountain", true) },
            { "Fenring", ("Mountain", true) },
            { "Fenring_Cultist", ("Mountain", true) },
            { "Hatchling", ("Mountain", false) },
            { "Bat", ("Mountain", true) },
            { "Ulv", ("Mountain", true) },
            { "StoneGolem", ("Mountain", true) },
            { "Goblin", ("Plains", true) },
            { "GoblinArcher", ("Plains", true) },
            { "GoblinShaman", ("Plains", true) },
            { "GoblinBrute", ("Plains", true) },
            { "Deathsquito", ("Plains", false) },
            { "Lox", ("Plains", true) },
            { "Tick", ("Mistlands", false) },
            { "Seeker", ("Mistlands", true) },
            { "SeekerBrood", ("Mistlands", false) },
            { "SeekerBrute", ("Mistlands", true) },
            { "Gjall", ("Mistlands", true) },
            { "Dverger", ("Mistlands", true) },
            { "DvergerMage", ("Mistlands", true) },
            { "DvergerMageFire", ("Mistlands", true) },
            { "DvergerMageIce", ("Mistlands", true) },
            { "DvergerMageSupport", ("Mistlands", true) },
            { "Charred_Melee", ("Ashlands", true) },
            { "Charred_Archer", ("Ashlands", true) },
            { "Charred_Mage", ("Ashlands", true) },
            { "Charred_Twitcher", ("Ashlands", true) },
            { "Asksvin", ("Ashlands", true) },
            { "Morgen", ("Ashlands", true) },
            { "FallenValkyrie", ("Ashlands", true) },
            { "Volture", ("Ashlands", false) },
            { "BlobLava", ("Ashlands", false) }
        };

        /// <summary>
        /// This is filled only by Bind. Dictionary.Add throws on a repeated key, so Bind can run
        /// only once per session.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Allowed = new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);

        internal static IEnumerable<string> PrefabNames => Enemies.Keys;

        /// <summary>
        /// The indexer throws KeyNotFoundException for a prefab missing from the table, so callers
        /// should pass names from PrefabNames.
        /// </summary>
        internal static bool IsEnabledByDefault(string prefab) => Enemies[prefab].Allowed;

        internal static void Bind(ConfigFile config)
        {
            foreach (var enemy in Enemies)
            {
                // Config keys are the prefab names and default to the table's values.
                Allowed.Add(enemy.Key, config.Bind(
                    "Enemy Modifiers - " + enemy.Value.Biome,
                    enemy.Key,
                    enemy.Value.Allowed,
                    "Allow this enemy prefab to receive new enemy modifiers. Existing modifiers remain active."));
            }
        }

        internal static bool IsAllowed(GameObject enemy)
        {
            var prefab = Utils.GetPrefabName(enemy);
            // A missing entry and an entry switched off both return false.
            return Allowed.TryGetValue(prefab, out var setting) && setting.Value;
        }
    }
}
