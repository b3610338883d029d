/*
 * Shows item rarity in three places: a point light and particles on dropped items in the world, a
 * coloured outline on inventory icons, and a light on a character for the best rarity they have
 * equipped. Harmony postfixes on ItemDrop.Start, InventoryGrid.UpdateInventory, and
 * Humanoid.EquipItem/UnequipItem call into ItemRarityVisuals. ItemRarityVisuals resolves each
 * item's rarity id through ItemModifierDataStore and ItemRarityCatalog. The glow is one child
 * object per owner, found by a fixed name. It is created once, reused, and deactivated rather than
 * destroyed when there is no rarity.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Runecarved;

[HarmonyPatch(typeof(ItemDrop), "Start")]
internal static class WorldDropRarityGlowPatch
{
    private static void Postfix(ItemDrop __instance)
    {
        ItemRarityVisuals.SetWorldDropGlow(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory), new[] { typeof(Inventory), typeof(Player), typeof(ItemDrop.ItemData) })]
internal static class InventoryIconRarityGlowPatch
{
    // The triple-underscore parameters are private fields of InventoryGrid, injected by Harmony.
    private static void Postfix(InventoryGrid __instance, Inventory ___m_inventory, System.Collections.Generic.List<InventoryElement> ___m_elements)
    {
        ItemRarityVisuals.ApplyInventoryIconRarity(__instance, ___m_inventory, ___m_elements);
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class EquipRarityGlowPatch
{
    /// <summary>
    /// Equip and unequip both recompute the glow from scratch, so the order of changes does not
    /// matter.
    /// </summary>
    private static void Postfix(Humanoid __instance)
    {
        ItemRarityVisuals.RefreshEquippedGlow(__instance);
    }
}

[HarmonyPatch(typeof(Humanoid), "UnequipItem")]
internal static class UnequipRarityGlowPatch
{
    private static void Postfix(Humanoid __instance)
    {
        ItemRarityVisuals.RefreshEquippedGlow(__instance);
    }
}

internal static class ItemRarityVisuals
{
    /// <summary>
    /// SetGlow finds an existing light by this child name, so it must stay unique under an owner.
    /// </summary>
    private const string GlowObjectName = "RunecarvedRarityGlow";
    private const float DropGlowRange = 4.5f;
    private const float DropGlowIntensity = 1.5f;
    private const float EquippedGlowRange = 4f;
    private const float EquippedGlowIntensity = 0.9f;

    public static bool TryGetRarity(ItemDrop.ItemData item, out ItemRarityDefinition rarity)
    {
        rarity = null;
        // Fails if the item is null, has no stored rarity id, or has an id the catalog does not
        // know.
        return item != null && ItemModifierDataStore.TryGetRarityId(item, out var rarityId) && ItemRarityCatalog.TryGet(rarityId, out rarity);
    }

    public static void SetWorldDropGlow(ItemDrop itemDrop)
    {
        if (itemDrop == null)
            return;

        if (TryGetRarity(itemDrop.m_itemData, out var rarity))
        {
            SetGlow(itemDrop.transform,
                rarity.GlowColor, new Vector3(0f, 0.25f, 0f), DropGlowRange, DropGlowIntensity);
            RarityItemParticles.Apply(itemDrop, rarity.GlowColor);
        }
        else
        {
            // Items without rarity still pass through here, which hides any glow and particles
            // left from an earlier state.
            SetGlow(itemDrop.transform, null, Vector3.zero, 0f, 0f);
            RarityItemParticles.Apply(itemDrop, null);
        }
    }

    public static void RefreshEquippedGlow(Humanoid humanoid)
    {
        if (humanoid == null)
            return;

        EquippedRarityParticles.Ensure(humanoid);

        ItemRarityDefinition rarity = null;
        var inventory = humanoid.GetInventory();
        if (inventory != null)
        {
            foreach (var item in inventory.GetAllItems())
            {
                if (!item.m_equipped || !TryGetRarity(item, out var itemRarity))
                    continue;
                // The highest rank wins. With an equipped rare (rank 2) and epic (rank 3), the
                // epic colour is used. On equal ranks the first item found is kept.
                if (rarity == null || itemRarity.Rank > rarity.Rank)
                    rarity = itemRarity;
            }
        }
        // If nothing equipped has a rarity, the null colour hides the light.
        SetGlow(humanoid.transform, rarity?.GlowColor, new Vector3(0f, 1f, 0f), EquippedGlowRange, EquippedGlowIntensity);
    }

    public static void ApplyInventoryIconRarity(InventoryGrid grid, Inventory inventory, System.Collections.Generic.List<InventoryElement> elements)
    {
        if (grid == null || inventory == null || elements == null)
            return;

        // Every outline is turned off first, so an icon whose slot no longer holds a rare item
        // loses its outline.
        foreach (var element in elements)
        {
            var outline = element.m_icon.GetComponent<Outline>();
            if (outline != null)
                outline.enabled = false;
        }

        int width = inventory.GetWidth();
        foreach (var item in inventory.GetAllItems())
        {
            if (!TryGetRarity(item, out var rarity))
                continue;

            // Element lists are row-major. With a width of 8, grid position (3,2) maps to index
            // 19. Out-of-range indices are skipped rather than throwing.
            int index = item.m_gridPos.y * width + item.m_gridPos.x;
            if (index < 0 || index >= elements.Count)
                continue;

            var icon = elements[index].m_icon;
            var outline = icon.GetComponent<Outline>();
            if (outline == null)
                outline = icon.gameObject.AddComponent<Outline>();
            // Alpha is forced to 1 so the outline is fully opaque whatever the glow colour's alpha
            // is.
            var glowColor = rarity.GlowColor; glowColor.a = 1f;
            outline.effectColor = glowColor;
            outline.effectDistance = new Vector2(3f, 3f);
            outline.useGraphicAlpha = true;
            outline.enabled = true;
        }
    }

    private static void SetGlow(Transform owner, Color? color, Vector3 localPosition, float range, float intensity)
    {
        // Transform.Find searches direct children by name, which finds a glow made by an earlier
        // call.
        var glow = owner.Find(GlowObjectName);
        if (!color.HasValue)
        {
            if (glow != null)
                glow.gameObject.SetActive(false);
            return;
        }

        if (glow == null)
        {
            // Built only on first use, as a point light without shadows. Later calls only move,
            // recolour and re-enable it.
            var glowObject = new GameObject(GlowObjectName);
            glow = glowObject.transform;
            glow.SetParent(owner, false);
            var newLight = glowObject.AddComponent<Light>();
            newLight.type = LightType.Point;
            newLight.shadows = LightShadows.None;
        }

        glow.localPosition = localPosition;
        glow.gameObject.SetActive(true);
        var light = glow.GetComponent<Light>();
        light.color = color.Value;
        light.range = range;
        light.intensity = intensity;
    }
}
