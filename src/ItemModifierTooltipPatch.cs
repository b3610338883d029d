/*
 * Replaces the inventory tooltip for items that carry a rune description or stored modifier data,
 * returning false so the vanilla builder does not run. Rune items get their description appended
 * to the normal tooltip text. Modifier items get a rarity-coloured title and one line per stored
 * roll, resolved through ModifierCatalog. Items with neither fall through to the original method.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimItemData = ItemDrop.ItemData;

namespace Runecarved
{
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class ItemModifierTooltipPatch
    {
        private static bool Prefix(InventoryGrid __instance, ValheimItemData item, UITooltip tooltip)
        {
            string runeDescription = RuneEffects.DescribeValheimRune(item);
            if (runeDescription != null)
            {
                tooltip.Set(
                    Localization.instance.Localize(item.m_shared.m_name),
                    item.GetTooltip().TrimEnd() + "\n\n" + runeDescription,
                    __instance.m_tooltipAnchor);
                return false;
            }
            // Without stored modifier data, the original tooltip is built.
            if (item == null || !ItemModifierDataStore.TryLoad(item, out ItemModifierData data))
            {
                return true;
            }

            string title = Localization.instance.Localize(item.m_shared.m_name);
            if (ItemRarityCatalog.TryGet(data.RarityId, out ItemRarityDefinition rarity))
            {
                title += " <color=" + rarity.TooltipColor + ">(" + rarity.DisplayName + ")</color>";
            }

            List<string> lines = new List<string>();
            if (data.Modifiers != null)
            {
                // index counts every stored entry, skipped ones included, so it matches each
                // roll's position in the list. Entries at or beyond the rarity's MaxModifiers get
                // true as the second argument; with no rarity found, that never happens.
                int maximum = rarity != null ? rarity.MaxModifiers : int.MaxValue;
                int index = -1;
                foreach (ModifierRoll roll in data.Modifiers)
                {
                    index++;
                    if (roll == null || string.IsNullOrWhiteSpace(roll.Id))
                    {
                        continue;
                    }
                    if (ModifierCatalog.TryGetById(roll.Id, out ModifierDefinition modifier))
                    {
                        string line = modifier.FormatTooltipLine(roll.Value, index >= maximum);
                        if (modifier.EffectType == ModifierEffectType.ParryBonus)
                        {
                            // Appends the resulting multiplier, so a base of 1.5 plus a roll of
                            // 0.5 shows (total: 2x).
                            float total = item.m_shared.m_timedBlockBonus + roll.Value;
                            line += " (total: " + FormatMultiplier(total) + ")";
                        }
                        else if (modifier.EffectType == ModifierEffectType.BackstabBonus)
                        {
                            float total = item.m_shared.m_backstabBonus + roll.Value;
                            line += " (total: " + FormatMultiplier(total) + ")";
                        }
                        lines.Add(line);
                    }
                    else
                    {
                        // Keep old or future save data visible even when its definition is unavailable.
                        string name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(roll.Id.Replace('_', ' ').ToLowerInvariant());
                        // The name comes from the raw id, so extra_chance becomes Extra Chance.
                        // Values print signed: 0.25 as +0.25, -1.5 as -1.5 and zero as 0.
                        string value = roll.Value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
                        lines.Add("<color=#ADD8E6>" + name + ":</color> <color=green>" + value + "</color>");
                    }
                }
            }

            string tooltipText = item.GetTooltip();
            if (data.HelTouched)
            {
                lines.Add("<color=#9B30FF>Touched by Hel</color>");
            }

            if (lines.Count > 0)
            {
                // Trailing whitespace is trimmed so that a single blank line separates the vanilla
                // text from the added lines.
                tooltipText = tooltipText.TrimEnd() + "\n\n" + string.Join("\n", lines);
            }

            tooltip.Set(title, tooltipText, __instance.m_tooltipAnchor);
            return false;
        }

        private static string FormatMultiplier(float value)
        {
            // Invariant culture keeps a dot as the decimal separator, so 2.25 prints as 2.25x and
            // 2 as 2x.
            return value.ToString("0.##", CultureInfo.InvariantCulture) + "x";
        }
    }
}
