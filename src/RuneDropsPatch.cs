using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class RuneDropsPatch
    {
        // Adds rune drops to the loot of every killed enemy that is not a lootless summon.
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Summons flagged as lootless and a missing drop list get no runes.
            if (__result == null || EnemyModifierSummoner.IsLootlessSummon(__instance.GetComponent<Character>()))
            {
                return;
            }

            Character character = __instance.GetComponent<Character>();
            // Level 1 counts as zero stars; without a Character component the enemy counts as
            // unstarred.
            int stars = character != null ? character.GetLevel() - 1 : 0;
            RuneDrops.AddDrops(__instance, Utils.GetPrefabName(__instance.gameObject), stars, __result);
        }
    }
}
