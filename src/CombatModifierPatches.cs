/*
 * Harmony patches that read modifier rolls from items through ModifierCatalog.TryGetModifierValue
 * and fold them into vanilla combat, movement, armour and summon calculations. Many postfixes
 * rescale or add to a method's returned value. Three prefixes change fields, record the originals
 * in a __state struct, and have a finalizer write them back after the call. Extra projectile
 * bursts are coordinated through the static Firing and AngleOffset fields, which
 * ExtraProjectileAimPatch reads while those bursts fire. SummonWeaponInfo finds SpawnAbility
 * components reachable from a weapon's attack projectiles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimItemData = ItemDrop.ItemData;

namespace Runecarved
{
    /// <summary>
    /// Shares Projectile.Setup with ProjectileSpeedModifierPatch. This one only grows an existing
    /// splash radius, so projectiles with an m_aoe of 0 are left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ProjectileAoeModifierPatch
    {
        private static void Postfix(Projectile __instance, ValheimItemData item)
        {
            if (item != null && __instance.m_aoe > 0f && ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.AoeRadius, out ModifierDefinition modifier, out float value))
            {
                // Uses the same factor as for Aoe objects: a factor of 1.5 turns an m_aoe of 4
                // into 6.
                __instance.m_aoe *= modifier.ApplyScalar(1f, value);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    internal static class HeldEitrRegenModifierPatch
    {
        /// <summary>
        /// Adds the held items' flat EitrRegen values onto the equipment modifier the game already
        /// computed.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            AddHeld(__instance.m_rightItem, ref __result);
            // When both hand slots hold the same object, this reference check stops its bonus from
            // being counted twice.
            if (!ReferenceEquals(__instance.m_leftItem, __instance.m_rightItem))
            {
                AddHeld(__instance.m_leftItem, ref __result);
            }
        }

        private static void AddHeld(ValheimItemData item, ref float result)
        {
            if (item != null && ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.EitrRegen, out ModifierDefinition _, out float value))
            {
                result += value;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryRewardModifierPatch
    {
        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            // Only successful blocks against a known attacker give parry rewards.
            if (!__result || attacker == null)
            {
                return;
            }

            ValheimItemData blocker = __instance.GetCurrentBlocker();
            // Repeats the timed-block test: the blocker's timed bonus is above 1, and the block
            // timer is set and under 0.25. Harmony runs postfixes before finalizers, so
            // m_timedBlockBonus here still includes any raise made by ParryBonusModifierPatch.
            if (blocker == null || blocker.m_shared.m_timedBlockBonus <= 1f || __instance.m_blockTimer == -1f || __instance.m_blockTimer >= 0.25f)
            {
                return;
            }

            // Each reward is applied only for a positive roll, so zero or negative values do
            // nothing.
            if (ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.ParryHealth, out ModifierDefinition _, out float health) && health > 0f)
            {
                __instance.Heal(health);
            }

            if (ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.ParryStamina, out _, out float stamina) && stamina > 0f)
            {
                __instance.AddStamina(stamina);
            }

            // Reflected damage applies to melee hits only; ranged hits get none.
            if (!hit.m_ranged && ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.ParryDamage, out _, out float damage) && damage > 0f)
            {
                // Reflected blunt damage is the blocker's block power at the current Blocking
                // skill times the roll. For example, block power 40 with a roll of 0.5 deals 20.
                float parryDamage = blocker.GetBlockPower(__instance.GetSkillFactor(Skills.SkillType.Blocking)) * damage;
                // The direction points from the defender towards the attacker, and the hit type
                // follows whether the defender is a player.
                HitData reflected = new HitData
                {
                    m_point = attacker.GetCenterPoint(),
                    m_dir = (attacker.transform.position - __instance.transform.position).normalized,
                    m_hitType = __instance.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
                };
                reflected.m_damage.m_blunt = parryDamage;
                // Setting the defender as the attacker attributes the reflected hit to them.
                reflected.SetAttacker(__instance);
                attacker.Damage(reflected);
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ProjectileSpeedModifierPatch
    {
        private static void Prefix(ref Vector3 velocity, ValheimItemData item)
        {
            if (item != null && ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.ProjectileSpeed, out ModifierDefinition modifier, out float value))
            {
                // As a prefix, this scales the velocity vector before the original Setup receives
                // it.
                velocity = modifier.ApplyScalar(1f, value) * velocity;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class AmmoSaveModifierPatch
    {
        /// <summary>
        /// Returning false skips the original UseAmmo and reports success through __result, so this
        /// shot bypasses the original's ammo handling. Returning true leaves vanilla behaviour in
        /// place.
        /// </summary>
        private static bool Prefix(Attack __instance, ref ValheimItemData ammoItem, ref ValheimItemData ___m_ammoItem, Humanoid ___m_character, ref bool __result)
        {
            ValheimItemData weapon = __instance.m_weapon;
            // Only weapons with an ammo type roll for a save. With a chance of 0.3, a Random.value
            // of 0.2 saves the shot, while 0.3 or more falls through to the original.
            if (weapon == null || string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType) ||
                !ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.AmmoSaveChance, out _, out float chance) ||
                UnityEngine.Random.value >= chance)
            {
                return true;
            }

            Inventory inventory = ___m_character.GetInventory();
            // The character's current ammo is kept only if it is still in the inventory and
            // matches the weapon's ammo type. Otherwise an inventory ammo item of that type is
            // looked up.
            ValheimItemData candidate = ___m_character.GetAmmoItem();
            if (candidate != null && (!inventory.ContainsItem(candidate) || candidate.m_shared.m_ammoType != weapon.m_shared.m_ammoType))
            {
                candidate = null;
            }
            if (candidate == null)
            {
                candidate = inventory.GetAmmoItem(weapon.m_shared.m_ammoType);
            }
            // When there is nothing to fire, or the ammo is consumable, the choice is left to the
            // original method.
            if (candidate == null || candidate.m_shared.m_itemType == ValheimItemData.ItemType.Consumable)
            {
                return true;
            }

            // Both the ref parameter and the private m_ammoItem field are set, so the rest of the
            // attack uses the chosen ammo.
            ammoItem = candidate;
            ___m_ammoItem = candidate;
            __result = true;
            return false;
        }
    }

    // Fires the original projectile burst a second and third time, each offset by ten degrees in opposite horizontal
    // directions. The flag and angle are scoped to those extra bursts, so the vanilla forward projectile is unchanged.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class ExtraProjectileModifierPatch
    {
        private const float SideAngle = 10f;
        private static readonly float[] ExtraAngles = { -SideAngle, SideAngle };
        /// <summary>
        /// Reads the private per-burst resource flag; while it is set, no extra bursts are fired.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, bool> PerBurstUsage =
            AccessTools.FieldRefAccess<Attack, bool>("m_perBurstResourceUsage");
        /// <summary>
        /// A direct delegate to FireProjectileBurst. Calling it runs the patched method, including
        /// this Postfix.
        /// </summary>
        private static readonly Action<Attack> FireBurst = (Action<Attack>)Delegate.CreateDelegate(
            typeof(Action<Attack>), AccessTools.Method(typeof(Attack), "FireProjectileBurst"));

        /// <summary>
        /// True while the extra bursts are being fired, so the nested Postfix runs return at once
        /// instead of recursing.
        /// </summary>
        internal static bool Firing;
        /// <summary>
        /// Yaw in degrees, read by ExtraProjectileAimPatch; it is zero outside the extra bursts.
        /// </summary>
        internal static float AngleOffset;

        private static void Postfix(Attack __instance)
        {
            ValheimItemData weapon = __instance.m_weapon;
            // ExtraProjectileChance is checked first, and MagicExtraProjectile only when the item
            // has no ExtraProjectileChance roll. A single roll against the chance decides both
            // extra bursts.
            if (Firing || weapon == null || PerBurstUsage(__instance) ||
                (!ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.ExtraProjectileChance, out ModifierDefinition _, out float chance) &&
                 !ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.MagicExtraProjectile, out _, out chance)) ||
                UnityEngine.Random.value >= chance)
            {
                return;
            }

            Firing = true;
            // The finally block resets the shared flag and angle even if a burst throws, so later
            // attacks aim normally and can fire extras again.
            try
            {
                foreach (float angle in ExtraAngles)
                {
                    AngleOffset = angle;
                    FireBurst(__instance);
                }
            }
            finally
            {
                AngleOffset = 0f;
                Firing = false;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class ExtraProjectileAimPatch
    {
        private static void Postfix(ref Vector3 aimDir)
        {
            // Rotates the aim around world up by AngleOffset: -10 turns it ten degrees one way and
            // 10 the other, while 0 leaves the vanilla aim untouched.
            if (ExtraProjectileModifierPatch.AngleOffset != 0f)
            {
                aimDir = Quaternion.AngleAxis(ExtraProjectileModifierPatch.AngleOffset, Vector3.up) * aimDir;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class WeaponStaminaModifierPatch
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            ValheimItemData weapon = __instance.m_weapon;
            if (weapon != null && ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.AttackStaminaCost, out ModifierDefinition modifier, out float value))
            {
                // Rescales the attack's final stamina cost with the weapon's AttackStaminaCost
                // roll.
                __result = modifier.ApplyScalar(__result, value);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ValheimItemData) })]
    internal static class WeaponEitrModifierPatch
    {
        private static void Postfix(ValheimItemData weapon, ref float __result)
        {
            if (weapon != null && ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.AttackEitrCost, out ModifierDefinition modifier, out float value))
            {
                // This patch and the bow draw and reload patches below clamp at zero, so a large
                // reduction cannot yield a negative cost or time.
                __result = Math.Max(0f, modifier.ApplyScalar(__result, value));
            }
        }
    }

    [HarmonyPatch(typeof(ValheimItemData), "GetDrawStaminaDrain")]
    internal static class BowDrawStaminaModifierPatch
    {
        private static void Postfix(ValheimItemData __instance, ref float __result)
        {
            if (ModifierCatalog.TryGetModifierValue(__instance, ModifierEffectType.BowDrawStaminaCost, out ModifierDefinition modifier, out float value))
            {
                __result = Math.Max(0f, modifier.ApplyScalar(__result, value));
            }
        }
    }

    [HarmonyPatch(typeof(ValheimItemData), "GetWeaponLoadingTime")]
    internal static class CrossbowReloadModifierPatch
    {
        private static void Postfix(ValheimItemData __instance, ref float __result)
        {
            if (ModifierCatalog.TryGetModifierValue(__instance, ModifierEffectType.ReloadTime, out ModifierDefinition modifier, out float value))
            {
                __result = Math.Max(0f, modifier.ApplyScalar(__result, value));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class MovementPenaltyModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Builds a list of distinct equipped items, then adds each one's movement modifiers
            // onto the game's total.
            List<ValheimItemData> equippedItems = new List<ValheimItemData>();
            AddEquippedItem(equippedItems, __instance.GetCurrentWeapon());
            AddEquippedItem(equippedItems, __instance.m_leftItem);
            AddEquippedItem(equippedItems, __instance.m_rightItem);
            AddEquippedItem(equippedItems, __instance.m_helmetItem);
            AddEquippedItem(equippedItems, __instance.m_chestItem);
            AddEquippedItem(equippedItems, __instance.m_legItem);
            AddEquippedItem(equippedItems, __instance.m_shoulderItem);

            foreach (ValheimItemData item in equippedItems)
            {
                // MovementPenalty only offsets an item's own negative modifier and is capped at
                // it. With m_movementModifier at -0.05, a reduction of 0.1 adds only 0.05, which
                // brings that item to neutral.
                if (item.m_shared.m_movementModifier < 0f &&
                    ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.MovementPenalty, out ModifierDefinition _, out float reduction))
                {
                    __result += Math.Min(reduction, -item.m_shared.m_movementModifier);
                }

                // MovementSpeedBonus is added whatever the item's own modifier is.
                if (ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.MovementSpeedBonus, out _, out float bonus))
                {
                    __result += bonus;
                }
            }
        }

        /// <summary>
        /// Skips nulls and objects already listed, so an item reached through both GetCurrentWeapon
        /// and a hand slot counts once.
        /// </summary>
        private static void AddEquippedItem(List<ValheimItemData> items, ValheimItemData item)
        {
            if (item == null)
            {
                return;
            }

            foreach (ValheimItemData existing in items)
            {
                if (ReferenceEquals(existing, item))
                {
                    return;
                }
            }

            items.Add(item);
        }
    }

    [HarmonyPatch(typeof(ValheimItemData), "GetBaseBlockPower", new Type[] { typeof(int) })]
    internal static class BlockArmourModifierPatch
    {
        private static void Postfix(ValheimItemData __instance, ref float __result)
        {
            if (ModifierCatalog.TryGetModifierValue(__instance, ModifierEffectType.BlockPower, out ModifierDefinition modifier, out float change))
            {
                // Rescales the value returned by GetBaseBlockPower with the BlockPower roll.
                __result = modifier.ApplyScalar(__result, change);
            }
        }
    }

    [HarmonyPatch(typeof(ValheimItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
    internal static class ArmourModifierPatch
    {
        private static void Postfix(ValheimItemData __instance, ref float __result)
        {
            // The flat change is applied first, so the percentage change below scales the
            // flat-adjusted armour.
            if (ModifierCatalog.TryGetModifierValue(__instance, ModifierEffectType.ArmourFlat, out ModifierDefinition flat, out float flatValue))
            {
                __result = flat.ApplyScalar(__result, flatValue);
            }

            if (ModifierCatalog.TryGetModifierValue(__instance, ModifierEffectType.ArmourPercentage, out ModifierDefinition percentage, out float percentValue))
            {
                // The result is rounded up to a whole value, so 23.2 becomes 24.
                __result = Mathf.Ceil(percentage.ApplyScalar(__result, percentValue));
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryBonusModifierPatch
    {
        /// <summary>
        /// Carries the captured originals from Prefix to Finalizer. The Modified flags say which
        /// groups to restore, and a default instance restores nothing.
        /// </summary>
        private struct State
        {
            public ValheimItemData Item;
            public float OriginalTimedBlockBonus;
            public float OriginalBlockAdrenaline;
            public float OriginalPerfectBlockAdrenaline;
            public float OriginalBlockStaminaDrain;
            public float OriginalPerfectBlockStaminaDrain;
            public bool ModifiedTimedBlockBonus;
            public bool ModifiedAdrenaline;
            public bool ModifiedStamina;
        }

        private static void Prefix(Humanoid __instance, out State __state)
        {
            __state = default(State);
            ValheimItemData blocker = __instance.GetCurrentBlocker();
            if (blocker == null)
            {
                return;
            }

            if (ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.ParryBonus, out ModifierDefinition _, out float bonus))
            {
                __state.Item = blocker;
                __state.OriginalTimedBlockBonus = blocker.m_shared.m_timedBlockBonus;
                // The bonus is added before the adrenaline check. A base timed bonus of 1 with a
                // 0.5 roll becomes 1.5 and so passes the > 1 test below.
                blocker.m_shared.m_timedBlockBonus += bonus;
                __state.ModifiedTimedBlockBonus = true;
            }

            // Adrenaline is raised only for a block that meets the timed-block test, and the
            // normal and perfect adrenaline values get the same amount.
            if (__instance.m_blockTimer != -1f && __instance.m_blockTimer < 0.25f && blocker.m_shared.m_timedBlockBonus > 1f &&
                ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.ParryAdrenaline, out ModifierDefinition _, out float adrenaline))
            {
                __state.Item = blocker;
                __state.OriginalBlockAdrenaline = blocker.m_shared.m_blockAdrenaline;
                __state.OriginalPerfectBlockAdrenaline = blocker.m_shared.m_perfectBlockAdrenaline;
                blocker.m_shared.m_blockAdrenaline += adrenaline;
                blocker.m_shared.m_perfectBlockAdrenaline += adrenaline;
                __state.ModifiedAdrenaline = true;
            }

            if (ModifierCatalog.TryGetModifierValue(blocker, ModifierEffectType.BlockStaminaCost, out ModifierDefinition stamina, out float change))
            {
                // The stamina drains live on the humanoid rather than the item, and Finalizer
                // restores them there.
                __state.OriginalBlockStaminaDrain = __instance.m_blockStaminaDrain;
                __state.OriginalPerfectBlockStaminaDrain = __instance.m_perfectBlockStaminaDrain;
                __instance.m_blockStaminaDrain = stamina.ApplyScalar(__instance.m_blockStaminaDrain, change);
                __instance.m_perfectBlockStaminaDrain = stamina.ApplyScalar(__instance.m_perfectBlockStaminaDrain, change);
                __state.ModifiedStamina = true;
            }
        }

        /// <summary>
        /// Runs after the original and all postfixes, even when they throw, and writes every
        /// changed value back. Returning __exception passes any exception on unchanged.
        /// </summary>
        private static Exception Finalizer(Humanoid __instance, State __state, Exception __exception)
        {
            if (__state.ModifiedTimedBlockBonus)
            {
                __state.Item.m_shared.m_timedBlockBonus = __state.OriginalTimedBlockBonus;
            }

            if (__state.ModifiedAdrenaline)
            {
                __state.Item.m_shared.m_blockAdrenaline = __state.OriginalBlockAdrenaline;
                __state.Item.m_shared.m_perfectBlockAdrenaline = __state.OriginalPerfectBlockAdrenaline;
            }

            if (__state.ModifiedStamina)
            {
                __instance.m_blockStaminaDrain = __state.OriginalBlockStaminaDrain;
                __instance.m_perfectBlockStaminaDrain = __state.OriginalPerfectBlockStaminaDrain;
            }

            return __exception;
        }
    }

    // This patch only affects fire, frost, lightning and poison values of hits taken by a player, using the
    // strongest resistance found on the worn armour.
    [HarmonyPatch(typeof(Character), "ApplyDamage", new Type[] {
        typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier)
    })]
    internal static class ArmourElementalResistancePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only players are affected, and a null hit is left alone.
            if (!(__instance is Player player) || hit == null)
            {
                return;
            }

            ValheimItemData[] armour =
            {
                player.m_helmetItem,
                player.m_chestItem,
                player.m_legItem,
                player.m_shoulderItem
            };

            // Runs before ApplyDamage so the reduced values are the ones the hit applies. For
            // example, a fire resistance of 0.35 turns 100 fire into 65.
            hit.m_damage.m_fire *= 1f - GetResistance(armour, ModifierEffectType.FireResistance);
            hit.m_damage.m_frost *= 1f - GetResistance(armour, ModifierEffectType.FrostResistance);
            hit.m_damage.m_lightning *= 1f - GetResistance(armour, ModifierEffectType.LightningResistance);
            hit.m_damage.m_poison *= 1f - GetResistance(armour, ModifierEffectType.PoisonResistance);
        }

        // Takes the strongest value among the armour pieces rather than their sum, then clamps it
        // to 0..1. Helmet 0.2 and chest 0.35 give 0.35, and a single 1.4 clamps to 1.
        private static float GetResistance(ValheimItemData[] armour, ModifierEffectType effectType)
        {
            float resistance = 0f;
            foreach (ValheimItemData item in armour)
            {
                if (ModifierCatalog.TryGetModifierValue(item, effectType, out ModifierDefinition _, out float value))
                {
                    resistance = Math.Max(resistance, value);
                }
            }
            return Math.Max(0f, Math.Min(1f, resistance));
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MeleeWeaponModifierPatch
    {
        private struct State
        {
            public ValheimItemData Weapon;
            public float OriginalBackstabBonus;
        }

        private static void Prefix(Attack __instance, out State __state)
        {
            // Raises the weapon's backstab bonus for this melee attack only. Weapon stays null
            // when nothing was changed, which tells Finalizer to skip the restore.
            __state = default(State);
            ValheimItemData weapon = __instance.m_weapon;
            if (weapon == null)
            {
                return;
            }

            if (ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.BackstabBonus, out ModifierDefinition _, out float bonus))
            {
                __state.Weapon = weapon;
                __state.OriginalBackstabBonus = weapon.m_shared.m_backstabBonus;
                weapon.m_shared.m_backstabBonus += bonus;
            }
        }

        private static Exception Finalizer(State __state, Exception __exception)
        {
            // Puts the original backstab bonus back after the attack, even if the attack threw.
            if (__state.Weapon != null)
            {
                __state.Weapon.m_shared.m_backstabBonus = __state.OriginalBackstabBonus;
            }
            return __exception;
        }

        /// <summary>
        /// Replaces the first call to Character.AddAdrenaline(float) in DoMeleeAttack with a call
        /// to AddHitAdrenaline, which also receives the Attack.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo addAdrenaline = HarmonyLib.AccessTools.Method(typeof(Character), "AddAdrenaline", new Type[] { typeof(float) });
            System.Reflection.MethodInfo addHitAdrenaline = HarmonyLib.AccessTools.Method(typeof(MeleeWeaponModifierPatch), nameof(AddHitAdrenaline));
            bool patched = false;

            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                if (!patched && (instruction.opcode == System.Reflection.Emit.OpCodes.Call || instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                    object.Equals(instruction.operand, addAdrenaline))
                {
                    // At the call site the stack holds the character and the amount. Loading
                    // argument 0, the Attack instance, supplies the third argument
                    // AddHitAdrenaline expects, and the static call consumes all three.
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, addHitAdrenaline);
                    patched = true;
                }
                else
                {
                    yield return instruction;
                }
            }

            // Throwing when the call is not found makes patching stop with an error instead of
            // quietly dropping the adrenaline bonus.
            if (!patched)
            {
                throw new InvalidOperationException("Could not find the melee hit adrenaline call to apply weapon modifiers.");
            }
        }

        /// <summary>
        /// Adds the weapon's flat AdrenalineGain to the vanilla amount before making the original
        /// call. For example, 1 plus a roll of 0.5 gives 1.5.
        /// </summary>
        private static void AddHitAdrenaline(Character character, float amount, Attack attack)
        {
            ValheimItemData weapon = attack.m_weapon;
            if (weapon != null && ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.AdrenalineGain, out ModifierDefinition _, out float bonus))
            {
                amount += bonus;
            }
            character.AddAdrenaline(amount);
        }
    }

    // Harmony finalisers restore the captured values even if the wrapped method throws.
    [HarmonyPatch(typeof(Projectile), "OnHit", new Type[] {
        typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3)
    })]
    internal static class ProjectileWeaponModifierPatch
    {
        private struct State
        {
            public float OriginalBackstabBonus;
            public float OriginalAdrenaline;
            public bool ModifiedBackstabBonus;
            public bool ModifiedAdrenaline;
        }

        private static void Prefix(Projectile __instance, out State __state)
        {
            // Backstab and adrenaline rolls are added to the projectile's own fields for the
            // length of OnHit. The flags record which of them Finalizer must restore.
            __state = default(State);
            ValheimItemData weapon = __instance.m_weapon;
            if (weapon == null)
            {
                return;
            }

            if (ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.BackstabBonus, out ModifierDefinition _, out float backstab))
            {
                __state.OriginalBackstabBonus = __instance.m_backstabBonus;
                __instance.m_backstabBonus += backstab;
                __state.ModifiedBackstabBonus = true;
            }

            if (ModifierCatalog.TryGetModifierValue(weapon, ModifierEffectType.AdrenalineGain, out ModifierDefinition _, out float adrenaline))
            {
                __state.OriginalAdrenaline = __instance.m_adrenaline;
                __instance.m_adrenaline += adrenaline;
                __state.ModifiedAdrenaline = true;
            }
        }

        private static Exception Finalizer(Projectile __instance, State __state, Exception __exception)
        {
            if (__state.ModifiedBackstabBonus)
            {
                __instance.m_backstabBonus = __state.OriginalBackstabBonus;
            }
            if (__state.ModifiedAdrenaline)
            {
                __instance.m_adrenaline = __state.OriginalAdrenaline;
            }
            return __exception;
        }
    }

    internal static class SummonWeaponInfo
    {
        public static bool HasSummonAbility(ValheimItemData item)
        {
            // True when the primary or secondary attack spawns something through SpawnAbility, or
            // when the name test below matches.
            return HasSummonAbility(item?.m_shared?.m_attack) ||
                   HasSummonAbility(item?.m_shared?.m_secondaryAttack) ||
                   IsKnownSummonWeapon(item);
        }

        private static bool IsKnownSummonWeapon(ValheimItemData item)
        {
            // Matches on the drop prefab name or the shared display name, ignoring case. A missing
            // item or prefab matches nothing.
            string prefabName = item?.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
            string displayName = item?.m_shared?.m_name ?? string.Empty;
            return prefabName.IndexOf("StaffSkeleton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   displayName.IndexOf("staffskeleton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   displayName.IndexOf("dead raiser", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasSummonAbility(Attack attack)
        {
            return GetSpawnAbilities(attack).Length > 0;
        }

        /// <summary>
        /// Collects SpawnAbility components, inactive ones included, from the attack projectile and
        /// from the m_spawnOnHit object of each Projectile beneath it. An attack with no projectile
        /// yields an empty array.
        /// </summary>
        internal static SpawnAbility[] GetSpawnAbilities(Attack attack)
        {
            GameObject projectile = attack != null ? attack.m_attackProjectile : null;
            if (projectile == null)
            {
                return Array.Empty<SpawnAbility>();
            }

            List<SpawnAbility> abilities = new List<SpawnAbility>(projectile.GetComponentsInChildren<SpawnAbility>(true));
            foreach (Projectile child in projectile.GetComponentsInChildren<Projectile>(true))
            {
                if (child.m_spawnOnHit != null)
                {
                    abilities.AddRange(child.m_spawnOnHit.GetComponentsInChildren<SpawnAbility>(true));
                }
            }
            return abilities.ToArray();
        }
    }

    [HarmonyPatch(typeof(SpawnAbility), "Setup")]
    internal static class SummonModifierSetupPatch
    {
        private static void Prefix(SpawnAbility __instance, ValheimItemData item)
        {
            // As a prefix, this lets Setup work with the adjusted counts and levels.
            if (item == null)
            {
                return;
            }

            if (ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.SummonMaxCount, out ModifierDefinition _, out float additional))
            {
                // The extra count is rounded to a whole number, so 1.6 adds 2.
                int add = Mathf.RoundToInt(additional);
                // A maximum of 0 or less is left as it is rather than raised.
                if (__instance.m_maxSpawned > 0)
                {
                    __instance.m_maxSpawned += add;
                }

                // The weapon-level flag is switched off and its effect written into each level
                // entry instead. With the flag on, quality 3 and one extra summon, every
                // m_maxSpawns becomes 4; with it off, each existing m_maxSpawns grows by 1.
                bool fromWeaponLevel = __instance.m_setMaxInstancesFromWeaponLevel;
                __instance.m_setMaxInstancesFromWeaponLevel = false;
                if (__instance.m_levelUpSettings != null)
                {
                    foreach (SpawnAbility.LevelUpSettings level in __instance.m_levelUpSettings)
                    {
                        int baseMaximum = fromWeaponLevel ? item.m_quality : level.m_maxSpawns;
                        level.m_maxSpawns = baseMaximum + add;
                    }
                }
            }

            // One roll per Setup; a success raises both the minimum and the maximum spawn count by
            // one.
            if (ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.ExtraSummonChance, out ModifierDefinition _, out float extraChance) &&
                UnityEngine.Random.value < extraChance)
            {
                __instance.m_minToSpawn++;
                __instance.m_maxToSpawn++;
            }

            if (__instance.m_levelUpSettings != null &&
                ModifierCatalog.TryGetModifierValue(item, ModifierEffectType.ExtraSummonStars, out ModifierDefinition _, out float starChance) &&
                UnityEngine.Random.value < starChance)
            {
                // Integer Range excludes its upper bound, so this adds 1 or 2 levels, capped at 3.
                // Level 2 plus 2 gives 3.
                int starLevels = UnityEngine.Random.Range(1, 3);
                foreach (SpawnAbility.LevelUpSettings level in __instance.m_levelUpSettings)
                {
                    level.m_setLevel = Mathf.Min(3, level.m_setLevel + starLevels);
                }
            }
        }
    }
}
