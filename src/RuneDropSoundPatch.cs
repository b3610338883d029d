/*
 * When any item object starts, a rune item gets a loot beam in its rune color, reusing an existing
 * beam component if there is one. Every item then goes to the chime check, which does its own rune
 * filtering.
 */
using HarmonyLib;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
    internal static class RuneDropSoundPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance != null && __instance.m_itemData != null
                && __instance.m_itemData.m_dropPrefab != null
                && RuneItems.TryGetRuneColor(__instance.m_itemData.m_dropPrefab.name, out Color color))
            {
                RuneLootBeam beam = __instance.GetComponent<RuneLootBeam>();
                if (beam == null)
                {
                    beam = __instance.gameObject.AddComponent<RuneLootBeam>();
                }
                beam.Initialize(color);
            }
            RuneDropFeedback.PlayChimeIfFreshRuneDrop(__instance);
        }
    }
}
