/*
 * Drives the item console commands through TestWorld.Run and checks their replies together with
 * what is stored on the item, using ItemModifierDataStore as the single way to read and write
 * rarity and rolls. The tests also check the damage that results, the inventory tooltip, the glow,
 * sparkles and icon outline a rarity adds, and that rarity and rolls carry over when an item is
 * upgraded at a station. Each test starts from TestWorld.NewPlayer, so its loadout is fresh.
 * Helpers either save data directly, which bypasses command checks such as the rarity's modifier
 * limit, or destroy the scratch objects they create.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Runecarved.Tests;

/// <summary>Item rarity and modifier commands, the item tooltip, rarity visuals and upgrading (J2-J5, J8-J10).</summary>
[Collection("World")]
public class ItemCommandTests
{
    /// <summary>
    /// Reply when a command names no slot and the default loadout has more than one supported item
    /// equipped; the first test relies on this to show the slot argument is required.
    /// </summary>
    private const string MultipleItems = "Multiple supported items are equipped. Specify weapon, shield, armour, helmet, chest, legs, or cape.";

    /// <summary>
    /// TestWorld.Run returns one string per output line, so joining them with newlines lets a
    /// one-line reply be compared as a single string.
    /// </summary>
    private static string Say(string line) => string.Join("\n", TestWorld.Run(line));

    /// <summary>
    /// Returns null when nothing is stored, so tests can assert that an item has no rarity data at
    /// all instead of reading empty fields.
    /// </summary>
    private static ItemModifierData Data(ItemDrop.ItemData item) => ItemModifierDataStore.TryLoad(item, out ItemModifierData data) ? data : null;

    /// <summary>
    /// Single throws unless exactly one roll has the id, so a duplicate or missing modifier fails
    /// the test here.
    /// </summary>
    private static float Roll(ItemDrop.ItemData item, string id) => Data(item).Modifiers.Single(m => m.Id == id).Value;

    private static UITooltip Tooltip(ItemDrop.ItemData item)
    {
        // A throwaway game object hosts the UITooltip so the inventory grid can fill in its topic,
        // text and anchor.
        UITooltip tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
        InventoryGui.instance.m_playerGrid.CreateItemTooltip(item, tooltip);
        // The object is destroyed at once so tooltips do not pile up in the scene, and callers
        // read only the fields already set on the returned component.
        Object.DestroyImmediate(tooltip.gameObject);
        return tooltip;
    }

    /// <summary>
    /// Writes straight to the store without the command checks, so a test can build states the
    /// commands refuse, such as more rolls than the rarity allows.
    /// </summary>
    private static void Save(ItemDrop.ItemData item, string rarity, params (string Id, float Value)[] rolls) =>
        ItemModifierDataStore.Save(item, new ItemModifierData { RarityId = rarity, Modifiers = rolls.Select(r => new ModifierRoll { Id = r.Id, Value = r.Value }).ToArray() });

    /// <summary>
    /// Null when the named child or its Light is absent, which lets tests assert that a plain item
    /// carries no glow.
    /// </summary>
    private static Light Glow(Component owner) => owner.transform.Find("RunecarvedRarityGlow")?.GetComponent<Light>();

    private static ParticleSystem Sparkles(GameObject owner) => owner.transform.Find("RunecarvedRarityParticles")?.GetComponent<ParticleSystem>();

    [Fact]
    public void SetRaritySetsTheNamedSlotAndZeroClearsIt()
    {
        // The fresh player has several supported items equipped, including a weapon and a chest
        // piece.
        Player player = TestWorld.NewPlayer();

        // With no slot and several candidates the command refuses rather than picking one.
        Assert.Equal(MultipleItems, Say("set_rarity rare"));
        // The rarity name is matched without regard to case: "RARE" is stored as "rare".
        Assert.Equal("Set equipped item rarity to 'rare'.", Say("set_rarity RARE chest"));
        Assert.Equal("rare", Data(player.m_chestItem).RarityId);
        // Only the named slot changes; the weapon still has nothing stored.
        Assert.Null(Data(player.GetCurrentWeapon()));

        // A modifier is added first so that clearing with 0 has rolls to remove as well as a
        // rarity.
        TestWorld.Run("modifier armour_flat chest");
        Assert.Equal("Cleared rarity and modifiers from the equipped item.", Say("set_rarity 0 chest"));
        Assert.Null(Data(player.m_chestItem));
        // Clearing removes every custom data key, not only the rarity.
        Assert.Empty(player.m_chestItem.m_customData);
    }

    [Fact]
    public void ModifierAddsTheStrongestValueOrOneInTooltipUnits()
    {
        // The starting weapon is a bronze sword whose base slash damage is 35.
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        // Epic allows four modifiers, so both additions below fit.
        TestWorld.Run("set_rarity epic weapon");

        Assert.Equal("Added 'fire_damage' to the equipped item (<color=#ADD8E6>Fire damage:</color> <color=green>+15</color>).", Say("modifier fire_damage weapon"));
        // The value and the slot may come in either order; 25 is 25%.
        Assert.Equal("Added 'base_damage' to the equipped item (<color=#ADD8E6>Base damage:</color> <color=green>+25%</color>).", Say("modifier base_damage weapon 25"));

        // With no value given, fire_damage takes its strongest value, 15.
        Assert.Equal(15f, Roll(sword, "fire_damage"));
        // The 25 typed on the command is stored as the fraction 0.25.
        Assert.Equal(0.25f, Roll(sword, "base_damage"));
        HitData.DamageTypes damage = sword.GetDamage();
        // base_damage scales the slash: 35 × 1.25 = 43.75.
        Assert.Equal(35f * 1.25f, damage.m_slash, 3);
        // fire_damage is added as a flat 15 fire on top of the sword's damage.
        Assert.Equal(15f, damage.m_fire, 3);
    }

    [Fact]
    public void RemoveModifierDropsOnlyThatModifier()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        TestWorld.Run("set_rarity rare weapon");
        TestWorld.Run("modifier fire_damage weapon");
        TestWorld.Run("modifier base_damage 25 weapon");

        // Removing one id leaves the other roll and the rarity untouched.
        Assert.Equal("Removed 'base_damage' from the equipped item.", Say("remove_modifier base_damage weapon"));

        Assert.Equal(new[] { "fire_damage" }, Data(sword).Modifiers.Select(m => m.Id));
        Assert.Equal("rare", Data(sword).RarityId);
        // Without base_damage the slash falls back to the sword's own 35.
        Assert.Equal(35f, sword.GetDamage().m_slash, 3);
        // A second removal of the same id finds nothing and says so.
        Assert.Equal("Equipped item does not have modifier 'base_damage'.", Say("remove_modifier base_damage weapon"));
    }

    // An item saved only in the older single-key JSON form keeps its rolls and Hel mark when it is
    // read and when a command saves it again.
    [Fact]
    public void ItemInTheJsonFormKeepsItsRollsAndHelMarkThroughTheNextSave()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData helmet = player.m_helmetItem;
        // The whole record sits under one key as JSON, with the rarity, rolls and Hel mark
        // together.
        helmet.m_customData = new Dictionary<string, string>
        {
            ["com.drasario.myfirstmod.variant"] = "{\"RarityId\":\"rare\",\"Modifiers\":[{\"Id\":\"armour_flat\",\"Value\":3}],\"HelTouched\":true}"
        };
        // The reader accepts the JSON form directly: the armour_flat roll of 3 and the Hel mark
        // both come back.
        Assert.Equal((3f, true), (Roll(helmet, "armour_flat"), Data(helmet).HelTouched));

        // Adding a modifier makes the command save the item again in the current form.
        TestWorld.Run("modifier health_regen helmet");

        // The new modifier is appended after the old one, so the order of rolls is kept.
        Assert.Equal(new[] { "armour_flat", "health_regen" }, Data(helmet).Modifiers.Select(m => m.Id));
        Assert.Equal((3f, true), (Roll(helmet, "armour_flat"), Data(helmet).HelTouched));
        // Once saved again, the single JSON key is gone, so the item is stored only in the current
        // form.
        Assert.DoesNotContain("com.drasario.myfirstmod.variant", helmet.m_customData.Keys);
    }

    [Fact]
    public void DumpItemDataListsEveryItemWithBaseAndCalculatedDamageAndStoredData()
    {
        Player player = TestWorld.NewPlayer();
        TestWorld.Run("set_rarity epic weapon");
        TestWorld.Run("modifier fire_damage weapon");
        TestWorld.Run("modifier base_damage 25 weapon");

        // The command prints to the console output, which TestWorld.Run returns line by line.
        List<string> output = TestWorld.Run("dump_item_data");

        // The first line counts inventory entries, taken here from the live inventory so the test
        // does not fix the loadout size.
        Assert.Equal("Inventory contains " + player.GetInventory().GetAllItems().Count + " item entries.", output[0]);
        // The equipped sword comes first, with its prefab, localisation token, quality, stack,
        // durability and flags on one line.
        Assert.Equal("Item 0: prefab=SwordBronze, name=$item_swordbronze, quality=1, stack=1, durability=100, worldLevel=0, variant=0, equipped=True, pickedUp=False, crafter= (0)", output[1]);
        // Base damage is the prefab's own; calculated damage applies the rolls: 35 × 1.25 = 43.75
        // slash plus 15 fire.
        Assert.Equal(new[]
        {
            "  Base damage: Slash: 35",
            "  Calculated damage: Slash: 43.75, Fire: 15",
            "  Item data: rarity=epic, version=1",
            "  Modifiers:",
            "    fire_damage = 15",
            "    base_damage = 0.25",
        }, output.Skip(2).Take(6));
        // Each stored field is also listed raw as a custom data key and value.
        Assert.Contains("  Custom data [com.drasario.myfirstmod.variant.rarity] = epic", output);
        // The shield entry is found by its prefix instead of a fixed index, so only what follows
        // it is pinned.
        int shield = output.IndexOf(output.First(l => l.StartsWith("Item 1: prefab=ShieldWood")));
        // An item with nothing stored prints empty damage parts, "<not found>" for item data and
        // "<empty>" for custom data.
        Assert.Equal(new[] { "  Base damage: ", "  Calculated damage: ", "  Item data: <not found>", "  Custom data: <empty>" }, output.Skip(shield + 1).Take(4));
    }

    [Fact]
    public void CommandsPrintUsageForWrongArgumentsAndNameUnknownRaritiesAndModifiers()
    {
        TestWorld.NewPlayer();
        string setHelp = "Sets rarity on an equipped item. Usage: set_rarity <rarity> [slot] (use 0 to clear rarity and modifiers).";
        string modifierHelp = "Adds a modifier to an equipped item at its max value. Usage: modifier <modifier> [value] [slot]. Value uses tooltip units (25 = 25% for percentage modifiers) and may exceed the normal range.";

        // A missing rarity argument prints the usage text.
        Assert.Equal(setHelp, Say("set_rarity"));
        // More than one slot after the rarity is also a usage error, not a slot error.
        Assert.Equal(setHelp, Say("set_rarity rare weapon chest"));
        Assert.Equal(modifierHelp, Say("modifier"));
        // The modifier command takes at most a value and a slot, so a fourth argument prints
        // usage.
        Assert.Equal(modifierHelp, Say("modifier base_damage 25 weapon 3"));
        // Two slot words with no value are refused the same way.
        Assert.Equal(modifierHelp, Say("modifier base_damage weapon chest"));
        Assert.Equal("Removes a modifier from an equipped item. Usage: remove_modifier <modifier> [slot].", Say("remove_modifier base_damage weapon chest"));

        // The rarity is checked before the slot, so a bad rarity is named even with several items equipped.
        Assert.Equal("Invalid rarity 'legendary'. Valid rarities are magic, rare, and epic; use 0 to remove rarity and modifiers.", Say("set_rarity legendary"));
        // An unknown modifier id gets the full list of ids, checked here only by its start and
        // end.
        string unknown = Say("modifier sharpness weapon");
        Assert.StartsWith("Unknown modifier. Available modifiers: base_damage, fire_damage,", unknown);
        Assert.EndsWith("skill_swords.", unknown);
        // remove_modifier checks the id against the same list before looking for an equipped item.
        Assert.Equal(unknown, Say("remove_modifier sharpness"));
    }

    [Fact]
    public void CommandsWithoutALocalPlayerSaySo()
    {
        Player player = TestWorld.NewPlayer();
        // Clearing the local player makes every command bail out before parsing slots or ids.
        Player.m_localPlayer = null;
        try
        {
            Assert.Equal("No local player is available.", Say("set_rarity rare weapon"));
            Assert.Equal("No local player is available.", Say("modifier base_damage"));
            Assert.Equal("No local player is available.", Say("remove_modifier base_damage"));
            Assert.Equal("No local player is available.", Say("dump_item_data"));
        }
        finally
        {
            // The player is restored in finally so later tests in the shared World collection
            // still have one.
            Player.m_localPlayer = player;
        }
    }

    [Fact]
    public void SlotRulesPickExactlyOneSupportedItem()
    {
        Player player = TestWorld.NewPlayer();

        // The slot word is checked against a fixed list, so "hand" is refused outright.
        Assert.Equal("Invalid slot. Use weapon, shield, armour, helmet, chest, legs, cape, bow, crossbow, or magic.", Say("set_rarity rare hand"));
        // "armour" is ambiguous while helmet, chest, legs and cape are all worn.
        Assert.Equal("More than one armour piece is equipped. Specify a specific slot.", Say("set_rarity rare armour"));
        Assert.Equal("No equipped bow was found.", Say("set_rarity rare bow"));
        // "magic_weapon" and "magic" both mean the magic weapon slot here.
        Assert.Equal("No equipped magic weapon was found.", Say("set_rarity rare magic_weapon"));
        // The wooden shield in the left hand is a supported item.
        Assert.Equal("Set equipped item rarity to 'rare'.", Say("set_rarity rare shield"));
        Assert.Equal("rare", Data(player.m_leftItem).RarityId);

        // Unequipping three armour pieces leaves only the chest, so "armour" now resolves to it.
        foreach (ItemDrop.ItemData worn in new[] { player.m_helmetItem, player.m_legItem, player.m_shoulderItem }) player.UnequipItem(worn);
        Assert.Equal("Set equipped item rarity to 'magic'.", Say("set_rarity magic armour"));
        Assert.Equal("magic", Data(player.m_chestItem).RarityId);
        // A named slot that is now empty reports that nothing is equipped there.
        Assert.Equal("No equipped helmet was found.", Say("set_rarity rare helmet"));

        // A bow takes both hands; "weapon" accepts any weapon category.
        ItemDrop.ItemData bow = TestWorld.Item(player, "Bow");
        // The two-handed bow takes the left hand too, so the shield is no longer equipped.
        player.EquipItem(bow);
        Assert.Equal("No equipped shield was found.", Say("set_rarity rare shield"));
        Assert.Equal("No equipped crossbow was found.", Say("set_rarity rare crossbow"));
        Assert.Equal("Set equipped item rarity to 'rare'.", Say("set_rarity rare bow"));
        // "weapon" also finds the bow, so the bow's rare is replaced by epic.
        Assert.Equal("Set equipped item rarity to 'epic'.", Say("set_rarity epic weapon"));
        Assert.Equal("epic", Data(bow).RarityId);

        player.UnequipItem(player.m_chestItem);
        ItemDrop.ItemData staff = TestWorld.Item(player, "StaffFireball");
        // With the chest off and the staff in place of the bow, the staff is the only supported
        // item, so no slot is needed.
        player.EquipItem(staff);
        Assert.Equal("Set equipped item rarity to 'magic'.", Say("set_rarity magic"));
        Assert.Equal("magic", Data(staff).RarityId);

        player.UnequipItem(staff);
        // With no supported item left, both the bare command and the weapon slot report it, each
        // in its own words.
        Assert.Equal("No supported weapon, shield, or armour is equipped.", Say("set_rarity rare"));
        Assert.Equal("No supported weapon is equipped in the weapon slot.", Say("set_rarity rare weapon"));
    }

    [Fact]
    public void ModifierRulesRefuseWrongItemsMissingRarityLimitsAndDuplicates()
    {
        Player player = TestWorld.NewPlayer();

        // Compatibility is checked before rarity: the sword has no rarity, yet the reply is about
        // the item's category.
        Assert.Equal("Modifier 'armour_flat' is not compatible with weapon items.", Say("modifier armour_flat weapon"));
        // On a compatible item with no rarity the reply gives each rarity's limit: Magic 1, Rare
        // 2, Epic 4.
        Assert.Equal("Set a rarity before adding modifiers. Magic allows 1, Rare allows 2, and Epic allows 4 modifiers.", Say("modifier armour_flat chest"));
        Assert.Equal("Equipped item does not have modifier 'armour_flat'.", Say("remove_modifier armour_flat chest"));

        // Magic allows one modifier, so the first addition succeeds and the second below is
        // refused.
        TestWorld.Run("set_rarity magic chest");
        Assert.StartsWith("Added 'armour_flat'", Say("modifier armour_flat chest"));
        Assert.Equal("Magic items can have at most 1 modifier(s).", Say("modifier armour_percent chest"));
        TestWorld.Run("set_rarity rare chest");
        // Raising the rarity to Rare makes room, but the same id is still refused even with a new
        // value.
        Assert.Equal("Equipped item already has modifier 'armour_flat'.", Say("modifier armour_flat 9 chest"));
        Assert.StartsWith("Added 'armour_percent'", Say("modifier armour_percent chest"));
        // Lowering the rarity is refused while the item holds more rolls than the lower rarity
        // allows, and the stored rarity stays Rare.
        Assert.Equal("Cannot set rarity to 'magic': the item has 2 modifiers, but Magic allows at most 1. Remove modifiers first.", Say("set_rarity magic chest"));
        Assert.Equal("rare", Data(player.m_chestItem).RarityId);
        Assert.Equal("Equipped item does not have modifier 'fire_resistance'.", Say("remove_modifier fire_resistance chest"));

        // Parry modifiers suit a round shield but not a tower shield.
        TestWorld.Run("set_rarity rare shield");
        // The round wooden shield accepts a parry modifier.
        Assert.StartsWith("Added 'parry_bonus'", Say("modifier parry_bonus shield"));
        // Equipping a tower shield replaces the wooden one, and the new shield gets its own rarity
        // on the next line.
        player.EquipItem(GameWorld.Give(player, "ShieldWoodTower", 1));
        TestWorld.Run("set_rarity rare shield");
        Assert.Equal("Parry modifiers are not available for tower shields.", Say("modifier parry_bonus shield"));
        // stamina_cost is not offered for any shield.
        Assert.Equal("Modifier 'stamina_cost' is not compatible with shield items.", Say("modifier stamina_cost shield"));
    }

    [Fact]
    public void TooltipShowsRarityTitleModifierLinesAndBackstabTotal()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        TestWorld.Run("set_rarity epic weapon");
        TestWorld.Run("modifier base_damage 25 weapon");
        TestWorld.Run("modifier backstab_bonus weapon");

        // Epic with base_damage 25 and backstab_bonus at its default value.
        UITooltip tooltip = Tooltip(sword);

        // The topic is the localised name followed by the rarity name in the rarity's colour.
        Assert.Equal("Bronze sword <color=purple>(Epic)</color>", tooltip.m_topic);
        Assert.Same(InventoryGui.instance.m_playerGrid.m_tooltipAnchor, tooltip.m_anchor);
        // The text is the item's own tooltip with trailing whitespace trimmed, a blank line, then
        // one line per roll in roll order.
        Assert.Equal(sword.GetTooltip().TrimEnd() + "\n\n"
            + "<color=#ADD8E6>Base damage:</color> <color=green>+25%</color>\n"
            + "<color=#ADD8E6>Backstab bonus:</color> <color=green>+1.5x</color> (total: 5.5x)", tooltip.m_text);
        // The base tooltip part already shows the modified slash, 35 × 1.25 = 43.75.
        Assert.Contains("Damage: Slash: 43.75", tooltip.m_text);
    }

    [Fact]
    public void TooltipMarksOverRangeAndPastLimitLinesShowsParryTotalHelAndRuneOfValheim()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon(), shield = player.m_leftItem, helmet = player.m_helmetItem;

        // With nothing stored, the topic and text are exactly the game's own, with no added lines.
        UITooltip plain = Tooltip(sword);
        Assert.Equal(("Bronze sword", sword.GetTooltip()), (plain.m_topic, plain.m_text));

        // Past the normal range only the value turns purple; a roll past the rarity's limit turns its whole line purple.
        TestWorld.Run("set_rarity magic weapon");
        // 40 is above the 15 that fire_damage gets when no value is given.
        TestWorld.Run("modifier fire_damage 40 weapon");
        // Only the number takes the purple colour; the label keeps its usual colour.
        Assert.EndsWith("<color=#ADD8E6>Fire damage:</color> <color=#9B30FF>+40</color>", Tooltip(sword).m_text);
        // Save bypasses the limit, so a Magic item ends up with two rolls where it allows one.
        Save(sword, "magic", ("fire_damage", 15f), ("frost_damage", 15f));
        // The roll within the limit keeps its normal colours, while the roll past the limit is
        // drawn as one purple line.
        Assert.EndsWith("<color=#ADD8E6>Fire damage:</color> <color=green>+15</color>\n<color=#9B30FF>Frost damage: +15</color>", Tooltip(sword).m_text);

        TestWorld.Run("set_rarity rare shield");
        TestWorld.Run("modifier parry_bonus 0.5 shield");
        // The parry roll shows the total parry multiplier beside it, here 2x.
        Assert.EndsWith("<color=#ADD8E6>Parry bonus:</color> <color=green>+0.5x</color> (total: 2x)", Tooltip(shield).m_text);

        // An item marked by Hel gets a closing purple line even when it has no rolls.
        ItemModifierDataStore.Save(helmet, new ItemModifierData { RarityId = "rare", HelTouched = true });
        Assert.EndsWith("\n\n<color=#9B30FF>Touched by Hel</color>", Tooltip(helmet).m_text);

        // The rune spawns as a world drop at a spot away from the player.
        RuneEffects.DropRandomValheimRune(new Vector3(50f, 0f, 50f));
        // Last picks the newest drop whose name starts with the Valheim rune prefab name, since
        // earlier tests may have left others.
        ItemDrop drop = Engine.FindAll<ItemDrop>().Last(d => d.name.StartsWith("ValreRio_RuneValheim"));
        ItemDrop.ItemData rune = drop.m_itemData;
        // Only the item data is kept; the world object is destroyed.
        Object.Destroy(drop.gameObject);
        UITooltip runeTooltip = Tooltip(rune);
        Assert.Equal(Localization.instance.Localize(rune.m_shared.m_name), runeTooltip.m_topic);
        // A rune's tooltip adds its rune description after a blank line instead of rarity lines.
        Assert.Equal(rune.GetTooltip().TrimEnd() + "\n\n" + RuneEffects.DescribeValheimRune(rune), runeTooltip.m_text);
        Assert.Contains("\n<color=#ADD8E6>Usable on:</color> ", runeTooltip.m_text);
    }

    [Fact]
    public void RareItemsGlowOnTheGroundOutlineTheirIconsAndLightTheirWearer()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        TestWorld.Run("set_rarity epic weapon");
        // The colour used for Epic by the glow, sparkles and outline.
        Color epic = new Color(0.75f, 0.3f, 1f);

        ItemDrop drop = ItemDrop.DropItem(sword, 1, new Vector3(40f, 0f, 40f), Quaternion.identity);
        // One step lets the dropped object gain its rarity visuals.
        Engine.Step();
        Assert.Equal(epic, Glow(drop).color);
        Assert.Equal(epic, Sparkles(drop.gameObject).main.startColor.color);
        // The drop is removed so later frames and tests do not see it.
        Object.Destroy(drop.gameObject);

        InventoryGrid grid = InventoryGui.instance.m_playerGrid;
        // Rebuilding the grid applies or removes the outline on each icon.
        grid.UpdateInventory(player.GetInventory(), player, null);
        List<InventoryElement> elements = grid.GetElements();
        // Elements are stored row by row: for a grid 8 wide, position (2,1) is element 1 × 8 + 2 =
        // 10.
        int index = sword.m_gridPos.y * player.GetInventory().GetWidth() + sword.m_gridPos.x;
        Outline outline = elements[index].m_icon.GetComponent<Outline>();
        Assert.True(outline.enabled);
        Assert.Equal(epic, outline.effectColor);
        // Icons without an Outline count as not outlined, so only the epic sword's icon is marked.
        Assert.All(elements.Where((e, i) => i != index), e => Assert.False(e.m_icon.GetComponent<Outline>()?.enabled ?? false));

        // The wearer's glow is set at once when a rarity item is equipped.
        Assert.Equal(epic, Glow(player).color);
        // Sparkles on the held item's visual instance are only checked after 30 frames.
        Engine.Frames(30);
        Assert.Equal(epic, Sparkles(player.m_visEquipment.m_rightItemInstance).main.startColor.color);
        // The helmet has no rarity, so its visual instance gets no sparkles.
        Assert.Null(Sparkles(player.m_visEquipment.m_helmetItemInstance));
    }

    [Fact]
    public void VisualsFollowEquipUnequipAndRarityChanges()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData bow = TestWorld.Item(player, "Bow");
        // The bow is marked Rare while still in the bag, so equipping it below brings its rarity
        // into play.
        Save(bow, "rare");
        TestWorld.Run("set_rarity magic chest");
        // Magic gives the wearer a green glow.
        Assert.Equal(new Color(0.2f, 1f, 0.35f), Glow(player).color);

        // The highest equipped rank lights the wearer; unequipping takes its light away.
        player.EquipItem(bow);
        // The Rare bow outranks the Magic chest, so the glow turns blue; unequipping the bow
        // returns it to green.
        Assert.Equal(new Color(0.25f, 0.55f, 1f), Glow(player).color);
        player.UnequipItem(bow);
        Assert.Equal(new Color(0.2f, 1f, 0.35f), Glow(player).color);
        player.UnequipItem(player.m_chestItem);
        // With no rarity item worn, the glow object is switched off rather than removed.
        Assert.False(Glow(player).gameObject.activeSelf);

        player.EquipItem(bow);
        // The bow is shown in the left hand, so its sparkles appear on that visual instance after
        // 30 frames.
        Engine.Frames(30);
        Assert.NotNull(Sparkles(player.m_visEquipment.m_leftItemInstance));
        // Clearing the rarity through the command removes the sparkles from the visual, again
        // after 30 frames.
        TestWorld.Run("set_rarity 0 bow");
        Engine.Frames(30);
        Assert.Null(Sparkles(player.m_visEquipment.m_leftItemInstance));

        // A plain drop carries no glow; a cleared icon loses its outline.
        ItemDrop drop = ItemDrop.DropItem(player.m_helmetItem, 1, new Vector3(40f, 0f, 40f), Quaternion.identity);
        // The helmet has no rarity, so after a step its drop has neither glow nor sparkles.
        Engine.Step();
        Assert.Null(Glow(drop));
        Assert.Null(Sparkles(drop.gameObject));
        Object.Destroy(drop.gameObject);

        InventoryGrid grid = InventoryGui.instance.m_playerGrid;
        Save(bow, "rare");
        grid.UpdateInventory(player.GetInventory(), player, null);
        // The same Outline component is kept and checked again after the data is cleared.
        Outline outline = grid.GetElements()[bow.m_gridPos.y * player.GetInventory().GetWidth() + bow.m_gridPos.x].m_icon.GetComponent<Outline>();
        Assert.True(outline.enabled);
        ItemModifierDataStore.Clear(bow);
        grid.UpdateInventory(player.GetInventory(), player, null);
        // Clear on its own, without a command, is enough for the next grid update to turn the
        // outline off.
        Assert.False(outline.enabled);
    }

    [Fact]
    public void UpgradingAtAStationKeepsRarityAndModifiers()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        TestWorld.Run("set_rarity epic weapon");
        // Rolls are 0.25 base_damage and 15 fire_damage, stored before the upgrade.
        TestWorld.Run("modifier base_damage 25 weapon");
        TestWorld.Run("modifier fire_damage weapon");

        InventoryGui.instance.m_craftUpgradeItem = sword;
        // With an upgrade item set, crafting replaces it with a new item one quality higher.
        InventoryGui.instance.DoCrafting(player);

        // The old item data is gone from the inventory, so the checks below read the new one.
        Assert.DoesNotContain(sword, player.GetInventory().GetAllItems());
        ItemDrop.ItemData upgraded = TestWorld.Item(player, "SwordBronze");
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal("epic", Data(upgraded).RarityId);
        // The new item carries the same rarity and rolls.
        Assert.Equal(0.25f, Roll(upgraded, "base_damage"));
        Assert.Equal(15f, Roll(upgraded, "fire_damage"));
        // Quality 2 adds 6 slash, and the roll scales the sum: (35 + 6) × 1.25 = 51.25.
        Assert.Equal((35f + 6f) * 1.25f, upgraded.GetDamage().m_slash, 3);
    }

    [Fact]
    public void UpgradeCarriesNothingForPlainOrUnconsumedItems()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData shield = player.m_leftItem, helmet = player.m_helmetItem;
        try
        {
            // A plain item upgrades plain.
            InventoryGui.instance.m_craftUpgradeItem = shield;
            // The shield has nothing stored, so the upgraded shield has nothing stored either.
            InventoryGui.instance.DoCrafting(player);
            ItemDrop.ItemData upgraded = TestWorld.Item(player, "ShieldWood");
            Assert.Equal(2, upgraded.m_quality);
            Assert.Null(Data(upgraded));

            // An item at its highest quality is not consumed, and nothing is copied.
            helmet.m_quality = helmet.m_shared.m_maxQuality;
            // The helmet is at max quality with an Epic roll saved on it.
            Save(helmet, "epic", ("armour_flat", 6f));
            InventoryGui.instance.m_craftUpgradeItem = helmet;
            InventoryGui.instance.DoCrafting(player);
            // Crafting leaves the same helmet object in place rather than making a new one.
            Assert.Same(helmet, TestWorld.Item(player, "HelmetLeather"));
            // Only the helmet holds data afterwards, so nothing was copied onto another item.
            Assert.Single(player.GetInventory().GetAllItems(), i => ItemModifierDataStore.TryLoad(i, out _));
        }
        finally
        {
            // The upgrade target is cleared in finally so later tests do not craft an upgrade by
            // accident.
            InventoryGui.instance.m_craftUpgradeItem = null;
        }
    }
}
