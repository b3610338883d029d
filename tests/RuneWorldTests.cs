/*
 * These tests run the rune items of the Runecarved plugin inside a live test world. They cover the
 * ten rune prefabs, enemy and boss drops with their beam and chime, star and world-rate scaling of
 * drop chances, runes added to new loot chests, the world settings rows that store rates as global
 * keys, and Hildir's rune stock. The private helpers spawn and kill creatures, gather drops near a
 * point, count chime sounds and sample drop lists. Each test restores what it changes (the
 * StarMultiplier value, global keys, the biome override, spawned objects) in a finally block, so
 * the next test in the collection starts from the same world.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and these all change the one shared world,
/// its global keys and the plugin config.
/// </summary>
[Collection("World")]
public class RuneWorldTests
{
    /// <summary>
    /// Prefab names are "ValreRio_Rune" plus one of these suffixes, and display names are "Rune of
    /// " plus one. The tests also use this order for the biome weight lists.
    /// </summary>
    private static readonly string[] RuneNames = { "Asgard", "Midgard", "Vanaheim", "Alfheim", "Jotunheim", "Muspelheim", "Niflheim", "Hel", "Nidavellir", "Valheim" };

    /// <summary>
    /// BepInEx's Bind returns the entry that is already bound for this section and key, so the
    /// default of 3 only applies if nothing has bound it yet. Tests read Value first and write it
    /// back in finally.
    /// </summary>
    private static ConfigEntry<float> StarMultiplier =>
        Chainloader.ManagerObject.GetComponent<Runecarved>().Config.Bind("Rune Drops", "StarMultiplier", 3f);

    /// <summary>
    /// Level 1 is left as spawned. Level 3 is the two-star creature that the drop comments count
    /// stars for.
    /// </summary>
    private static Character SpawnEnemy(string prefab, Vector3 position, int level)
    {
        Character character = TestWorld.Spawn<Character>(prefab, position);
        if (level > 1) character.SetLevel(level);
        return character;
    }

    private static void Kill(Character character)
    {
        // Gives up to five huge hits and stops as soon as the creature is dead. The assert fails
        // the test if it survives them all.
        for (int i = 0; i < 5 && !character.IsDead(); i++) character.Damage(new HitData { m_damage = { m_damage = 1e9f } });
        Assert.True(character.IsDead());
    }

    /// <summary>
    /// Distance ignores height by flattening each drop onto y = 0, so drops that bounce or settle
    /// still count. Test points sit 20 m or more apart, well beyond the 3 m default, so each kill's
    /// drops stay separate.
    /// </summary>
    private static List<ItemDrop> DropsNear(Vector3 point, float range = 3f) =>
        Engine.FindAll<ItemDrop>().Where(d => Vector3.Distance(new Vector3(d.transform.position.x, 0f, d.transform.position.z), point) < range).ToList();

    /// <summary>
    /// A prefix match, so spawned "(Clone)" names and every rune kind are included.
    /// </summary>
    private static List<ItemDrop> Runes(IEnumerable<ItemDrop> drops) => drops.Where(d => d.name.StartsWith("ValreRio_Rune")).ToList();

    /// <summary>
    /// Counts sound effects under a guardstone-activation effect clone that have played at least
    /// once within 3 m. Tests compare counts before and after an event, because older sounds may
    /// still be in the scene.
    /// </summary>
    private static int Chimes(Vector3 near) => Engine.FindAll<ZSFX>().Count(s => s.transform.parent != null && s.transform.parent.name == "sfx_guardstone_activate(Clone)"
        && s.m_playCount > 0 && Vector3.Distance(s.transform.position, near) < 3f);

    private static void Remove(IEnumerable<Component> components)
    {
        // The input is copied to a list first, so destroying objects cannot disturb a query that
        // is still being enumerated. The step afterwards lets the next check see the scene without
        // them.
        foreach (Component component in components.ToList()) ZNetScene.instance.Destroy(component.gameObject);
        Engine.Step();
    }

    /// <summary>How many of n drop lists of the creature hold the rune.</summary>
    private static int RuneRate(Character character, string rune, int n) =>
        Enumerable.Range(0, n).Count(_ => character.GetComponent<CharacterDrop>().GenerateDropList().Any(d => d.Key.name == "ValreRio_Rune" + rune));

    private static void StartWorld(params string[] keys)
    {
        // The throwaway World carries exactly the given starting keys. With none, no rate key is
        // present, which the snap test expects to read as 1x for both rates.
        var world = new World();
        world.m_startingGlobalKeys.AddRange(keys);
        ZoneSystem.instance.SetGlobalKeys(world);
    }

    /// <summary>
    /// Checks each rune prefab for these things: the same object is in ObjectDB and ZNetScene, it
    /// has its display name and a description, stack size is 50 except 1 for Valheim, and it has a
    /// mesh renderer, a glow light and one icon.
    /// </summary>
    [Fact]
    public void RunesAreRegisteredFromRubyWithTextsPlaceholderIconsAndGlow()
    {
        Player player = TestWorld.NewPlayer();
        GameObject ruby = ObjectDB.instance.GetItemPrefab("Ruby");
        foreach (string rune in RuneNames)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("ValreRio_Rune" + rune);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab("ValreRio_Rune" + rune));
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Rune of " + rune, shared.m_name);
            Assert.NotEmpty(shared.m_description);
            Assert.Equal(rune == "Valheim" ? 1 : 50, shared.m_maxStackSize);
            Assert.NotNull(prefab.GetComponent<MeshRenderer>());

            Light glow = prefab.transform.Find("RunecarvedRuneGlow").GetComponent<Light>();
            Texture2D icon = shared.m_icons.Single().texture;
            // The icon's centre pixel (32, 32) has exactly the glow colour, and its corner (0, 0)
            // is fully transparent.
            Assert.Equal(glow.color, icon.GetPixel(32, 32));
            Assert.Equal(Color.clear, icon.GetPixel(0, 0));
        }
        // Ruby keeps its own name and stack size of 50, so building the runes from it leaves the
        // Ruby prefab unchanged.
        Assert.Equal("$item_ruby", ruby.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal(50, ruby.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        Assert.Contains("Removes", ObjectDB.instance.GetItemPrefab("ValreRio_RuneAsgard").GetComponent<ItemDrop>().m_itemData.m_shared.m_description);

        Inventory inventory = player.GetInventory();
        GameWorld.Give(player, "ValreRio_RuneAsgard", 2);
        GameWorld.Give(player, "ValreRio_RuneValheim", 1);
        GameWorld.Give(player, "ValreRio_RuneValheim", 1);
        // Two Asgard runes merge into one slot because the stack size is 50. Two Valheim runes
        // need two slots because its stack size is 1.
        Assert.Single(inventory.GetAllItems(), i => i.m_shared.m_name == "Rune of Asgard");
        Assert.Equal(2, inventory.GetAllItems().Count(i => i.m_shared.m_name == "Rune of Valheim"));
    }

    [Fact]
    public void KilledStarredEnemiesDropRunesWithBeamAndChimeButSummonsAndMeadowsEnemiesDoNot()
    {
        TestWorld.NewPlayer();
        ConfigEntry<float> stars = StarMultiplier;
        float before = stars.Value;
        var troll = new Vector3(300f, 0f, 300f);
        var summon = new Vector3(320f, 0f, 300f);
        var boar = new Vector3(340f, 0f, 300f);
        try
        {
            // Troll (Black Forest, x8) at two stars: Asgard 0.2 * 8 * 20^2 and Midgard 0.1 * 8 * 20^2 are over 100%.
            stars.Value = 20f;
            // The chime count is taken before the kill, so only the chimes the new runes start are
            // measured.
            int chimes = Chimes(troll);
            Kill(SpawnEnemy("Troll", troll, 3));
            Character summoned = SpawnEnemy("Troll", summon, 3);
            // This ZDO flag marks the troll as summoned. Such a troll drops nothing at all, not
            // even its normal loot, as the empty check below shows.
            summoned.GetComponent<ZNetView>().GetZDO().Set("runecarved_summoned_enemy", true);
            Kill(summoned);
            // A three-level boar at multiplier 20 still gives no runes, because Meadows enemies
            // are excluded.
            Kill(SpawnEnemy("Boar", boar, 3));
            Engine.Step();

            List<ItemDrop> runes = Runes(DropsNear(troll));
            // At multiplier 20 both chances pass 100%, so exactly one Asgard and one Midgard drop:
            // no more, no fewer.
            Assert.Equal(new[] { "ValreRio_RuneAsgard(Clone)", "ValreRio_RuneMidgard(Clone)" }, runes.Select(r => r.name).OrderBy(n => n));
            foreach (ItemDrop rune in runes)
            {
                RuneLootBeam beam = rune.GetComponent<RuneLootBeam>();
                Assert.NotNull(beam);
                LineRenderer core = beam.transform.Find("RuneLootBeamCore").GetComponent<LineRenderer>();
                // The core line's far end sits 4 m straight above the rune.
                Assert.Equal(rune.transform.position + Vector3.up * 4f, core.GetPosition(1));
                Assert.NotNull(beam.transform.Find("RuneLootBeamHalo").GetComponent<LineRenderer>());
                Assert.True(beam.transform.Find("RuneLootBeamParticles").GetComponent<ParticleSystem>().isPlaying);
            }
            // One chime per rune, so two runes add exactly two.
            Assert.Equal(chimes + 2, Chimes(troll));
            // The troll's other drops get no beam; only runes do.
            Assert.All(DropsNear(troll).Except(runes), coins => Assert.Null(coins.GetComponent<RuneLootBeam>()));
            Assert.Empty(DropsNear(summon));
            Assert.Empty(Runes(DropsNear(boar)));

            // A rune spawned more than 5 s ago gets its beam when it starts, but no chime.
            GameObject old = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("ValreRio_RuneHel"), troll + Vector3.right, Quaternion.identity);
            // The spawn time is set 6 s back, past the 5 s limit, so this rune counts as old when
            // it starts.
            old.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-6).Ticks);
            chimes = Chimes(troll);
            Engine.Step();
            Assert.NotNull(old.GetComponent<RuneLootBeam>());
            Assert.Equal(chimes, Chimes(troll));
        }
        finally
        {
            stars.Value = before;
            Remove(DropsNear(troll).Concat(DropsNear(summon)).Concat(DropsNear(boar)));
        }
    }

    [Fact]
    public void BossesDropTheirRuneOrARandomRuneOfValheimOncePerPlayerInRange()
    {
        var eikthyr = new Vector3(600f, 0f, 600f);
        var yagluth = new Vector3(600f, 0f, 700f);
        // The local player stands 50 m from each boss. The second player is 50 m off sideways and
        // 30 m up. The far player is over 300 m away. Only the first two count as in range, which
        // gives the stack of 2 below.
        TestWorld.NewPlayer(new Vector3(600f, 0f, 650f));
        Player second = TestWorld.Spawn<Player>("Player", new Vector3(650f, 30f, 650f));
        Player far = TestWorld.Spawn<Player>("Player", new Vector3(900f, 0f, 650f));
        try
        {
            Kill(SpawnEnemy("Eikthyr", eikthyr, 1));
            Kill(SpawnEnemy("GoblinKing", yagluth, 1));
            Engine.Step();

            // Eikthyr gives a single Midgard stack with one rune per player in range.
            ItemDrop midgard = Runes(DropsNear(eikthyr)).Single();
            Assert.Equal("ValreRio_RuneMidgard(Clone)", midgard.name);
            Assert.Equal(2, midgard.m_itemData.m_stack);
            List<ItemDrop> valheim = Runes(DropsNear(yagluth));
            // Valheim runes stack to 1, so two players give two separate drops, each with custom
            // data set.
            Assert.Equal(2, valheim.Count);
            Assert.All(valheim, rune =>
            {
                Assert.Equal("ValreRio_RuneValheim(Clone)", rune.name);
                Assert.NotEmpty(rune.m_itemData.m_customData);
            });

            // With no player in range a boss still drops one rune.
            UnityEngine.Object.Destroy(second.gameObject);
            // With both nearby players gone, only the far one is left, out of range.
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Engine.Step();
            var alone = new Vector3(600f, 0f, 800f);
            Kill(SpawnEnemy("Eikthyr", alone, 1));
            // A boss with no player in range still drops a stack of 1, not 0.
            Assert.Equal(1, Runes(DropsNear(alone)).Single().m_itemData.m_stack);
        }
        finally
        {
            Remove(DropsNear(eikthyr).Concat(DropsNear(yagluth)).Concat(DropsNear(new Vector3(600f, 0f, 800f))));
            UnityEngine.Object.Destroy(far.gameObject);
            Engine.Step();
        }
    }

    [Fact]
    public void StarMultiplierAppliesOncePerStarWithinItsRangeAndWorldRateScalesDrops()
    {
        TestWorld.NewPlayer();
        ConfigEntry<float> stars = StarMultiplier;
        float before = stars.Value;
        Character unstarred = SpawnEnemy("Troll", new Vector3(-300f, 0f, 300f), 1);
        Character oneStar = SpawnEnemy("Troll", new Vector3(-320f, 0f, 300f), 2);
        Character twoStars = SpawnEnemy("Troll", new Vector3(-340f, 0f, 300f), 3);
        // 2000 samples per rate keeps the asserted ranges roughly ±100 wide around the expected
        // counts.
        const int n = 2000;
        try
        {
            // Asgard for a Troll: 0.2% x8, times the multiplier per star.
            stars.Value = 20f;
            // One star: 0.2% x8 = 1.6%, times 20 = 32%, about 640 of 2000. Two stars: 1.6% x20 x20
            // = 640%, so every list holds the rune.
            Assert.InRange(RuneRate(oneStar, "Asgard", n), 540, 740);
            Assert.Equal(n, RuneRate(twoStars, "Asgard", n));

            // Out of range values are held to 1..20: 50 acts as 20, 0 as 1 (no bonus, not no drops).
            stars.Value = 50f;
            // Writing 50 reads back as 20, so the clamp happens on the config value itself.
            Assert.Equal(20f, stars.Value);
            Assert.InRange(RuneRate(oneStar, "Asgard", n), 540, 740);
            stars.Value = 0f;
            Assert.Equal(1f, stars.Value);
            // At 1 the stars add nothing: two stars stay at 1.6%, about 32 of 2000.
            Assert.InRange(RuneRate(twoStars, "Asgard", n), 10, 60);

            // The world's drop rate (1000% = x10) multiplies every chance: 1.6% becomes 16%.
            StartWorld("runecarved_runedroprate 1000");
            // The unstarred troll: 1.6% x10 = 16%, about 320 of 2000.
            Assert.InRange(RuneRate(unstarred, "Asgard", n), 250, 390);
        }
        finally
        {
            stars.Value = before;
            // Putting back the shared world's keys undoes the 1000% drop rate for later tests.
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
            Remove(new Component[] { unstarred, oneStar, twoStars });
        }
    }

    [Fact]
    public void NewLootChestsOutsideTheMeadowsGetRunesAQuarterOfTheTimeTimesTheWorldChestRate()
    {
        TestWorld.NewPlayer();
        // The 100 m square overridden to Black Forest holds the 20 by 20 grid of chests spaced 5 m
        // apart (5000 to 5095). The Meadows chests sit far outside it.
        var forest = new Rect(5000f, 5000f, 100f, 100f);
        var chests = new List<Container>();
        try
        {
            WorldGenerator.instance.SetBiome(forest, Heightmap.Biome.BlackForest);
            // Chest rate 300 is the 3x setting. Below, each chest holds either no runes or three
            // in total.
            StartWorld("runecarved_runechestrate 300");
            for (int i = 0; i < 400; i++) chests.Add(TestWorld.Spawn<Container>("TreasureChest_blackforest", new Vector3(5000f + i % 20 * 5f, 0f, 5000f + i / 20 * 5f)));
            for (int i = 0; i < 100; i++) chests.Add(TestWorld.Spawn<Container>("TreasureChest_meadows", new Vector3(-5000f - i, 0f, 0f)));

            int[] runes = chests.Select(c => c.m_inventory.GetAllItems().Where(i => i.m_shared.m_name.StartsWith("Rune of")).Sum(i => i.m_stack)).ToArray();
            Assert.All(runes, count => Assert.True(count == 0 || count == 3));
            // A quarter of 400 chests is 100; the range allows 60 to 140.
            Assert.InRange(runes.Take(400).Count(count => count == 3), 60, 140);
            Assert.All(runes.Skip(400), count => Assert.Equal(0, count));
            // Every chest still has its coins, so runes are added alongside the chest's own loot.
            Assert.All(chests, c => Assert.Contains(c.m_inventory.GetAllItems(), i => i.m_shared.m_name == "$item_coins"));

            // Black Forest weights: Asgard 0.2, Midgard 0.1, nothing else.
            var kinds = chests.SelectMany(c => c.m_inventory.GetAllItems()).Where(i => i.m_shared.m_name.StartsWith("Rune of")).GroupBy(i => i.m_shared.m_name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
            Assert.Equal(new[] { "Rune of Asgard", "Rune of Midgard" }, kinds.Keys.OrderBy(k => k));
            // Weights 0.2 and 0.1 give Asgard an expected share of 2/3, about 0.67.
            Assert.InRange(kinds["Rune of Asgard"] / (float)kinds.Values.Sum(), 0.55f, 0.78f);
        }
        finally
        {
            // Putting the biome back to Meadows undoes the override for other tests.
            WorldGenerator.instance.SetBiome(forest, Heightmap.Biome.Meadows);
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
            Remove(chests);
        }
    }

    [Fact]
    public void ChestRunePickIsWeightedByTheBiomeChances()
    {
        // The roll is in [0, 1) and is split by each rune's share of the biome total. Black
        // Forest: Asgard 0.2/0.3 covers up to 0.667, so 0.66 is Asgard and 0.67 is Midgard.
        Assert.Equal("Asgard", RuneDrops.SelectChestRune(DropGroup.BlackForest, 0.0));
        Assert.Equal("Asgard", RuneDrops.SelectChestRune(DropGroup.BlackForest, 0.66));
        Assert.Equal("Midgard", RuneDrops.SelectChestRune(DropGroup.BlackForest, 0.67));
        Assert.Equal("Midgard", RuneDrops.SelectChestRune(DropGroup.BlackForest, 0.999));
        // A roll of 1.0 falls past every share and gives null, as does a biome with no weights.
        Assert.Null(RuneDrops.SelectChestRune(DropGroup.BlackForest, 1.0));
        Assert.Null(RuneDrops.SelectChestRune(DropGroup.Meadows, 0.5));
        // Swamp 0.4, 0.2, 0.2, 0, 0, 0.1: the top of the roll lands on Muspelheim past the empty ones.
        Assert.Equal("Vanaheim", RuneDrops.SelectChestRune(DropGroup.Swamp, 0.8));
        Assert.Equal("Muspelheim", RuneDrops.SelectChestRune(DropGroup.Swamp, 0.9999));
        // Mistlands ends with Nidavellir 0.2 and Valheim 0: Valheim never comes from a chest.
        Assert.Equal("Nidavellir", RuneDrops.SelectChestRune(DropGroup.Mistlands, 0.9999));
    }

    /// <summary>
    /// Inactive children are searched too, and Single requires exactly one row with this name.
    /// </summary>
    private static KeySlider Slider(string name) =>
        GameWorld.WorldSettings.m_modifiersRoot.GetComponentsInChildren<KeySlider>(true).Single(s => s.name == name);

    [Fact]
    public void WorldSettingsGainRuneRateRowsThatSaveReadAndStartTheWorldWithTheirKeys()
    {
        TestWorld.NewPlayer();
        ServerOptionsGUI settings = GameWorld.WorldSettings;
        settings.gameObject.SetActive(true);
        KeySlider drop = Slider("RunecarvedRuneDropRate"), chest = Slider("RunecarvedRuneChestRate");
        try
        {
            Transform list = drop.transform.parent.parent;
            // The two rune rows sit between Combat and DeathPenalty. Each row sits 40 units lower
            // than the one before.
            Assert.Equal(new[] { "Combat", "RunecarvedRuneDropRate", "RunecarvedRuneChestRate", "DeathPenalty" }, Enumerable.Range(0, 4).Select(i => list.GetChild(i).name));
            Assert.Equal(new[] { 0f, -40f, -80f, -120f }, Enumerable.Range(0, 4).Select(i => ((RectTransform)list.GetChild(i)).anchoredPosition.y));
            Assert.Equal("Rune Drop Rate", drop.transform.parent.Find("Label").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal(new[] { "Few (1x)", "Normal (3x)", "High (5x)", "Very High (10x)", "Abundant (20x)" }, drop.m_settings.Select(s => s.m_name));
            // The game's own modifier list still has five entries and none of them is a rune
            // slider.
            Assert.Equal(5, ServerOptionsGUI.GetModifiers().Length);
            Assert.DoesNotContain(drop, ServerOptionsGUI.GetModifiers());

            drop.SetValue(drop.m_settings[2].m_modifierValue);
            chest.SetValue(chest.m_settings[2].m_modifierValue);
            // Choosing a preset after moving the rune sliders leaves them at index 2.
            settings.SetPreset(WorldPresets.Hard);
            Assert.Equal(2, drop.GetIndex());
            var world = new World();
            settings.SetKeys(world);
            // Keys store the multiplier as a percentage. The drop slider's index 2 is 5x (500);
            // the chest slider's index 2 is 3x (300), so the two lists differ.
            Assert.Equal(new[] { "runecarved_runechestrate 300", "runecarved_runedroprate 500" }, world.m_startingGlobalKeys.OrderBy(k => k));

            drop.SetValue(drop.m_settings[0].m_modifierValue);
            chest.SetValue(chest.m_settings[0].m_modifierValue);
            settings.ReadKeys(world);
            // Reading keys sets the index back from the stored value and clears the manual flag.
            Assert.Equal((2, 2, false), (drop.GetIndex(), chest.GetIndex(), drop.m_manualSet));
            Assert.Equal("3x", chest.m_nameLabel.text);

            ZoneSystem.instance.SetGlobalKeys(world);
            // Once applied as global keys, the same values come back as multipliers 5 and 3.
            Assert.Equal(5f, RuneDropModifier.Enemy.GetMultiplier());
            Assert.Equal(3f, RuneDropModifier.Chest.GetMultiplier());
        }
        finally
        {
            // Reading an empty world puts both sliders back to index 0, as checked later.
            settings.ReadKeys(new World());
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
        }
    }

    [Fact]
    public void StoredRatesSnapToTheNearestSettingWithTiesToTheLowerOne()
    {
        TestWorld.NewPlayer();
        ServerOptionsGUI settings = GameWorld.WorldSettings;
        settings.gameObject.SetActive(true);
        var world = new World();
        try
        {
            // "many" does not parse, and the upper-case key is still read. 750 ties between 5x and
            // 10x and takes the lower, index 2. Chest 380 is nearest 4x, index 3.
            world.m_startingGlobalKeys.AddRange(new[] { "runecarved_runedroprate many", "RUNECARVED_RUNEDROPRATE 750", "runecarved_runechestrate 380" });
            settings.ReadKeys(world);
            Assert.Equal((2, 3), (Slider("RunecarvedRuneDropRate").GetIndex(), Slider("RunecarvedRuneChestRate").GetIndex()));
            settings.ReadKeys(new World());
            Assert.Equal((0, 0), (Slider("RunecarvedRuneDropRate").GetIndex(), Slider("RunecarvedRuneChestRate").GetIndex()));

            // The drop steps are 1, 3, 5, 10 and 20; the chest steps top out at 4. 250 is nearest
            // 3 for drops but ties 2 and 3 for chests and takes 2. 150 ties 1 and 2 (chest) and
            // takes 1. Huge values take the top step. Negative or unparsable values give 1.
            foreach (var (key, enemy, chestRate) in new[] { ("250", 3f, 2f), ("150", 1f, 1f), ("99999", 20f, 4f), ("-50", 1f, 1f), ("lots", 1f, 1f) })
            {
                StartWorld("runecarved_runedroprate " + key, "runecarved_runechestrate " + key);
                Assert.Equal((enemy, chestRate), (RuneDropModifier.Enemy.GetMultiplier(), RuneDropModifier.Chest.GetMultiplier()));
            }
            StartWorld();
            Assert.Equal((1f, 1f), (RuneDropModifier.Enemy.GetMultiplier(), RuneDropModifier.Chest.GetMultiplier()));
        }
        finally
        {
            settings.ReadKeys(new World());
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
        }
    }

    /// <summary>
    /// Pairs each available item's prefab name with its price, in the order the trader lists them.
    /// </summary>
    private static List<(string, int)> Wares(Trader trader) =>
        trader.GetAvailableItems().Select(t => (t.m_prefab.name, t.m_price)).ToList();

    [Fact]
    public void HildirSellsEightRunesTheLaterOnesOnceHerChestKeysAreSet()
    {
        TestWorld.NewPlayer();
        Trader hildir = TestWorld.Spawn<Trader>("Hildir", new Vector3(0f, 0f, 40f));
        try
        {
            // With no keys, only her mead and the two 500 runes are offered.
            Assert.Equal(new[] { ("MeadHealthMedium", 50), ("ValreRio_RuneAsgard", 500), ("ValreRio_RuneMidgard", 500) }, Wares(hildir));
            ZoneSystem.instance.SetGlobalKey("Hildir1");
            Assert.Equal(new[] { ("ValreRio_RuneVanaheim", 1000), ("ValreRio_RuneMuspelheim", 1000) }, Wares(hildir).Skip(3));
            ZoneSystem.instance.SetGlobalKey("Hildir2");
            ZoneSystem.instance.SetGlobalKey("Hildir3");
            Assert.Equal(new[] { ("ValreRio_RuneAlfheim", 1500), ("ValreRio_RuneNiflheim", 1500), ("ValreRio_RuneJotunheim", 2000), ("ValreRio_RuneNidavellir", 2000) }, Wares(hildir).Skip(5));
            // Her original item plus eight runes, listed more than once without duplicates. A
            // newly spawned Hildir, never listed, still has just her one item.
            Assert.Equal(9, hildir.m_items.Count);
            Assert.Single(TestWorld.Spawn<Trader>("Hildir", Vector3.zero).m_items);
        }
        finally
        {
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
            Remove(Engine.FindAll<Trader>());
        }
    }

    [Fact]
    public void TraderTakesTheFirstChestUseItemWithAKeyAndOnlyHildirSellsRunes()
    {
        TestWorld.NewPlayer();
        // Same prefab, but renamed away from Hildir below, so only the name separates it from her.
        Trader hildir = TestWorld.Spawn<Trader>("Hildir", new Vector3(0f, 0f, 40f));
        Trader other = TestWorld.Spawn<Trader>("Hildir", new Vector3(0f, 0f, 50f));
        other.gameObject.name = "Haldor(Clone)";
        // An ItemDrop object whose name matches a chest only if case is ignored.
        var upper = new GameObject("CHEST_HILDIR1", typeof(ItemDrop));
        try
        {
            // Chest 1 by another case, first without a key; chest 2 with its own key; no chest 3.
            hildir.m_useItems = new List<Trader.TraderUseItem>
            {
                new Trader.TraderUseItem { m_prefab = upper.GetComponent<ItemDrop>(), m_setsGlobalKey = "" },
                new Trader.TraderUseItem { m_prefab = upper.GetComponent<ItemDrop>(), m_setsGlobalKey = "FirstChest" },
                new Trader.TraderUseItem { m_prefab = ObjectDB.instance.GetItemPrefab("chest_hildir2").GetComponent<ItemDrop>(), m_setsGlobalKey = "SecondChest" }
            };
            foreach (string key in new[] { "FirstChest", "SecondChest", "Hildir1", "Hildir2", "Hildir3" }) ZoneSystem.instance.SetGlobalKey(key);

            Assert.Equal(new[] { "ValreRio_RuneAsgard", "ValreRio_RuneMidgard", "ValreRio_RuneVanaheim", "ValreRio_RuneMuspelheim", "ValreRio_RuneAlfheim", "ValreRio_RuneNiflheim" },
                Wares(hildir).Skip(1).Select(w => w.Item1));
            // Rune requirements come from the chest use items. The first matching entry that has a
            // key wins, so the keyless one is skipped and chest 2 supplies its own key. No chest 3
            // entry exists, so Jotunheim and Nidavellir are not offered even with Hildir3 set.
            Assert.Equal(new[] { "FirstChest", "FirstChest", "SecondChest", "SecondChest" }, hildir.m_items.Skip(3).Select(t => t.m_requiredGlobalKey));
            // The renamed trader keeps only its original mead.
            Assert.Equal(new[] { "MeadHealthMedium" }, Wares(other).Select(w => w.Item1));
        }
        finally
        {
            ZoneSystem.instance.SetGlobalKeys(GameWorld.World);
            UnityEngine.Object.Destroy(upper);
            Remove(Engine.FindAll<Trader>());
        }
    }
}
