/*
 * Registers five console commands: four inspect or edit the rarity and modifier data on the local
 * player's equipped items, and one spawns an enemy with chosen enemy modifiers. The shared helpers
 * turn an optional slot argument into exactly one equipped item that ModifierCatalog can
 * categorise. The editing commands first check their arguments, then find the item, load its
 * ItemModifierData (or start a new one), change it and save it back through ItemModifierDataStore.
 * A rarity caps how many modifiers an item may hold, so set_rarity has to run before modifier, and
 * a lower rarity is refused while the item holds more modifiers than the new cap allows. Every
 * failure prints a console message and returns before anything is saved or spawned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved
{
    /// <summary>
    /// Holds the helpers shared by the nested command classes; they keep no state of their own
    /// between calls.
    /// </summary>
    internal static class ModCommands
    {
        /// <summary>
        /// Adds one instance of each command class to Jotunn's CommandManager.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new SetRarityCommand());
            CommandManager.Instance.AddConsoleCommand(new ModifierCommand());
            CommandManager.Instance.AddConsoleCommand(new RemoveModifierCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpItemDataCommand());
            CommandManager.Instance.AddConsoleCommand(new SpawnEnemyCommand());
        }

        /// <summary>
        /// Counts the four weapon-like categories as weapons, so the "weapon" slot accepts bows,
        /// crossbows and magic weapons as well as melee weapons, but never Shield or Armour.
        /// </summary>
        private static bool IsWeaponCategory(ModifierItemCategory category)
        {
            return category == ModifierItemCategory.Weapon
                || category == ModifierItemCategory.Bow
                || category == ModifierItemCategory.Crossbow
                || category == ModifierItemCategory.MagicWeapon;
        }

        /// <summary>
        /// Keeps an item only when the catalog gives it a category, and skips it if that same
        /// object is already in the list. This way an item reachable from two slots is counted
        /// once, which matters because the callers require exactly one match.
        /// </summary>
        private static void AddIfSupported(List<ItemDrop.ItemData> items, ItemDrop.ItemData item)
        {
            if (!ModifierCatalog.TryGetItemCategory(item, out _))
            {
                return;
            }

            // Compares by reference, not by value, so two separate items that are otherwise alike
            // still count as two.
            foreach (ItemDrop.ItemData existingItem in items)
            {
                if (ReferenceEquals(existingItem, item))
                {
                    return;
                }
            }

            items.Add(item);
        }

        /// <summary>
        /// Collects the helmet, chest, legs and cape slots in that order. Each slot passes through
        /// AddIfSupported, so only items the catalog categorises are kept.
        /// </summary>
        private static List<ItemDrop.ItemData> GetEquippedArmourItems(Player player)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            AddIfSupported(items, player.m_helmetItem);
            AddIfSupported(items, player.m_chestItem);
            AddIfSupported(items, player.m_legItem);
            AddIfSupported(items, player.m_shoulderItem);
            return items;
        }

        /// <summary>
        /// Builds the candidate list used when no slot is named: the current weapon, then the
        /// left-hand item only if it is a shield, then the armour slots. The caller only checks
        /// whether exactly one candidate results.
        /// </summary>
        private static List<ItemDrop.ItemData> GetSupportedEquippedItems(Player player)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            AddIfSupported(items, player.GetCurrentWeapon());
            // Only a shield is taken from the left hand; any other left-hand item never becomes a
            // slotless candidate.
            if (player.m_leftItem != null && player.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                AddIfSupported(items, player.m_leftItem);
            }

            foreach (ItemDrop.ItemData item in GetEquippedArmourItems(player))
            {
                AddIfSupported(items, item);
            }

            return items;
        }

        /// <summary>
        /// Succeeds only when the list holds exactly one item. Otherwise it prints a message that
        /// tells "none" apart from "several", built from the slot wording, for example "More than
        /// one armour piece is equipped."
        /// </summary>
        private static bool TryGetOneItem(List<ItemDrop.ItemData> items, string slot, out ItemDrop.ItemData item)
        {
            item = null;
            if (items.Count == 1)
            {
                item = items[0];
                return true;
            }

            if (items.Count == 0)
            {
                Console.instance.Print("No equipped " + slot + " was found.");
            }
            else
            {
                Console.instance.Print("More than one " + slot + " is equipped. Specify a specific slot.");
            }

            return false;
        }

        /// <summary>
        /// Adds the item only when it is a shield that the catalog also categorises.
        /// </summary>
        private static void AddIfShield(List<ItemDrop.ItemData> shields, ItemDrop.ItemData item)
        {
            if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                AddIfSupported(shields, item);
            }
        }

        /// <summary>
        /// Turns a slot word into one equipped, supported item. A blank argument means "pick
        /// automatically". The words "weapon", the weapon-kind aliases, "shield" and "armour" each
        /// return from inside the switch. The four single armour slots instead leave the switch
        /// with the item set, and are checked for the Armour category at the end.
        /// </summary>
        private static bool TryGetEquippedItem(string slotArgument, out ItemDrop.ItemData item)
        {
            item = null;
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("No local player is available.");
                return false;
            }

            Player player = Player.m_localPlayer;
            // Without a slot, the call succeeds only when exactly one supported item is equipped.
            // For example, a weapon plus a helmet gives two candidates and asks the user to name a
            // slot.
            if (string.IsNullOrWhiteSpace(slotArgument))
            {
                List<ItemDrop.ItemData> items = GetSupportedEquippedItems(player);
                if (items.Count == 1)
                {
                    item = items[0];
                    return true;
                }

                Console.instance.Print(items.Count == 0
                    ? "No supported weapon, shield, or armour is equipped."
                    : "Multiple supported items are equipped. Specify weapon, shield, armour, helmet, chest, legs, or cape.");
                return false;
            }

            // Trimmed and lowercased, so " Helmet " matches the "helmet" case.
            string slot = slotArgument.Trim().ToLowerInvariant();
            switch (slot)
            {
                // Succeeds for any of the four weapon categories that IsWeaponCategory accepts.
                case "weapon":
                    item = player.GetCurrentWeapon();
                    if (ModifierCatalog.TryGetItemCategory(item, out ModifierItemCategory weaponCategory)
                        && IsWeaponCategory(weaponCategory))
                    {
                        return true;
                    }

                    Console.instance.Print("No supported weapon is equipped in the weapon slot.");
                    return false;
                // These aliases also read the current weapon, but each one requires its own
                // category; "magic" and "magic_weapon" both match MagicWeapon. In the failure
                // message the underscore is replaced, giving "No equipped magic weapon was found."
                case "bow":
                case "crossbow":
                case "magic":
                case "magic_weapon":
                    item = player.GetCurrentWeapon();
                    if (ModifierCatalog.TryGetItemCategory(item, out ModifierItemCategory specificWeaponCategory)
                        && ((slot == "bow" && specificWeaponCategory == ModifierItemCategory.Bow)
                            || (slot == "crossbow" && specificWeaponCategory == ModifierItemCategory.Crossbow)
                            || ((slot == "magic" || slot == "magic_weapon") && specificWeaponCategory == ModifierItemCategory.MagicWeapon)))
                    {
                        return true;
                    }

                    Console.instance.Print("No equipped " + slot.Replace('_', ' ') + " was found.");
                    return false;
                // Both hands are searched for a shield. If the same object is found in both,
                // AddIfSupported keeps it once, so it still counts as a single shield.
                case "shield":
                    List<ItemDrop.ItemData> shields = new List<ItemDrop.ItemData>();
                    AddIfShield(shields, player.m_leftItem);
                    AddIfShield(shields, player.m_rightItem);
                    return TryGetOneItem(shields, "shield", out item);
                // "armour" succeeds only when exactly one of the four armour slots holds a
                // supported item.
                case "armour":
                    return TryGetOneItem(GetEquippedArmourItems(player), "armour piece", out item);
                // The four single armour slots only choose the item here; the category check after
                // the switch decides whether it is accepted.
                case "helmet":
                    item = player.m_helmetItem;
                    break;
                case "chest":
                    item = player.m_chestItem;
                    break;
                case "legs":
                    item = player.m_legItem;
                    break;
                case "cape":
                    item = player.m_shoulderItem;
                    break;
                default:
                    Console.instance.Print("Invalid slot. Use weapon, shield, armour, helmet, chest, legs, cape, bow, crossbow, or magic.");
                    return false;
            }

            // Reached only from helmet, chest, legs or cape. The item must categorise as Armour,
            // otherwise the "No equipped <slot>" message is printed.
            if (ModifierCatalog.TryGetItemCategory(item, out ModifierItemCategory category)
                && category == ModifierItemCategory.Armour)
            {
                return true;
            }

            Console.instance.Print("No equipped " + slot + " was found.");
            return false;
        }

        /// <summary>
        /// Overload for commands whose slot is the last, optional argument. With
        /// requiredArgumentCount 1, ["rare"] gives no slot and ["rare","helmet"] gives "helmet".
        /// Too few or too many arguments return false without printing anything.
        /// </summary>
        private static bool TryGetEquippedItem(string[] args, int requiredArgumentCount, out ItemDrop.ItemData item)
        {
            item = null;
            if (args.Length < requiredArgumentCount || args.Length > requiredArgumentCount + 1)
            {
                return false;
            }

            return TryGetEquippedItem(
                args.Length == requiredArgumentCount ? null : args[requiredArgumentCount],
                out item);
        }

        /// <summary>
        /// Trims the name before the lookup; if the name is unknown, prints every valid command
        /// option.
        /// </summary>
        private static bool TryGetModifierDefinition(string commandName, out ModifierDefinition definition)
        {
            if (ModifierCatalog.TryGetByCommandName(commandName.Trim(), out definition))
            {
                return true;
            }

            Console.instance.Print(
                "Unknown modifier. Available modifiers: "
                + string.Join(", ", ModifierCatalog.GetCommandOptions())
                + ".");
            return false;
        }

        /// <summary>
        /// Counts only non-null entries with a non-blank Id, so [A, null, B] counts as 2. Empty
        /// slots in the array do not count toward the rarity cap, and a null array counts as 0.
        /// </summary>
        private static int GetModifierCount(ModifierRoll[] modifiers)
        {
            if (modifiers == null)
            {
                return 0;
            }

            int count = 0;
            foreach (ModifierRoll modifier in modifiers)
            {
                if (modifier != null && !string.IsNullOrWhiteSpace(modifier.Id))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Console command that spawns a prefab in front of the player and assigns enemy modifiers
        /// to it, either named by the user or rolled at random for bosses.
        /// </summary>
        private sealed class SpawnEnemyCommand : ConsoleCommand
        {
            public override string Name => "spawn_mod";
            public override bool IsCheat => true;
            public override string Help => "Spawns an enemy or boss. Usage: spawn_mod <prefab> [modifier_id] [modifier_id]. Bosses roll random modifiers if none are specified.";

            public override void Run(string[] args)
            {
                // The prefab name is required; with no arguments only the help text is printed.
                if (args.Length < 1)
                {
                    Console.instance.Print(Help);
                    return;
                }

                // The limit enforced here comes from the argument count: one prefab name plus at
                // most two modifier ids. The message shows EnemyModifiers.MaxCommandModifiers.
                if (args.Length > 3)
                {
                    Console.instance.Print(string.Format(
                        "A spawned creature can have at most {0} specified modifiers.",
                        EnemyModifiers.MaxCommandModifiers));
                    return;
                }

                // Modifier ids are checked before the player and scene are needed. The ordinal set
                // catches repeated ids once they have been lowercased.
                var modifiers = new List<EnemyModifierDefinition>();
                var selectedIds = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 1; i < args.Length; i++)
                {
                    // Normalising first means the same id typed in two different cases is caught
                    // as a duplicate below.
                    string id = args[i].Trim().ToLowerInvariant();
                    if (!EnemyModifierCatalog.TryGet(id, out EnemyModifierDefinition definition))
                    {
                        // On an unknown id, the error lists every id in EnemyModifierCatalog.All
                        // so the user can correct the typo.
                        var validIds = new List<string>();
                        foreach (EnemyModifierDefinition candidate in EnemyModifierCatalog.All)
                        {
                            validIds.Add(candidate.Id);
                        }

                        Console.instance.Print(
                            "Unknown enemy modifier '"
                            + args[i]
                            + "'. Valid IDs: "
                            + string.Join(", ", validIds)
                            + ".");
                        return;
                    }

                    if (!selectedIds.Add(id))
                    {
                        Console.instance.Print("Duplicate enemy modifier '" + id + "'. Each modifier must be distinct.");
                        return;
                    }

                    modifiers.Add(definition);
                }

                // Spawning needs both the local player, for the position, and ZNetScene, for the
                // prefab lookup and cleanup.
                if (Player.m_localPlayer == null || ZNetScene.instance == null)
                {
                    Console.instance.Print("A local player and network scene are required to spawn an enemy.");
                    return;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
                if (prefab == null)
                {
                    Console.instance.Print("Unknown prefab '" + args[0] + "'.");
                    return;
                }

                // Rejects prefabs that EnemyModifiers does not accept as eligible enemies before
                // any object is created.
                if (!EnemyModifiers.IsEligiblePrefab(prefab))
                {
                    Console.instance.Print("Prefab '" + args[0] + "' is not an enabled, eligible untamed networked enemy.");
                    return;
                }

                Character prefabCharacter = prefab.GetComponent<Character>();
                bool boss = prefabCharacter.IsBoss();
                // With no ids given, a non-boss only gets the help text, while a boss rolls random
                // modifiers. The rolled ids are added to selectedIds so the final summary lists
                // them.
                if (modifiers.Count == 0)
                {
                    if (!boss)
                    {
                        Console.instance.Print(Help);
                        return;
                    }

                    if (!EnemyModifiers.TryRollBossModifiers(out modifiers))
                    {
                        Console.instance.Print("Could not roll boss modifiers; see the log for details.");
                        return;
                    }

                    foreach (EnemyModifierDefinition modifier in modifiers)
                    {
                        selectedIds.Add(modifier.Id);
                    }
                }

                // Every modifier must be compatible with the prefab. For bosses each modifier
                // group may also appear only once, which HashSet.Add enforces by returning false
                // on a repeat.
                var bossGroups = new HashSet<EnemyModifierGroup>();
                foreach (EnemyModifierDefinition modifier in modifiers)
                {
                    if (!EnemyModifiers.IsCompatible(modifier, prefab))
                    {
                        // The message is more specific only for a non-boss and a modifier that
                        // needs a ranged creature.
                        string reason = modifier.RequiresRanged && !boss
                            ? " requires a prefab in the ranged list"
                            : " is not compatible with this creature";
                        Console.instance.Print("Modifier '" + modifier.Id + "'" + reason + ": '" + args[0] + "'.");
                        return;
                    }

                    if (boss && !bossGroups.Add(modifier.Group))
                    {
                        Console.instance.Print("A boss can have at most one boss modifier and one shared modifier.");
                        return;
                    }
                }

                // Spawns two units ahead of the player and one unit up, with no rotation.
                Transform playerTransform = Player.m_localPlayer.transform;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab,
                    playerTransform.position + playerTransform.forward * 2.0f + Vector3.up,
                    Quaternion.identity);
                ZNetView view = spawned.GetComponent<ZNetView>();
                Character character = spawned.GetComponent<Character>();
                // Flags the new object's ZDO through CheatUtils only when this client owns the
                // view. The flag is the negation of PlayerProfile.s_bypassCheatChecks.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    CheatUtils.SetCheated(view.GetZDO(), !PlayerProfile.s_bypassCheatChecks);
                }

                // If assignment fails, the spawned object is removed again. When another peer owns
                // the view, ownership is claimed first. The object is destroyed only if the view
                // is missing or invalid or this client now owns it; otherwise the enemy is left in
                // the world and the message says so.
                if (!EnemyModifiers.TryAssign(character, modifiers, out string failureReason))
                {
                    if (view != null && view.IsValid() && !view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }

                    if (view == null || !view.IsValid() || view.IsOwner())
                    {
                        ZNetScene.instance.Destroy(spawned);
                        Console.instance.Print(failureReason + " The spawned object was removed.");
                    }
                    else
                    {
                        Console.instance.Print(failureReason + " Could not remove the spawned enemy because ownership could not be claimed.");
                    }

                    return;
                }

                // Bosses are summarised as "boss modifiers". Others show the modifier count as
                // stars, so two ids give "2 star(s)".
                string selectionSummary = boss
                    ? "boss modifiers"
                    : string.Format("{0} star(s)", modifiers.Count);
                Console.instance.Print(
                    "Spawned '" + args[0] + "' with " + selectionSummary + ": "
                    + string.Join(", ", selectedIds) + ".");
            }
        }

        /// <summary>
        /// Console command that sets the rarity id on an equipped item, or clears all stored data
        /// when the rarity is "0".
        /// </summary>
        private sealed class SetRarityCommand : ConsoleCommand
        {
            public override string Name => "set_rarity";
            public override bool IsCheat => true;
            public override string Help => "Sets rarity on an equipped item. Usage: set_rarity <rarity> [slot] (use 0 to clear rarity and modifiers).";

            /// <summary>
            /// Offers the rarity ids as completion options.
            /// </summary>
            public override List<string> CommandOptionList()
            {
                return ItemRarityCatalog.GetCommandOptions();
            }

            public override void Run(string[] args)
            {
                // Accepts one or two arguments: the rarity, then an optional slot.
                if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
                {
                    Console.instance.Print(Help);
                    return;
                }

                if (args.Length > 2)
                {
                    Console.instance.Print(Help);
                    return;
                }

                // "0" skips the catalog lookup, so definition stays null; that path returns before
                // definition is used.
                string id = args[0].Trim().ToLowerInvariant();
                ItemRarityDefinition definition = null;
                if (id != "0" && !ItemRarityCatalog.TryGet(id, out definition))
                {
                    Console.instance.Print("Invalid rarity '" + args[0] + "'. Valid rarities are magic, rare, and epic; use 0 to remove rarity and modifiers.");
                    return;
                }

                // The slot, if any, is args[1].
                if (!TryGetEquippedItem(args, 1, out ItemDrop.ItemData item))
                {
                    return;
                }

                // Clearing removes both the rarity and the modifiers through
                // ItemModifierDataStore.Clear, then refreshes the equipped-item glow.
                if (id == "0")
                {
                    ItemModifierDataStore.Clear(item);
                    ItemRarityVisuals.RefreshEquippedGlow(Player.m_localPlayer);
                    Console.instance.Print("Cleared rarity and modifiers from the equipped item.");
                    return;
                }

                // An item with no stored data starts from a new ItemModifierData; GetModifierCount
                // returns 0 when its Modifiers array is null.
                if (!ItemModifierDataStore.TryLoad(item, out ItemModifierData data))
                {
                    data = new ItemModifierData();
                }

                // Blocks lowering a rarity below the current modifier count. For example, an item
                // with 3 modifiers cannot be set to a rarity whose MaxModifiers is 2.
                int modifierCount = GetModifierCount(data.Modifiers);
                if (modifierCount > definition.MaxModifiers)
                {
                    Console.instance.Print(string.Format(
                        "Cannot set rarity to '{0}': the item has {1} modifiers, but {2} allows at most {3}. Remove modifiers first.",
                        id, modifierCount, definition.DisplayName, definition.MaxModifiers));
                    return;
                }

                // Stores the trimmed, lowercased id rather than the raw argument, then saves the
                // data and refreshes the glow.
                data.RarityId = id;
                ItemModifierDataStore.Save(item, data);
                ItemRarityVisuals.RefreshEquippedGlow(Player.m_localPlayer);
                Console.instance.Print("Set equipped item rarity to '" + data.RarityId + "'.");
            }
        }

        /// <summary>
        /// Console command that appends one modifier to an equipped item, with either a given value
        /// or the modifier's strongest value.
        /// </summary>
        private sealed class ModifierCommand : ConsoleCommand
        {
            public override string Name => "modifier";
            public override bool IsCheat => true;
            public override string Help => "Adds a modifier to an equipped item at its max value. Usage: modifier <modifier> [value] [slot]. Value uses tooltip units (25 = 25% for percentage modifiers) and may exceed the normal range.";

            /// <summary>
            /// Offers the modifier command names as completion options.
            /// </summary>
            public override List<string> CommandOptionList()
            {
                return ModifierCatalog.GetCommandOptions();
            }

            public override void Run(string[] args)
            {
                // Accepts the modifier name plus up to two optional arguments, a value and a slot,
                // in either order.
                if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]) || args.Length > 3)
                {
                    Console.instance.Print(Help);
                    return;
                }

                if (!TryGetModifierDefinition(args[0], out ModifierDefinition definition))
                {
                    return;
                }

                // The first argument that parses as an invariant-culture float becomes the value,
                // converted from tooltip units by FromDisplayValue. The first argument that does
                // not become the value is taken as the slot. So "modifier x helmet 25" and
                // "modifier x 25 helmet" both work, while "modifier x 25 30" takes "30" as the
                // slot, which TryGetEquippedItem then rejects. A third leftover argument prints
                // the help text.
                float? storedValue = null;
                string slotArgument = null;
                for (int i = 1; i < args.Length; i++)
                {
                    if (!storedValue.HasValue
                        && float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedValue))
                    {
                        storedValue = definition.FromDisplayValue(parsedValue);
                    }
                    else if (slotArgument == null)
                    {
                        slotArgument = args[i];
                    }
                    else
                    {
                        Console.instance.Print(Help);
                        return;
                    }
                }

                string modifierId = definition.Id;
                string commandName = definition.CommandName;

                // Uses the string overload because the slot's position among the arguments is not
                // fixed.
                if (!TryGetEquippedItem(slotArgument, out ItemDrop.ItemData item))
                {
                    return;
                }

                // When the definition is not allowed on the item and the item has a category, an
                // error is printed. The tower-shield case gets its own message for parry-only
                // effects; everything else gets the generic category message.
                if (!definition.IsAllowedOn(item)
                    && ModifierCatalog.TryGetItemCategory(item, out ModifierItemCategory itemCategory))
                {
                    if (itemCategory == ModifierItemCategory.Shield
                        && ModifierCatalog.IsTowerShield(item)
                        && ModifierDefinition.IsParryOnlyEffect(definition.EffectType))
                    {
                        Console.instance.Print("Parry modifiers are not available for tower shields.");
                    }
                    else
                    {
                        Console.instance.Print(
                            "Modifier '" + commandName + "' is not compatible with "
                            + ModifierCatalog.GetCategoryDisplayName(itemCategory) + " items.");
                    }
                    return;
                }

                if (!ItemModifierDataStore.TryLoad(item, out ItemModifierData data))
                {
                    data = new ItemModifierData();
                }

                // A null Modifiers array is treated as empty, so the copy below still works.
                ModifierRoll[] existingModifiers = data.Modifiers ?? new ModifierRoll[0];
                foreach (ModifierRoll existingModifier in existingModifiers)
                {
                    // The same modifier id cannot be added twice to one item.
                    if (existingModifier != null && existingModifier.Id == modifierId)
                    {
                        Console.instance.Print("Equipped item already has modifier '" + commandName + "'.");
                        return;
                    }
                }

                // The loaded rarity id must match a catalog rarity; otherwise no modifier can be
                // added, so set_rarity has to run first.
                if (!ItemRarityCatalog.TryGet(data.RarityId, out ItemRarityDefinition rarity))
                {
                    Console.instance.Print("Set a rarity before adding modifiers. Magic allows 1, Rare allows 2, and Epic allows 4 modifiers.");
                    return;
                }

                // The count of non-empty entries must stay below the cap. For example, with
                // MaxModifiers 2 and two modifiers already present, the add is refused.
                int modifierCount = GetModifierCount(existingModifiers);
                if (modifierCount >= rarity.MaxModifiers)
                {
                    Console.instance.Print(string.Format(
                        "{0} items can have at most {1} modifier(s).",
                        rarity.DisplayName, rarity.MaxModifiers));
                    return;
                }

                // Appends by copying into a new array one entry longer, keeping the existing order
                // and any null entries.
                ModifierRoll[] modifiers = new ModifierRoll[existingModifiers.Length + 1];
                existingModifiers.CopyTo(modifiers, 0);
                // Without a typed value, the new modifier uses the definition's StrongestValue.
                modifiers[modifiers.Length - 1] = new ModifierRoll
                {
                    Id = modifierId,
                    Value = storedValue ?? definition.StrongestValue
                };
                data.Modifiers = modifiers;
                ItemModifierDataStore.Save(item, data);
                // Confirms the result by showing the stored value formatted as a tooltip line.
                Console.instance.Print("Added '" + commandName + "' to the equipped item ("
                    + definition.FormatTooltipLine(modifiers[modifiers.Length - 1].Value, false) + ").");
            }
        }

        /// <summary>
        /// Console command that removes a modifier, chosen by command name, from an equipped item.
        /// </summary>
        private sealed class RemoveModifierCommand : ConsoleCommand
        {
            public override string Name => "remove_modifier";
            public override bool IsCheat => true;
            public override string Help => "Removes a modifier from an equipped item. Usage: remove_modifier <modifier> [slot].";

            public override List<string> CommandOptionList()
            {
                return ModifierCatalog.GetCommandOptions();
            }

            public override void Run(string[] args)
            {
                // Accepts the modifier name and an optional slot.
                if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]) || args.Length > 2)
                {
                    Console.instance.Print(Help);
                    return;
                }

                if (!TryGetModifierDefinition(args[0], out ModifierDefinition definition))
                {
                    return;
                }

                string modifierId = definition.Id;
                string commandName = definition.CommandName;

                // The slot, if any, is args[1].
                if (!TryGetEquippedItem(args, 1, out ItemDrop.ItemData item))
                {
                    return;
                }

                // Missing data or an empty modifier list is reported the same way as the modifier
                // being absent.
                if (!ItemModifierDataStore.TryLoad(item, out ItemModifierData data)
                    || data.Modifiers == null
                    || data.Modifiers.Length == 0)
                {
                    Console.instance.Print("Equipped item does not have modifier '" + commandName + "'.");
                    return;
                }

                // Counts the entries that are kept: nulls and entries with other ids. If it equals
                // Length, nothing matched.
                int keptCount = 0;
                foreach (ModifierRoll modifier in data.Modifiers)
                {
                    if (modifier == null || modifier.Id != modifierId)
                    {
                        keptCount++;
                    }
                }

                if (keptCount == data.Modifiers.Length)
                {
                    Console.instance.Print("Equipped item does not have modifier '" + commandName + "'.");
                    return;
                }

                // A second pass copies the kept entries in order. Every entry with the matching id
                // is dropped, so loaded data [A, B, A] with A removed becomes [B]; null entries
                // are kept.
                ModifierRoll[] modifiers = new ModifierRoll[keptCount];
                int index = 0;
                foreach (ModifierRoll modifier in data.Modifiers)
                {
                    if (modifier == null || modifier.Id != modifierId)
                    {
                        modifiers[index++] = modifier;
                    }
                }

                // The shorter array replaces the old one and is saved.
                data.Modifiers = modifiers;
                ItemModifierDataStore.Save(item, data);
                Console.instance.Print("Removed '" + commandName + "' from the equipped item.");
            }
        }

        /// <summary>
        /// Console command that prints every inventory item's fields, damage values, stored
        /// modifier data and raw custom data, for debugging.
        /// </summary>
        private sealed class DumpItemDataCommand : ConsoleCommand
        {
            public override string Name => "dump_item_data";
            public override string Help => "Prints the local player's inventory item data.";

            /// <summary>
            /// Read-only: it prints values and changes nothing.
            /// </summary>
            public override void Run(string[] args)
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    Console.instance.Print("No local player is available.");
                    return;
                }

                // Prints the entry count first, then one block per item, numbered from 0.
                List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
                Console.instance.Print(string.Format("Inventory contains {0} item entries.", items.Count));

                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    ItemDrop.ItemData.SharedData shared = item.m_shared;

                    Console.instance.Print(
                        string.Format(
                            "Item {0}: prefab={1}, ",
                            i,
                            item.m_dropPrefab?.name ?? "<none>")
                        + string.Format(
                            "name={0}, quality={1}, stack={2}, ",
                            shared.m_name,
                            item.m_quality,
                            item.m_stack)
                        + string.Format(
                            "durability={0}, worldLevel={1}, ",
                            item.m_durability,
                            item.m_worldLevel)
                        + string.Format(
                            "variant={0}, equipped={1}, ",
                            item.m_variant,
                            item.m_equipped)
                        + string.Format(
                            "pickedUp={0}, crafter={1} ({2})",
                            item.m_pickedUp,
                            item.m_crafterName,
                            item.m_crafterID));

                    // Shows the shared base damages, then the result of GetDamage for this item,
                    // so the two can be compared.
                    Console.instance.Print("  Base damage: " + shared.m_damages.GetTooltipString());
                    HitData.DamageTypes damage = item.GetDamage();
                    Console.instance.Print("  Calculated damage: " + damage.GetTooltipString());

                    // Prints the rarity id and version when data loads; otherwise prints "<not
                    // found>".
                    if (ItemModifierDataStore.TryLoad(item, out ItemModifierData modifierData))
                    {
                        Console.instance.Print(string.Format(
                            "  Item data: rarity={0}, version={1}",
                            modifierData.RarityId,
                            modifierData.Version));

                        if (modifierData.Modifiers == null || modifierData.Modifiers.Length == 0)
                        {
                            Console.instance.Print("  Modifiers: <none>");
                        }
                        else
                        {
                            Console.instance.Print("  Modifiers:");
                            foreach (ModifierRoll modifier in modifierData.Modifiers)
                            {
                                // Null modifier entries are skipped without any output.
                                if (modifier != null)
                                {
                                    Console.instance.Print(string.Format("    {0} = {1}", modifier.Id, modifier.Value));
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.instance.Print("  Item data: <not found>");
                    }

                    // Dumps every raw custom-data key and value, or "<empty>" when there are none.
                    if (item.m_customData == null || item.m_customData.Count == 0)
                    {
                        Console.instance.Print("  Custom data: <empty>");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> pair in item.m_customData)
                        {
                            Console.instance.Print("  Custom data [" + pair.Key + "] = " + pair.Value);
                        }
                    }
                }
            }
        }
    }
}
