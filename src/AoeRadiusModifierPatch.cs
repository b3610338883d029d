/*
 * Scales an area effect right after Setup by the AoeRadius roll of the item that created it. It
 * resizes either the effect's box collider or its radius, and always its transform scale.
 */
using HarmonyLib;
using UnityEngine;
using ValheimItemData = ItemDrop.ItemData;

namespace Runecarved
{
    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class AoeRadiusModifierPatch
    {
        private static void Postfix(Aoe __instance, ValheimItemData item)
        {
            if (item == null || !ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.AoeRadius, out ModifierDefinition modifier, out float value))
            {
                return;
            }

            // The roll is applied to a base of 1 to get a plain factor. If that factor is 1.2,
            // size, centre and scale all grow by 20%.
            float multiplier = modifier.ApplyScalar(1f, value);
            if (__instance.m_useCollider != null)
            {
                __instance.m_useCollider.size *= multiplier;
                __instance.m_useCollider.center *= multiplier;
            }
            else
            {
                __instance.m_radius *= multiplier;
            }

            __instance.transform.localScale *= multiplier;
        }
    }
}
