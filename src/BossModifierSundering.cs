/*
 * Adds the Sundered status effect, which halves a player's body armor for its duration. One
 * Harmony postfix on HitData.ApplyResistance marks the current damage context when a boss carrying
 * the Sundering modifier hits a locally owned player. Apply adds the effect or restarts it, and
 * IsSundered checks for it by the effect's stable name hash. A second postfix on
 * Player.GetBodyArmor applies the halving whenever IsSundered is true.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    internal static class BossModifierSundering
    {
        private const string EffectName = "Runecarved_Sundered";
        private static bool warnedMissingEffect;

        /// <summary>
        /// Register must run before Apply can find the prototype in ObjectDB. The effect has a ttl
        /// of 15.
        /// </summary>
        internal static void Register()
        {
            Runecarved.ModLocalization.AddTranslation("$runecarved_sundered", "Sundered");
            Runecarved.ModLocalization.AddTranslation("$runecarved_sundered_tooltip", "Body armor reduced by 50%.");

            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = EffectName;
            effect.m_name = "$runecarved_sundered";
            effect.m_tooltip = "$runecarved_sundered_tooltip";
            effect.m_ttl = 15f;
            // The icon is loaded only when a graphics device exists, so runs without one register
            // the effect without an icon.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                effect.m_icon = RuneItems.LoadIconResource("Icons.Sundered.png") ??
                    RuneItems.CreatePlaceholderIcon(new Color(0.8f, 0.2f, 0.1f, 1f));
            }
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            {
                Jotunn.Logger.LogError("Could not register the Sundered status effect.");
            }
        }

        /// <summary>
        /// An active effect restarts its timer through ResetTime instead of adding a second copy.
        /// </summary>
        internal static void Apply(Character target)
        {
            var manager = target.GetSEMan();
            var hash = StringExtensionMethods.GetStableHashCode(EffectName);
            var active = manager.GetStatusEffect(hash);
            if (active != null)
            {
                active.ResetTime();
                return;
            }

            // Copies the prototype registered under the same hash. A failure logs once, and a
            // later success allows the error to log again.
            var prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            if (prototype == null || manager.AddStatusEffect(prototype, false) == null)
            {
                if (!warnedMissingEffect)
                {
                    Jotunn.Logger.LogError("Could not apply the Sundered status effect.");
                    warnedMissingEffect = true;
                }
            }
            else warnedMissingEffect = false;
        }

        internal static bool IsSundered(Player player) =>
            player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode(EffectName)) != null;
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
    internal static class BossModifierSunderingHitPatch
    {
        /// <summary>
        /// Only plain enemy hits on a player owned here, outside cinematics, qualify, and only when
        /// the hit is the one in the current damage context.
        /// </summary>
        private static void Postfix(HitData __instance)
        {
            var context = EnemyModifierDamageContextPatch.Current;
            if (context == null || context.Hit != __instance || !context.Target.IsPlayer() ||
                !context.Target.IsOwner() || __instance.m_hitType != HitData.HitType.EnemyHit ||
                CinematicsManager.IsPlaying()) return;
            var attacker = __instance.GetAttacker();
            if (attacker == null || !attacker.IsBoss()) return;
            // Only the flag on the context is set here. The loop stops at the first Sundering
            // modifier found.
            foreach (var modifier in EnemyModifiers.GetModifiers(attacker))
                if (modifier.Id == EnemyModifierCatalog.SunderingId) { context.ApplySundering = true; break; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    internal static class SunderedArmorPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // A player with 40 body armor is treated as having 20 while Sundered.
            if (BossModifierSundering.IsSundered(__instance)) __result *= 0.5f;
        }
    }
}
