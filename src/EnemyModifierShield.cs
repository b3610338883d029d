/*
 * Gives monsters with the "shielded" or "bulwark" modifier a damage-absorbing shield cloned from
 * the Goblin Shaman shield status effect. The remaining amount and expiry are stored in the
 * creature's ZDO so the shield survives a change of owner. Update runs on the owner: it rebuilds
 * the local effect from the ZDO, then drives the self-shield and bulwark windup timers, and
 * bulwark reaches allies through the RPC that Register installs. The Harmony patches at the end
 * record hit times, write back the remaining absorb after a hit, and settle clashes with shields
 * from other sources.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    internal static class EnemyModifierShields
    {
        /// <summary>
        /// Used both as the prototype's object name and, through its stable hash, as the key
        /// GetStatusEffect uses to find this shield; shields with any other name count as foreign.
        /// </summary>
        private const string ShieldName = "Runecarved_EnemyShield";
        private const string ShieldRpc = "Runecarved_EnemyShield";
        /// <summary>
        /// ZDO keys shared with whichever peer owns the creature; time values are ZNet ticks, and 0
        /// means unset for the timestamp and windup keys.
        /// </summary>
        private const string ShieldHealthKey = "runecarved_shield_health";
        private const string ShieldExpiryKey = "runecarved_shield_expiry";
        private const string LastDamageKey = "runecarved_shield_last_damage";
        private const string BulwarkTimeKey = "runecarved_bulwark_time";
        private const string ShieldWindupKey = "runecarved_shield_windup";
        private const string ShieldWindupDamageKey = "runecarved_shield_windup_damage";
        private const string BulwarkWindupKey = "runecarved_bulwark_windup";
        internal const int WindupSeconds = 3;
        /// <summary>
        /// Lazily cloned by EnsurePrototype and reused for every creature; warnedMissingShield
        /// keeps the missing-source error to a single log line.
        /// </summary>
        private static SE_Shield shieldPrototype;
        private static bool warnedMissingShield;
        /// <summary>
        /// Private-field accessors; the absorb left on a shield is always computed as total minus
        /// damage taken.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTotal = AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage = AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");
        private static readonly AccessTools.FieldRef<StatusEffect, Character> EffectCharacter = AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
        private static readonly AccessTools.FieldRef<SEMan, Character> ManagerCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        private static readonly AccessTools.FieldRef<StatusEffect, int> NameHash = AccessTools.FieldRefAccess<StatusEffect, int>("m_nameHash");
        /// <summary>
        /// Only MonsterAI creatures get the handler; Apply rechecks ownership, so an RPC that lands
        /// on a non-owner changes nothing.
        /// </summary>
        internal static void Register(Character character)
        {
            if (character.GetBaseAI() is not MonsterAI)
                return;

            var view = character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                view.Register<float>(ShieldRpc, delegate(long sender, float amount) { Apply(character, amount); });
        }
        internal static void Update(Character character)
        {
            if (character.GetBaseAI() is not MonsterAI || ZNet.instance == null)
                return;

            var view = character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;

            var manager = character.GetSEMan();
            var currentShield = manager.GetStatusEffect(ShieldName.GetStableHashCode()) as SE_Shield;
            // Non-owners drop their local copy, since only the owner simulates the shield and the
            // ZDO keeps the amount for whoever owns it next.
            if (!view.IsOwner())
            {
                if (currentShield != null)
                    manager.RemoveStatusEffect(currentShield, true);
                return;
            }

            var zdo = view.GetZDO();
            var now = ZNet.instance.GetTime().Ticks;
            var expiry = zdo.GetLong(ShieldExpiryKey);
            var storedAmount = zdo.GetFloat(ShieldHealthKey);
            // Restores a stored shield that has no local effect yet, e.g. after an ownership
            // change. Its ttl is the time left: an expiry 150,000,000 ticks ahead gives 15
            // seconds.
            if (storedAmount > 0f && expiry > now && currentShield == null && !character.IsDead())
            {
                var conflicts = new List<SE_Shield>();
                foreach (var effect in manager.GetStatusEffects())
                {
                    if (effect is not SE_Shield otherShield)
                        continue;
                    var remaining = ShieldTotal(otherShield) - ShieldDamage(otherShield);
                    // A foreign shield that must not be replaced wins outright; zeroing the stored
                    // amount stops this restore from being retried on every update.
                    if (!EnemyModifierCombatRules.ShouldReplaceShield(remaining, storedAmount))
                    {
                        zdo.Set(ShieldHealthKey, 0f);
                        return;
                    }
                    conflicts.Add(otherShield);
                }

                // Conflicting shields are removed only once the prototype exists, so a missing
                // prototype never strips a creature of its shields.
                if (EnsurePrototype())
                {
                    foreach (var conflict in conflicts)
                        manager.RemoveStatusEffect(conflict, true);
                    CreateShield(character, storedAmount, (expiry - now) / 10000000f);
                }
            }
            else if ((expiry <= now || storedAmount <= 0f) && currentShield != null)
            {
                manager.RemoveStatusEffect(currentShield, true);
            }

            if (character.IsDead())
                return;

            bool hasShield = false;
            bool hasBulwark = false;
            foreach (var modifier in EnemyModifiers.GetModifiers(character))
            {
                hasShield |= modifier.Id == "shielded";
                hasBulwark |= modifier.Id == "bulwark";
            }

            if (hasShield)
            {
                var lastDamage = zdo.GetLong(LastDamageKey);
                var windupStart = zdo.GetLong(ShieldWindupKey);
                // A baseline of 0 (never hit) or one in the future (clock moved back) is reset to
                // now, which also cancels any windup.
                if (lastDamage == 0 || lastDamage > now)
                {
                    zdo.Set(LastDamageKey, now);
                    zdo.Set(ShieldWindupKey, 0L);
                }
                else if (windupStart > 0)
                {
                    // The windup snapshot of lastDamage no longer matching means the creature was
                    // hit during the windup, so it is cancelled; a start time in the future is
                    // also discarded.
                    if (lastDamage != zdo.GetLong(ShieldWindupDamageKey) || windupStart > now)
                        zdo.Set(ShieldWindupKey, 0L);
                    else if (EnemyModifierCombatRules.IntervalElapsed(now, windupStart, WindupSeconds))
                    {
                        zdo.Set(ShieldWindupKey, 0L);
                        // Shield size is 20% of max health, e.g. 500 max health gives 100 absorb.
                        Apply(character, character.GetMaxHealth() * 0.2f);
                    }
                }
                else if (EnemyModifierCombatRules.IntervalElapsed(now, lastDamage, 7) &&
                    (storedAmount <= 0f || expiry <= now) &&
                    CanApply(character, character.GetMaxHealth() * 0.2f))
                {
                    zdo.Set(ShieldWindupDamageKey, lastDamage);
                    zdo.Set(ShieldWindupKey, now);
                    EnemyModifierCastSound.Play(character.transform.position, true);
                }
            }
            else if (zdo.GetLong(ShieldWindupKey) != 0)
            {
                zdo.Set(ShieldWindupKey, 0L);
            }

            var ai = character.GetBaseAI();
            var target = ai.GetTargetCreature();
            // Bulwark only runs while alerted with a living target; otherwise any pending windup
            // is cancelled, while the last cast time is kept.
            if (!hasBulwark || !ai.IsAlerted() || target == null || target.IsDead())
            {
                if (zdo.GetLong(BulwarkWindupKey) != 0)
                    zdo.Set(BulwarkWindupKey, 0L);
                return;
            }

            var last = zdo.GetLong(BulwarkTimeKey);
            var windup = zdo.GetLong(BulwarkWindupKey);
            // Same baseline reset as the shield timer.
            if (last == 0 || last > now)
            {
                zdo.Set(BulwarkTimeKey, now);
                zdo.Set(BulwarkWindupKey, 0L);
            }
            else if (windup > now)
            {
                zdo.Set(BulwarkWindupKey, 0L);
            }
            else if (windup > 0 && EnemyModifierCombatRules.IntervalElapsed(now, windup, WindupSeconds))
            {
                zdo.Set(BulwarkWindupKey, 0L);
                zdo.Set(BulwarkTimeKey, now);
                var characters = new List<Character>();
                Character.GetCharactersInRange(character.transform.position, 5f, characters);
                foreach (var nearby in characters)
                {
                    if (nearby == null || nearby.IsDead() || nearby.IsPlayer() || nearby.IsTamed() ||
                        nearby.IsBoss() || nearby.GetBaseAI() is not MonsterAI || BaseAI.IsEnemy(character, nearby))
                        continue;
                    var nearbyView = nearby.m_nViewOverride != null ? nearby.m_nViewOverride : nearby.GetComponent<ZNetView>();
                    if (nearbyView != null && nearbyView.IsValid())
                        nearbyView.InvokeRPC(ShieldRpc, character.GetMaxHealth() * 0.2f);
                }
            }
            else if (windup == 0 && EnemyModifierCombatRules.IntervalElapsed(now, last, 12))
            {
                zdo.Set(BulwarkWindupKey, now);
                EnemyModifierCastSound.Play(character.transform.position, true);
            }
        }
        /// <summary>
        /// Reports whether either windup is in progress using only the ZDO, so callers do not need
        /// the Character.
        /// </summary>
        internal static bool IsWindingUp(ZDO zdo, long now)
        {
            var shield = zdo.GetLong(ShieldWindupKey);
            var bulwark = zdo.GetLong(BulwarkWindupKey);
            return IsActiveWindup(shield, now) || IsActiveWindup(bulwark, now);
        }
        private static bool IsActiveWindup(long start, long now)
        {
            // A start of 0 means no windup and a start after now is ignored, so only a started,
            // unfinished windup counts.
            return start > 0 && now >= start && !EnemyModifierCombatRules.IntervalElapsed(now, start, WindupSeconds);
        }
        /// <summary>
        /// Runs the same replacement test as Apply, with no side effects, to decide whether a
        /// windup is worth starting.
        /// </summary>
        private static bool CanApply(Character character, float amount)
        {
            foreach (var effect in character.GetSEMan().GetStatusEffects())
            {
                if (effect is SE_Shield shield)
                {
                    var remaining = ShieldTotal(shield) - ShieldDamage(shield);
                    if (!EnemyModifierCombatRules.ShouldReplaceShield(remaining, amount))
                        return false;
                }
            }
            return EnsurePrototype();
        }
        /// <summary>
        /// All-or-nothing: if any existing shield fails ShouldReplaceShield, nothing changes.
        /// Otherwise every shield is replaced, and the amount plus a 40-second expiry are written
        /// to the ZDO for Update to restore on a later owner.
        /// </summary>
        private static bool Apply(Character character, float amount)
        {
            if (!character.IsOwner() || character.IsDead() || amount <= 0f || ZNet.instance == null)
                return false;

            var manager = character.GetSEMan();
            var conflicts = new List<SE_Shield>();
            foreach (var effect in manager.GetStatusEffects())
            {
                if (effect is not SE_Shield shield)
                    continue;
                var remaining = ShieldTotal(shield) - ShieldDamage(shield);
                if (!EnemyModifierCombatRules.ShouldReplaceShield(remaining, amount))
                    return false;
                conflicts.Add(shield);
            }
            if (!EnsurePrototype())
                return false;

            foreach (var conflict in conflicts)
                manager.RemoveStatusEffect(conflict, true);
            var view = character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>();
            var zdo = view.GetZDO();
            zdo.Set(ShieldHealthKey, amount);
            zdo.Set(ShieldExpiryKey, ZNet.instance.GetTime().Ticks + 40 * System.TimeSpan.TicksPerSecond);
            CreateShield(character, amount, 40f);
            return true;
        }
        private static void CreateShield(Character character, float amount, float duration)
        {
            if (!EnsurePrototype())
                return;

            // Adding the effect triggers the CheckNewShield postfix, which ignores it by name;
            // ttl, total and damage are then overwritten on the new instance.
            var shield = character.GetSEMan().AddStatusEffect(shieldPrototype, false, 0, 0f, -1) as SE_Shield;
            if (shield != null)
            {
                shield.m_ttl = duration;
                ShieldTotal(shield) = amount;
                ShieldDamage(shield) = 0f;
            }
        }
        private static bool EnsurePrototype()
        {
            if (shieldPrototype != null)
                return true;

            var sourceObject = ObjectDB.instance != null ?
                ObjectDB.instance.GetStatusEffect("GoblinShaman_shield".GetStableHashCode()) : null;
            if (sourceObject is not SE_Shield source)
            {
                if (!warnedMissingShield && ObjectDB.instance != null)
                {
                    warnedMissingShield = true;
                    Jotunn.Logger.LogError("Goblin Shaman shield status effect is unavailable.");
                }
                return false;
            }
            // Changes are made on a clone, leaving the shaman's ObjectDB effect as it was;
            // clearing the cached name hash lets it be derived from the new name so lookups by
            // ShieldName match.
            shieldPrototype = Object.Instantiate(source);
            shieldPrototype.name = ShieldName;
            NameHash(shieldPrototype) = 0;
            // Zero keeps the ttl set in CreateShield from being changed by item level.
            shieldPrototype.m_ttlPerItemLevel = 0;
            return true;
        }
        /// <summary>
        /// Only owners of shielded creatures record hits; a new timestamp restarts the quiet period
        /// and, because it no longer matches the windup snapshot, cancels a windup in progress.
        /// </summary>
        internal static void RecordDamage(Character character, HitData hit)
        {
            if (character == null || !character.IsOwner() || hit == null || hit.GetTotalDamage() <= 0f || ZNet.instance == null)
                return;

            bool hasShield = false;
            foreach (var modifier in EnemyModifiers.GetModifiers(character))
                hasShield |= modifier.Id == "shielded";
            if (!hasShield)
                return;

            var view = character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                view.GetZDO().Set(LastDamageKey, ZNet.instance.GetTime().Ticks);
        }
        /// <summary>
        /// Keeps only one of this mod's shield and a newly added foreign shield, chosen by
        /// ShouldReplaceShield; when the foreign one wins, the stored amount is zeroed so Update
        /// does not rebuild this mod's shield.
        /// </summary>
        internal static void CheckNewShield(SEMan manager, StatusEffect added)
        {
            if (added is not SE_Shield addedShield || addedShield.name == ShieldName)
                return;
            var character = ManagerCharacter(manager);
            if (character == null || !character.IsOwner())
                return;

            var storedShield = manager.GetStatusEffect(ShieldName.GetStableHashCode()) as SE_Shield;
            if (storedShield == null)
                return;

            var storedRemaining = ShieldTotal(storedShield) - ShieldDamage(storedShield);
            var addedRemaining = ShieldTotal(addedShield) - ShieldDamage(addedShield);
            if (EnemyModifierCombatRules.ShouldReplaceShield(storedRemaining, addedRemaining))
            {
                manager.RemoveStatusEffect(storedShield, true);
                var view = character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                    view.GetZDO().Set(ShieldHealthKey, 0f);
            }
            else
            {
                manager.RemoveStatusEffect(addedShield, true);
            }
        }
        /// <summary>
        /// Saves the remaining absorb, never below 0, after each hit on this mod's shield, so a
        /// restored shield resumes at the right amount.
        /// </summary>
        internal static void SaveDamage(SE_Shield shield)
        {
            if (shield.name != ShieldName)
                return;
            var character = EffectCharacter(shield);
            var view = character != null ? (character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>()) : null;
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(ShieldHealthKey, Mathf.Max(0f, ShieldTotal(shield) - ShieldDamage(shield)));
        }
    }
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.OnDamaged))]
    internal static class EnemyShieldDamageTimerPatch
    {
        /// <summary>
        /// Catches hits routed through status effects, including ones a shield absorbs, using the
        /// target from the damage context patch.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            EnemyModifierShields.RecordDamage(EnemyModifierDamageContextPatch.Current?.Target, hit);
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage),
        new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) })]
    internal static class EnemyShieldHealthDamagePatch
    {
        // Health is captured before damage so the postfix records only hits that actually lowered
        // health.
        private static void Prefix(Character __instance, out float __state)
        {
            __state = __instance.GetHealth();
        }
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            if (__instance.GetHealth() < __state)
                EnemyModifierShields.RecordDamage(__instance, hit);
        }
    }
    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
    internal static class EnemyShieldDamagePatch
    {
        /// <summary>
        /// Runs after the shield has taken its share of the hit, so the saved remainder is current.
        /// </summary>
        private static void Postfix(SE_Shield __instance)
        {
            EnemyModifierShields.SaveDamage(__instance);
        }
    }
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class EnemyShieldNewEffectPatch
    {
        // __result is the effect the call returned; CheckNewShield ignores anything that is not an
        // SE_Shield.
        private static void Postfix(SEMan __instance, StatusEffect __result)
        {
            EnemyModifierShields.CheckNewShield(__instance, __result);
        }
    }
}
