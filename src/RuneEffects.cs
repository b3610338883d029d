/*
 * Applies rune items to equipment to change the rarity and modifier list that the item modifier
 * data store keeps for that item. Execute finds the rune's name from its drop prefab, loads the
 * target's stored data, keeps only modifier entries that have an id, and rejects Hel-touched items
 * for every rune except Muspelheim and Nidavellir. It then dispatches to one handler per rune.
 * Each handler validates first and changes or saves the item only when commit is true, so the same
 * call can preview a result message without touching the item. A Rune of Valheim carries a
 * modifier id, value and category in its custom data; CreateRuneItem writes them and
 * TryGetValheimData reads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    internal static class RuneEffects
    {
        /// <summary>
        /// Only runes with this name carry custom data, so GetRuneKey and Execute single them out
        /// by it.
        /// </summary>
        public const string ValheimRuneName = "Valheim";
        /// <summary>
        /// Custom data keys of a Rune of Valheim: modifier id, value as an invariant round-trip
        /// string, and category as the integer of the enum.
        /// </summary>
        private const string ValheimModifierKey = "com.drasario.valrerio.rune.modifier";
        private const string ValheimValueKey = "com.drasario.valrerio.rune.value";
        private const string ValheimCategoryKey = "com.drasario.valrerio.rune.category";
        /// <summary>
        /// Jotunheim adds modifiers only while the item has fewer than this many entries.
        /// </summary>
        private const int NormalMaxModifiers = 4;
        /// <summary>
        /// Hel can still add a modifier below this count, one more than Jotunheim allows.
        /// </summary>
        private const int HelMaxModifiers = 5;
        private const float HelBoostMultiplier = 1.2f;

        /// <summary>
        /// Sign is kept and only the magnitude is rounded, so a negative modifier moves away from
        /// zero as well: -0.23 with a 0.05 step becomes -0.25.
        /// </summary>
        private static float RoundUpToStep(float value, string id)
        {
            // Round the magnitude up in steps: 0.23 -> 0.25 for a 0.05 step.
            ModifierCatalog.TryGetById(id, out ModifierDefinition definition);
            var step = (double)definition.Step;
            // Rounding the quotient to four places before Ceiling keeps an exact multiple, such as
            // 0.30 / 0.05 computing slightly above 6, from being pushed up a whole step.
            double ceiling = System.Math.Ceiling(System.Math.Round(System.Math.Abs(value) / step, 4));
            return (float)System.Math.Round(System.Math.Sign(value) * ceiling * step, 4);
        }

        /// <summary>
        /// A modifier whose definition has no positive step counts as fixed, and Hel's boost leaves
        /// it unchanged.
        /// </summary>
        private static bool IsBoostable(ModifierRoll roll)
        {
            return roll != null && ModifierCatalog.TryGetById(roll.Id, out ModifierDefinition d) && d.Step > 0f;
        }

        public static string GetRuneName(ItemDrop.ItemData rune)
        {
            // Anything that is not a rune by prefab name gives null, which Execute treats as no
            // rune selected.
            if (!RuneGui.IsRune(rune))
            {
                return null;
            }

            // The rune name is whatever follows the shared prefab prefix, so a prefab named with
            // the prefix followed by Hel gives Hel.
            return rune.m_dropPrefab.name.Substring(RuneGui.RunePrefabPrefix.Length);
        }

        //key for checking inventory
        public static string GetRuneKey(ItemDrop.ItemData rune)
        {
            // Runes of Valheim differ only by their stored data, so their key adds id, round-trip
            // value and category number, such as Valheim|id|0.15|2; every other rune keys by name
            // alone, and identical runes share one key.
            string runeName = GetRuneName(rune);

            if (runeName == ValheimRuneName && TryGetValheimData(rune, out string id, out float value, out ModifierItemCategory category))
            {
                return string.Format("{0}|{1}|{2}|{3}", runeName, id, value.ToString("R", CultureInfo.InvariantCulture), (int)category);
            }

            return runeName;
        }

        // ==================== Rune of Valheim ====================
        public static bool TryGetValheimData(ItemDrop.ItemData rune, out string modifierId, out float value, out ModifierItemCategory category)
        {
            // The outputs are set first so that every false return still leaves them with defined
            // defaults.
            modifierId = null;
            value = 0f;
            category = ModifierItemCategory.None;

            // All three keys must be present; a rune missing any of them is treated as holding
            // nothing.
            if (rune == null || rune.m_customData == null
                || !rune.m_customData.TryGetValue(ValheimModifierKey, out modifierId)
                || !rune.m_customData.TryGetValue(ValheimValueKey, out string valueData)
                || !rune.m_customData.TryGetValue(ValheimCategoryKey, out string categoryData))
            {
                return false;
            }

            // Invariant culture matches the way CreateRuneItem formats these values, so a locale
            // with a comma decimal separator still parses them.
            if (!float.TryParse(valueData, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || !int.TryParse(categoryData, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawCategory))
            {
                return false;
            }

            category = (ModifierItemCategory)rawCategory;
            // The outputs stay filled even when the id is not in the catalog, but the result is
            // then false.
            return ModifierCatalog.TryGetById(modifierId, out ModifierDefinition definition);
        }

        public static string DescribeValheimRune(ItemDrop.ItemData rune)
        {
            // Gives null for any rune that TryGetValheimData rejects, so callers can treat null as
            // not a valid Rune of Valheim.
            if (!TryGetValheimData(rune, out string id, out float value, out ModifierItemCategory category)
                || !ModifierCatalog.TryGetById(id, out ModifierDefinition definition))
            {
                return null;
            }

            return definition.FormatTooltipLine(value, wholeLinePurple: false)
                + "\n<color=#ADD8E6>Usable on:</color> " + ModifierCatalog.GetCategoryDisplayName(category);
        }

        // ==================== Apply ====================
        public static bool Execute(Player player, ItemDrop.ItemData rune, ItemDrop.ItemData target, bool commit, out string message)
        {
            // Null both for a null rune and for an item whose prefab is not a rune.
            string runeName = GetRuneName(rune);
            if (runeName == null || target == null)
            {
                message = "Select a rune and an item.";
                return false;
            }

            // The target's category decides which modifiers it can hold and is stored in runes
            // extracted by Nidavellir.
            if (!ModifierCatalog.TryGetItemCategory(target, out ModifierItemCategory category))
            {
                message = "This item cannot hold modifiers.";
                return false;
            }

            // An item with no stored data starts from empty data, so Midgard can work on an item
            // seen for the first time.
            if (!ItemModifierDataStore.TryLoad(target, out ItemModifierData data))
            {
                data = new ItemModifierData();
            }

            // Handlers work on this list and Save writes it back in place of data.Modifiers. The
            // entries are the same objects as the stored ones, so a value change in place persists
            // only when Save runs.
            var modifiers = new List<ModifierRoll>();
            if (data.Modifiers != null)
            {
                foreach (var existing in data.Modifiers)
                {
                    if (existing != null && !string.IsNullOrEmpty(existing.Id))
                    {
                        modifiers.Add(existing);
                    }
                }
            }

            // Rarity stays null when the id is unset or unknown, and every handler reads null as
            // no rarity.
            ItemRarityCatalog.TryGet(data.RarityId, out ItemRarityDefinition rarity);
            // These two runes both destroy the item, so Hel's mark does not block them.
            bool worksOnHelTouched = runeName == "Muspelheim" || runeName == "Nidavellir";

            if (data.HelTouched && !worksOnHelTouched)
            {
                message = "This item was touched by Hel and can no longer be modified by this rune.";
                return false;
            }

            // Midgard, Vanaheim and Alfheim form a chain: no rarity to magic, magic to rare, rare
            // to epic, each adding one modifier.
            switch (runeName)
            {
                case "Midgard":
                    if (rarity != null)
                    {
                        message = "This rune only works on items without a rarity.";
                        return false;
                    }

                    return UpgradeRarity(target, data, modifiers, category, "magic", commit, out message);

                case "Vanaheim":
                    // On failure RequireRarity leaves its message; on success UpgradeRarity runs
                    // and replaces the message with its own.
                    return RequireRarity(rarity, "magic", out message)
                        && UpgradeRarity(target, data, modifiers, category, "rare", commit, out message);

                case "Alfheim":
                    return RequireRarity(rarity, "rare", out message)
                        && UpgradeRarity(target, data, modifiers, category, "epic", commit, out message);

                case "Jotunheim":
                    return ApplyJotunheim(target, data, modifiers, rarity, commit, out message);

                case "Asgard":
                    return ApplyAsgard(target, data, modifiers, rarity, commit, out message);

                case "Niflheim":
                    return ApplyNiflheim(target, data, modifiers, rarity, commit, out message);

                case "Hel":
                    return ApplyHel(player, target, data, modifiers, rarity, commit, out message);

                case "Muspelheim":
                    return ApplyMuspelheim(player, target, rarity, commit, out message);

                case "Nidavellir":
                    return ApplyNidavellir(player, target, category, modifiers, commit, out message);

                case ValheimRuneName:
                    return ApplyValheim(target, data, modifiers, category, rarity, rune, commit, out message);
            }

            // Any rune name not handled above ends here.
            message = "This rune has no effect.";
            return false;
        }

        /// <summary>
        /// Requires an exact id match, so an epic item fails a magic check. The message names the
        /// expected rarity by its display name.
        /// </summary>
        private static bool RequireRarity(ItemRarityDefinition rarity, string expectedId, out string message)
        {
            ItemRarityCatalog.TryGet(expectedId, out ItemRarityDefinition expectedRarity);
            if (rarity == null || rarity.Id != expectedId)
            {
                message = "This rune only works on " + expectedRarity.DisplayName + " items.";
                return false;
            }

            message = null;
            return true;
        }

        // Midgard / Vanaheim / Alfheim: set a higher rarity and give the item one new random modifier.
        private static bool UpgradeRarity(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers,
            ModifierItemCategory category, string newRarityId, bool commit, out string message)
        {
            // Each call picks again, so a preview call and the later commit call can name
            // different modifiers.
            ModifierDefinition picked = PickNewModifier(target, modifiers, null);
            if (picked == null)
            {
                message = "No modifiers are available for this item.";
                return false;
            }

            ItemRarityCatalog.TryGet(newRarityId, out ItemRarityDefinition newRarity);

            if (commit)
            {
                // Rarity and the new rolled modifier are written together by one Save.
                data.RarityId = newRarityId;
                modifiers.Add(new ModifierRoll { Id = picked.Id, Value = picked.Roll() });
                Save(target, data, modifiers);
            }

            message = "The item is now " + newRarity.DisplayName + " and gained " + picked.DisplayName + ".";
            return true;
        }

        private static bool ApplyJotunheim(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers,
            ItemRarityDefinition rarity, bool commit, out string message)
        {
            // Jotunheim works only on epic items.
            if (!RequireRarity(rarity, "epic", out message))
            {
                return false;
            }

            // Counts every kept entry: with 3 modifiers a fourth can be added, with 4 the rune is
            // refused.
            if (modifiers.Count >= NormalMaxModifiers)
            {
                message = "This item already has the maximum number of modifiers.";
                return false;
            }

            ModifierDefinition picked = PickNewModifier(target, modifiers, null);
            if (picked == null)
            {
                message = "No further modifiers are available for this item.";
                return false;
            }

            if (commit)
            {
                modifiers.Add(new ModifierRoll { Id = picked.Id, Value = picked.Roll() });
                Save(target, data, modifiers);
            }

            message = "The item gained " + picked.DisplayName + ".";
            return true;
        }

        // Asgard: pick one existing modifier; if another is available, replace it with a new one.
        private static bool ApplyAsgard(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers,
            ItemRarityDefinition rarity, bool commit, out string message)
        {
            // Asgard needs a rarity and at least one modifier to swap out.
            if (rarity == null || modifiers.Count == 0)
            {
                message = "This item has no modifiers to remove.";
                return false;
            }

            // The modifier to replace is chosen uniformly among the kept entries.
            ModifierRoll old = modifiers[UnityEngine.Random.Range(0, modifiers.Count)];
            // PickNewModifier already skips ids the item holds, old included, so the replacement
            // always has a different id.
            ModifierDefinition picked = PickNewModifier(target, modifiers, old.Id);
            if (picked == null)
            {
                message = "No other modifiers are available for this item.";
                return false;
            }

            if (commit)
            {
                // Removal is by reference, so only the chosen entry goes even if two entries were
                // equal.
                modifiers.Remove(old);
                modifiers.Add(new ModifierRoll { Id = picked.Id, Value = picked.Roll() });
                Save(target, data, modifiers);
            }

            message = "Replaced " + NameOf(old.Id) + " with " + picked.DisplayName + ".";
            return true;
        }

        // Niflheim: reroll the values of all existing modifiers within their ranges.
        private static bool ApplyNiflheim(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers,
            ItemRarityDefinition rarity, bool commit, out string message)
        {
            if (rarity == null || modifiers.Count == 0)
            {
                message = "This item has no modifiers to randomize.";
                return false;
            }

            if (commit)
            {
                // Entries whose id is unknown to the catalog keep their current value.
                foreach (var roll in modifiers)
                {
                    if (ModifierCatalog.TryGetById(roll.Id, out ModifierDefinition definition))
                    {
                        roll.Value = definition.Roll();
                    }
                }

                Save(target, data, modifiers);
            }

            message = "The values of all modifiers were rerolled.";
            return true;
        }

        // Hel: random chance of destroying the item, removing a modifier, adding a new normal
        // modifier, or boosting all boostable modifiers by 20% (non-boostable ones stay unchanged).
        private static bool ApplyHel(Player player, ItemDrop.ItemData target, ItemModifierData data,
            List<ModifierRoll> modifiers, ItemRarityDefinition rarity, bool commit, out string message)
        {
            if (!RequireRarity(rarity, "epic", out message))
            {
                return false;
            }

            // A candidate is searched for only below the Hel cap; otherwise adding is not an
            // outcome.
            ModifierDefinition addable = modifiers.Count < HelMaxModifiers
                ? PickNewModifier(target, modifiers, null) : null;

            // Each listed outcome is equally likely. With two modifiers and a candidate there are
            // four outcomes at 1/4 each; an item with no modifiers and no candidate can only be
            // destroyed.
            var outcomes = new List<string> { "destroy" };
            if (modifiers.Count > 0)
            {
                outcomes.Add("remove");
                outcomes.Add("boost");
            }
            if (addable != null)
            {
                outcomes.Add("add");
            }

            // The preview reports success without choosing an outcome, because the roll happens
            // only on commit.
            if (!commit)
            {
                message = "Hel's outcome is unknown until the rune is applied.";
                return true;
            }

            string outcome = outcomes[UnityEngine.Random.Range(0, outcomes.Count)];
            switch (outcome)
            {
                case "destroy":
                    // The item is gone, so this returns before the Hel mark and Save below.
                    DestroyItem(player, target);
                    message = "Hel claims the item. It is destroyed.";
                    return true;

                case "remove":
                {
                    ModifierRoll removed = modifiers[UnityEngine.Random.Range(0, modifiers.Count)];
                    modifiers.Remove(removed);
                    message = "Hel strips " + NameOf(removed.Id) + " from the item.";
                    break;
                }

                case "add":
                    modifiers.Add(new ModifierRoll { Id = addable.Id, Value = addable.Roll() });
                    message = "Hel grants a bonus modifier: " + addable.DisplayName + ".";
                    break;

                default:
                    // Boost every modifier with a defined step by 20%, rounded up to the next step.
                    foreach (var roll in modifiers)
                    {
                        if (IsBoostable(roll))
                        {
                            // For example, 0.23 with a 0.05 step becomes 0.276, which rounds up to
                            // 0.30; 0.5 becomes 0.6 and stays there.
                            roll.Value = RoundUpToStep(roll.Value * HelBoostMultiplier, roll.Id);
                        }
                    }

                    // Checked after the loop, so the message tells apart items with at least one
                    // boostable modifier from items whose modifiers are all fixed.
                    message = modifiers.Exists(IsBoostable)
                        ? "Hel strengthens all non-fixed modifiers by 20%."
                        : "Hel tried to strengthen the modifiers, but all of them are fixed.";
                    break;
            }

            // Any kept outcome marks the item, after which Execute refuses every rune except
            // Muspelheim and Nidavellir.
            data.HelTouched = true;
            Save(target, data, modifiers);
            return true;
        }

        // Muspelheim: destroy the item, give one rune matching its rarity (Magic -> Midgard,
        // Rare -> Vanaheim, any other -> Alfheim).
        private static bool ApplyMuspelheim(Player player, ItemDrop.ItemData target, ItemRarityDefinition rarity, bool commit, out string message)
        {
            if (rarity == null)
            {
                message = "This rune only works on items of Magic rarity or higher.";
                return false;
            }

            // Any rarity id other than magic or rare, epic included, yields Alfheim.
            string runeName = rarity.Id == "magic" ? "Midgard" : rarity.Id == "rare" ? "Vanaheim" : "Alfheim";

            if (commit)
            {
                // The item is removed before the rune is given, so its freed slot can take the
                // rune; if the inventory is still full, GiveRune drops the rune instead.
                DestroyItem(player, target);
                GiveRune(player, runeName, null);
            }

            message = "The item is destroyed and you receive a Rune of " + runeName + ".";
            return true;
        }

        // Nidavellir: destroy the item and extract a random modifier into a Rune of Valheim.
        private static bool ApplyNidavellir(Player player, ItemDrop.ItemData target, ModifierItemCategory category,
            List<ModifierRoll> modifiers, bool commit, out string message)
        {
            // Nidavellir does not check rarity; any item with at least one kept modifier
            // qualifies.
            if (modifiers.Count == 0)
            {
                message = "This item has no modifiers to extract.";
                return false;
            }

            if (commit)
            {
                // The extracted modifier is chosen uniformly, keeps its current value, and is
                // stored with the target's category.
                ModifierRoll extracted = modifiers[UnityEngine.Random.Range(0, modifiers.Count)];
                DestroyItem(player, target);
                GiveRune(player, ValheimRuneName, extracted, category);
                message = "The item is destroyed and you receive a Rune of Valheim holding " + NameOf(extracted.Id) + ".";
            }
            else
            {
                // The preview gives no message because the extracted modifier is not chosen until
                // commit.
                message = null;
            }

            return true;
        }

        // Rune of Valheim: add its stored modifier at its stored, fixed value.
        private static bool ApplyValheim(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers,
            ModifierItemCategory category, ItemRarityDefinition rarity, ItemDrop.ItemData rune, bool commit, out string message)
        {
            if (!TryGetValheimData(rune, out string id, out float value, out ModifierItemCategory runeCategory)
                || !ModifierCatalog.TryGetById(id, out ModifierDefinition definition))
            {
                message = "This Rune of Valheim holds no modifier.";
                return false;
            }

            // Accepted when the target's category equals the category stored on the rune, or when
            // the modifier's category flags include the target's category. For example, a rune
            // taken from a weapon works on a shield only if the definition allows shields.
            if (category != runeCategory && (definition.AllowedItemCategories & category) == 0)
            {
                message = "This rune can only be used on " + ModifierCatalog.GetCategoryDisplayName(runeCategory) + " items.";
                return false;
            }

            if (rarity == null)
            {
                message = "The item needs a rarity first.";
                return false;
            }

            // The cap comes from the item's rarity definition, not from the Jotunheim constant.
            if (modifiers.Count >= rarity.MaxModifiers)
            {
                message = rarity.DisplayName + " items can have at most " + rarity.MaxModifiers + " modifier(s).";
                return false;
            }

            // An item never gets a second entry with the same modifier id.
            if (modifiers.Exists(m => m.Id == id))
            {
                message = "The item already has " + definition.DisplayName + ".";
                return false;
            }

            if (!definition.IsAllowedOn(target))
            {
                message = definition.DisplayName + " cannot be applied to this item.";
                return false;
            }

            if (commit)
            {
                // The stored value is used as-is, not rolled again.
                modifiers.Add(new ModifierRoll { Id = id, Value = value });
                Save(target, data, modifiers);
            }

            message = "The item gained " + definition.DisplayName + ".";
            return true;
        }

        /// <summary>Picks a new modifier the item can receive and does not have yet, weighted; null if none.</summary>
        private static ModifierDefinition PickNewModifier(ItemDrop.ItemData target, List<ModifierRoll> modifiers, string excludedId)
        {
            // Candidates are every catalog modifier the item allows, except excludedId and any id
            // the item already has.
            var candidates = new List<ModifierDefinition>();
            foreach (ModifierDefinition definition in ModifierCatalog.All)
            {
                if (definition.Id != excludedId && definition.IsAllowedOn(target)
                    && !modifiers.Exists(m => m.Id == definition.Id))
                {
                    candidates.Add(definition);
                }
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            float totalWeight = 0f;
            foreach (ModifierDefinition candidate in candidates)
            {
                totalWeight += ModifierCatalog.GetWeight(candidate.Id);
            }

            // When no candidate has positive weight in total, the pick falls back to a uniform
            // choice.
            if (totalWeight <= 0f)
            {
                return candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }

            // Walks the candidates subtracting weights until the remainder goes negative. With
            // weights 1 and 3 the total is 4; a pick of 2.5 becomes 1.5 after the first and -1.5
            // after the second, so the second is chosen.
            float pick = UnityEngine.Random.Range(0f, totalWeight);
            foreach (ModifierDefinition candidate in candidates)
            {
                pick -= ModifierCatalog.GetWeight(candidate.Id);
                if (pick < 0f)
                {
                    return candidate;
                }
            }

            // Reached when the pick is not used up by the loop, such as a float pick equal to the
            // total, so the last candidate is returned.
            return candidates[candidates.Count - 1];
        }

        // ==================== Helpers ====================
        private static string NameOf(string modifierId)
        {
            // Unknown ids fall back to the raw id, so messages still name something.
            return ModifierCatalog.TryGetById(modifierId, out ModifierDefinition definition) ? definition.DisplayName : modifierId;
        }

        private static void Save(ItemDrop.ItemData target, ItemModifierData data, List<ModifierRoll> modifiers)
        {
            // The handler's list replaces the stored array, which is how additions, removals and
            // value changes take effect.
            data.Modifiers = modifiers.ToArray();
            ItemModifierDataStore.Save(target, data);
            // Refreshes the rarity glow for the local player.
            ItemRarityVisuals.RefreshEquippedGlow(Player.m_localPlayer);
        }

        private static void DestroyItem(Player player, ItemDrop.ItemData item)
        {
            // An equipped item is unequipped before it is taken out of the inventory.
            if (item.m_equipped)
            {
                player.UnequipItem(item, false);
            }

            player.GetInventory().RemoveItem(item);
            ItemRarityVisuals.RefreshEquippedGlow(player);
        }

        // Creates a rune item; for a Rune of Valheim the modifier, its value and the category it
        // was extracted from are written into the item's custom data.
        private static ItemDrop.ItemData CreateRuneItem(string runeName, ModifierRoll roll, ModifierItemCategory category)
        {
            // Runes are found by prefix plus name; an unregistered name gives null, and GiveRune
            // then gives nothing.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(RuneGui.RunePrefabPrefix + runeName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                return null;
            }

            // The prefab's template data is cloned and given its own custom data dictionary, so
            // stored values do not land on the shared template.
            ItemDrop.ItemData instance = itemDrop.m_itemData.Clone();
            instance.m_dropPrefab = prefab;
            instance.m_stack = 1;
            instance.m_customData = new Dictionary<string, string>();

            if (roll != null)
            {
                instance.m_customData[ValheimModifierKey] = roll.Id;
                instance.m_customData[ValheimValueKey] = roll.Value.ToString("R", CultureInfo.InvariantCulture);
                instance.m_customData[ValheimCategoryKey] = ((int)category).ToString(CultureInfo.InvariantCulture);
            }

            return instance;
        }

        /// <summary>
        /// Picks a random rune-capable item category and a modifier the item could actually
        /// receive, then drops a Rune of Valheim at the position.
        /// </summary>
        public static void DropRandomValheimRune(Vector3 position)
        {
            // Only these categories can receive a dropped Rune of Valheim.
            var runeCapable = new[]
            {
                ModifierItemCategory.Weapon, ModifierItemCategory.Bow, ModifierItemCategory.Crossbow,
                ModifierItemCategory.MagicWeapon, ModifierItemCategory.Shield, ModifierItemCategory.Armour
            };

            // Only categories with at least one modifier are kept, so the list that the pick
            // below reads is never empty.
            var populated = new List<ModifierItemCategory>();
            foreach (ModifierItemCategory category in runeCapable)
            {
                if (ModifierCatalog.All.Any(d => (d.AllowedItemCategories & category) != 0))
                {
                    populated.Add(category);
                }
            }

            if (populated.Count == 0)
            {
                return;
            }

            ModifierItemCategory chosenCategory = populated[UnityEngine.Random.Range(0, populated.Count)];
            // Never empty, because the chosen category was kept only if some modifier allows it.
            List<ModifierDefinition> applicable = ModifierCatalog.All.Where(d => (d.AllowedItemCategories & chosenCategory) != 0).ToList();
            ModifierDefinition modifier = applicable[UnityEngine.Random.Range(0, applicable.Count)];

            // A dropped rune always holds the modifier's strongest value, not a rolled one.
            ItemDrop.ItemData rune = CreateRuneItem(ValheimRuneName, new ModifierRoll { Id = modifier.Id, Value = modifier.StrongestValue }, chosenCategory);
            if (rune != null)
            {
                ItemDrop.DropItem(rune, 1, position, Quaternion.identity);
            }
        }

        /// <summary>
        /// Category defaults to None for runes that hold no modifier.
        /// </summary>
        private static void GiveRune(Player player, string runeName, ModifierRoll roll, ModifierItemCategory category = ModifierItemCategory.None)
        {
            ItemDrop.ItemData instance = CreateRuneItem(runeName, roll, category);
            if (instance == null)
            {
                return;
            }

            if (!player.GetInventory().AddItem(instance))
            {
                // With a full inventory the rune is dropped one unit in front of the player and
                // one unit up.
                ItemDrop.DropItem(instance, 1, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
        }
    }
}
