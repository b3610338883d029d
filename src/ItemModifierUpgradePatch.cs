/*
 * Carries an item's modifier data over to the item that replaces it when it is upgraded at a
 * crafting station. The prefix runs before InventoryGui.DoCrafting: if the item being upgraded has
 * stored modifier data, it records a deep copy of that data, a snapshot of the player's inventory,
 * and the item's name, quality and variant. The postfix then checks whether the source item is
 * gone. If so, it looks for a newly added item with the same name and variant but a different
 * quality, and saves the copied data onto it. The prefix's State is the only thing the two halves
 * share.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Runecarved;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) })]
internal static class ItemModifierUpgradePatch
{
    // Handed from Prefix to Postfix through Harmony's __state. Active stays false whenever there
    // is nothing to carry over.
    private struct State
    {
        public bool Active;
        public Player Player;
        public ItemDrop.ItemData SourceItem;
        public ItemModifierData ModifierData;
        public List<ItemDrop.ItemData> ExistingItems;
        public string SharedName;
        public int Quality;
        public int Variant;
    }

    private static void Prefix(InventoryGui __instance, Player player, out State __state)
    {
        // Reset first so that every early return leaves Active false and Postfix does nothing.
        __state = default;
        var source = __instance.m_craftUpgradeItem;
        if (source == null || player == null || !ItemModifierDataStore.TryLoad(source, out var data))
            return;

        // The data is cloned now because the source item, and whatever it references, may be
        // removed or changed by the time Postfix runs.
        __state = new State
        {
            Active = true,
            Player = player,
            SourceItem = source,
            ModifierData = Clone(data),
            ExistingItems = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()),
            SharedName = source.m_shared.m_name,
            Quality = source.m_quality,
            Variant = source.m_variant,
        };
    }

    private static void Postfix(State __state)
    {
        // If the exact source object is still in the inventory, the upgrade did not replace it, so
        // nothing is moved.
        if (!__state.Active || ContainsReference(__state.Player.GetInventory().GetAllItems(), __state.SourceItem))
            return;

        foreach (var item in __state.Player.GetInventory().GetAllItems())
        {
            if (ContainsReference(__state.ExistingItems, item))
                continue;
            // A new item that differs only in quality is taken to be the upgraded copy. For
            // example, a quality 2 item from a quality 1 source with the same name and variant
            // matches.
            if (item.m_shared.m_name == __state.SharedName && item.m_quality != __state.Quality && item.m_variant == __state.Variant)
            {
                ItemModifierDataStore.Save(item, __state.ModifierData);
                // Only the first match receives the data.
                return;
            }
        }
    }

    // Compares by reference, so a different item that is equal by value is not treated as the same
    // one.
    private static bool ContainsReference(List<ItemDrop.ItemData> items, ItemDrop.ItemData target)
    {
        foreach (var item in items)
        {
            if (ReferenceEquals(item, target))
                return true;
        }
        return false;
    }

    private static ItemModifierData Clone(ItemModifierData data)
    {
        var modifiers = new List<ModifierRoll>();
        // Null entries are dropped, and a null array becomes an empty one in the copy.
        if (data.Modifiers != null)
        {
            foreach (var modifier in data.Modifiers)
            {
                if (modifier != null)
                    modifiers.Add(new ModifierRoll { Id = modifier.Id, Value = modifier.Value });
            }
        }

        return new ItemModifierData
        {
            Version = data.Version,
            RarityId = data.RarityId,
            HelTouched = data.HelTouched,
            Modifiers = modifiers.ToArray()
        };
    }
}
