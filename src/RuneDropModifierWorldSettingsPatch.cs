/*
 * Hooks the world settings panel so the rune sliders exist and follow each world. Before Awake
 * both rows are cloned into the panel, and after Awake they are removed from the static modifier
 * list. After ReadKeys and SetKeys, each modifier loads or writes its own value.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(ServerOptionsGUI), nameof(ServerOptionsGUI.Awake))]
    internal static class RuneDropModifierWorldSettingsPatch
    {
        private static void Prefix(ServerOptionsGUI __instance)
        {
            // Chest is added first and Enemy second. Both are inserted directly below the same
            // template row, so Enemy ends up above Chest.
            RuneDropModifier.Chest.AddToWorldSettings(__instance);
            RuneDropModifier.Enemy.AddToWorldSettings(__instance);
        }

        private static void Postfix(ServerOptionsGUI __instance)
        {
            FieldInfo? modifiersField = AccessTools.Field(typeof(ServerOptionsGUI), "m_modifiers");
            if (modifiersField == null)
            {
                Jotunn.Logger.LogError("Could not isolate rune world modifiers from vanilla presets.");
                return;
            }

            // m_modifiers is static, hence GetValue(null). The names compared below must match the
            // controlName values in RuneDropModifier.
            KeyUI[] vanillaModifiers = (KeyUI[])modifiersField.GetValue(null);
            var filteredModifiers = new List<KeyUI>(vanillaModifiers.Length);
            foreach (KeyUI modifier in vanillaModifiers)
            {
                if (modifier.gameObject.name != "RunecarvedRuneDropRate"
                    && modifier.gameObject.name != "RunecarvedRuneChestRate")
                {
                    filteredModifiers.Add(modifier);
                }
            }
            modifiersField.SetValue(null, filteredModifiers.ToArray());
        }
    }

    [HarmonyPatch(typeof(ServerOptionsGUI), nameof(ServerOptionsGUI.ReadKeys))]
    internal static class RuneDropModifierReadWorldSettingsPatch
    {
        private static void Postfix(ServerOptionsGUI __instance, World world)
        {
            RuneDropModifier.Enemy.ReadWorldSettings(__instance, world);
            RuneDropModifier.Chest.ReadWorldSettings(__instance, world);
        }
    }

    [HarmonyPatch(typeof(ServerOptionsGUI), nameof(ServerOptionsGUI.SetKeys))]
    internal static class RuneDropModifierSaveWorldSettingsPatch
    {
        private static void Postfix(ServerOptionsGUI __instance, World world)
        {
            RuneDropModifier.Enemy.SaveWorldSettings(__instance, world);
            RuneDropModifier.Chest.SaveWorldSettings(__instance, world);
        }
    }
}
