/*
 * Integration tests drive a live test world to check how enemies gain modifiers, and how those
 * modifiers show up in the console, the HUD and particle effects. Starred spawns and direct level
 * writes show that the roll gives one modifier per star and stores it in the creature's ZDO. The
 * spawn_mod console command is run through the real console, and its printed output is compared
 * with the set of characters before and after the command. Tab completion is exercised through the
 * console's input field. Tests that change config values, the local player or the graphics device
 * put them back in finally blocks, because every class in the World collection shares one world.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Runecarved.Tests;

/// <summary>J6, J7, J16, J19, J20: enemy modifier rolls, spawn_mod and its completion, the enemy HUD and particles.</summary>
[Collection("World")]
public class EnemyModifierRollTests
{
    /// <summary>
    /// ZDO string key where a creature's roll is saved; a saved value holds a prefix, a colon and
    /// comma-separated modifier ids.
    /// </summary>
    private const string DataKey = "com.drasario.runecarved.enemy_modifiers";
    /// <summary>
    /// Shared spawn point kept apart from the near points such as (0,0,10) that the HUD tests use.
    /// </summary>
    private static readonly Vector3 Far = new Vector3(500f, 0f, 500f);

    private static ZDO Zdo(Character character) => character.GetComponent<ZNetView>().GetZDO();

    private static string[] Ids(Character character) => EnemyModifiers.GetModifiers(character).Select(m => m.Id).ToArray();

    /// <summary>
    /// Spawns the creature first and only then sets its level, so the roll happens through the
    /// normal level change and not at spawn time.
    /// </summary>
    private static Character Starred(string prefab, int level, Vector3 position)
    {
        Character character = TestWorld.Spawn<Character>(prefab, position);
        character.SetLevel(level);
        return character;
    }

    /// <summary>Runs a spawn_mod line; returns what it printed and the creature it left, if any.</summary>
    private static (string Output, Character Spawned) SpawnMod(string line)
    {
        // Snapshot of every character before the command, so the one new character can be picked
        // out afterwards; null means nothing was spawned.
        var before = new HashSet<Character>(Character.GetAllCharacters());
        string output = string.Join("\n", TestWorld.Run(line));
        // One step runs before the comparison so that a spawn made by the command is counted.
        Engine.Step();
        return (output, Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c)));
    }

    /// <summary>
    /// BepInEx's Bind returns the plugin's existing entry when the section and key are already
    /// bound, so the value given here only matters if the key is new.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string section, string key, T value) =>
        Chainloader.ManagerObject.GetComponent<Runecarved>().Config.Bind(section, key, value, "");

    private static string Tab(string text)
    {
        // Completion acts on the input field's text; the options it finds are read back from the
        // search text.
        Console.instance.m_input.text = text;
        Console.instance.OnTab();
        return Console.instance.m_search.text;
    }

    [Fact]
    public void StarredAllowedCreatureSpawnedTheGameWayRollsOneModifierPerStarIntoItsZdo()
    {
        TestWorld.NewPlayer();
        Character greydwarf = TestWorld.Spawn<Character>("Greydwarf", Far);
        Assert.Empty(Ids(greydwarf));

        // Level 3 means 2 stars, so 2 modifiers are expected; the level alone brings the roll,
        // with no further call.
        greydwarf.SetLevel(3);

        Assert.Equal(3, Zdo(greydwarf).GetInt(ZDOVars.s_level));
        IReadOnlyList<EnemyModifierDefinition> rolled = EnemyModifiers.GetModifiers(greydwarf);
        Assert.Equal(2, rolled.Count);
        Assert.All(rolled, m => Assert.False(m.Group == EnemyModifierGroup.Boss || m.RequiresRanged));
        // Three frames later the ids are unchanged, so a finished roll is not drawn again.
        Engine.Frames(3);
        Assert.Equal(rolled.Select(m => m.Id), Ids(greydwarf));
    }

    [Fact]
    public void RollsFollowStarsBossGroupsAllowlistTamingAndSavedData()
    {
        TestWorld.NewPlayer();
        // A level written straight into the ZDO is rolled for on the next fixed update.
        Character greydwarf = TestWorld.Spawn<Character>("Greydwarf", Far);
        // Writing level 2 straight into the ZDO skips SetLevel, and after one step there is 1 star
        // and so 1 modifier.
        Zdo(greydwarf).Set(ZDOVars.s_level, 2);
        Engine.Step();
        Assert.Single(Ids(greydwarf));

        // An existing roll is only topped up.
        greydwarf.SetLevel(3);
        // Level 3 adds one modifier to the one already there, and level 4 then brings the count to
        // 3 while keeping the first id.
        Assert.Equal(2, Ids(greydwarf).Length);
        string first = Ids(greydwarf)[0];
        greydwarf.SetLevel(4);
        Assert.Contains(first, Ids(greydwarf));
        Assert.Equal(3, Ids(greydwarf).Length);

        // A boss rolls one boss and one shared modifier on waking, without stars.
        Character boss = TestWorld.Spawn<Character>("Eikthyr", Far + Vector3.right * 20f);
        // Sorting by group gives Shared before Boss, so this checks exactly one modifier from each
        // group.
        Assert.Equal(new[] { EnemyModifierGroup.Shared, EnemyModifierGroup.Boss }, EnemyModifiers.GetModifiers(boss).Select(m => m.Group).OrderBy(g => g));

        // Not on the allowlist (Greyling is off by default), tamed, or with unknown saved ids: no roll.
        Assert.Empty(Ids(Starred("Greyling", 3, Far)));
        Character tamed = TestWorld.Spawn<Character>("Greydwarf_Elite", Far);
        tamed.SetTamed(true);
        tamed.SetLevel(3);
        // A tamed creature never gets the data key, even after a level change.
        Assert.False(Zdo(tamed).GetString(DataKey, out _));
        Character saved = TestWorld.Spawn<Character>("Troll", Far);
        Zdo(saved).Set(DataKey, "1:fire_infusion,bogus");
        saved.SetLevel(3);
        // Saved data wins over a fresh roll: the stored string stays as it is, and only the id
        // that is known comes back from GetModifiers.
        Assert.Equal("1:fire_infusion,bogus", Zdo(saved).GetString(DataKey));
        Assert.Equal(new[] { "fire_infusion" }, Ids(saved));
    }

    [Fact]
    public void AllowlistAndRangedListConfigDecideWhoRollsAndWhoTakesVolley()
    {
        TestWorld.NewPlayer();
        ConfigEntry<bool> troll = Entry("Enemy Modifiers - Black Forest", "Troll", true);
        ConfigEntry<string> ranged = Entry("Enemy Modifiers", "RangedPrefabs", "");
        (bool trollBefore, string rangedBefore) = (troll.Value, ranged.Value);
        try
        {
            troll.Value = false;
            // With the Troll allowlist entry off, spawn_mod refuses the prefab and a starred Troll
            // gets no roll.
            Assert.Contains("Prefab 'Troll' is not an enabled", SpawnMod("spawn_mod Troll armored").Output);
            Assert.Empty(Ids(Starred("Troll", 3, Far)));

            // The list mixes lowercase, a blank entry and spaces, yet Troll then counts as ranged
            // and volley is accepted.
            ranged.Value = "troll, ,Greydwarf";
            troll.Value = true;
            // One named modifier gives 1 star.
            Assert.Equal("Spawned 'Troll' with 1 star(s): volley.", SpawnMod("spawn_mod Troll volley").Output);
            ranged.Value = "";
            // Once the list is empty again, even Draugr_Ranged is refused for quickshot.
            Assert.Contains("requires a prefab in the ranged list", SpawnMod("spawn_mod Draugr_Ranged quickshot").Output);
        }
        finally
        {
            troll.Value = trollBefore;
            ranged.Value = rangedBefore;
        }
    }

    [Fact]
    public void SpawnModSpawnsInFrontMarksCheatedAssignsAndSetsStars()
    {
        Player player = TestWorld.NewPlayer();

        (string output, Character troll) = SpawnMod("spawn_mod Troll fire_infusion ARMORED");

        Assert.Equal("Spawned 'Troll' with 2 star(s): fire_infusion, armored.", output);
        // The spawn point is two units in front of the player and one unit up.
        Assert.Equal(player.transform.position + player.transform.forward * 2f + Vector3.up, troll.transform.position);
        Assert.Equal("Troll(Clone)", troll.name);
        // Two modifiers mean 2 stars, so the level is 3; the ids keep the order typed, and ARMORED
        // matches whatever its case.
        Assert.Equal(3, troll.GetLevel());
        Assert.True(CheatUtils.IsCheated(Zdo(troll)));
        Assert.Equal(new[] { "fire_infusion", "armored" }, Ids(troll));

        (output, Character eikthyr) = SpawnMod("spawn_mod Eikthyr");
        Assert.StartsWith("Spawned 'Eikthyr' with boss modifiers: ", output);
        Assert.Equal(2, Ids(eikthyr).Length);
        // A boss with no modifiers named still gets two boss modifiers and keeps level 1.
        Assert.Equal(1, eikthyr.GetLevel());
    }

    [Fact]
    public void SpawnModRefusalsPrintTheirOwnMessageAndLeaveNoCreature()
    {
        TestWorld.NewPlayer();
        string help = TestWorld.Run("spawn_mod").Single();
        Assert.StartsWith("Spawns an enemy or boss. Usage: spawn_mod <prefab>", help);
        // Each line must print exactly this message and leave no new creature; a bare prefab
        // prints the help text.
        var refusals = new Dictionary<string, string>
        {
            ["spawn_mod Troll"] = help,
            ["spawn_mod Troll armored fleeting regrowth"] = "A spawned creature can have at most 2 specified modifiers.",
            ["spawn_mod Troll fire_infusion fire_infusion"] = "Duplicate enemy modifier 'fire_infusion'. Each modifier must be distinct.",
            ["spawn_mod Troll guarded"] = "Modifier 'guarded' is not compatible with this creature: 'Troll'.",
            ["spawn_mod Troll volley"] = "Modifier 'volley' requires a prefab in the ranged list: 'Troll'.",
            ["spawn_mod Eikthyr volley"] = "Modifier 'volley' is not compatible with this creature: 'Eikthyr'.",
            ["spawn_mod Eikthyr guarded binding"] = "A boss can have at most one boss modifier and one shared modifier.",
            ["spawn_mod Boar fire_infusion"] = "Prefab 'Boar' is not an enabled, eligible untamed networked enemy.",
            ["spawn_mod Nothing armored"] = "Unknown prefab 'Nothing'.",
        };
        foreach (var (line, message) in refusals)
        {
            (string output, Character spawned) = SpawnMod(line);
            Assert.Equal(message, output);
            Assert.Null(spawned);
        }
        // The message begins with the list of valid ids, so only its opening is checked.
        Assert.StartsWith("Unknown enemy modifier 'bogus'. Valid IDs: fire_infusion, ", SpawnMod("spawn_mod Troll bogus").Output);

        Player local = Player.m_localPlayer;
        Player.m_localPlayer = null;
        try
        {
            // Without a local player the command is refused before anything spawns.
            Assert.Equal("A local player and network scene are required to spawn an enemy.", SpawnMod("spawn_mod Troll armored").Output);
            // An unknown modifier is still reported with no player present, so modifier checks
            // come before the player check.
            Assert.StartsWith("Unknown enemy modifier", SpawnMod("spawn_mod Troll bogus").Output);
        }
        finally
        {
            Player.m_localPlayer = local;
        }
    }

    [Fact]
    public void TabAfterSpawnModCompletesAnEligiblePrefabName()
    {
        TestWorld.NewPlayer();

        // A single match fills in the whole command line.
        Assert.Equal("Troll", Tab("spawn_mod Tro"));
        Assert.Equal("spawn_mod Troll", Console.instance.m_input.text);
    }

    [Fact]
    public void CompletionOffersPrefabsThenCompatibleModifiersByPosition()
    {
        TestWorld.NewPlayer();
        // Options come back joined by two spaces.
        string[] prefabs = Tab("spawn_mod ").Split("  ");
        Assert.Contains("Greydwarf_Elite", prefabs);
        Assert.Contains("Eikthyr", prefabs);
        // None of these names is offered for completion.
        Assert.Empty(prefabs.Intersect(new[] { "Greyling", "Boar", "Skeleton_Friendly", "Player", "Hildir" }));
        string troll = Tab("spawn_mod Troll ");
        // Only modifiers compatible with Troll are offered, so guarded is left out.
        Assert.StartsWith("fire_infusion", troll);
        Assert.DoesNotContain("guarded", troll);
        // volley needs the ranged list, which is empty by default, so this prefix matches nothing
        // for Troll.
        Assert.Equal("", Tab("spawn_mod Troll vol"));
        // The position decides what is completed: the third word is offered modifiers that suit
        // Draugr_Ranged.
        Assert.Equal("quickshot", Tab("spawn_mod Draugr_Ranged fire_infusion qu"));
        Assert.Equal("spawn_mod Draugr_Ranged fire_infusion quickshot", Console.instance.m_input.text);
        // A boss: after a boss modifier only shared ones, and never the one already named.
        string boss = Tab("spawn_mod Eikthyr guarded ");
        Assert.StartsWith("fire_ward", boss);
        Assert.DoesNotContain("guarded", boss);
        Assert.DoesNotContain("binding", boss);
        Assert.DoesNotContain("infusion", boss);
        // After the shared fire_ward, the boss modifier sentry still completes while lightning_w
        // finds nothing.
        Assert.Equal("sentry", Tab("spawn_mod Eikthyr fire_ward se"));
        Assert.Equal("", Tab("spawn_mod Eikthyr fire_ward lightning_w"));
        // An unknown prefab: every non-boss modifier; a fourth word: nothing.
        Assert.StartsWith("fire_infusion", Tab("spawn_mod Nobody "));
        // guarded is not among the non-boss modifiers offered for an unknown prefab.
        Assert.Equal("", Tab("spawn_mod Nobody gu"));
        Assert.Equal("", Tab("spawn_mod Troll armored fleeting "));

        // The caret mid-line: the text stays.
        Console.instance.m_input.text = "spawn_mod Tro";
        // With the caret at 11, inside "Tro", completion leaves the line as it is.
        Console.instance.m_input.caretPosition = 11;
        Console.instance.OnTab();
        Assert.Equal("spawn_mod Tro", Console.instance.m_input.text);
        // The bare command name is the game's own completion.
        Tab("spawn_m");
        Assert.Equal("spawn_mod", Console.instance.m_input.text);
    }

    [Fact]
    public void EnemyHudShowsALocalizedLabelPerModifierOfAStarredEnemy()
    {
        TestWorld.NewPlayer();
        Character greydwarf = Starred("Greydwarf", 3, new Vector3(0f, 0f, 10f));
        Engine.Step();

        Transform health = EnemyHud.instance.GetHud(greydwarf).transform.Find("Health");
        // Each modifier gets a numbered label row under Health, holding its display name in roll
        // order.
        Assert.Equal(EnemyModifiers.GetModifiers(greydwarf).Select(m => m.DisplayName),
            new[] { 0, 1 }.Select(row => health.Find("RunecarvedEnemyModifiers" + row).GetComponent<TextMeshProUGUI>().text));
    }

    [Fact]
    public void HudStacksStarsAddsExtraStarsOnlyForModifiedEnemiesAndCentresBossLabels()
    {
        TestWorld.NewPlayer();
        Character troll = SpawnMod("spawn_mod Troll fire_infusion armored").Spawned;
        Character plain = Starred("Greyling", 3, new Vector3(0f, 0f, 10f));
        Engine.Step();
        Transform gui = EnemyHud.instance.GetHud(troll).transform;
        // An enemy without modifiers gets no label rows.
        Assert.Null(EnemyHud.instance.GetHud(plain).transform.Find("Health/RunecarvedEnemyModifiers0"));
        var star = (RectTransform)gui.Find("level_3/star");
        // The second star is stacked 13 units below the first instead of beside it.
        Assert.Equal(star.anchoredPosition - new Vector2(0f, 13f), ((RectTransform)gui.Find("level_3/star (1)")).anchoredPosition);

        troll.SetLevel(6);
        plain.SetLevel(6);
        Engine.Step();
        Assert.True(gui.Find("level_3").gameObject.activeSelf);
        // Level 6 is 5 stars: the two built-in stars plus extra stars 0 to 2 are active, and extra
        // star 3 stays off.
        Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => gui.Find("level_3/RunecarvedExtraStar" + i)?.gameObject.activeSelf ?? false));
        // Five stars give five active label rows out of the six looked for.
        Assert.Equal(5, Enumerable.Range(0, 6).Count(row => gui.Find("Health/RunecarvedEnemyModifiers" + row)?.gameObject.activeSelf ?? false));
        Transform plainGui = EnemyHud.instance.GetHud(plain).transform;
        Assert.Null(plainGui.Find("level_3/RunecarvedExtraStar0"));
        // The plain enemy gets no extra stars, and its level_3 group stays hidden at level 6.
        Assert.False(plainGui.Find("level_3").gameObject.activeSelf);

        Character boss = SpawnMod("spawn_mod Eikthyr frenzy fire_ward").Spawned;
        Engine.Step();
        TextMeshProUGUI bossLabel = EnemyHud.instance.GetHud(boss).transform.Find("Health/RunecarvedEnemyModifiers1").GetComponent<TextMeshProUGUI>();
        // Row 1 holds the frenzy label, and boss labels use Capline alignment.
        Assert.Equal("Frenzy", bossLabel.text);
        Assert.Equal(TextAlignmentOptions.Capline, bossLabel.alignment);
    }

    [Fact]
    public void ModifiedStarredEnemyShowsRedParticles()
    {
        TestWorld.NewPlayer();
        Character greydwarf = Starred("Greydwarf", 2, Far);
        Engine.Frames(2);

        ParticleSystem red = greydwarf.transform.Find("RunecarvedEnemyModifierParticles").GetComponent<ParticleSystem>();
        // Modified starred enemies get a particle child whose start colour is red.
        Assert.Equal(new Color(1f, 0.1f, 0.1f, 1f), red.main.startColor.color);
    }

    [Fact]
    public void ParticlesSkipPlainEnemiesAndHeadlessRunsTurnBlueInWindupAndShowBossPotionVisuals()
    {
        TestWorld.NewPlayer();
        Character plain = Starred("Greyling", 3, Far);
        // Shielded: untouched for 7 seconds, it winds up for 3 with blue particles.
        Character shielded = SpawnMod("spawn_mod Greydwarf shielded").Spawned;
        shielded.transform.position = Far;
        // 16 frames of 0.5 s make 8 s, past the 7 s without contact, so the wind-up has started.
        Engine.Frames(16, 0.5f);
        Assert.Null(plain.GetComponent<EnemyModifierParticles>());
        Assert.NotNull(shielded.transform.Find("RunecarvedEnemyShieldWindupParticles"));
        // 8 more frames make 12 s in all, past 7 + 3, so the wind-up effect is gone and the red
        // particles are back.
        Engine.Frames(8, 0.5f);
        Assert.Null(shielded.transform.Find("RunecarvedEnemyShieldWindupParticles"));
        Assert.NotNull(shielded.transform.Find("RunecarvedEnemyModifierParticles"));

        // A boss: no red; scaled (protected before any melee) and frenzied (below 40%) show the meads' visuals.
        Character boss = SpawnMod("spawn_mod Eikthyr scaled fire_ward").Spawned;
        Character frenzied = SpawnMod("spawn_mod Eikthyr frenzy fire_ward").Spawned;
        // 30% of max health is below the 40% frenzy threshold.
        frenzied.SetHealth(frenzied.GetMaxHealth() * 0.3f);
        Engine.Frames(2);
        Assert.Null(boss.transform.Find("RunecarvedEnemyModifierParticles"));
        Transform scaled = boss.transform.Find("RunecarvedBossScaledParticles");
        Assert.NotNull(scaled.Find("trails(Clone)").GetComponent<ParticleSystem>());
        // The scaled effect's child is doubled in size on every axis.
        Assert.Equal(new Vector3(2f, 2f, 2f), scaled.localScale);
        Assert.NotNull(frenzied.transform.Find("RunecarvedBossFrenzyParticles/flakes(Clone)"));
        frenzied.SetHealth(frenzied.GetMaxHealth());
        // With health back to full, the frenzy effect is gone after 30 frames.
        Engine.Frames(30);
        Assert.Null(frenzied.transform.Find("RunecarvedBossFrenzyParticles"));

        GraphicsDeviceType device = SystemInfo.graphicsDeviceType;
        // A null graphics device stands for a headless run, where no particle component is added
        // at all.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        try
        {
            Character headless = SpawnMod("spawn_mod Troll armored").Spawned;
            Engine.Frames(2);
            Assert.Null(headless.GetComponent<EnemyModifierParticles>());
        }
        finally
        {
            SystemInfo.graphicsDeviceType = device;
        }
    }
}
