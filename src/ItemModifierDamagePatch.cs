/*
 * Adds modifier damage to a weapon's computed damage. After GetDamage(int, float) returns, each
 * catalog definition that has a damage channel, is allowed on the item and has a stored value
 * applies itself to the result in catalog order.
 */
using HarmonyLib;

namespace Runecarved
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
    internal static class ItemModifierDamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (__instance is null)
            {
                return;
            }

            foreach (ModifierDefinition modifier in ModifierCatalog.All)
            {
                if (modifier.DamageChannel == ModifierDamageChannel.None
                    || !modifier.IsAllowedOn(__instance)
                    || !ItemModifierDataStore.TryGetModifierValue(__instance, modifier.Id, out float value))
                {
                    continue;
                }

                modifier.ApplyDamage(ref __result, value);
            }
        }
    }
}
