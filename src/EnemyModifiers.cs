/*
 * Chooses, stores and reads per-enemy modifiers, keeping them in the enemy's ZDO as a versioned,
 * comma-separated list of ids. EnsureRolled runs from the Awake, SetLevel and fixed-update
 * patches. On the owner it fills one modifier per star above the first, while a boss gets one Boss
 * and one Shared modifier, once. TryAssign writes a chosen set directly for commands. GetModifiers
 * parses the stored string through a bounded cache. ApplyAttackModifiers, run as a prefix on
 * several Damage methods, reshapes enemy hits from those modifiers and the boss frenzy bonus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace Runecarved
{
    /// <summary>Owns persistent modifier selection and command helpers.</summary>
    internal static class EnemyModifiers
    {
        /// <summary>
        /// Upper bound on how many modifiers TryAssign accepts in one call.
        /// </summary>
        internal const int MaxCommandModifiers = 2;
        /// <summary>
        /// Damage scale that ApplyAttackModifiers applies to a frenzied boss's hits.
        /// </summary>
        internal const float FrenzyMultiplier = 1.25f;
        private const string DataKey = "com.drasario.runecarved.enemy_modifiers";
        /// <summary>
        /// Prefix on every stored value; TryParse rejects any data that lacks it.
        /// </summary>
        private const string DataVersion = "1:";
        /// <summary>
        /// Caps ParsedData; once full, new strings are parsed on every read instead of being
        /// cached.
        /// </summary>
        private const int CacheLimit = 256;
        private static readonly IReadOnlyList<EnemyModifierDefinition> NoModifiers = Array.AsReadOnly(new EnemyModifierDefinition[0]);
        /// <summary>
        /// Holds messages already logged, so each warning or error is written once while the
        /// process runs.
        /// </summary>
        private static readonly HashSet<string> InvalidDataWarnings = new HashSet<string>();
        /// <summary>
        /// Maps the raw saved string to its parse result, matching the exact string.
        /// </summary>
        private static readonly Dictionary<string, ParsedModifiers> ParsedData =
            new Dictionary<string, ParsedModifiers>(StringComparer.Ordinal);
        /// <summary>
        /// Harmony field accessors for Character's private network view and tamed flag.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> NetView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, bool> Tamed =
            AccessTools.FieldRefAccess<Character, bool>("m_tamed");

        /// <summary>
        /// Parse result: the recognised modifiers in catalog order, plus whether any saved id was
        /// missing from the catalog.
        /// </summary>
        private sealed class ParsedModifiers
        {
            internal IReadOnlyList<EnemyModifierDefinition> Known { get; }
            internal bool HasUnknown { get; }

            internal ParsedModifiers(IReadOnlyList<EnemyModifierDefinition> known, bool hasUnknown)
            {
                Known = known;
                HasUnknown = hasUnknown;
            }
        }

        /// <summary>
        /// Tops up saved modifiers so their count reaches the creature's stars minus one, only on
        /// the owner. Saved ids are kept, so repeated calls never reroll and write nothing once
        /// full.
        /// </summary>
        internal static void EnsureRolled(Character character)
        {
            if (!IsEligible(character) ||
                (!character.IsBoss() && !EnemyModifierAllowlist.IsAllowed(character.gameObject)))
            {
                return;
            }

            ZNetView view = NetView(character);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            // A boss is rolled only when no data exists. Any existing string, even an unparseable
            // one, is left alone. A failed roll saves nothing, so a later call tries again.
            if (character.IsBoss())
            {
                if (!zdo.GetString(DataKey, out _) && TryRollBossModifiers(out var rolled))
                {
                    SaveModifiers(zdo, rolled);
                }
                return;
            }

            // One slot per level above 1, capped by catalog size: level 3 gives 2 slots, level 1
            // gives 0.
            int maxCount = Math.Min(zdo.GetInt(ZDOVars.s_level, 1) - 1, EnemyModifierCatalog.All.Count);
            IReadOnlyList<EnemyModifierDefinition> selected = NoModifiers;
            if (zdo.GetString(DataKey, out string data))
            {
                // Unparseable data, or ids this catalog does not know, are preserved rather than
                // overwritten.
                if (!TryParse(data, out ParsedModifiers parsed) || parsed.HasUnknown)
                {
                    return;
                }
                selected = parsed.Known;
            }
            // Covers level 1 (zero slots) and data that already holds enough ids; surplus saved
            // ids are not trimmed.
            if (selected.Count >= maxCount)
            {
                return;
            }

            var ordered = new List<EnemyModifierDefinition>(selected);
            var available = new List<EnemyModifierDefinition>();
            foreach (EnemyModifierDefinition modifier in EnemyModifierCatalog.All)
            {
                // Leaves out held, incompatible and zero-weight modifiers, so ChooseWeighted never
                // sees a zero total here.
                if (IsCompatible(modifier, character.gameObject) && modifier.Weight > 0f && !ordered.Contains(modifier))
                {
                    available.Add(modifier);
                }
            }

            int originalCount = ordered.Count;
            // Draws without replacement until the slots are full or the candidates run out.
            while (ordered.Count < maxCount && available.Count > 0)
            {
                EnemyModifierDefinition chosen = ChooseWeighted(available);
                ordered.Add(chosen);
                available.Remove(chosen);
            }

            // Logged once; whatever was drawn is still saved below.
            if (ordered.Count < maxCount)
            {
                WarnInvalidData("Not enough positive-weight enemy modifiers to fill all star slots.");
            }
            // Writing only when something was added avoids rewriting the ZDO on every fixed
            // update.
            if (ordered.Count != originalCount)
            {
                SaveModifiers(zdo, ordered);
            }
        }

        /// <summary>
        /// Writes ids in catalog order, not selection order, so the same set always yields the same
        /// string and shares one ParsedData entry.
        /// </summary>
        private static void SaveModifiers(ZDO zdo, List<EnemyModifierDefinition> selected)
        {
            var ids = new List<string>();
            foreach (EnemyModifierDefinition modifier in EnemyModifierCatalog.All)
            {
                if (selected.Contains(modifier))
                {
                    ids.Add(modifier.Id);
                }
            }
            zdo.Set(DataKey, DataVersion + string.Join(",", ids));
        }

        /// <summary>
        /// Prefab-level version of the live eligibility checks, without the level test. It also
        /// requires the prefab's own ZNetView to be the one Character would use.
        /// </summary>
        internal static bool IsEligiblePrefab(GameObject prefab)
        {
            var character = prefab.GetComponent<Character>();
            var zNetView = prefab.GetComponent<ZNetView>();
            return character != null &&
                (character.IsBoss() || EnemyModifierAllowlist.IsAllowed(prefab)) &&
                !character.IsPlayer() &&
                prefab.GetComponent<MonsterAI>() != null &&
                character.GetFaction() != Character.Faction.PlayerSpawned &&
                !Tamed(character) &&
                zNetView != null &&
                (character.m_nViewOverride == null || character.m_nViewOverride == zNetView);
        }

        /// <summary>
        /// Bosses take any group except Enemy, other creatures any group except Boss. Modifiers
        /// needing a ranged attack also require the prefab to be in the ranged list.
        /// </summary>
        internal static bool IsCompatible(EnemyModifierDefinition modifier, GameObject prefab)
        {
            Character character = prefab.GetComponent<Character>();
            return character != null &&
                (character.IsBoss() ? modifier.Group != EnemyModifierGroup.Enemy : modifier.Group != EnemyModifierGroup.Boss) &&
                (!modifier.RequiresRanged || EnemyModifierRangedList.IsRanged(prefab));
        }

        /// <summary>
        /// Draws one Boss-group and then one Shared-group modifier. If either group has no
        /// positive-weight entry, the list is emptied, the error is logged once and false is
        /// returned.
        /// </summary>
        internal static bool TryRollBossModifiers(out List<EnemyModifierDefinition> modifiers)
        {
            modifiers = new List<EnemyModifierDefinition>();
            foreach (EnemyModifierGroup group in new[] { EnemyModifierGroup.Boss, EnemyModifierGroup.Shared })
            {
                var available = new List<EnemyModifierDefinition>();
                foreach (EnemyModifierDefinition modifier in EnemyModifierCatalog.All)
                {
                    if (modifier.Group == group && modifier.Weight > 0f)
                    {
                        available.Add(modifier);
                    }
                }

                if (available.Count == 0)
                {
                    string error = $"Cannot roll boss modifiers: no positive-weight {group} modifiers.";
                    if (InvalidDataWarnings.Add(error))
                    {
                        Jotunn.Logger.LogError(error);
                    }
                    modifiers.Clear();
                    return false;
                }
                modifiers.Add(ChooseWeighted(available));
            }
            return true;
        }

        /// <summary>
        /// Command path: validates the creature and the requested set, then overwrites the saved
        /// ids in the given order. For non-bosses it also sets the level.
        /// </summary>
        internal static bool TryAssign(Character character, IReadOnlyList<EnemyModifierDefinition> modifiers, out string error)
        {
            error = null;
            if (character == null || EnemyModifierSummoner.IsSummon(character) || character.IsPlayer() ||
                !(character.GetBaseAI() is MonsterAI) || character.GetFaction() == Character.Faction.PlayerSpawned)
            {
                error = "The spawned object is not an eligible enemy.";
                return false;
            }
            if (!character.IsBoss() && !EnemyModifierAllowlist.IsAllowed(character.gameObject))
            {
                error = "This enemy prefab is not enabled for enemy modifiers.";
                return false;
            }
            ZNetView view = NetView(character);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                error = "The spawned enemy has no valid locally owned network data.";
                return false;
            }
            if (character.IsTamed())
            {
                error = "The spawned enemy is tamed and cannot receive modifiers.";
                return false;
            }
            if (modifiers == null || modifiers.Count == 0 || modifiers.Count > MaxCommandModifiers)
            {
                error = $"Select between 1 and {MaxCommandModifiers} enemy modifiers.";
                return false;
            }

            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var seenGroups = new HashSet<EnemyModifierGroup>();
            foreach (EnemyModifierDefinition modifier in modifiers)
            {
                // ReferenceEquals demands the exact catalog instance, not a separate object that
                // happens to share the id.
                if (modifier == null || !EnemyModifierCatalog.TryGet(modifier.Id, out EnemyModifierDefinition known) ||
                    !ReferenceEquals(modifier, known) || !seen.Add(modifier.Id))
                {
                    error = "Enemy modifiers must be known and distinct.";
                    return false;
                }
                if (!IsCompatible(modifier, character.gameObject))
                {
                    error = $"Modifier '{modifier.Id}' is not compatible with this creature.";
                    return false;
                }
                // A boss may hold at most one modifier per group, and IsCompatible already
                // excludes the Enemy group for bosses.
                if (character.IsBoss() && !seenGroups.Add(modifier.Group))
                {
                    error = "A boss can have at most one boss modifier and one shared modifier.";
                    return false;
                }
                ordered.Add(modifier.Id);
            }

            view.GetZDO().Set(DataKey, DataVersion + string.Join(",", ordered));
            if (!character.IsBoss())
            {
                // Level = count + 1 makes the star count match the assigned modifiers, so
                // EnsureRolled's slot count equals what was written.
                character.SetLevel(modifiers.Count + 1);
            }
            return true;
        }

        /// <summary>
        /// Roulette selection: draws a point in [0, total] and subtracts weights in order until it
        /// drops below zero. With weights 1 and 3 and a draw of 0.5, the point is 2; 2−1=1, then
        /// 1−3=−2, so the second is picked. A draw of 1 leaves exactly 0, so the last
        /// positive-weight entry is returned as the fallback.
        /// </summary>
        internal static EnemyModifierDefinition ChooseWeighted(IReadOnlyList<EnemyModifierDefinition> available)
        {
            if (available == null || available.Count == 0)
            {
                throw new ArgumentException("Weighted selection requires at least one modifier.", nameof(available));
            }
            double total = 0d;
            foreach (var modifier in available)
            {
                total += modifier.Weight;
            }
            if (total <= 0d)
            {
                throw new ArgumentException("Weighted selection requires a positive total weight.", nameof(available));
            }

            double remaining = UnityEngine.Random.value * total;
            EnemyModifierDefinition final = null;
            foreach (var modifier in available)
            {
                // Non-positive weights are skipped, so such an entry can never be chosen, even as
                // the fallback.
                if (modifier.Weight <= 0f)
                {
                    continue;
                }
                final = modifier;
                remaining -= modifier.Weight;
                if (remaining < 0d)
                {
                    return modifier;
                }
            }
            return final;
        }

        /// <summary>
        /// Works on any peer, owner or not. Unknown ids are left out of the result, and missing or
        /// bad data gives the shared empty list.
        /// </summary>
        internal static IReadOnlyList<EnemyModifierDefinition> GetModifiers(Character character)
        {
            if (!IsEligible(character))
            {
                return NoModifiers;
            }
            ZNetView view = NetView(character);
            if (view == null || !view.IsValid() || !view.GetZDO().GetString(DataKey, out string data))
            {
                return NoModifiers;
            }
            return TryParse(data, out ParsedModifiers parsed) ? parsed.Known : NoModifiers;
        }

        internal static bool IsFrenzied(Character character, IReadOnlyList<EnemyModifierDefinition> modifiers)
        {
            // Frenzy applies only to a living boss below 40% health that carries the "frenzy"
            // modifier.
            if (character == null || !character.IsBoss() || character.IsDead() || character.GetHealthPercentage() >= 0.4f)
            {
                return false;
            }
            foreach (EnemyModifierDefinition modifier in modifiers)
            {
                if (modifier.Id == "frenzy")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the version prefix followed by ids. An empty or repeated id rejects the whole
        /// string, while unknown ids only set HasUnknown. Only successful results are cached.
        /// </summary>
        private static bool TryParse(string data, out ParsedModifiers modifiers)
        {
            if (ParsedData.TryGetValue(data, out modifiers))
            {
                return true;
            }
            modifiers = null;
            if (!data.StartsWith(DataVersion, StringComparison.Ordinal))
            {
                WarnInvalidData($"Unknown or invalid enemy modifier data '{data}'.");
                return false;
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            bool hasUnknown = false;
            foreach (string id in data.Substring(DataVersion.Length).Split(','))
            {
                // Maps the legacy id onto the current one, so a string holding both counts as a
                // duplicate and is rejected.
                string canonicalId = id == EnemyModifierCatalog.LegacySunderId ? EnemyModifierCatalog.SunderingId : id;
                // "1:" alone splits into one empty id and is rejected here.
                if (string.IsNullOrWhiteSpace(canonicalId) || !ids.Add(canonicalId))
                {
                    WarnInvalidData($"Unknown or invalid enemy modifier data '{data}'.");
                    return false;
                }
                if (!EnemyModifierCatalog.TryGet(canonicalId, out _))
                {
                    hasUnknown = true;
                    WarnInvalidData($"Unknown enemy modifier '{canonicalId}' in saved data; preserving the saved roll.");
                }
            }
            // Builds the known list in catalog order, whatever order the ids were saved in.
            var known = new List<EnemyModifierDefinition>();
            foreach (EnemyModifierDefinition modifier in EnemyModifierCatalog.All)
            {
                if (ids.Contains(modifier.Id))
                {
                    known.Add(modifier);
                }
            }
            modifiers = new ParsedModifiers(known.AsReadOnly(), hasUnknown);
            if (ParsedData.Count < CacheLimit)
            {
                ParsedData.Add(data, modifiers);
            }
            return true;
        }

        private static void WarnInvalidData(string message)
        {
            if (InvalidDataWarnings.Add(message))
            {
                Jotunn.Logger.LogWarning(message);
            }
        }

        /// <summary>
        /// Requires a non-summon, non-player, untamed MonsterAI creature not spawned by players,
        /// with a valid network view, that is a boss or above level 1.
        /// </summary>
        private static bool IsEligible(Character character)
        {
            if (character == null || EnemyModifierSummoner.IsSummon(character) || character.IsPlayer() ||
                !(character.GetBaseAI() is MonsterAI) || character.GetFaction() == Character.Faction.PlayerSpawned)
            {
                return false;
            }
            ZNetView view = NetView(character);
            return view != null && view.IsValid() &&
                (character.IsBoss() || view.GetZDO().GetInt(ZDOVars.s_level, 1) > 1) &&
                !character.IsTamed();
        }

        internal static void ApplyAttackModifiers(ref HitData hit)
        {
            // Only hits of type EnemyHit are altered.
            if (hit == null || hit.m_hitType != HitData.HitType.EnemyHit)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            IReadOnlyList<EnemyModifierDefinition> modifiers = GetModifiers(attacker);
            // Every effect receives the total from before any change, so each one scales from the
            // same base whatever the modifier order.
            float originalTotal = hit.m_damage.GetTotalDamage();
            if (originalTotal <= 0f)
            {
                return;
            }

            bool cloned = false;
            foreach (EnemyModifierDefinition modifier in modifiers)
            {
                if (modifier.AttackDamageEffect == null)
                {
                    continue;
                }
                // Clones at most once, before the first change; the ref parameter hands the clone
                // back to the patched Damage method.
                if (!cloned)
                {
                    hit = hit.Clone();
                    cloned = true;
                }
                modifier.AttackDamageEffect(ref hit.m_damage, originalTotal);
            }
            if (IsFrenzied(attacker, modifiers))
            {
                if (!cloned)
                {
                    hit = hit.Clone();
                }
                // Applied after the per-modifier effects, so it acts on their result.
                hit.m_damage.Modify(FrenzyMultiplier);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class EnemyModifierAwakePatch
    {
        /// <summary>
        /// Registers the character with the shield and binding systems, then rolls modifiers if it
        /// is already owned.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            EnemyModifierShields.Register(__instance);
            BossModifierBinding.RegisterPlayer(__instance);
            EnemyModifiers.EnsureRolled(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SetLevel")]
    internal static class EnemyModifierLevelPatch
    {
        /// <summary>
        /// A level change alters the slot count, so modifiers are topped up to match.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            EnemyModifiers.EnsureRolled(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class EnemyModifierOwnershipPatch
    {
        /// <summary>
        /// Calling EnsureRolled every fixed update lets a peer that gains ownership later fill a
        /// missing roll. The remaining calls drive per-frame modifier behaviour with this step's
        /// dt.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            EnemyModifiers.EnsureRolled(__instance);
            EnemyModifierParticles.Ensure(__instance);
            EnemyModifierRegrowth.Update(__instance, dt);
            EnemyModifierFiretread.UpdateEmitter(__instance, dt);
            EnemyModifierCombatAbilities.UpdateHealerAndCaster(__instance);
            EnemyModifierShields.Update(__instance);
            EnemyModifierSummoner.UpdateSummoner(__instance, dt);
            BossModifierSummons.UpdateSummons(__instance, dt);
            BossModifierBinding.UpdateBoss(__instance);
        }
    }

    /// <summary>Applies the resolved attack profile before targets calculate resistance.</summary>
    [HarmonyPatch]
    internal static class EnemyModifierDamagePatch
    {
        /// <summary>
        /// Harmony applies the same Prefix to every method yielded here.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), nameof(Character.Damage));
            yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
            yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Damage));
            yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.Damage));
            yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Damage));
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage));
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage));
        }

        /// <summary>
        /// Runs before each Damage body, so the target processes the altered hit.
        /// </summary>
        private static void Prefix(ref HitData hit)
        {
            EnemyModifiers.ApplyAttackModifiers(ref hit);
        }
    }
}
