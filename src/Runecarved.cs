/*
 * Plugin entry point, marked so that every player must run the mod. Awake registers localization,
 * binds configuration, applies the Harmony patches, and registers items, commands and enemy
 * features in a fixed order. Update polls the rune GUI hotkey every frame.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Runecarved
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibilityAttribute(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal class Runecarved : BaseUnityPlugin
    {
        public const string PluginGUID = "com.drasario.valrerio";
        public const string PluginName = "Runecarved";
        public const string PluginVersion = "1.2.0";

        public static CustomLocalization ModLocalization = LocalizationManager.Instance.GetLocalization();

        private void Awake()
        {
            EnemyModifierCatalog.RegisterLocalization(ModLocalization);
            BossModifierSundering.Register();
            EnemyModifierAllowlist.Bind(Config);
            EnemyModifierRangedList.Bind(Config);
            EnemyModifierSummoner.Bind(Config);
            // PatchAll applies every class in this assembly marked with HarmonyPatch, including
            // the chest loot, drop sound and world settings patches.
            new Harmony(PluginGUID).PatchAll();
            ModCommands.Register();
            RuneItems.Register();
            EnemyModifierFiretread.Register();
            EnemyModifierCombatAbilities.Register();
            EnemySummonIndicator.Register();
            BossModifierBinding.Register();
            RuneGui.Bind(Config);
            RuneDrops.Bind(Config);
        }

        private void Update()
        {
            RuneGui.HandleHotkey();
        }
    }
}
