/*
 * Records in its ZDO when a boss with the "scaled" modifier last lost health to a melee hit, and
 * reports it protected until such a hit lands and again once the 15 interval passes without one. A
 * Harmony patch on Character.RPC_Damage saves health before the hit on the owning client and
 * records the time if health dropped.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Runecarved;

internal static class BossModifierScaled
{
    /// <summary>
    /// ZDO key for the tick time of the last melee hit that lowered health; it is zero until the
    /// first such hit.
    /// </summary>
    private const string LastMeleeKey = "runecarved_scaled_last_melee";
    private static bool warnedMissingTime;

    internal static bool HasModifier(
        Character character,
        IReadOnlyList<EnemyModifierDefinition> modifiers)
    {
        if (character == null || !character.IsBoss())
            return false;

        foreach (EnemyModifierDefinition modifier in modifiers)
        {
            if (modifier.Id == "scaled")
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when no melee hit is recorded or the interval since the last one has passed; false
    /// without the modifier, a valid view, or network time.
    /// </summary>
    internal static bool IsProtected(
        Character character,
        IReadOnlyList<EnemyModifierDefinition> modifiers)
    {
        if (!HasModifier(character, modifiers))
            return false;
        ZNetView view = GetView(character);
        if (view == null || !view.IsValid())
            return false;
        if (ZNet.instance == null)
        {
            if (!warnedMissingTime)
            {
                warnedMissingTime = true;
                Jotunn.Logger.LogWarning("Scaled cannot check its melee timer without network time.");
            }
            return false;
        }
        warnedMissingTime = false;
        ZDO zdo = view.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long lastMelee = zdo.GetLong(LastMeleeKey);
        // A stored time in the future is reset to now by the owner, and the boss is not protected
        // on this call.
        if (lastMelee > now)
        {
            if (view.IsOwner())
            {
                zdo.Set(LastMeleeKey, now);
            }
            return false;
        }
        return lastMelee == 0
            || EnemyModifierCombatRules.IntervalElapsed(now, lastMelee, 15);
    }

    internal static ZNetView GetView(Character character)
    {
        return character.m_nViewOverride != null
            ? character.m_nViewOverride
            : character.GetComponent<ZNetView>();
    }

    internal static void RecordMelee(ZNetView view)
    {
        if (ZNet.instance == null)
        {
            Jotunn.Logger.LogWarning("Scaled could not record melee damage without network time.");
            return;
        }
        view.GetZDO().Set(LastMeleeKey, ZNet.instance.GetTime().Ticks);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class BossModifierScaledMeleePatch
{
    /// <summary>
    /// Saves health only for non-ranged EnemyHit or PlayerHit damage from another character, on the
    /// owner, when the boss has the modifier; a null state makes the postfix do nothing.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit, out float? __state)
    {
        __state = null;
        if (__instance == null || !__instance.IsBoss() || hit == null || hit.m_ranged
            || (hit.m_hitType != HitData.HitType.EnemyHit
                && hit.m_hitType != HitData.HitType.PlayerHit))
            return;
        Character attacker = hit.GetAttacker();
        ZNetView view = BossModifierScaled.GetView(__instance);
        if (attacker == null || attacker == __instance || view == null
            || !view.IsValid() || !view.IsOwner())
            return;
        if (BossModifierScaled.HasModifier(__instance, EnemyModifiers.GetModifiers(__instance)))
        {
            __state = __instance.GetHealth();
        }
    }

    /// <summary>
    /// Only a hit that lowered health counts, so blocked or zero-damage melee hits leave the timer
    /// unchanged.
    /// </summary>
    private static void Postfix(Character __instance, float? __state)
    {
        if (!__state.HasValue || __instance.GetHealth() >= __state.Value)
            return;
        ZNetView view = BossModifierScaled.GetView(__instance);
        if (view != null && view.IsValid() && view.IsOwner())
        {
            BossModifierScaled.RecordMelee(view);
        }
    }
}
