/*
 * Persists an item's rolled rarity and modifiers in the item's string custom-data dictionary. Save
 * first erases all earlier keys under the prefix, then writes one flat key each for the version,
 * the rarity, an optional flag and every modifier roll. TryLoad reads those keys back and also
 * accepts an older single JSON entry. TryGetModifierValue reads one flat key directly, and
 * TryGetRarityId does the same but falls back to a full load. Values are written and parsed with
 * the invariant culture so they round-trip regardless of locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Runecarved
{
    /// <summary>
    /// Serializable so the JSON utility can fill it from the older single-entry form; it is also
    /// the record Save writes out key by key.
    /// </summary>
    [Serializable]
    public sealed class ItemModifierData
    {
        public int Version = 1;
        public string RarityId = null;
        public ModifierRoll[] Modifiers = Array.Empty<ModifierRoll>();
        public bool HelTouched = false;
    }

    /// <summary>
    /// One rolled modifier: the catalog id and its rolled value.
    /// </summary>
    [Serializable]
    public sealed class ModifierRoll
    {
        public string Id;
        public float Value;
    }

    internal static class ItemModifierDataStore
    {
        /// <summary>
        /// The prefix and the legacy key hold the same text. Clearing matches the legacy key
        /// exactly and matches other keys only when the prefix is followed by a dot.
        /// </summary>
        private const string CustomDataPrefix = "com.drasario.myfirstmod.variant";
        private const string LegacyCustomDataKey = "com.drasario.myfirstmod.variant";
        private const string VersionKey = "com.drasario.myfirstmod.variant.version";
        private const string RarityKey = "com.drasario.myfirstmod.variant.rarity";
        private const string HelKey = "com.drasario.myfirstmod.variant.hel";
        private const string ModifierKeyPrefix = "com.drasario.myfirstmod.variant.modifier.";

        /// <summary>
        /// Prefers the flat rarity key and falls back to a full TryLoad only when that key is
        /// absent, which also covers items in the JSON form. A present but blank rarity key returns
        /// false without the fallback.
        /// </summary>
        public static bool TryGetRarityId(ItemDrop.ItemData item, out string rarityId)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));

            rarityId = null;

            if (item.m_customData == null)
            {
                return false;
            }

            if (item.m_customData.TryGetValue(RarityKey, out rarityId))
            {
                return !string.IsNullOrWhiteSpace(rarityId);
            }

            // The assignment inside the condition copies the loaded rarity into the out parameter;
            // the null comparison is true because the blank check has already passed.
            return TryLoad(item, out ItemModifierData data) && !string.IsNullOrWhiteSpace(data.RarityId)
                && (rarityId = data.RarityId) != null;
        }

        /// <summary>
        /// Removes the legacy JSON entry and every dotted key under the prefix, leaving other
        /// custom data untouched. Keys are collected first because the dictionary cannot change
        /// while it is being enumerated.
        /// </summary>
        public static void Clear(ItemDrop.ItemData item)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));

            if (item.m_customData == null) return;

            var keysToRemove = new List<string>();
            foreach (string key in item.m_customData.Keys)
            {
                if (key == LegacyCustomDataKey || key.StartsWith(CustomDataPrefix + ".", StringComparison.Ordinal))
                    keysToRemove.Add(key);
            }
            foreach (string key in keysToRemove) item.m_customData.Remove(key);
        }

        /// <summary>
        /// Reads one flat modifier key. A missing key returns false quietly, and an unparsable one
        /// logs an error and returns false. Items holding only the JSON form have no flat keys, so
        /// this returns false for them.
        /// </summary>
        public static bool TryGetModifierValue(ItemDrop.ItemData item, string modifierId, out float value)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));

            value = 0f;

            if (item.m_customData == null
                || !item.m_customData.TryGetValue(ModifierKeyPrefix + modifierId, out string storedValue))
            {
                return false;
            }

            if (float.TryParse(storedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            Jotunn.Logger.LogError($"Invalid saved value '{storedValue}' for variant modifier '{modifierId}'.");
            return false;
        }

        /// <summary>
        /// Replaces all stored modifier data. Old keys, including the JSON entry, are removed first
        /// so that rolls missing from data don't linger.
        /// </summary>
        public static void Save(ItemDrop.ItemData item, ItemModifierData data)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));
            if (data is null) throw new ArgumentNullException(nameof(data));

            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();

            var keysToRemove = new List<string>();
            foreach (string key in item.m_customData.Keys)
            {
                if (key == LegacyCustomDataKey || key.StartsWith(CustomDataPrefix + ".", StringComparison.Ordinal))
                    keysToRemove.Add(key);
            }
            foreach (string key in keysToRemove) item.m_customData.Remove(key);

            item.m_customData[VersionKey] = data.Version.ToString(CultureInfo.InvariantCulture);
            // An absent rarity is saved as an empty string so the key still marks the item as
            // saved; TryGetRarityId reports it as no rarity.
            item.m_customData[RarityKey] = data.RarityId ?? string.Empty;
            // The flag is written only when set; its absence means false.
            if (data.HelTouched) item.m_customData[HelKey] = "1";

            if (data.Modifiers == null) return;

            foreach (ModifierRoll roll in data.Modifiers)
            {
                // Rolls that are null or have an empty id are skipped, since they would produce a
                // key holding only the prefix.
                if (roll == null || string.IsNullOrEmpty(roll.Id)) continue;
                // The round-trip format keeps the exact float, so TryLoad and TryGetModifierValue
                // read back the same value.
                item.m_customData[ModifierKeyPrefix + roll.Id] = roll.Value.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        // Accepts both the current flat keys and the original JSON blob.
        public static bool TryLoad(ItemDrop.ItemData item, out ItemModifierData data)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));

            data = null;

            if (item.m_customData == null)
            {
                return false;
            }

            // The JSON form is parsed first, and any flat keys then overwrite its fields.
            if (item.m_customData.TryGetValue(LegacyCustomDataKey, out string json))
            {
                data = UnityEngine.JsonUtility.FromJson<ItemModifierData>(json);
            }

            // Only a version or rarity key counts as the flat form; modifier keys alone don't make
            // an item loadable.
            bool hasFlattened = item.m_customData.ContainsKey(VersionKey)
                                || item.m_customData.ContainsKey(RarityKey);

            if (data == null && !hasFlattened)
            {
                return false;
            }

            data = data ?? new ItemModifierData();

            if (item.m_customData.TryGetValue(VersionKey, out string versionValue)
                && int.TryParse(versionValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version))
            {
                data.Version = version;
            }

            if (item.m_customData.TryGetValue(RarityKey, out string rarityValue))
            {
                data.RarityId = rarityValue;
            }

            // The OR keeps a true flag from the JSON form even when the flat key is absent.
            data.HelTouched |= item.m_customData.ContainsKey(HelKey);

            // Flat modifier keys are appended in either case, so an item with the JSON entry and
            // modifier keys but no version or rarity key gets both sets of rolls.
            var rolls = new List<ModifierRoll>(hasFlattened ? Array.Empty<ModifierRoll>() : data.Modifiers ?? Array.Empty<ModifierRoll>());
            var unknownKeys = new List<string>();

            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                if (!pair.Key.StartsWith(ModifierKeyPrefix, StringComparison.Ordinal)) continue;

                string id = pair.Key.Substring(ModifierKeyPrefix.Length);

                // Keys for ids the catalog doesn't know, and values that don't parse, are
                // collected here and removed from the item after the loop, so loading can change
                // the item's data.
                if (!ModifierCatalog.TryGetById(id, out _))
                {
                    unknownKeys.Add(pair.Key);
                    continue;
                }

                if (float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    rolls.Add(new ModifierRoll { Id = id, Value = value });
                }
                else
                {
                    Jotunn.Logger.LogError($"Invalid saved value '{pair.Value}' for variant modifier '{id}'.");
                    unknownKeys.Add(pair.Key);
                }
            }

            // Removal waits until enumeration ends, since changing the dictionary inside the
            // foreach would throw.
            foreach (string key in unknownKeys) item.m_customData.Remove(key);

            // Modifiers are rebuilt from the flat keys; an item in the JSON form alone keeps its JSON rolls.
            data.Modifiers = rolls.ToArray();
            return true;
        }
    }
}
