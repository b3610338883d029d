/*
 * Holds the fixed list of enemy and boss modifier definitions. It builds a case-sensitive, ordinal
 * lookup from identifier to definition and hands every display token with its English text to a
 * localization. The list and the lookup are both built once during static initialization, the
 * lookup from the list, so they agree for the life of the process. Callers read the list through
 * All, resolve a stored identifier through TryGet, and call RegisterLocalization with the mod's
 * localization so each token has English text.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Runecarved
{
    /// <summary>
    /// The normal enemy and boss modifier rules.  Each entry has a stable
    /// identifier, a localization token and English fallback text.
    /// </summary>
    internal static class EnemyModifierCatalog
    {
        /// <summary>
        /// Equal to the identifier of the last definition in the list; TryGet matches exactly, so
        /// the two must stay in step.
        /// </summary>
        internal const string SunderingId = "sundering";

        /// <summary>
        /// The previous identifier of the sundering boss modifier.
        /// </summary>
        internal const string LegacySunderId = "sunder";

        /// <summary>
        /// Identifiers must be unique: CreateLookup adds them with Dictionary.Add, which throws on
        /// a repeat and so fails the type's static initialization. Infusions add a quarter of the
        /// value passed as original to one element, so 40 gives 10 extra fire. Wards halve one
        /// element (40 fire becomes 20), and ironhides quarter one physical type (40 blunt becomes
        /// 10). Entries with no delegates take their effect from the named arguments, such as
        /// armored's damage-taken multiplier of 0.75.
        /// </summary>
        private static readonly IReadOnlyList<EnemyModifierDefinition> Definitions = Array.AsReadOnly(new[]
        {
        new EnemyModifierDefinition("fire_infusion", "$runecarved_enemy_fire_infusion", "Fire Infusion", 1.0f,
            (ref HitData.DamageTypes damage, float original) => damage.m_fire += original * 0.25f, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("poison_infusion", "$runecarved_enemy_poison_infusion", "Poison Infusion", 1.0f,
            (ref HitData.DamageTypes damage, float original) => damage.m_poison += original * 0.25f, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("frost_infusion", "$runecarved_enemy_frost_infusion", "Frost Infusion", 1.0f,
            (ref HitData.DamageTypes damage, float original) => damage.m_frost += original * 0.25f, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("lightning_infusion", "$runecarved_enemy_lightning_infusion", "Lightning Infusion", 1.0f,
            (ref HitData.DamageTypes damage, float original) => damage.m_lightning += original * 0.25f, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("fire_ward", "$runecarved_enemy_fire_ward", "Fire Ward", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_fire *= 0.5f),
        new EnemyModifierDefinition("poison_ward", "$runecarved_enemy_poison_ward", "Poison Ward", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_poison *= 0.5f),
        new EnemyModifierDefinition("frost_ward", "$runecarved_enemy_frost_ward", "Frost Ward", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_frost *= 0.5f),
        new EnemyModifierDefinition("lightning_ward", "$runecarved_enemy_lightning_ward", "Lightning Ward", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_lightning *= 0.5f),
        new EnemyModifierDefinition("blunt_ironhide", "$runecarved_enemy_blunt_ironhide", "Blunt Ironhide", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_blunt *= 0.25f),
        new EnemyModifierDefinition("pierce_ironhide", "$runecarved_enemy_pierce_ironhide", "Pierce Ironhide", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_pierce *= 0.25f),
        new EnemyModifierDefinition("slash_ironhide", "$runecarved_enemy_slash_ironhide", "Slash Ironhide", 1.0f,
            null, EnemyModifierGroup.Shared, (ref HitData.DamageTypes damage) => damage.m_slash *= 0.25f),
        new EnemyModifierDefinition("fleeting", "$runecarved_enemy_fleeting", "Fleeting", 1.0f, null, EnemyModifierGroup.Shared, null, 1.25f),
        new EnemyModifierDefinition("armored", "$runecarved_enemy_armored", "Armored", 1.0f, null, EnemyModifierGroup.Shared, null, damageTakenMultiplier: 0.75f),
        new EnemyModifierDefinition("shattering", "$runecarved_enemy_shattering", "Shattering", 1.0f, null, EnemyModifierGroup.Shared, null, shattering: true),
        new EnemyModifierDefinition("regrowth", "$runecarved_enemy_regrowth", "Regrowth", 1.0f, null, EnemyModifierGroup.Enemy, null, regenerationRate: 0.02f),
        new EnemyModifierDefinition("volley", "$runecarved_enemy_volley", "Volley", 1.0f, null, EnemyModifierGroup.Enemy, null, extraProjectiles: 4, requiresRanged: true),
        new EnemyModifierDefinition("quickshot", "$runecarved_enemy_quickshot", "Quickshot", 1.0f, null, EnemyModifierGroup.Enemy, null, projectileSpeedMultiplier: 1.5f, requiresRanged: true),
        new EnemyModifierDefinition("firetread", "$runecarved_enemy_firetread", "Firetread", 1.0f, null, EnemyModifierGroup.Enemy, null, firetread: true),
        new EnemyModifierDefinition("tarred", "$runecarved_enemy_tarred", "Tarred", 1.0f, null, EnemyModifierGroup.Enemy, null, tarred: true),
        new EnemyModifierDefinition("healer", "$runecarved_enemy_healer", "Healer", 1.0f, null, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("caster", "$runecarved_enemy_caster", "Caster", 1.0f, null, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("shielded", "$runecarved_enemy_shielded", "Shielded", 1.0f, null, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("bulwark", "$runecarved_enemy_bulwark", "Bulwark", 1.0f, null, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("summoner", "$runecarved_enemy_summoner", "Summoner", 1.0f, null, EnemyModifierGroup.Enemy, null),
        new EnemyModifierDefinition("guarded", "$runecarved_boss_guarded", "Guarded", 1.0f, null, EnemyModifierGroup.Boss, null),
        new EnemyModifierDefinition("binding", "$runecarved_boss_binding", "Binding", 1.0f, null, EnemyModifierGroup.Boss, null),
        new EnemyModifierDefinition("sentry", "$runecarved_boss_sentry", "Sentry", 1.0f, null, EnemyModifierGroup.Boss, null),
        new EnemyModifierDefinition("scaled", "$runecarved_boss_scaled", "Scaled", 1.0f, null, EnemyModifierGroup.Boss, null),
        new EnemyModifierDefinition("frenzy", "$runecarved_boss_frenzy", "Frenzy", 1.0f, null, EnemyModifierGroup.Boss, null),
        new EnemyModifierDefinition("sundering", "$runecarved_boss_sundering", "Sundering", 1.0f, null, EnemyModifierGroup.Boss, null),
    });

        /// <summary>
        /// Must stay below Definitions: static initializers run in text order, so placed above it
        /// CreateLookup would read a null list and throw.
        /// </summary>
        private static readonly Dictionary<string, EnemyModifierDefinition> ById = CreateLookup();

        /// <summary>
        /// Returns the read-only wrapper, so callers cannot add, remove or replace entries.
        /// </summary>
        internal static IReadOnlyList<EnemyModifierDefinition> All { get => Definitions; }

        internal static bool TryGet(string id, out EnemyModifierDefinition definition)
        {
            // Matching is ordinal, so "Fire_Infusion" does not find "fire_infusion"; a null id
            // throws ArgumentNullException from the dictionary.
            return ById.TryGetValue(id, out definition);
        }

        /// <summary>
        /// Adds one translation per definition, keyed by its token, with the English fallback as
        /// the text; boss entries use the boss token prefix.
        /// </summary>
        internal static void RegisterLocalization(CustomLocalization localization)
        {
            foreach (EnemyModifierDefinition definition in Definitions)
            {
                localization.AddTranslation(definition.DisplayToken, definition.DisplayName);
            }
        }

        private static Dictionary<string, EnemyModifierDefinition> CreateLookup()
        {
            // Builds the map in list order with ordinal comparison; a repeated identifier throws
            // on Add here.
            Dictionary<string, EnemyModifierDefinition> byId = new Dictionary<string, EnemyModifierDefinition>(StringComparer.Ordinal);
            foreach (EnemyModifierDefinition definition in Definitions)
            {
                byId.Add(definition.Id, definition);
            }
            return byId;
        }
    }
}
