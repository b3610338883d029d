/*
 * Defines the fixed set of item rarity tiers and looks them up by id. Each tier pairs a tooltip
 * colour name and a glow colour with a rank and a maximum modifier count. Lookups ignore case. The
 * command option list puts "0" ahead of the tier ids.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved;

internal sealed class ItemRarityDefinition
{
    public string Id { get; }
    public string DisplayName { get; }
    public string TooltipColor { get; }
    public Color GlowColor { get; }
    public int Rank { get; }
    public int MaxModifiers { get; }

    public ItemRarityDefinition(string id, string displayName, string tooltipColor, Color glowColor, int rank, int maxModifiers)
    {
        Id = id;
        DisplayName = displayName;
        TooltipColor = tooltipColor;
        GlowColor = glowColor;
        Rank = rank;
        MaxModifiers = maxModifiers;
    }
}

internal static class ItemRarityCatalog
{
    /// <summary>
    /// Rank rises in array order, from magic 1 to epic 3. ItemRarityVisuals picks the
    /// highest-ranked equipped item by this value.
    /// </summary>
    private static readonly ItemRarityDefinition[] Definitions =
    {
        new ItemRarityDefinition("magic", "Magic", "green", new Color(0.2f, 1f, 0.35f), 1, 1),
        new ItemRarityDefinition("rare", "Rare", "blue", new Color(0.25f, 0.55f, 1f), 2, 2),
        new ItemRarityDefinition("epic", "Epic", "purple", new Color(0.75f, 0.3f, 1f), 3, 4)
    };

    public static IReadOnlyList<ItemRarityDefinition> All => Definitions;

    public static List<string> GetCommandOptions()
    {
        // The result is "0", "magic", "rare", "epic". Capacity is the tier count plus one for the
        // "0" entry.
        var options = new List<string>(Definitions.Length + 1) { "0" };
        foreach (var definition in Definitions)
            options.Add(definition.Id);
        return options;
    }

    public static bool TryGet(string id, out ItemRarityDefinition definition)
    {
        foreach (var candidate in Definitions)
        {
            // Ordinal and case-insensitive, so "EPIC" matches "epic". An unknown or null id
            // matches nothing and returns false with a null definition.
            if (string.Equals(candidate.Id, id, System.StringComparison.OrdinalIgnoreCase))
            {
                definition = candidate;
                return true;
            }
        }

        definition = null;
        return false;
    }
}
