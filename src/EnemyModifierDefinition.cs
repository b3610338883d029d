/*
 * An immutable description of one enemy modifier: its identity, display text, selection weight,
 * group and gameplay effects. The constructor checks every input before storing it, and invalid
 * input throws instead of producing a bad modifier. Every optional argument defaults to a neutral
 * value.
 */
using System;
using UnityEngine;

namespace Runecarved
{
    internal sealed class EnemyModifierDefinition
    {
        /// <summary>
        /// With only the required arguments, the modifier has weight and display data but no
        /// effect: multipliers of 1, no regeneration or extra projectiles, no flags, and the Enemy
        /// group.
        /// </summary>
        internal EnemyModifierDefinition(string id, string displayToken, string displayName, float weight, EnemyAttackDamageEffect attackDamageEffect = null, EnemyModifierGroup group = EnemyModifierGroup.Enemy, EnemyResistanceEffect resistanceEffect = null, float movementMultiplier = 1f, float damageTakenMultiplier = 1f, bool shattering = false, float regenerationRate = 0f, int extraProjectiles = 0, float projectileSpeedMultiplier = 1f, bool requiresRanged = false, bool firetread = false, bool tarred = false)
        {
            // The id must be non-blank and contain no comma. For example, "fast,strong" is
            // rejected.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOf(',') >= 0) throw new ArgumentException("Enemy modifier IDs must be nonempty and cannot contain commas.", "id");
            if (string.IsNullOrWhiteSpace(displayToken) || string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Enemy modifiers require a display token and name.");
            // A weight of 0 is accepted. NaN, infinity and negative values throw.
            if (float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0f) throw new ArgumentOutOfRangeException("weight", "Enemy modifier weights must be finite and nonnegative.");
            // The movement, damage-taken and projectile-speed multipliers and the regeneration
            // rate must be finite and at least 0. extraProjectiles must be at least 0. A
            // multiplier of 0 passes.
            if (float.IsNaN(movementMultiplier) || float.IsInfinity(movementMultiplier) || movementMultiplier < 0f || float.IsNaN(damageTakenMultiplier) || float.IsInfinity(damageTakenMultiplier) || damageTakenMultiplier < 0f || float.IsNaN(regenerationRate) || float.IsInfinity(regenerationRate) || regenerationRate < 0f || float.IsNaN(projectileSpeedMultiplier) || float.IsInfinity(projectileSpeedMultiplier) || projectileSpeedMultiplier < 0f || extraProjectiles < 0) throw new ArgumentOutOfRangeException("Enemy modifier multipliers must be finite and nonnegative.");
            Id = id;
            DisplayToken = displayToken;
            DisplayName = displayName;
            Weight = weight;
            Group = group;
            AttackDamageEffect = attackDamageEffect;
            ResistanceEffect = resistanceEffect;
            MovementMultiplier = movementMultiplier; DamageTakenMultiplier = damageTakenMultiplier; Shattering = shattering; RegenerationRate = regenerationRate; ExtraProjectiles = extraProjectiles; ProjectileSpeedMultiplier = projectileSpeedMultiplier; RequiresRanged = requiresRanged; Firetread = firetread; Tarred = tarred;
        }
        /// <summary>
        /// Every property is get-only and set once in the constructor, so a definition can't change
        /// after it is built.
        /// </summary>
        internal string Id { get; }
        internal string DisplayToken { get; }
        internal string DisplayName { get; }
        internal float Weight { get; }
        internal EnemyModifierGroup Group { get; }
        internal EnemyAttackDamageEffect AttackDamageEffect { get; }
        internal EnemyResistanceEffect ResistanceEffect { get; }
        internal float MovementMultiplier { get; } internal float DamageTakenMultiplier { get; } internal bool Shattering { get; } internal float RegenerationRate { get; } internal int ExtraProjectiles { get; }
        internal float ProjectileSpeedMultiplier { get; } internal bool RequiresRanged { get; } internal bool Firetread { get; } internal bool Tarred { get; }
    }
}
