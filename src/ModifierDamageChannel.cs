/*
 * Names the damage types a modifier can act on, plus None and All, and delegates that adjust a
 * hit's damage in place through ref.
 */
using HarmonyLib;

namespace Runecarved;

internal enum ModifierDamageChannel
{
    None,
    All,
    Slash,
    Pierce,
    Blunt,
    Chop,
    Pickaxe,
    Fire,
    Frost,
    Lightning,
    Poison,
    Spirit
}

internal delegate void EnemyResistanceEffect(ref HitData.DamageTypes damage);
internal delegate void EnemyAttackDamageEffect(ref HitData.DamageTypes damage, float originalDamage);
