/*
 * Adds three staff-related modifier effects to the local player's attacks. When an attack starts,
 * a successful ShieldOnUse roll applies the shield effect found by StaffShieldSource. Unless an
 * existing shield was not shortened by this patch, its duration is cut to 20 seconds and the prior
 * value is kept in a weak table that the ResetTime patch reads to restore it. The Staff of
 * Protection's trigger heals nearby players and tamed creatures by the modifier amount. A
 * SummonRoots roll fires an extra projectile from a staff prefab that is looked up once and
 * cached.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class ShieldOnUseModifierPatch
    {
        // The original duration is stored on the returned instance so it travels with the status effect;
        // it is restored on the next ResetTime.
        private sealed class OriginalDuration { public float Value; }

        /// <summary>
        /// Keyed weakly so entries disappear with their status effect; a present entry marks an
        /// instance this patch shortened.
        /// </summary>
        private static readonly ConditionalWeakTable<StatusEffect, OriginalDuration> ShortenedShields =
            new ConditionalWeakTable<StatusEffect, OriginalDuration>();
        private const float ShieldDuration = 20f;

        /// <summary>
        /// Requires an attack that actually started, the local player, a ShieldOnUse value and a
        /// roll below it. With a value of 0.25, Random.value in [0, 0.25) passes, which is about
        /// one attack start in four.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer)
                return;

            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (weapon == null)
                return;

            if (!ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.ShieldOnUse, out _, out float chance))
                return;

            if (UnityEngine.Random.value >= chance)
                return;

            if (!StaffShieldSource.TryGet(out SE_Shield shield, out Skills.SkillType skill))
                return;

            SEMan seMan = __instance.GetSEMan();

            // True when the shield doesn't exist yet or was already shortened by this patch.
            StatusEffect existing = seMan.GetStatusEffect(shield.NameHash());
            bool alreadyShortened = existing == null || ShortenedShields.TryGetValue(existing, out _);

            // resetTime true restarts an existing shield, and the caster's skill level and the
            // weapon quality are passed through to the effect.
            StatusEffect applied = seMan.AddStatusEffect(
                shield,
                resetTime: true,
                skillLevel: __instance.GetSkillLevel(skill),
                itemLevel: weapon.m_quality);

            // Falls back to the already active effect when AddStatusEffect returns null.
            StatusEffect instance = applied != null ? applied : existing;

            // Only a fresh shield or one this patch shortened gets the shortened duration.
            if (alreadyShortened && instance != null)
            {
                // Remove comes before Add because ConditionalWeakTable.Add throws on an existing
                // key. The stored value is the instance's ttl just before it is set to 20.
                ShortenedShields.Remove(instance);
                ShortenedShields.Add(instance, new OriginalDuration { Value = instance.m_ttl });
                instance.m_ttl = ShieldDuration;
            }
        }

        // Restores the vanilla duration the next time the effect resets itself.
        internal static void RestoreDuration(StatusEffect effect)
        {
            // Effects not in the table are left untouched, so ordinary resets of other effects
            // pass straight through.
            if (ShortenedShields.TryGetValue(effect, out OriginalDuration original))
            {
                effect.m_ttl = original.Value;
                ShortenedShields.Remove(effect);
            }
        }
    }

    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.ResetTime))]
    internal static class ShieldDurationResetPatch
    {
        private static void Postfix(StatusEffect __instance) => ShieldOnUseModifierPatch.RestoreDuration(__instance);
    }

    // Also heals tamed creatures in range.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class ShieldAllyHealModifierPatch
    {
        /// <summary>
        /// ___m_character is the attack's private character field, injected by Harmony.
        /// </summary>
        private static void Postfix(Attack __instance, Humanoid ___m_character)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData weapon = __instance.GetWeapon();

            // Only attacks made with the Staff of Protection heal.
            if (weapon == null || !StaffShieldSource.IsStaffOfProtection(weapon))
                return;

            if (!ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.ShieldAllyHeal, out _, out float amount))
                return;

            const float Range = 10f;
            Vector3 center = ___m_character.transform.position;

            var nearbyPlayers = new System.Collections.Generic.List<Player>();
            // Players come from the game's range query, while other characters are filtered by
            // hand against the same 10-unit radius around the caster.
            Player.GetPlayersInRange(center, Range, nearbyPlayers);

            foreach (Player player in nearbyPlayers)
                if (player != ___m_character && !player.IsDead())
                    player.Heal(amount, true);

            foreach (Character character in Character.GetAllCharacters())
            {
                // Players were handled above, so only living, tamed non-players are healed here.
                if (character is Player || !character.IsTamed() || character.IsDead())
                    continue;
                if (Vector3.Distance(character.transform.position, center) > Range)
                    continue;
                character.Heal(amount, true);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SummonRootsModifierPatch
    {
        /// <summary>
        /// Cached staff item data; _resolved makes the lookup run only once after ObjectDB exists,
        /// even when it fails.
        /// </summary>
        private static ItemDrop.ItemData _staff;
        private static bool _resolved;

        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer)
                return;

            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();

            if (weapon == null
                || !ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.SummonRoots, out _, out float chance))
                return;

            if (UnityEngine.Random.value >= chance)
                return;

            ItemDrop.ItemData staff = GetStaff();
            Attack attack = staff?.m_shared.m_attack;
            if (attack == null || attack.m_attackProjectile == null)
                return;

            // The projectile spawns half a unit ahead of the eye point along the aim direction and
            // moves at the staff attack's projectile speed.
            Vector3 aim = __instance.GetAimDir(__instance.GetEyePoint());
            Vector3 origin = __instance.GetEyePoint() + aim * 0.5f;
            GameObject projectile = UnityEngine.Object.Instantiate(
                attack.m_attackProjectile, origin, Quaternion.LookRotation(aim));
            IProjectile spawned = projectile.GetComponent<IProjectile>();
            if (spawned == null)
                return;
            // The staff's item data is passed as the item, with no hit data or ammo.
            spawned.Setup(__instance, aim * attack.m_projectileVel, -1f, null, staff, null);
        }

        private static ItemDrop.ItemData GetStaff()
        {
            // Resolution waits until ObjectDB exists; after the first attempt, a missing prefab
            // stays null and is logged only once.
            if (!_resolved && ObjectDB.instance != null)
            {
                _resolved = true;
                GameObject prefab = ObjectDB.instance.GetItemPrefab("StaffGreenRoots");
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                _staff = drop != null ? drop.m_itemData : null;
                if (_staff == null)
                    Jotunn.Logger.LogError("StaffGreenRoots not found; the summon roots modifier does nothing.");
            }
            return _staff;
        }
    }
}
