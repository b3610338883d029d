/*
 * Parses the console line for spawn_mod and builds completion candidates; two Harmony prefixes
 * hand them to Terminal.tabCycle and Terminal.updateSearch in place of the game's own word and
 * option list. A false result from TryGetOptions leaves the game's completion untouched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Runecarved;

/// <summary>
/// Supplies spawn_mod console completion: enemy prefab names for the first argument, then compatible
/// modifier ids for the second and third arguments.
/// </summary>
internal static class SpawnEnemyCompletion
{
    /// <summary>
    /// Returns true for any spawn_mod line containing a space, even with an empty list, so callers
    /// replace the default candidates.
    /// </summary>
    internal static bool TryGetOptions(Terminal terminal, out string word, out List<string> options)
    {
        word = null;
        options = null;

        // Only the in-game console is handled, not other Terminal instances.
        if (terminal != Console.instance || terminal.m_input == null)
        {
            return false;
        }

        string input = terminal.m_input.text;
        string[] tokens = input.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        // A bare spawn_mod with no space is left to normal command completion.
        if (tokens.Length == 0 || !tokens[0].Equals("spawn_mod", StringComparison.OrdinalIgnoreCase) || input.IndexOf(' ') < 0)
        {
            return false;
        }

        bool endsWithSpace = input.EndsWith(" ", StringComparison.Ordinal);
        // For example 'spawn_mod Tro' gives 1 completed token and word 'Tro', while 'spawn_mod
        // Troll ' gives 2 and an empty word.
        int completedTokens = endsWithSpace ? tokens.Length : tokens.Length - 1;
        word = endsWithSpace ? "" : tokens[^1];
        options = [];

        // One completed token means the enemy argument is being typed; without ZNetScene the list
        // stays empty.
        if (completedTokens == 1 && ZNetScene.instance != null)
        {
            foreach (string prefabName in ZNetScene.instance.GetPrefabNames())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null && EnemyModifiers.IsEligiblePrefab(prefab))
                {
                    options.Add(prefabName);
                }
            }
        }

        else if (completedTokens is 2 or 3)
        {
            // An unknown prefab name yields null, which the loop below treats as no known enemy.
            GameObject validatedEnemy = tokens.Length > 1 && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(tokens[1])
                : null;
            Character validatedCharacter = validatedEnemy == null ? null : validatedEnemy.GetComponent<Character>();
            bool validatedBoss = validatedCharacter != null && validatedCharacter.IsBoss();

            EnemyModifierDefinition selectedBossModifier = null;
            if (completedTokens == 3)
            {
                // The lookup uses the lower-cased id; a failed lookup leaves selectedBossModifier
                // null.
                EnemyModifierCatalog.TryGet(tokens[2].ToLowerInvariant(), out selectedBossModifier);
            }

            foreach (EnemyModifierDefinition modifier in EnemyModifierCatalog.All)
            {
                // With no known enemy every non-Boss modifier is offered; otherwise
                // EnemyModifiers.IsCompatible decides.
                bool compatible = validatedEnemy == null
                    ? modifier.Group != EnemyModifierGroup.Boss
                    : EnemyModifiers.IsCompatible(modifier, validatedEnemy);

                // For a boss, once a known modifier fills the second slot, others of its group are
                // hidden.
                bool unusedBossGroup = !(validatedBoss && selectedBossModifier is not null && selectedBossModifier.Group == modifier.Group);
                // The modifier already typed as the second argument is not offered again for the
                // third.
                if (compatible && unusedBossGroup && !(completedTokens == 3 && modifier.Id.Equals(tokens[2], StringComparison.OrdinalIgnoreCase)))
                {
                    options.Add(modifier.Id);
                }
            }
        }

        // Past the third argument the list stays empty.
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.tabCycle))]
internal static class SpawnEnemyTabCompletionPatch
{
    /// <summary>
    /// Returning false skips tabCycle, so Tab does nothing while the caret is inside a spawn_mod
    /// line; otherwise the original runs on the swapped lists.
    /// </summary>
    private static bool Prefix(Terminal __instance, ref string word, ref List<string> options)
    {
        if (!SpawnEnemyCompletion.TryGetOptions(__instance, out string spawnWord, out List<string> spawnOptions))
        {
            return true;
        }

        if (__instance.m_input.caretPosition != __instance.m_input.text.Length)
        {
            return false;
        }

        word = spawnWord;
        options = spawnOptions;
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.updateSearch))]
internal static class SpawnEnemySearchCompletionPatch
{
    /// <summary>
    /// Always lets updateSearch run, only substituting the spawn_mod candidates.
    /// </summary>
    private static void Prefix(Terminal __instance, ref string word, ref List<string> options)
    {
        if (SpawnEnemyCompletion.TryGetOptions(__instance, out string spawnWord, out List<string> spawnOptions))
        {
            word = spawnWord;
            options = spawnOptions;
        }
    }
}
