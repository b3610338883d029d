/*
 * Declares the enums that describe item modifiers: how a value is expressed, which kinds of item
 * it fits, and which stat it changes.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved;

internal enum ModifierValueType
{
    Percentage,
    PercentagePoints,
    Multiplier,
    Flat
}

/// <summary>
/// Bit flags, so one value can cover several kinds; Weapon | Shield is 1 + 16 = 17, and None is 0
/// with no bits set.
/// </summary>
[Flags]
internal enum ModifierItemCategory
{
    None = 0,
    Weapon = 1 << 0,
    Bow = 1 << 1,
    Crossbow = 1 << 2,
    MagicWeapon = 1 << 3,
    Shield = 1 << 4,
    Armour = 1 << 5
}

/// <summary>
/// One entry per stat a modifier can change; None is the enum's default zero value.
/// </summary>
internal enum ModifierEffectType
{
    None,
    AttackStaminaCost,
    MovementPenalty,
    BlockPower,
    ParryBonus,
    BackstabBonus,
    AdrenalineGain,
    BowDrawStaminaCost,
    ReloadTime,
    BlockStaminaCost,
    MovementSpeedBonus,
    ArmourFlat,
    ArmourPercentage,
    FireResistance,
    FrostResistance,
    LightningResistance,
    PoisonResistance,
    ParryAdrenaline,
    ProjectileSpeed,
    AmmoSaveChance,
    ExtraProjectileChance,
    ParryDamage,
    ParryHealth,
    ParryStamina,
    HealthRegen,
    StaminaRegen,
    MaxHealth,
    AdrenalineOnHit,
    DodgeStaminaCost,
    Thorns,
    SkillLevel,
    AttackEitrCost,
    ShieldOnUse,
    AoeRadius,
    EitrRegen,
    MagicExtraProjectile,
    SummonRoots,
    BloodHealthCost,
    BloodHealthToStamina,
    LowHealthEffect,
    ShieldAllyHeal,
    SummonMaxCount,
    ExtraSummonChance,
    ExtraSummonStars
}
