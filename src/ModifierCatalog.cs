/*
 * Holds a static catalog of item modifiers: three tables keyed by the same string ids
 * (three-number roll entries, selection weights and full ModifierDefinition records) plus lookups
 * over them. TryGetItemCategory sorts an item into one ModifierItemCategory, and
 * GetCategoryDisplayName turns that category into text. TryGetModifierValue ties the definition
 * table to ItemModifierDataStore: it picks the definitions for one effect type that the item
 * accepts, then reads the value stored under each definition's id. The tables are static readonly
 * fields built once when the type initializes, and nothing in this class writes to them
 * afterwards, so the lookups need no call order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved
{
    /// <summary>
    /// Every member is static, so all callers share the same three tables.
    /// </summary>
    internal static class ModifierCatalog
    {
        /// <summary>
        /// Each id maps to exactly three floats. In every entry whose first two numbers are equal
        /// (crossbow_reload, shield_block_stamina and the four resistances), the third number is 0.
        /// Cost reductions list the number nearer zero first, for example stamina_cost is -0.05
        /// then -0.15, and bow_draw_stamina is -1 then -3. The keys match the ids in Definitions,
        /// so adding a definition without an entry here leaves it with no entry in this table.
        /// </summary>
        internal static readonly Dictionary<string, float[]> RollRanges = new Dictionary<string, float[]>
        {
            { "base_damage", new[] { 0.10f, 0.30f, 0.01f } },
            { "fire_damage", new[] { 5f, 15f, 1f } },
            { "frost_damage", new[] { 5f, 15f, 1f } },
            { "lightning_damage", new[] { 5f, 15f, 1f } },
            { "poison_damage", new[] { 5f, 15f, 1f } },
            { "spirit_damage", new[] { 5f, 15f, 1f } },
            { "stamina_cost", new[] { -0.05f, -0.15f, 0.01f } },
            { "eitr_cost", new[] { -0.10f, -0.20f, 0.01f } },
            { "shield_on_use", new[] { 0.10f, 0.20f, 0.01f } },
            { "aoe_radius", new[] { 0.25f, 0.50f, 0.01f } },
            { "eitr_regen", new[] { 0.15f, 0.30f, 0.01f } },
            { "magic_extra_projectile", new[] { 0.10f, 0.25f, 0.01f } },
            { "summon_roots", new[] { 0.10f, 0.20f, 0.01f } },
            { "blood_health_cost", new[] { 0.10f, 0.30f, 0.01f } },
            { "blood_health_to_stamina", new[] { 0.10f, 0.30f, 0.01f } },
            { "low_health_effect", new[] { 0.25f, 0.50f, 0.01f } },
            { "shield_ally_heal", new[] { 20f, 40f, 1f } },
            { "summon_max_count", new[] { 1f, 2f, 1f } },
            { "extra_summon_chance", new[] { 0.15f, 0.30f, 0.01f } },
            { "extra_summon_stars", new[] { 0.25f, 0.50f, 0.01f } },
            { "bow_draw_stamina", new[] { -1f, -3f, 1f } },
            { "crossbow_reload", new[] { -0.25f, -0.25f, 0f } },
            { "projectile_speed", new[] { 0.25f, 1f, 0.05f } },
            { "ammo_save_chance", new[] { 0.25f, 0.50f, 0.01f } },
            { "extra_projectile_chance", new[] { 0.25f, 0.50f, 0.01f } },
            { "movement_penalty", new[] { 0.50f, 1f, 0.05f } },
            { "block_armour", new[] { 0.10f, 0.30f, 0.01f } },
            { "parry_bonus", new[] { 0.25f, 0.75f, 0.05f } },
            { "backstab_bonus", new[] { 0.50f, 1.50f, 0.50f } },
            { "adrenaline_gain", new[] { 1f, 2f, 1f } },
            { "shield_block_stamina", new[] { -0.50f, -0.50f, 0f } },
            { "shield_movespeed", new[] { 0.03f, 0.07f, 0.01f } },
            { "armour_flat", new[] { 2f, 6f, 1f } },
            { "armour_percent", new[] { 0.10f, 0.30f, 0.01f } },
            { "armour_movespeed", new[] { 0.02f, 0.04f, 0.01f } },
            { "fire_resistance", new[] { 0.25f, 0.25f, 0f } },
            { "frost_resistance", new[] { 0.25f, 0.25f, 0f } },
            { "lightning_resistance", new[] { 0.25f, 0.25f, 0f } },
            { "poison_resistance", new[] { 0.25f, 0.25f, 0f } },
            { "parry_adrenaline", new[] { 3f, 7f, 1f } },
            { "parry_damage", new[] { 1f, 2f, 0.10f } },
            { "parry_health", new[] { 5f, 10f, 1f } },
            { "parry_stamina", new[] { 10f, 20f, 1f } },
            { "health_regen", new[] { 0.05f, 0.15f, 0.01f } },
            { "stamina_regen", new[] { 0.05f, 0.15f, 0.01f } },
            { "max_health", new[] { 2f, 5f, 1f } },
            { "adrenaline_on_hit", new[] { 1f, 4f, 1f } },
            { "dodge_stamina", new[] { -0.05f, -0.15f, 0.01f } },
            { "thorns", new[] { 0.20f, 0.40f, 0.01f } },
            { "skill_axes", new[] { 10f, 20f, 1f } },
            { "skill_blood_magic", new[] { 10f, 20f, 1f } },
            { "skill_bows", new[] { 10f, 20f, 1f } },
            { "skill_clubs", new[] { 10f, 20f, 1f } },
            { "skill_crossbows", new[] { 10f, 20f, 1f } },
            { "skill_elemental_magic", new[] { 10f, 20f, 1f } },
            { "skill_fists", new[] { 10f, 20f, 1f } },
            { "skill_knives", new[] { 10f, 20f, 1f } },
            { "skill_polearms", new[] { 10f, 20f, 1f } },
            { "skill_spears", new[] { 10f, 20f, 1f } },
            { "skill_swords", new[] { 10f, 20f, 1f } }
        };

        /// <summary>
        /// Returns the weight for an id. An id missing from Weights gets 1, and a negative stored
        /// weight is raised to 0. For example, "base_damage" gives 5, "skill_axes" gives 0.2 and an
        /// unknown id such as "foo" gives 1.
        /// </summary>
        public static float GetWeight(string id)
        {
            // Math.Max clamps only the stored weight. The fallback of 1 for a missing id is never
            // clamped, so an id missing from the table weighs the same as most listed ones.
            return Weights.TryGetValue(id, out float weight) ? Math.Max(0f, weight) : 1f;
        }

        /// <summary>
        /// Relative weights keyed by the same ids as RollRanges. Most entries are 1. base_damage at
        /// 5 is 25 times any skill_* entry at 0.2, and shield_block_stamina at 4 and armour_percent
        /// at 3 sit above the 2-weighted group. Reading this table through GetWeight instead of
        /// directly gives the missing-id and negative-value handling.
        /// </summary>
        internal static readonly Dictionary<string, float> Weights = new Dictionary<string, float>
        {
            { "base_damage", 5f },
            { "fire_damage", 1f },
            { "frost_damage", 1f },
            { "lightning_damage", 1f },
            { "poison_damage", 1f },
            { "spirit_damage", 1f },
            { "stamina_cost", 1f },
            { "eitr_cost", 1f },
            { "shield_on_use", 1f },
            { "aoe_radius", 1f },
            { "eitr_regen", 1f },
            { "magic_extra_projectile", 1f },
            { "summon_roots", 1f },
            { "blood_health_cost", 1f },
            { "blood_health_to_stamina", 1f },
            { "low_health_effect", 1f },
            { "shield_ally_heal", 1f },
            { "summon_max_count", 1f },
            { "extra_summon_chance", 1f },
            { "extra_summon_stars", 1f },
            { "backstab_bonus", 2f },
            { "adrenaline_gain", 1f },
            { "bow_draw_stamina", 2f },
            { "crossbow_reload", 1f },
            { "projectile_speed", 2f },
            { "ammo_save_chance", 2f },
            { "extra_projectile_chance", 1f },
            { "movement_penalty", 2f },
            { "block_armour", 1f },
            { "parry_bonus", 2f },
            { "shield_block_stamina", 4f },
            { "shield_movespeed", 2f },
            { "parry_adrenaline", 1f },
            { "parry_damage", 1f },
            { "parry_health", 1f },
            { "parry_stamina", 1f },
            { "armour_flat", 1f },
            { "armour_percent", 3f },
            { "armour_movespeed", 2f },
            { "fire_resistance", 1f },
            { "frost_resistance", 1f },
            { "lightning_resistance", 1f },
            { "poison_resistance", 1f },
            { "health_regen", 1f },
            { "stamina_regen", 1f },
            { "max_health", 1f },
            { "adrenaline_on_hit", 1f },
            { "dodge_stamina", 1f },
            { "thorns", 2f },
            { "skill_axes", 0.20f },
            { "skill_blood_magic", 0.20f },
            { "skill_bows", 0.20f },
            { "skill_clubs", 0.20f },
            { "skill_crossbows", 0.20f },
            { "skill_elemental_magic", 0.20f },
            { "skill_fists", 0.20f },
            { "skill_knives", 0.20f },
            { "skill_polearms", 0.20f },
            { "skill_spears", 0.20f },
            { "skill_swords", 0.20f }
        };

        /// <summary>
        /// Builds the uniform definition for a skill_* modifier. The id is passed for both of the
        /// first two arguments, " skill" is appended to the name (so "Axes" becomes "Axes skill"),
        /// and the number is always 15. It uses the Flat value type, the SkillLevel effect and the
        /// Armour category only, and the skill type is passed as an extra argument.
        /// </summary>
        private static ModifierDefinition SkillDefinition(string id, string name, Skills.SkillType skill)
        {
            return new ModifierDefinition(id, id, name + " skill", 15f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.SkillLevel, ModifierItemCategory.Armour, skill);
        }

        /// <summary>
        /// The order of this array matters in two places. GetCommandOptions lists command names in
        /// this order, and TryGetModifierValue returns the first matching entry. Every entry passes
        /// the same string as both of its first two arguments, so Id and CommandName are identical
        /// here. The numeric argument of every entry falls between the first two numbers of the
        /// RollRanges entry with the same id. For example, aoe_radius uses 0.35 within 0.25 to
        /// 0.50, and parry_damage uses 1.5 within 1 to 2. shield_movespeed and armour_movespeed
        /// share the MovementSpeedBonus effect and differ only in category and number. armour_flat
        /// and armour_percent share the display name "Armour".
        /// </summary>
        private static readonly ModifierDefinition[] Definitions =
        {
            new ModifierDefinition("base_damage", "base_damage", "Base damage", 0.20f, ModifierDamageChannel.All, ModifierValueType.Percentage, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow | ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("fire_damage", "fire_damage", "Fire damage", 10f, ModifierDamageChannel.Fire, ModifierValueType.Flat, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("frost_damage", "frost_damage", "Frost damage", 10f, ModifierDamageChannel.Frost, ModifierValueType.Flat, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("lightning_damage", "lightning_damage", "Lightning damage", 10f, ModifierDamageChannel.Lightning, ModifierValueType.Flat, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("poison_damage", "poison_damage", "Poison damage", 10f, ModifierDamageChannel.Poison, ModifierValueType.Flat, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("spirit_damage", "spirit_damage", "Spirit damage", 10f, ModifierDamageChannel.Spirit, ModifierValueType.Flat, ModifierEffectType.None, ModifierItemCategory.Weapon | ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("stamina_cost", "stamina_cost", "Weapon stamina cost", -0.10f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.AttackStaminaCost, ModifierItemCategory.Weapon),
            new ModifierDefinition("eitr_cost", "eitr_cost", "Weapon eitr cost", -0.15f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.AttackEitrCost, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("shield_on_use", "shield_on_use", "Chance to gain a shield on use", 0.15f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.ShieldOnUse, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("aoe_radius", "aoe_radius", "Area of effect radius", 0.35f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.AoeRadius, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("eitr_regen", "eitr_regen", "Eitr regeneration while held", 0.20f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.EitrRegen, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("magic_extra_projectile", "magic_extra_projectile", "Chance for additional projectiles", 0.15f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.MagicExtraProjectile, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("summon_roots", "summon_roots", "Chance to summon roots on use", 0.15f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.SummonRoots, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("blood_health_cost", "blood_health_cost", "Blood magic health cost", 0.20f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.BloodHealthCost, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("blood_health_to_stamina", "blood_health_to_stamina", "Convert health cost to stamina cost", 0.20f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.BloodHealthToStamina, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("low_health_effect", "low_health_effect", "Effect while below 50% health", 0.35f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.LowHealthEffect, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("shield_ally_heal", "shield_ally_heal", "Heal nearby allies when shield is granted", 30f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.ShieldAllyHeal, ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("summon_max_count", "summon_max_count", "Maximum summons", 1f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.SummonMaxCount, ModifierItemCategory.Weapon | ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("extra_summon_chance", "extra_summon_chance", "Chance to spawn an extra summon", 0.225f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.ExtraSummonChance, ModifierItemCategory.Weapon | ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("extra_summon_stars", "extra_summon_stars", "Chance for extra summon stars (max 2)", 0.375f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.ExtraSummonStars, ModifierItemCategory.Weapon | ModifierItemCategory.MagicWeapon),
            new ModifierDefinition("bow_draw_stamina", "bow_draw_stamina", "Bow draw stamina cost", -2, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.BowDrawStaminaCost, ModifierItemCategory.Bow),
            new ModifierDefinition("crossbow_reload", "crossbow_reload", "Crossbow reload time", -0.25f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.ReloadTime, ModifierItemCategory.Crossbow),
            new ModifierDefinition("projectile_speed", "projectile_speed", "Projectile speed", 0.60f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.ProjectileSpeed, ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("ammo_save_chance", "ammo_save_chance", "Chance to not consume ammo", 0.35f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.AmmoSaveChance, ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("extra_projectile_chance", "extra_projectile_chance", "Chance to fire 2 extra projectiles", 0.40f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.ExtraProjectileChance, ModifierItemCategory.Bow | ModifierItemCategory.Crossbow),
            new ModifierDefinition("movement_penalty", "movement_penalty", "Movement penalty reduction", 1f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.MovementPenalty, ModifierItemCategory.Weapon | ModifierItemCategory.MagicWeapon | ModifierItemCategory.Shield | ModifierItemCategory.Armour),
            new ModifierDefinition("block_armour", "block_armour", "Block armour", 0.20f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.BlockPower, ModifierItemCategory.Weapon | ModifierItemCategory.MagicWeapon | ModifierItemCategory.Shield),
            new ModifierDefinition("parry_bonus", "parry_bonus", "Parry bonus", 0.50f, ModifierDamageChannel.None, ModifierValueType.Multiplier, ModifierEffectType.ParryBonus, ModifierItemCategory.Weapon | ModifierItemCategory.Shield),
            new ModifierDefinition("backstab_bonus", "backstab_bonus", "Backstab bonus", 1f, ModifierDamageChannel.None, ModifierValueType.Multiplier, ModifierEffectType.BackstabBonus, ModifierItemCategory.Weapon),
            new ModifierDefinition("adrenaline_gain", "adrenaline_gain", "Adrenaline on hit", 1f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.AdrenalineGain, ModifierItemCategory.Weapon),
            new ModifierDefinition("shield_block_stamina", "shield_block_stamina", "Block and parry stamina cost", -0.50f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.BlockStaminaCost, ModifierItemCategory.Shield),
            new ModifierDefinition("shield_movespeed", "shield_movespeed", "Movement speed", 0.05f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.MovementSpeedBonus, ModifierItemCategory.Shield),
            new ModifierDefinition("armour_flat", "armour_flat", "Armour", 4, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.ArmourFlat, ModifierItemCategory.Armour),
            new ModifierDefinition("armour_percent", "armour_percent", "Armour", 0.2f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.ArmourPercentage, ModifierItemCategory.Armour),
            new ModifierDefinition("armour_movespeed", "armour_movespeed", "Movement speed", 0.03f, ModifierDamageChannel.None, ModifierValueType.PercentagePoints, ModifierEffectType.MovementSpeedBonus, ModifierItemCategory.Armour),
            new ModifierDefinition("fire_resistance", "fire_resistance", "Fire resistance", 0.25f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.FireResistance, ModifierItemCategory.Armour),
            new ModifierDefinition("frost_resistance", "frost_resistance", "Frost resistance", 0.25f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.FrostResistance, ModifierItemCategory.Armour),
            new ModifierDefinition("lightning_resistance", "lightning_resistance", "Lightning resistance", 0.25f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.LightningResistance, ModifierItemCategory.Armour),
            new ModifierDefinition("poison_resistance", "poison_resistance", "Poison resistance", 0.25f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.PoisonResistance, ModifierItemCategory.Armour),
            new ModifierDefinition("parry_adrenaline", "parry_adrenaline", "Adrenaline on parry", 5f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.ParryAdrenaline, ModifierItemCategory.Shield),
            new ModifierDefinition("parry_damage", "parry_damage", "Blunt damage on parry", 1.5f, ModifierDamageChannel.None, ModifierValueType.Multiplier, ModifierEffectType.ParryDamage, ModifierItemCategory.Shield),
            new ModifierDefinition("parry_health", "parry_health", "Health on parry", 7.5f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.ParryHealth, ModifierItemCategory.Shield),
            new ModifierDefinition("parry_stamina", "parry_stamina", "Stamina on parry", 15f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.ParryStamina, ModifierItemCategory.Shield),
            new ModifierDefinition("health_regen", "health_regen", "Health regeneration", 0.1f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.HealthRegen, ModifierItemCategory.Armour),
            new ModifierDefinition("stamina_regen", "stamina_regen", "Stamina regeneration", 0.1f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.StaminaRegen, ModifierItemCategory.Armour),
            new ModifierDefinition("max_health", "max_health", "Max health", 3.5f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.MaxHealth, ModifierItemCategory.Armour),
            new ModifierDefinition("adrenaline_on_hit", "adrenaline_on_hit", "Adrenaline when damaged", 2.5f, ModifierDamageChannel.None, ModifierValueType.Flat, ModifierEffectType.AdrenalineOnHit, ModifierItemCategory.Armour),
            new ModifierDefinition("dodge_stamina", "dodge_stamina", "Dodge roll stamina cost", -0.10f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.DodgeStaminaCost, ModifierItemCategory.Armour),
            new ModifierDefinition("thorns", "thorns", "Thorns damage (pierce, % of total armour)", 0.30f, ModifierDamageChannel.None, ModifierValueType.Percentage, ModifierEffectType.Thorns, ModifierItemCategory.Armour),
            SkillDefinition("skill_axes", "Axes", Skills.SkillType.Axes),
            SkillDefinition("skill_blood_magic", "Blood magic", Skills.SkillType.BloodMagic),
            SkillDefinition("skill_bows", "Bows", Skills.SkillType.Bows),
            SkillDefinition("skill_clubs", "Clubs", Skills.SkillType.Clubs),
            SkillDefinition("skill_crossbows", "Crossbows", Skills.SkillType.Crossbows),
            SkillDefinition("skill_elemental_magic", "Elemental magic", Skills.SkillType.ElementalMagic),
            SkillDefinition("skill_fists", "Fists", Skills.SkillType.Unarmed),
            SkillDefinition("skill_knives", "Knives", Skills.SkillType.Knives),
            SkillDefinition("skill_polearms", "Polearms", Skills.SkillType.Polearms),
            SkillDefinition("skill_spears", "Spears", Skills.SkillType.Spears),
            SkillDefinition("skill_swords", "Swords", Skills.SkillType.Swords)
        };

        /// <summary>
        /// Returns the backing array itself typed as a read-only list. No copy is made, so callers
        /// see the same instances the lookups return.
        /// </summary>
        public static IReadOnlyList<ModifierDefinition> All => Definitions;

        /// <summary>
        /// Classification is order-dependent. Item-type checks for ammo, shields and armour come
        /// first. A Crossbows skill then wins over the Bow item type, and a magic skill wins over
        /// the one- and two-handed weapon types. For example, a OneHandedWeapon whose skill is
        /// ElementalMagic is classified as MagicWeapon, not Weapon. The result is always a single
        /// flag value, never a combination.
        /// </summary>
        public static bool TryGetItemCategory(ItemDrop.ItemData item, out ModifierItemCategory category)
        {
            // The out value is set before any early return, so every false result leaves the
            // category as None.
            category = ModifierItemCategory.None;
            // The pattern match fails both for a null item and for an item whose m_shared is null,
            // and both cases return false.
            if (!(item?.m_shared is ItemDrop.ItemData.SharedData shared)) return false;

            var itemType = shared.m_itemType;
            // Ammo never gets a category, even though ammo might share a skill checked further
            // down.
            if (itemType == ItemDrop.ItemData.ItemType.Ammo || itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return false;

            if (itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                category = ModifierItemCategory.Shield;
                return true;
            }

            // Only these four slot types count as armour. Any other equipable type that reaches
            // the end of this method, such as a utility item, gets no category.
            if (itemType == ItemDrop.ItemData.ItemType.Helmet || itemType == ItemDrop.ItemData.ItemType.Chest || itemType == ItemDrop.ItemData.ItemType.Legs || itemType == ItemDrop.ItemData.ItemType.Shoulder)
            {
                category = ModifierItemCategory.Armour;
                return true;
            }

            var skill = shared.m_skillType;
            // This check runs on the skill, not the item type, and it comes before the Bow check.
            // An item typed as Bow but using the Crossbows skill therefore becomes Crossbow.
            if (skill == Skills.SkillType.Crossbows)
            {
                category = ModifierItemCategory.Crossbow;
                return true;
            }

            if (itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                category = ModifierItemCategory.Bow;
                return true;
            }

            // Both magic skills map to the same category. This runs before the weapon item-type
            // check, so a staff typed as a two-handed weapon becomes MagicWeapon.
            if (skill == Skills.SkillType.BloodMagic || skill == Skills.SkillType.ElementalMagic)
            {
                category = ModifierItemCategory.MagicWeapon;
                return true;
            }

            // Atgeir-attached and left-hand two-handed items are treated as ordinary weapons.
            if (itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                category = ModifierItemCategory.Weapon;
                return true;
            }

            // Tools, consumables, trophies and any item type not listed above fall through here
            // with category None.
            return false;
        }

        /// <summary>
        /// Decides whether a shield counts as a tower shield using three independent tests, and any
        /// one of them is enough. The tests are a timed block bonus of at most 1, "tower" in the
        /// drop prefab name, or "tower" in the shared item name. Both name tests ignore case.
        /// </summary>
        public static bool IsTowerShield(ItemDrop.ItemData item)
        {
            // A non-shield, a null item or missing shared data returns false before any name or
            // bonus is read.
            if (!(item?.m_shared is ItemDrop.ItemData.SharedData shared) || shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return false;
            // The prefab name stays null when the item has no drop prefab. The null checks in the
            // next line then skip that name test instead of throwing.
            string prefab = item.m_dropPrefab == null ? null : item.m_dropPrefab.name, name = shared.m_name;
            // For example, a shield with m_timedBlockBonus 1.5 and prefab "ShieldTowerOak" is true
            // through the prefab test, while one with bonus 2 and no "tower" in either name is
            // false.
            return shared.m_timedBlockBonus <= 1f || (prefab != null && prefab.IndexOf("tower", StringComparison.OrdinalIgnoreCase) >= 0) || (name != null && name.IndexOf("tower", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Maps a single category to lowercase display text.
        /// </summary>
        public static string GetCategoryDisplayName(ModifierItemCategory category)
        {
            // The category enum is combined with | elsewhere, so a combined value such as Weapon |
            // Bow matches no case. That value, like None, falls through to the generic "item".
            switch (category)
            {
                case ModifierItemCategory.Weapon: return "weapon";
                case ModifierItemCategory.Bow: return "bow";
                case ModifierItemCategory.Crossbow: return "crossbow";
                case ModifierItemCategory.MagicWeapon: return "magic weapon";
                case ModifierItemCategory.Shield: return "shield";
                case ModifierItemCategory.Armour: return "armour";
                default: return "item";
            }
        }

        /// <summary>
        /// Builds a new list on every call, so callers may change it without touching the catalog.
        /// The capacity is preset to the definition count, and the names come out in Definitions
        /// order.
        /// </summary>
        public static List<string> GetCommandOptions()
        {
            var values = new List<string>(Definitions.Length);
            foreach (ModifierDefinition definition in Definitions) values.Add(definition.CommandName);
            return values;
        }

        /// <summary>
        /// Does a linear, case-insensitive ordinal scan and returns the first definition whose
        /// CommandName matches. "BASE_DAMAGE" and "base_damage" therefore find the same entry. A
        /// null commandName matches nothing, because the static string.Equals returns false when
        /// only one side is null.
        /// </summary>
        public static bool TryGetByCommandName(string commandName, out ModifierDefinition definition)
        {
            foreach (ModifierDefinition candidate in Definitions)
            {
                if (string.Equals(candidate.CommandName, commandName, StringComparison.OrdinalIgnoreCase)) { definition = candidate; return true; }
            }
            // On a miss the out definition is set to null, so callers must check the bool before
            // using it.
            definition = null;
            return false;
        }

        /// <summary>
        /// Works like TryGetByCommandName but matches Id with ordinal, case-sensitive comparison.
        /// "Base_Damage" finds nothing here, though it succeeds by command name.
        /// </summary>
        public static bool TryGetById(string id, out ModifierDefinition definition)
        {
            foreach (ModifierDefinition candidate in Definitions)
            {
                if (string.Equals(candidate.Id, id, StringComparison.Ordinal)) { definition = candidate; return true; }
            }
            definition = null;
            return false;
        }

        /// <summary>
        /// Finds the value stored on an item for one effect type. It walks Definitions in order and
        /// skips entries with a different effect or that IsAllowedOn rejects for the item. It then
        /// asks ItemModifierDataStore for a value under the entry's id. The first entry that yields
        /// a value wins, and both that definition and the value are returned.
        /// </summary>
        public static bool TryGetModifierValue(ItemDrop.ItemData item, ModifierEffectType effectType, out ModifierDefinition definition, out float value)
        {
            foreach (ModifierDefinition candidate in Definitions)
            {
                // The category filter matters for shared effects. For MovementSpeedBonus, the
                // item's IsAllowedOn result decides whether shield_movespeed or armour_movespeed
                // is consulted. If both pass, the earlier shield entry is tried first.
                if (candidate.EffectType != effectType || !candidate.IsAllowedOn(item)) continue;
                // The out value is written by this call on every iteration. A found value is
                // returned immediately, so later definitions with the same effect are never
                // examined.
                if (ItemModifierDataStore.TryGetModifierValue(item, candidate.Id, out value)) { definition = candidate; return true; }
                // For the four resistance effects, a value stored under the shared key
                // "elemental_resistance" is accepted as a fallback. It is tried only after the
                // specific id misses, and it is returned with the specific definition. For
                // example, a FireResistance query on an item that holds only
                // "elemental_resistance" returns the fire_resistance definition with that shared
                // value.
                if (IsResistanceEffect(effectType) && ItemModifierDataStore.TryGetModifierValue(item, "elemental_resistance", out value)) { definition = candidate; return true; }
            }
            // When nothing matches, both out values are reset to null and 0, overwriting anything
            // a failed store lookup wrote.
            definition = null; value = 0f; return false;
        }

        /// <summary>
        /// Lists exactly the four effect types that may fall back to the "elemental_resistance"
        /// key. An effect not listed here never uses that fallback.
        /// </summary>
        private static bool IsResistanceEffect(ModifierEffectType effectType)
        {
            return effectType == ModifierEffectType.FireResistance || effectType == ModifierEffectType.FrostResistance || effectType == ModifierEffectType.LightningResistance || effectType == ModifierEffectType.PoisonResistance;
        }
    }
}
