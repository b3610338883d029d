/*
 * Harmony prefix on Trader.GetAvailableItems that adds rune offers to Hildir's stock before the
 * game reads it. Each offer is appended once, and three tiers are gated behind the global key that
 * the matching chest use item sets, found through TryGetChestKey. Offers whose key or rune prefab
 * cannot be found are skipped and reported through WarnOnce.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace Runecarved;

[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class RuneTrader
{
    /// <summary>
    /// PrefabName is the shared rune prefix joined with the rune name.
    /// </summary>
    private sealed class RuneOffer(string rune, int price, string chest = null)
    {
        public string PrefabName { get; } = RuneGui.RunePrefabPrefix + rune;
        public int Price { get; } = price;
        public string Chest { get; } = chest;
    }

    /// <summary>
    /// Asgard and Midgard at 500 have no chest; the rest come in pairs, each pair tied to one chest
    /// and priced 1000, 1500 or 2000.
    /// </summary>
    private static readonly RuneOffer[] Offers =
    [
        new("Asgard", 500),
        new("Midgard", 500),
        new("Vanaheim", 1000, "chest_hildir1"),
        new("Muspelheim", 1000, "chest_hildir1"),
        new("Alfheim", 1500, "chest_hildir2"),
        new("Niflheim", 1500, "chest_hildir2"),
        new("Jotunheim", 2000, "chest_hildir3"),
        new("Nidavellir", 2000, "chest_hildir3")
    ];

    private static readonly HashSet<string> ReportedProblems = [];

    private static void Prefix(Trader __instance)
    {
        // Only Hildir gets the offers, whether the object carries the (Clone) suffix or not.
        if (__instance.gameObject.name != "Hildir(Clone)" && __instance.gameObject.name != "Hildir")
        {
            return;
        }

        foreach (RuneOffer offer in Offers)
        {
            // m_items is the trader's own list, so skipping prefabs already present keeps repeated
            // calls from adding duplicates.
            if (__instance.m_items.Exists(item => item is not null && item.m_prefab != null && item.m_prefab.name == offer.PrefabName))
            {
                continue;
            }

            string requiredGlobalKey = "";
            // If the chest has no key, both runes of that tier stay out of the shop rather than
            // being sold ungated.
            if (offer.Chest is not null && !TryGetChestKey(__instance, offer.Chest, out requiredGlobalKey))
            {
                WarnOnce(offer.Chest, $"Could not find Hildir's unlock key for {offer.Chest}; its rune offers are unavailable.");
                continue;
            }

            // Without ZNetScene the prefab cannot be resolved; the offer is skipped and tried
            // again on the next call.
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(offer.PrefabName);
            ItemDrop itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                WarnOnce(offer.PrefabName, $"Could not find rune prefab {offer.PrefabName} for Hildir's shop.");
                continue;
            }

            __instance.m_items.Add(new Trader.TradeItem
            {
                m_prefab = itemDrop,
                m_stack = 1,
                m_price = offer.Price,
                m_requiredGlobalKey = requiredGlobalKey,
                m_buyPlayerEffects = new EffectList(),
                m_tooltip = "",
                m_buyKey = "",
                m_incrementKey = ""
            });
        }
    }

    /// <summary>
    /// Picks the first use item whose prefab name matches the chest ignoring case and that sets a
    /// non-empty key; key is null on failure.
    /// </summary>
    private static bool TryGetChestKey(Trader trader, string chest, out string key)
    {
        foreach (Trader.TraderUseItem use in trader.m_useItems)
        {
            bool matchesChest = use is not null && use.m_prefab != null && string.Equals(use.m_prefab.name, chest, StringComparison.OrdinalIgnoreCase);
            bool hasUnlockKey = matchesChest && !string.IsNullOrEmpty(use.m_setsGlobalKey);
            if (matchesChest && hasUnlockKey)
            {
                key = use.m_setsGlobalKey;
                return true;
            }
        }

        key = null;
        return false;
    }

    private static void WarnOnce(string id, string message)
    {
        // HashSet.Add is false for an id already seen, so each chest or prefab name warns once per
        // process and the second rune of a tier adds no repeat.
        if (ReportedProblems.Add(id))
        {
            Jotunn.Logger.LogWarning(message);
        }
    }
}
