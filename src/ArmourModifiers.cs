/*
 * Adds armour-modifier bonuses to the game's stat calculations through Harmony postfixes. Each
 * patch asks ArmourModifiers for a total over the player's helmet, chest, leg and shoulder slots.
 * It then adds that total to the value the original method returned or filled by reference. Sum
 * reads one effect type per piece through ModifierCatalog, while SumSkill walks the whole catalog
 * to match skill-level modifiers for one skill. The damage patch runs only for the local player
 * and uses a static flag so that reflected thorns damage cannot start another thorns hit.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Runecarved
{
    internal static class ArmourModifiers
    {
        /// <summary>
        /// Totals one effect type over the four armour slots; a null player or empty slots add
        /// nothing, so with no modifiers the result is 0. For example, a helmet rolled at 0.1 and a
        /// chest at 0.05 for the same type give 0.15.
        /// </summary>
        public static float Sum(Player player, ModifierEffectType effectType)
        {
            float total = 0f;

            if (player == null)
            {
                return total;
            }

            foreach (ItemDrop.ItemData item in Pieces(player))
            {
                if (item is null
                    || !ModifierCatalog.TryGetModifierValue(item, effectType, out _, out float value))
                {
                    continue;
                }

                total += value;
            }

            return total;
        }

        /// <summary>
        /// Unlike Sum, this matches definitions by both effect type and skill, so one item can
        /// contribute several SkillLevel modifiers for the same skill. Each definition must also be
        /// allowed on the item and have a stored value on it.
        /// </summary>
        public static float SumSkill(Player player, Skills.SkillType skill)
        {
            float total = 0f;

            if (player == null)
            {
                return total;
            }

            foreach (ItemDrop.ItemData item in Pieces(player))
            {
                if (item is null)
                {
                    continue;
                }

                foreach (ModifierDefinition modifier in ModifierCatalog.All)
                {
                    if (modifier.EffectType == ModifierEffectType.SkillLevel
                        && modifier.Skill == skill
                        && modifier.IsAllowedOn(item)
                        && ItemModifierDataStore.TryGetModifierValue(item, modifier.Id, out float value))
                    {
                        total += value;
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Yields the four armour slots in a fixed order, including null for empty slots, which
        /// both callers skip.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> Pieces(Player player)
        {
            yield return player.m_helmetItem;
            yield return player.m_chestItem;
            yield return player.m_legItem;
            yield return player.m_shoulderItem;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    internal static class HealthRegenModifierPatch
    {
        /// <summary>
        /// Reads the manager's private character field to learn whose regeneration is being
        /// modified. A non-player owner becomes null through the as cast, and Sum returns 0 for it.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// Adds the armour total after the original method has applied its own changes, so a total
        /// of 0.2 turns a multiplier of 1 into 1.2.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            regenMultiplier += ArmourModifiers.Sum(Owner(__instance) as Player, ModifierEffectType.HealthRegen);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    internal static class StaminaRegenModifierPatch
    {
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            staminaMultiplier += ArmourModifiers.Sum(Owner(__instance) as Player, ModifierEffectType.StaminaRegen);
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class MaxHealthModifierPatch
    {
        /// <summary>
        /// hp is the by-reference health value the original method produces, so the armour total is
        /// added to it as flat maximum health.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            hp += ArmourModifiers.Sum(__instance, ModifierEffectType.MaxHealth);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    internal static class DodgeStaminaModifierPatch
    {
        /// <summary>
        /// The armour total is added to the equipment modifier the original method returned.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += ArmourModifiers.Sum(__instance, ModifierEffectType.DodgeStaminaCost);
        }
    }

    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    internal static class SkillLevelModifierPatch
    {
        private static readonly AccessTools.FieldRef<Skills, Player> Owner =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        /// <summary>
        /// Skips SkillType.None. Otherwise the owner's armour skill bonuses are added to the
        /// returned level, so a level of 20 with +5 from armour reads as 25.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (skillType == Skills.SkillType.None)
            {
                return;
            }

            __result += ArmourModifiers.SumSkill(Owner(__instance), skillType);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class DamagedArmourModifierPatch
    {
        /// <summary>
        /// Set while the reflected hit is dealt, so if that damage leads back into this postfix, no
        /// second thorns hit is created.
        /// </summary>
        private static bool _thornsActive;

        /// <summary>
        /// Runs only for the local player and only for hits with positive total damage. Adrenaline
        /// from armour is granted first, before the thorns checks can return early.
        /// </summary>
        private static void Postfix(Player __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || hit.GetTotalDamage() <= 0f)
            {
                return;
            }

            float adrenaline = ArmourModifiers.Sum(__instance, ModifierEffectType.AdrenalineOnHit);

            if (adrenaline > 0f)
            {
                __instance.AddAdrenaline(adrenaline);
            }

            Character attacker = hit.GetAttacker();
            float thorns = ArmourModifiers.Sum(__instance, ModifierEffectType.Thorns);

            if (_thornsActive || thorns <= 0f || attacker == null || attacker == __instance)
            {
                return;
            }

            // Thorns scales with the player's body armour: a thorns total of 0.5 with 40 armour
            // deals 20 pierce damage.
            float damage = thorns * __instance.GetBodyArmor();

            if (damage <= 0f)
            {
                return;
            }

            // The flag is cleared in finally, so an exception from Damage cannot leave thorns
            // disabled.
            _thornsActive = true;

            try
            {
                var thornsHit = new HitData
                {
                    m_point = attacker.GetCenterPoint(),
                    m_dir = (attacker.transform.position - __instance.transform.position).normalized,
                    m_hitType = HitData.HitType.PlayerHit
                };
                thornsHit.m_damage.m_pierce = damage;
                // The player is set as the attacker of the reflected hit; hits where the attacker
                // is the player were excluded above.
                thornsHit.SetAttacker(__instance);

                attacker.Damage(thornsHit);
            }
            finally
            {
                _thornsActive = false;
            }
        }
    }

}
