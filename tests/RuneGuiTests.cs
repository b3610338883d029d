/*
 * Drives the rune window the way a player would, through the hotkey, the inventory button, its
 * item and rune rows and its timed Apply bar, and checks every rune effect by calling
 * RuneEffects.Execute in committing mode. Window helpers find buttons by the text on them and
 * advance the engine a step after each press, so the UI can update. Refuses snapshots the whole
 * inventory and checks it is unchanged after a refusal. Each test closes the window in finally, so
 * later tests in the shared World collection start with it closed and input unblocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Runecarved.Tests;

[Collection("World")]
public class RuneGuiTests
{
    /// <summary>
    /// infoText is a private field, read through reflection from the panel under the front custom
    /// GUI layer.
    /// </summary>
    private static string Info() =>
        ((Text)typeof(RuneGuiPanel).GetField("infoText", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(GUIManager.CustomGUIFront.GetComponentInChildren<RuneGuiPanel>())).text;

    /// <summary>
    /// Matching is by substring, so "Rune of Midgard" finds a row labelled "Rune of Midgard x2";
    /// null when no button matches.
    /// </summary>
    private static Button Find(string label) => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
        .FirstOrDefault(button => button.GetComponentInChildren<Text>().text.Contains(label));

    private static void Click(string label)
    {
        // The step after each press lets the window react before the test reads it.
        Find(label).Press();
        Engine.Step();
    }

    private static void Key(KeyCode key)
    {
        // One step after the key press lets the hotkey handler see it.
        Input.PressKey(key);
        Engine.Step();
    }

    private static ItemModifierData Data(ItemDrop.ItemData item) =>
        ItemModifierDataStore.TryLoad(item, out ItemModifierData data) ? data : new ItemModifierData();

    private static ItemDrop.ItemData With(ItemDrop.ItemData item, string rarity, params (string Id, float Value)[] rolls)
    {
        // Stored straight to the item, so rule checks are bypassed and any rarity and rolls can be
        // set up.
        ItemModifierDataStore.Save(item, new ItemModifierData { RarityId = rarity, Modifiers = rolls.Select(r => new ModifierRoll { Id = r.Id, Value = r.Value }).ToArray() });
        return item;
    }

    private static ItemDrop.ItemData New(Player player, string prefab, string rarity, params (string, float)[] rolls) =>
        With(GameWorld.Give(player, prefab, 1), rarity, rolls);

    private static ItemDrop.ItemData Rune(Player player, string name)
    {
        GameWorld.Give(player, RuneGui.RunePrefabPrefix + name, 1);
        // Giving may add to an existing stack, so the last matching entry is returned.
        return player.GetInventory().GetAllItems().Last(item => item.m_dropPrefab.name == RuneGui.RunePrefabPrefix + name);
    }

    /// <summary>
    /// Stacks are summed, so a rune split over several entries is counted in full.
    /// </summary>
    private static int Count(Player player, string rune) => player.GetInventory().GetAllItems()
        .Where(item => item.m_dropPrefab.name == RuneGui.RunePrefabPrefix + rune).Sum(item => item.m_stack);

    /// <summary>The rune's real (committing) run on the item, as the window's bar ends it.</summary>
    private static string Apply(Player player, ItemDrop.ItemData rune, ItemDrop.ItemData item)
    {
        // The final true commits the effect; on failure the refusal message becomes the assertion
        // text.
        Assert.True(RuneEffects.Execute(player, rune, item, true, out string message), message);
        return message;
    }

    /// <summary>The committing run refuses with the message and leaves the whole inventory as it was.</summary>
    private static void Refuses(Player player, ItemDrop.ItemData rune, ItemDrop.ItemData item, string expected)
    {
        // The snapshot covers prefab name, stack, equipped flag and custom data sorted by key, so
        // any change to any entry shows up.
        string State() => string.Join("|", player.GetInventory().GetAllItems().Select(i =>
            i.m_dropPrefab.name + i.m_stack + i.m_equipped + string.Join(",", i.m_customData.OrderBy(p => p.Key))));
        string before = State();
        Assert.False(RuneEffects.Execute(player, rune, item, true, out string message));
        Assert.Equal(expected, message);
        Assert.Equal(before, State());
    }

    /// <summary>Opens the window, picks the item and rune rows, applies, waits out the bar and closes.</summary>
    private static string Inscribe(string item, string rune)
    {
        RuneGui.Open();
        Click(item);
        Click("Rune of " + rune);
        Click("Apply Rune");
        // 150 frames let the bar finish; the info text is read before closing the window.
        Engine.Frames(150);
        string info = Info();
        RuneGui.Close();
        Engine.Step();
        return info;
    }

    [Fact]
    public void HotkeyOpensWindowWhereApplyInscribesAfterThreeSeconds()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = TestWorld.Item(player, "SwordBronze");
        GameWorld.Give(player, "ValreRio_RuneMidgard", 2);
        try
        {
            // H is the default open key.
            Key(KeyCode.H);
            Assert.True(RuneGui.IsOpen);
            Assert.True(GUIManager.IsInputBlocked);
            // With nothing selected, the info line asks for both an item and a rune.
            Assert.Equal("Select an item and a rune.", Info());
            // Only items that can hold modifiers get rows: the staff is listed, arrows are not.
            Assert.NotNull(Find("Staff of embers"));
            Assert.Null(Find("Wood arrow"));

            Click("Bronze sword (equipped)");
            Click("Rune of Midgard x2");
            // After picking both rows, the info line describes what the rune will do before Apply
            // is pressed.
            Assert.Contains("a normal item to", Info());
            Click("Apply Rune");
            Assert.Equal("Applying rune...", Info());
            // After 146 frames the bar is still running: nothing is stored and Cancel is still
            // offered.
            Engine.Frames(146);
            Assert.Null(Data(sword).RarityId);
            Assert.NotNull(Find("Cancel"));

            // Four more frames finish the bar and commit the rune.
            Engine.Frames(4);
            ItemModifierData data = Data(sword);
            Assert.Equal("magic", data.RarityId);
            string gained = ModifierCatalog.All.Single(d => d.Id == data.Modifiers.Single().Id).DisplayName;
            string message = "The item is now Magic and gained " + gained + ".";
            Assert.Equal(message, Info());
            // The result is shown in the window and also sent to the player as a message.
            Assert.Equal(message, player.GetMessages().Last());
            // One of the two runes is spent, and the rune row's count label updates to x1.
            Assert.Equal(1, Count(player, "Midgard"));
            Assert.NotNull(Find("Rune of Midgard x1"));
            // The item row now shows its new rarity in brackets.
            Assert.NotNull(Find("[Magic]"));
            // A skill-up effect is spawned on the player when the rune lands.
            Assert.NotNull(player.transform.Find("vfx_skillup(Clone)"));
            Assert.Contains(TestWorld.Run("dump_item_data"), line => line.Contains("rarity=magic"));
            UITooltip tooltip = new GameObject("Tooltip").AddComponent<UITooltip>();
            InventoryGui.instance.m_playerGrid.CreateItemTooltip(sword, tooltip);
            Assert.Contains("(Magic)", tooltip.m_topic);
            Assert.Contains(gained, tooltip.m_text);
            UnityEngine.Object.Destroy(tooltip.gameObject);

            // Escape closes the window and releases the input block.
            Key(KeyCode.Escape);
            Assert.False(RuneGui.IsOpen);
            Assert.False(GUIManager.IsInputBlocked);
        }
        finally
        {
            RuneGui.Close();
            Engine.Step();
        }
    }

    [Fact]
    public void InventoryRunesButtonFollowsTheContainerPanelAndOpensTheWindow()
    {
        TestWorld.NewPlayer();
        InventoryGui inventory = InventoryGui.instance;
        var chest = new GameObject("Chest");
        try
        {
            // The runes button sits on the player inventory panel while no container is open.
            Assert.NotNull(inventory.m_player.Find("RunecarvedRuneButton"));
            inventory.Show(chest.AddComponent<Container>());
            Engine.Step();
            // Opening a container moves the button onto the container panel.
            Assert.Null(inventory.m_player.Find("RunecarvedRuneButton"));

            // Pressing the button opens the rune window and hides the inventory at once.
            inventory.m_container.Find("RunecarvedRuneButton").GetComponent<Button>().Press();
            Assert.True(RuneGui.IsOpen);
            Assert.False(InventoryGui.IsVisible());
            Engine.Step();
            // After a step with the inventory hidden, the button is back on the player panel.
            Assert.NotNull(inventory.m_player.Find("RunecarvedRuneButton"));

            Click("Close");
            Assert.False(RuneGui.IsOpen);
            Assert.False(GUIManager.IsInputBlocked);
        }
        finally
        {
            inventory.Hide();
            RuneGui.Close();
            UnityEngine.Object.Destroy(chest);
            Engine.Step();
        }
    }

    [Fact]
    public void HotkeyFollowsConfigAndOpensNotWhileDeadTypingOrInAnotherMenu()
    {
        Player player = TestWorld.NewPlayer();
        // Each setter switches on one state that blocks the hotkey: chat focus, console, menu,
        // text input, store and map.
        var states = new Action<bool>[]
        {
            on => Chat.instance.m_focused = on, on => Console.instance.m_visible = on, on => Menu.m_visible = on,
            on => TextInput.m_visible = on, on => StoreGui.m_visible = on, on => Minimap.m_open = on
        };
        // Binding the same section and key returns the plugin's existing entry, so setting its
        // Value changes the live hotkey.
        ConfigEntry<KeyCode> openKey = Chainloader.ManagerObject.GetComponent<Runecarved>().Config.Bind("Rune GUI", "OpenKey", KeyCode.H, "");
        try
        {
            foreach (Action<bool> state in states)
            {
                // The state is switched off again right after the key press, so each one is
                // checked on its own.
                state(true);
                Key(KeyCode.H);
                state(false);
                Assert.False(RuneGui.IsOpen);
            }

            openKey.Value = KeyCode.K;
            // Once rebound, the old H key does nothing and K opens the window.
            Key(KeyCode.H);
            Assert.False(RuneGui.IsOpen);
            Key(KeyCode.K);
            Assert.True(RuneGui.IsOpen);
            // With a menu open, K closes the rune window instead of leaving it open.
            Menu.m_visible = true;
            Key(KeyCode.K);
            Assert.False(RuneGui.IsOpen);
            Menu.m_visible = false;

            // 1000 damage kills the fresh player, and the hotkey does nothing while dead.
            player.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } }, false, false);
            Assert.True(player.IsDead());
            Key(KeyCode.K);
            Assert.False(RuneGui.IsOpen);
        }
        finally
        {
            // Every blocking state and the key are reset, even if an assertion failed.
            foreach (Action<bool> state in states) state(false);
            openKey.Value = KeyCode.H;
            RuneGui.Close();
            Engine.Step();
        }
    }

    [Fact]
    public void ApplyRefusesInRedAndTheBarStopsOnCancelSelectionVanishedRuneAndEscape()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = TestWorld.Item(player, "SwordBronze");
        // Two gifts of the same rune appear as one row with the summed count x55.
        GameWorld.Give(player, "ValreRio_RuneMidgard", 50);
        GameWorld.Give(player, "ValreRio_RuneMidgard", 5);
        GameWorld.Give(player, "ValreRio_RuneVanaheim", 1);
        try
        {
            RuneGui.Open();
            Engine.Step();
            Assert.NotNull(Find("Rune of Midgard x55"));
            // Apply with nothing selected refuses without starting the bar.
            Click("Apply Rune");
            Assert.Equal("Select an item and a rune first.", Info());

            Click("Bronze sword");
            Click("Rune of Vanaheim");
            Click("Apply Rune");
            // Refusals are drawn in red and leave the Apply button in place.
            Assert.Equal("<color=#E03030>This rune only works on Magic items.</color>", Info());
            Assert.NotNull(Find("Apply Rune"));

            Click("Rune of Midgard");
            Click("Apply Rune");
            // Cancel stops the bar; pressing Apply again and then picking another item also stops
            // it.
            Click("Cancel");
            Click("Apply Rune");
            Click("Wood shield");
            Engine.Frames(200);
            // 200 frames pass with no rune applied, and Apply is back.
            Assert.NotNull(Find("Apply Rune"));

            Click("Apply Rune");
            // Escape during the bar closes the window without committing anything.
            Key(KeyCode.Escape);
            Engine.Frames(200);
            Assert.False(RuneGui.IsOpen);
            Assert.False(GUIManager.IsInputBlocked);
            Assert.Null(Data(sword).RarityId);
            Assert.Null(Data(TestWorld.Item(player, "ShieldWood")).RarityId);
            // None of the cancelled runs used a rune: all 55 remain.
            Assert.Equal(55, Count(player, "Midgard"));

            RuneGui.Open();
            Click("Bronze sword");
            Click("Rune of Midgard");
            Click("Apply Rune");
            // The runes vanish while the bar runs; when it ends, the run is dropped and the
            // selection cleared.
            player.GetInventory().GetAllItems().RemoveAll(item => item.m_dropPrefab.name == "ValreRio_RuneMidgard");
            Engine.Frames(200);
            Assert.Null(Find("Rune of Midgard"));
            Assert.Equal("Select an item and a rune.", Info());
            Assert.Null(Data(sword).RarityId);
            RuneGui.Close();
            Engine.Step();

            GameWorld.Give(player, "ValreRio_RuneMidgard", 1);
            // With no-placement-cost mode on, the rune works but is not used up, so the count
            // stays at 1.
            player.m_noPlacementCost = true;
            Inscribe("Bronze sword", "Midgard");
            Assert.Equal("magic", Data(sword).RarityId);
            Assert.Equal(1, Count(player, "Midgard"));
        }
        finally
        {
            RuneGui.Close();
            Engine.Step();
        }
    }

    [Fact]
    public void LadderRunesRaiseTheRarityAndJotunheimAddsUpToFour()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = TestWorld.Item(player, "SwordBronze");
        // Each rung needs the rarity made by the one before it.
        string[] ladder = { "Midgard", "Vanaheim", "Alfheim", "Jotunheim" };
        foreach (string rune in ladder) GameWorld.Give(player, RuneGui.RunePrefabPrefix + rune, 1);

        Assert.StartsWith("The item is now Magic and gained ", Inscribe("Bronze sword", "Midgard"));
        Assert.StartsWith("The item is now Rare and gained ", Inscribe("Bronze sword", "Vanaheim"));
        Assert.StartsWith("The item is now Epic and gained ", Inscribe("Bronze sword", "Alfheim"));
        // Jotunheim adds a modifier without changing the rarity.
        Assert.StartsWith("The item gained ", Inscribe("Bronze sword", "Jotunheim"));

        ItemModifierData data = Data(sword);
        Assert.Equal("epic", data.RarityId);
        // Distinct ids confirm the four rolls are four different modifiers.
        Assert.Equal(4, data.Modifiers.Select(m => m.Id).Distinct().Count());
        // Each rune in the ladder was used up.
        Assert.All(ladder, rune => Assert.Equal(0, Count(player, rune)));
    }

    [Fact]
    public void LadderRunesRefuseTheWrongRarityAFullItemAndItemsWithoutModifiers()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData plain = TestWorld.Item(player, "SwordBronze");
        ItemDrop.ItemData magic = New(player, "SwordBronze", "magic", ("base_damage", 0.2f));
        // Epic's four rolls leave no room for Jotunheim.
        ItemDrop.ItemData full = New(player, "SwordBronze", "epic", ("base_damage", 0.2f), ("fire_damage", 10f), ("frost_damage", 10f), ("poison_damage", 10f));

        // Each ladder rune checks the rarity its rung needs and refuses with that rarity's name.
        Refuses(player, Rune(player, "Midgard"), magic, "This rune only works on items without a rarity.");
        Refuses(player, Rune(player, "Vanaheim"), plain, "This rune only works on Magic items.");
        Refuses(player, Rune(player, "Alfheim"), magic, "This rune only works on Rare items.");
        Refuses(player, Rune(player, "Jotunheim"), magic, "This rune only works on Epic items.");
        Refuses(player, Rune(player, "Jotunheim"), full, "This item already has the maximum number of modifiers.");
        // An arrow cannot hold modifiers at all, which is checked before the rune's own rules.
        Refuses(player, Rune(player, "Midgard"), TestWorld.Item(player, "ArrowWood"), "This item cannot hold modifiers.");
        // A non-rune item in the rune place is refused as if nothing were selected.
        Refuses(player, plain, magic, "Select a rune and an item.");
    }

    [Fact]
    public void AsgardReplacesOneModifierAndNiflheimRerollsEveryValue()
    {
        Player player = TestWorld.NewPlayer();
        // The starting values 5 and 99 are far outside the normal ranges, so any reroll must
        // change both.
        ItemDrop.ItemData sword = With(TestWorld.Item(player, "SwordBronze"), "rare", ("base_damage", 5f), ("fire_damage", 99f));

        Assert.Equal("The values of all modifiers were rerolled.", Apply(player, Rune(player, "Niflheim"), sword));
        ModifierRoll[] rolled = Data(sword).Modifiers;
        Assert.Equal(2, rolled.Length);
        // Rerolled values land in each modifier's range: 0.1 to 0.3 for base_damage and 5 to 15
        // for fire_damage.
        Assert.InRange(rolled.Single(m => m.Id == "base_damage").Value, 0.1f, 0.3f);
        Assert.InRange(rolled.Single(m => m.Id == "fire_damage").Value, 5f, 15f);

        string message = Apply(player, Rune(player, "Asgard"), sword);
        ModifierRoll[] replaced = Data(sword).Modifiers;
        // Asgard keeps exactly one roll with its id and value unchanged.
        ModifierRoll kept = Assert.Single(replaced, m => rolled.Any(r => r.Id == m.Id && r.Value == m.Value));
        ModifierRoll added = replaced.Single(m => m != kept);
        // The new roll's id is not one the item already had.
        Assert.DoesNotContain(rolled, r => r.Id == added.Id);
        string NameOf(string id) => ModifierCatalog.All.Single(d => d.Id == id).DisplayName;
        // The message names the roll taken out and the one put in, in that order.
        Assert.Equal("Replaced " + NameOf(rolled.Single(r => r.Id != kept.Id).Id) + " with " + NameOf(added.Id) + ".", message);
        Assert.Equal("rare", Data(sword).RarityId);

        ItemDrop.ItemData crossbow = TestWorld.Item(player, "CrossbowArbalest");
        // The crossbow is given every modifier allowed on it at its base value, so Asgard has
        // nothing to swap in.
        With(crossbow, "epic", ModifierCatalog.All.Where(d => d.IsAllowedOn(crossbow)).Select(d => (d.Id, d.BaseValue)).ToArray());
        Refuses(player, Rune(player, "Asgard"), crossbow, "No other modifiers are available for this item.");
        ItemDrop.ItemData bare = New(player, "SwordBronze", "rare");
        Refuses(player, Rune(player, "Asgard"), bare, "This item has no modifiers to remove.");
        Refuses(player, Rune(player, "Niflheim"), bare, "This item has no modifiers to randomize.");
        // An item with rolls but no rarity is treated as having none to reroll.
        Refuses(player, Rune(player, "Niflheim"), New(player, "SwordBronze", null, ("base_damage", 0.2f)), "This item has no modifiers to randomize.");
    }

    [Fact]
    public void HelDestroysStripsGrantsOrBoostsOnceAndOnlyFireRunesTouchTheItemAfter()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData hel = Rune(player, "Hel");
        // Hel needs Epic, so a Rare helmet is refused.
        Refuses(player, hel, With(TestWorld.Item(player, "HelmetLeather"), "rare", ("armour_percent", 0.2f)), "This rune only works on Epic items.");

        var outcomes = new HashSet<string>();
        ItemDrop.ItemData touched = null;
        // Hel picks one of four outcomes; up to 200 fresh helmets are tried until all four have
        // been seen.
        for (int attempt = 0; attempt < 200 && outcomes.Count < 4; attempt++)
        {
            ItemDrop.ItemData helmet = New(player, "HelmetLeather", "epic", ("armour_percent", 0.23f), ("fire_resistance", 0.25f));
            string message = Apply(player, hel, helmet);
            // The second word of each message, such as "claims" or "strips", names the outcome.
            outcomes.Add(message.Split(' ')[1]);
            ItemModifierData data = Data(helmet);
            if (message == "Hel claims the item. It is destroyed.")
            {
                Assert.False(player.GetInventory().ContainsItem(helmet));
                // A claimed helmet is gone, and the last surviving helmet stays as touched.
                continue;
            }
            Assert.True(data.HelTouched);
            Assert.Equal("epic", data.RarityId);
            // Stripping leaves one roll; a grant adds a third.
            if (message.StartsWith("Hel strips ")) Assert.Single(data.Modifiers);
            else if (message.StartsWith("Hel grants a bonus modifier: ")) Assert.Equal(3, data.Modifiers.Length);
            else
            {
                Assert.Equal("Hel strengthens all non-fixed modifiers by 20%.", message);
                // 0.23 raised by 20% is 0.276, which comes back as 0.28, while fire_resistance
                // stays at 0.25.
                Assert.Equal(new[] { 0.25f, 0.28f }, data.Modifiers.Select(m => m.Value).OrderBy(v => v));
            }
            // Only the latest Hel-marked helmet is kept, so the inventory does not fill over many
            // attempts.
            if (touched != null) player.GetInventory().RemoveItem(touched);
            touched = helmet;
        }
        Assert.Equal(new[] { "claims", "grants", "strengthens", "strips" }, outcomes.OrderBy(o => o));

        string refusal = "This item was touched by Hel and can no longer be modified by this rune.";
        // Once marked, the item refuses Hel and Asgard with the same message.
        Refuses(player, hel, touched, refusal);
        Refuses(player, Rune(player, "Asgard"), touched, refusal);
        // Muspelheim still takes a marked Epic item and returns an Alfheim rune.
        Assert.Equal("The item is destroyed and you receive a Rune of Alfheim.", Apply(player, Rune(player, "Muspelheim"), touched));
        Assert.False(player.GetInventory().ContainsItem(touched));
    }

    [Fact]
    public void MuspelheimTradesAnItemForTheRuneOfItsRarity()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData muspelheim = Rune(player, "Muspelheim");
        // An item with no rarity is refused.
        Refuses(player, muspelheim, TestWorld.Item(player, "SwordBronze"), "This rune only works on items of Magic rarity or higher.");

        // Each rarity is traded for the ladder rune that creates it: Magic for Midgard, Rare for
        // Vanaheim, Epic for Alfheim.
        foreach (var (rarity, rune) in new[] { ("magic", "Midgard"), ("rare", "Vanaheim"), ("epic", "Alfheim") })
        {
            ItemDrop.ItemData shield = With(TestWorld.Item(player, "ShieldWood"), rarity);
            Assert.True(shield.m_equipped);
            Assert.Equal("The item is destroyed and you receive a Rune of " + rune + ".", Apply(player, muspelheim, shield));
            Assert.False(player.GetInventory().ContainsItem(shield));
            // Destroying the equipped shield empties the left hand.
            Assert.Null(player.m_leftItem);
            Assert.Equal(1, Count(player, rune));
            // A new shield is equipped so the next round finds one to trade.
            player.EquipItem(GameWorld.Give(player, "ShieldWood", 1));
        }
    }

    [Fact]
    public void NidavellirExtractsAValheimRuneThatAddsItsModifierWhereItFits()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData nidavellir = Rune(player, "Nidavellir");
        // An item with no rolls has nothing to extract.
        Refuses(player, nidavellir, TestWorld.Item(player, "SwordBronze"), "This item has no modifiers to extract.");

        // The source has no rarity, yet its single roll can still be extracted.
        ItemDrop.ItemData source = New(player, "SwordBronze", null, ("base_damage", 0.27f));
        Assert.Equal("The item is destroyed and you receive a Rune of Valheim holding Base damage.", Apply(player, nidavellir, source));
        Assert.False(player.GetInventory().ContainsItem(source));
        ItemDrop.ItemData valheim = TestWorld.Item(player, "ValreRio_RuneValheim");
        // The rune key holds the rune name, the modifier id, the value and the item category
        // number, separated by bars.
        Assert.Equal("Valheim|base_damage|0.27|" + (int)ModifierItemCategory.Weapon, RuneEffects.GetRuneKey(valheim));

        // Refusals come in a set order: category, then the missing rarity, then the rarity's
        // limit, then a duplicate id.
        Refuses(player, valheim, TestWorld.Item(player, "ShieldWood"), "This rune can only be used on weapon items.");
        Refuses(player, valheim, TestWorld.Item(player, "SwordBronze"), "The item needs a rarity first.");
        Refuses(player, valheim, New(player, "SwordBronze", "magic", ("fire_damage", 10f)), "Magic items can have at most 1 modifier(s).");
        Refuses(player, valheim, New(player, "SwordBronze", "rare", ("base_damage", 0.1f)), "The item already has Base damage.");
        // A Valheim rune given fresh carries no key and is refused.
        Refuses(player, Rune(player, "Valheim"), New(player, "SwordBronze", "rare"), "This Rune of Valheim holds no modifier.");

        ItemDrop.ItemData bow = With(TestWorld.Item(player, "Bow"), "magic");
        // A bow is in the weapon category, so it accepts the rune; the extracted value 0.27 comes
        // across unchanged.
        Assert.Equal("The item gained Base damage.", Apply(player, valheim, bow));
        Assert.Equal(0.27f, Data(bow).Modifiers.Single(m => m.Id == "base_damage").Value);

        Apply(player, nidavellir, With(TestWorld.Item(player, "StaffFireball"), "magic", ("aoe_radius", 0.3f)));
        // The new rune is found by its key prefix, since another Valheim rune is already in the
        // bag.
        ItemDrop.ItemData aoe = player.GetInventory().GetAllItems().Single(i => RuneEffects.GetRuneKey(i)?.StartsWith("Valheim|aoe_radius") == true);
        // A shield staff is refused by the modifier's own rule even though its category matches.
        Refuses(player, aoe, With(TestWorld.Item(player, "StaffShield"), "magic"), "Area of effect radius cannot be applied to this item.");
    }
}
