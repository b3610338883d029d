/*
 * Tracks which hit the current RPC_Damage call is processing. Tarred and Shattering attackers
 * affect a player only for that hit, and Sundering is applied after the call. Current is per
 * thread and is saved and restored around each call, so a nested damage call gets its own context
 * and the outer one returns afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class EnemyModifierDamageContextPatch
    {
        /// <summary>
        /// Each thread keeps its own context; outside RPC_Damage it holds the saved outer value.
        /// </summary>
        [ThreadStatic]
        internal static DamageContext Current;

        internal sealed class DamageContext
        {
            internal Character Target;
            internal HitData Hit;
            internal bool ApplySundering;
        }

        private static void Prefix(Character __instance, HitData hit, out DamageContext __state)
        {
            __state = Current;
            Current = new DamageContext { Target = __instance, Hit = hit };
        }

        private static void Postfix()
        {
            // Sundering runs after the original method, and only when something during the call
            // set ApplySundering.
            if (Current != null && Current.ApplySundering)
                BossModifierSundering.Apply(Current.Target);
        }

        private static Exception Finalizer(DamageContext __state, Exception __exception)
        {
            // The finalizer runs even when the call throws, restoring the outer context and
            // passing the exception on unchanged.
            Current = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class EnemyModifierTarredPatch
    {
        private static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        private static void Postfix(HitData __instance)
        {
            EnemyModifierDamageContextPatch.DamageContext context = EnemyModifierDamageContextPatch.Current;
            // ApplyResistance also runs for other hits; only the current RPC_Damage hit, from an
            // enemy and on a player, counts.
            if (context == null || context.Hit != __instance || !context.Target.IsPlayer() || __instance.m_hitType != HitData.HitType.EnemyHit)
                return;
            foreach (var modifier in EnemyModifiers.GetModifiers(__instance.GetAttacker()))
            {
                if (!modifier.Tarred) continue;
                SEMan manager = context.Target.GetSEMan();
                StatusEffect effect = manager.GetStatusEffect(SEMan.s_statusEffectTared);
                if (effect == null) effect = manager.AddStatusEffect(SEMan.s_statusEffectTared);
                // Adds tar when absent, then rewinds its elapsed time when EnemyModifierTiming
                // says the remainder should be extended.
                if (effect != null && EnemyModifierTiming.ShouldExtendTarred(effect.m_ttl, effect.GetRemaningTime()))
                    EffectTime(effect) = EnemyModifierTiming.TarredElapsed(effect.m_ttl);
                break;
            }
        }
    }

    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class EnemyModifierShatteringPatch
    {
        private static void Postfix(HitData __instance)
        {
            EnemyModifierDamageContextPatch.DamageContext context = EnemyModifierDamageContextPatch.Current;
            if (context == null || context.Hit != __instance) return;
            // Skips near-zero hits, hits whose stagger multiplier is already 100 or more, and hits
            // during cinematics.
            if (!context.Target.IsPlayer() || __instance.m_hitType != HitData.HitType.EnemyHit ||
                __instance.GetTotalDamage() <= 0.1f || __instance.m_staggerMultiplier >= 100f || CinematicsManager.IsPlaying())
                return;
            foreach (var modifier in EnemyModifiers.GetModifiers(__instance.GetAttacker()))
            {
                if (!modifier.Shattering) continue;
                // Staggers once along the hit direction, however many Shattering modifiers the
                // attacker has.
                context.Target.Stagger(__instance.m_dir);
                break;
            }
        }
    }
}
