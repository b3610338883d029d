/*
 * Checks in one test that the loaded plugin has set itself up: the console commands answer, the
 * damage patch reads stored rolls, the rune item prefabs and the sundered status effect are
 * registered, a localisation token resolves and the config file on disk has the expected sections.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

[Collection("World")]
public class PluginStartTests
{
    [Fact]
    public void LoadedPluginRegistersCommandsPatchesItemsLocalizationAndConfig()
    {
        Player player = TestWorld.NewPlayer();

        // The usage reply is a single line, so Single also checks that nothing else is printed.
        Assert.Contains("Sets rarity on an equipped item.", TestWorld.Run("set_rarity").Single());

        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        float before = sword.GetDamage().m_slash;
        ItemModifierDataStore.Save(sword, new ItemModifierData { RarityId = "epic", Modifiers = new[] { new ModifierRoll { Id = "base_damage", Value = 0.25f } } });
        // Saving a 0.25 base_damage roll directly scales the slash by 1.25, which shows the damage
        // patch is active.
        Assert.Equal(before * 1.25f, sword.GetDamage().m_slash, 3);

        foreach (string rune in new[] { "Asgard", "Midgard", "Vanaheim", "Alfheim", "Jotunheim", "Muspelheim", "Niflheim", "Hel", "Nidavellir", "Valheim" })
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("ValreRio_Rune" + rune));
        // Status effects are looked up by the stable hash of their name.
        Assert.NotNull(ObjectDB.instance.GetStatusEffect("Runecarved_Sundered".GetStableHashCode()));

        Assert.Equal("Fire Infusion", Localization.instance.Localize("$runecarved_enemy_fire_infusion"));

        // The config is read from the file on disk, so the sections must have been written out,
        // not only bound in memory.
        string config = File.ReadAllText(TestWorld.ConfigFile);
        foreach (string section in new[] { "[Enemy Modifiers]", "[Enemy Modifiers - Black Forest]", "[Enemy Modifiers - Summoner]", "[Rune Drops]", "[Rune GUI]" })
            Assert.Contains(section, config);
    }
}
