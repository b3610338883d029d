/*
 * Reworks blood-magic attack costs and low-health bonuses from weapon modifiers. GetAttackHealth's
 * result is replaced with a reduced recomputation of the base health cost. GetAttackStamina gains
 * the share of that cost converted into stamina, so both patches read the same base cost through
 * BloodMagicModifierHelpers. The BloodHealthToStamina value lowers the health cost by its fraction
 * and adds the same fraction as stamina. Below half health, the LowHealthEffect value scales
 * projectile damage and shield absorption.
 */
using System;
using HarmonyLib;

namespace Runecarved
{
    internal static class BloodMagicModifierHelpers
    {
        /// <summary>
        /// Recomputes the health cost as the flat cost plus a percentage of current health, reduced
        /// by up to a third at full skill. For example, 10 flat plus 5% of 200 health at skill
        /// factor 0.5 gives 20 - 20 × 0.33 × 0.5 = 16.7. Returns 0 without a character or weapon
        /// data, or when the raw cost is not positive.
        /// </summary>
        public static float GetBaseHealthCost(
            float healthCost,
            float healthCostPercentage,
            Humanoid character,
            ItemDrop.ItemData weapon)
        {
            if (character == null || weapon?.m_shared == null)
            {
                return 0f;
            }

            float cost = healthCost + character.GetHealth() * healthCostPercentage / 100f;

            if (cost <= 0f)
            {
                return 0f;
            }

            float skillFactor = character.GetSkillFactor(weapon.m_shared.m_skillType);

            return Math.Max(0f, cost - cost * 0.33f * skillFactor);
        }

        /// <summary>
        /// Converted stamina is the base health cost times the modifier value, so 16.7 at 0.25 adds
        /// about 4.2 stamina; without the modifier it adds 0.
        /// </summary>
        public static float GetStaminaConversion(ItemDrop.ItemData weapon, float baseHealthCost)
        {
            if (weapon != null
                && ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.BloodHealthToStamina, out _, out float percentage))
            {
                return baseHealthCost * percentage;
            }

            return 0f;
        }

        /// <summary>
        /// True only below half of maximum health and when the weapon carries the modifier; bonus
        /// is then the raw modifier value.
        /// </summary>
        public static bool TryGetLowHealthBonus(ItemDrop.ItemData weapon, Character character, out float bonus)
        {
            bonus = 0f;

            return weapon != null
                && character != null
                && character.GetHealth() < character.GetMaxHealth() * 0.5f
                && ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.LowHealthEffect, out _, out bonus);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
    internal static class BloodMagicHealthCostModifierPatch
    {
        /// <summary>
        /// The ___ parameters are Harmony field injections of the attack's flat and percentage
        /// health cost. The original result is discarded and replaced by the base cost scaled by
        /// one minus the summed reductions.
        /// </summary>
        private static void Postfix(
            Attack __instance,
            ref float __result,
            float ___m_attackHealth,
            float ___m_attackHealthPercentage)
        {
            ItemDrop.ItemData weapon = __instance.m_weapon;

            if (weapon == null)
            {
                return;
            }

            float reduction = 0f;

            if (ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.BloodHealthCost, out _, out float cost))
            {
                reduction += cost;
            }

            if (ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.BloodHealthToStamina, out _, out float conversion))
            {
                reduction += conversion;
            }

            float baseCost = BloodMagicModifierHelpers.GetBaseHealthCost(
                ___m_attackHealth,
                ___m_attackHealthPercentage,
                __instance.m_character,
                weapon);

            // Both modifiers reduce the cost: values of 0.2 and 0.25 leave 55% of the base, and a
            // sum above 1 clamps the cost to 0.
            __result = Math.Max(0f, baseCost * (1f - reduction));
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class BloodMagicStaminaConversionPatch
    {
        private static void Postfix(
            Attack __instance,
            ref float __result,
            float ___m_attackHealth,
            float ___m_attackHealthPercentage)
        {
            ItemDrop.ItemData weapon = __instance.m_weapon;

            if (weapon == null)
            {
                return;
            }

            float baseCost = BloodMagicModifierHelpers.GetBaseHealthCost(
                ___m_attackHealth,
                ___m_attackHealthPercentage,
                __instance.m_character,
                weapon);

            // The conversion is computed from the unreduced base health cost and added on top of
            // the original stamina cost.
            __result += BloodMagicModifierHelpers.GetStaminaConversion(weapon, baseCost);
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class BloodMagicLowHealthDamagePatch
    {
        /// <summary>
        /// ___m_damage is injected by reference, so Modify scales the damage Setup just stored; a
        /// bonus of 0.3 multiplies it by 1.3.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, Character owner, ref HitData.DamageTypes ___m_damage)
        {
            if (BloodMagicModifierHelpers.TryGetLowHealthBonus(item, owner, out float bonus))
            {
                ___m_damage.Modify(1f + bonus);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Shield), "Setup")]
    internal static class BloodMagicLowHealthShieldPatch
    {
        /// <summary>
        /// Field reference to the shield's absorb pool, so Postfix can scale it after Setup has
        /// filled it in.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> TotalAbsorbDamage =
            AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");

        private static void Postfix(SE_Shield __instance, Character character)
        {
            // Only humanoids qualify, and the bonus is read from the weapon the caster holds when
            // the shield is set up.
            if (character is Humanoid humanoid
                && BloodMagicModifierHelpers.TryGetLowHealthBonus(humanoid.GetCurrentWeapon(), character, out float bonus))
            {
                TotalAbsorbDamage(__instance) *= 1f + bonus;
            }
        }
    }
}
