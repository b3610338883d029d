/*
 * Harmony patches that change the damage a modified character takes and scale its attack-speed
 * movement factor by its modifiers.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Runecarved
{
    [HarmonyPatch(typeof(Character), "ApplyDamage", typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier))]
    internal static class EnemyModifierDamageTakenPatch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            if (hit == null) return;
            bool cloned = false;
            IReadOnlyList<EnemyModifierDefinition> modifiers = EnemyModifiers.GetModifiers(__instance);
            foreach (var modifier in modifiers)
            {
                if (modifier.ResistanceEffect == null && modifier.DamageTakenMultiplier == 1f) continue;
                // Clones once, before the first change, and reassigns the ref so ApplyDamage
                // continues with the clone.
                if (!cloned) { hit = hit.Clone(); cloned = true; }
                modifier.ResistanceEffect?.Invoke(ref hit.m_damage);
                // Each modifier applies its resistance delegate, then its multiplier: Fire Ward
                // followed by Armored turns 40 fire into 20, then 15.
                hit.m_damage.Modify(modifier.DamageTakenMultiplier);
            }
            // The Scaled protection halves whatever remains after all modifiers.
            if (BossModifierScaled.IsProtected(__instance, modifiers))
            {
                if (!cloned) hit = hit.Clone();
                hit.m_damage.Modify(0.5f);
            }
        }
    }

    [HarmonyPatch]
    internal static class EnemyModifierMovementPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both declarations are patched, since Humanoid declares its own version.
            yield return AccessTools.DeclaredMethod(typeof(Character), "GetAttackSpeedFactorMovement");
            yield return AccessTools.DeclaredMethod(typeof(Humanoid), "GetAttackSpeedFactorMovement");
        }

        private static void Postfix(Character __instance, ref float __result)
        {
            IReadOnlyList<EnemyModifierDefinition> modifiers = EnemyModifiers.GetModifiers(__instance);
            // Each modifier's multiplier compounds, and frenzy multiplies once more on top.
            foreach (var modifier in modifiers) __result *= modifier.MovementMultiplier;
            if (EnemyModifiers.IsFrenzied(__instance, modifiers)) __result *= EnemyModifiers.FrenzyMultiplier;
        }
    }
}
