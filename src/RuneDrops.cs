/*
 * Rolls rune loot for killed creatures and picks runes for chests, using the per-group weight rows
 * in BaseChances, whose columns line up with RuneOrder. AddDrops first sends named bosses to
 * AddBossDrops, which gives a fixed rune or random runes scaled by nearby player count. Other
 * creatures look up their group and a per-creature multiplier, then roll each rune independently.
 * The star bonus comes from the configured value set by Bind; before Bind runs, a default of 3 is
 * used. SelectChestRune makes a single weighted choice over the same rows.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved
{
    internal static class RuneDrops
    {
        /// <summary>
        /// Stays null until Bind runs, so AddDrops falls back to 3 when it is read.
        /// </summary>
        private static ConfigEntry<float> starMultiplier;

        /// <summary>
        /// Index i here lines up with column i of every BaseChances array, and the rune's item
        /// prefab is "ValreRio_Rune" plus this name.
        /// </summary>
        private static readonly string[] RuneOrder =
        {
            "Asgard", "Midgard", "Vanaheim", "Alfheim", "Jotunheim", "Muspelheim",
            "Niflheim", "Hel", "Nidavellir", "Valheim"
        };

        /// <summary>
        /// Values are percent chances per kill, because AddDrops compares them against Random.value
        /// * 100. Meadows is all zeros, so Meadows creatures roll nothing and a Meadows chest gets
        /// null.
        /// </summary>
        private static readonly Dictionary<DropGroup, float[]> BaseChances = new()
        {
            {DropGroup.Meadows, new float[10]},
            {DropGroup.BlackForest, new[] {0.2f, 0.1f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f}},
            {DropGroup.Swamp, new[] {0.4f, 0.2f, 0.2f, 0.0f, 0.0f, 0.1f, 0.0f, 0.0f, 0.0f, 0.0f}},
            {DropGroup.Mountain, new[] {0.6f, 0.3f, 0.4f, 0.1f, 0.0f, 0.2f, 0.1f, 0.0f, 0.0f, 0.0f}},
            {DropGroup.Plains, new[] {1.0f, 0.4f, 1.0f, 0.2f, 0.1f, 0.3f, 0.1f, 0.0f, 0.5f, 0.0f}},
            {DropGroup.Mistlands, new[] {2.0f, 0.5f, 1.5f, 0.3f, 0.2f, 0.4f, 0.2f, 0.2f, 0.2f, 0.0f}},
            {DropGroup.Ashlands, new[] {3.0f, 1.0f, 2.0f, 0.5f, 0.3f, 0.5f, 0.3f, 0.3f, 0.3f, 0.0f}}
        };

        /// <summary>
        /// The multiplier scales the whole group row, and a 0 (Bat, Tick, SeekerBrood) means that
        /// creature never drops a rune. With a modifier of 1, a one-star Troll rolls Asgard at 0.2
        /// * 8 * 3 = 4.8%.
        /// </summary>
        private static readonly Dictionary<string, (DropGroup Group, float ChanceMultiplier)> Enemies = new()
        {
            {"Boar", (DropGroup.Meadows, 1f)},
            {"Neck", (DropGroup.Meadows, 1f)},
            {"Greyling", (DropGroup.Meadows, 1f)},
            {"Greydwarf", (DropGroup.BlackForest, 1f)},
            {"Greydwarf_Shaman", (DropGroup.BlackForest, 5f)},
            {"Greydwarf_Elite", (DropGroup.BlackForest, 5f)},
            {"Skeleton", (DropGroup.BlackForest, 2f)},
            {"Skeleton_Poison", (DropGroup.BlackForest, 4f)},
            {"Ghost", (DropGroup.BlackForest, 2f)},
            {"Troll", (DropGroup.BlackForest, 8f)},
            {"Blob", (DropGroup.Swamp, 1f)},
            {"BlobElite", (DropGroup.Swamp, 2f)},
            {"Leech", (DropGroup.Swamp, 1f)},
            {"Draugr", (DropGroup.Swamp, 1f)},
            {"Draugr_Ranged", (DropGroup.Swamp, 1f)},
            {"Draugr_Elite", (DropGroup.Swamp, 3f)},
            {"Surtling", (DropGroup.Swamp, 1f)},
            {"Wraith", (DropGroup.Swamp, 2f)},
            {"Abomination", (DropGroup.Swamp, 8f)},
            {"Wolf", (DropGroup.Mountain, 1f)},
            {"Fenring", (DropGroup.Mountain, 3f)},
            {"Fenring_Cultist", (DropGroup.Mountain, 4f)},
            {"Hatchling", (DropGroup.Mountain, 1f)},
            {"Bat", (DropGroup.Mountain, 0f)},
            {"Ulv", (DropGroup.Mountain, 1f)},
            {"StoneGolem", (DropGroup.Mountain, 8f)},
            {"Goblin", (DropGroup.Plains, 1f)},
            {"GoblinArcher", (DropGroup.Plains, 1f)},
            {"GoblinShaman", (DropGroup.Plains, 3f)},
            {"GoblinBrute", (DropGroup.Plains, 5f)},
            {"Deathsquito", (DropGroup.Plains, 0.5f)},
            {"Lox", (DropGroup.Plains, 5f)},
            {"Tick", (DropGroup.Mistlands, 0f)},
            {"Seeker", (DropGroup.Mistlands, 1f)},
            {"SeekerBrood", (DropGroup.Mistlands, 0f)},
            {"SeekerBrute", (DropGroup.Mistlands, 4f)},
            {"Gjall", (DropGroup.Mistlands, 5f)},
            {"Dverger", (DropGroup.Mistlands, 5f)},
            {"DvergerMage", (DropGroup.Mistlands, 5f)},
            {"DvergerMageFire", (DropGroup.Mistlands, 5f)},
            {"DvergerMageIce", (DropGroup.Mistlands, 5f)},
            {"DvergerMageSupport", (DropGroup.Mistlands, 5f)},
            {"Charred_Melee", (DropGroup.Ashlands, 1f)},
            {"Charred_Archer", (DropGroup.Ashlands, 1f)},
            {"Charred_Mage", (DropGroup.Ashlands, 3f)},
            {"Charred_Twitcher", (DropGroup.Ashlands, 1f)},
            {"Asksvin", (DropGroup.Ashlands, 3f)},
            {"Morgen", (DropGroup.Ashlands, 5f)},
            {"FallenValkyrie", (DropGroup.Ashlands, 8f)},
            {"Volture", (DropGroup.Ashlands, 0.5f)},
            {"BlobLava", (DropGroup.Ashlands, 0.5f)},
        };

        /// <summary>
        /// A boss listed here skips the normal rolls and the star bonus entirely.
        /// </summary>
        private static readonly Dictionary<string, string> BossDrops = new()
        {
            // null - random: a random rune is rolled when the boss is killed.
            {"Eikthyr", "Midgard"},
            {"gd_king", "Vanaheim"},
            {"Bonemass", "Alfheim"},
            {"Dragon", "Jotunheim"},
            {"GoblinKing", null},
            {"SeekerQueen", null},
            {"Fader", null},
        };

        /// <summary>
        /// Treats each row as weights and expects roll in [0,1). For Swamp the total is 0.9, so a
        /// roll of 0.5 gives 0.45. After Asgard it is 0.05, and Midgard's 0.2 takes it below zero,
        /// so Midgard is picked.
        /// </summary>
        public static string SelectChestRune(DropGroup group, double roll)
        {
            if (!BaseChances.TryGetValue(group, out float[] chances))
            {
                return null;
            }

            double total = 0;
            for (int i = 0; i < RuneOrder.Length && i < chances.Length; i++)
            {
                total += chances[i];
            }
            // An all-zero row, such as Meadows, has nothing to choose from.
            if (total <= 0)
            {
                return null;
            }

            double value = roll * total;
            for (int i = 0; i < RuneOrder.Length && i < chances.Length; i++)
            {
                value -= chances[i];
                // The value only falls on positive weights, so a zero-weight rune can only be hit
                // when roll starts below zero, and this check skips it then. A roll of 1 or more
                // never goes negative and falls through to null.
                if (chances[i] > 0 && value < 0)
                {
                    return RuneOrder[i];
                }
            }
            return null;
        }

        public static void Bind(ConfigFile config)
        {
            // The value is clamped to the range 1 to 20, so the star bonus can only raise or keep
            // the chance.
            starMultiplier = config.Bind("Rune Drops", "StarMultiplier", 3f,
                new ConfigDescription(
                    "Drop chance is multiplied by this value once per enemy star (1 star = x3, 2 stars = x9 by default). 1 disables the bonus.",
                    new AcceptableValueRange<float>(1f, 20f)));
        }

        public static void AddDrops(CharacterDrop source, string enemyName, int stars, List<KeyValuePair<GameObject, int>> drops)
        {
            // Rune prefabs are looked up in ObjectDB, so nothing can be added before it exists.
            if (ObjectDB.instance == null)
            {
                return;
            }

            if (BossDrops.TryGetValue(enemyName, out string bossRune))
            {
                AddBossDrops(source, bossRune, drops);
                return;
            }

            float dropModifier = RuneDropModifier.Enemy.GetMultiplier();
            // The value is raised to the star count, with negative counts clamped to 0. With the
            // default 3, two stars give 3^2 = 9.
            float starBonus = Mathf.Pow(starMultiplier != null ? starMultiplier.Value : 3f, Mathf.Max(0, stars));
            dropModifier *= starBonus;
            // A zero modifier, an unknown creature, or a group without a row ends with no runes.
            if (dropModifier <= 0 || !Enemies.TryGetValue(enemyName, out var enemy)
                || !BaseChances.TryGetValue(enemy.Group, out float[] chances))
            {
                return;
            }

            // Each rune is an independent roll, so one kill can yield several different runes.
            for (int i = 0; i < RuneOrder.Length && i < chances.Length; i++)
            {
                float chance = chances[i] * enemy.ChanceMultiplier * dropModifier;
                // The drop succeeds only when the uniform 0–100 roll falls below the percent
                // chance. A chance of 100 or more always succeeds.
                if (chance <= 0 || Random.value * 100f >= chance)
                {
                    continue;
                }

                // A missing prefab quietly skips that rune instead of adding a null entry.
                var prefab = ObjectDB.instance.GetItemPrefab(RuneGui.RunePrefabPrefix + RuneOrder[i]);
                if (prefab != null)
                {
                    drops.Add(new KeyValuePair<GameObject, int>(prefab, 1));
                }
            }
        }

        private static void AddBossDrops(CharacterDrop source, string runeName, List<KeyValuePair<GameObject, int>> drops)
        {
            Vector3 position = source.transform.position;
            // Counts players within 200 units on the horizontal plane and uses at least one, so a
            // kill with nobody nearby still yields a drop.
            int count = Mathf.Max(1, Player.GetPlayersInRangeXZ(position, 200f));

            // Random-rune bosses spawn one rune per counted player directly into the world, just
            // above the body, rather than through the returned drop list.
            if (runeName == null)
            {
                for (int i = 0; i < count; i++)
                {
                    RuneEffects.DropRandomValheimRune(position + Vector3.up);
                }
                return;
            }

            var prefab = ObjectDB.instance.GetItemPrefab(RuneGui.RunePrefabPrefix + runeName);
            if (prefab != null)
            {
                // A named rune goes into the loot as one stack sized to the player count.
                drops.Add(new KeyValuePair<GameObject, int>(prefab, count));
            }
        }
    }
}
