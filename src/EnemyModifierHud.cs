/*
 * Adds modifier name labels under enemy health bars and stacks the star icons vertically in the
 * vanilla enemy HUD. The ShowHud postfix reaches the private per-character hud dictionary by
 * reflection and creates or reuses one label per modifier row, cloned from the name text. It also
 * hides rows beyond the current modifier count. The UpdateHuds postfix runs for every tracked
 * non-boss enemy and shows extra stars below the stacked pair when an enemy above three-star level
 * has a modifier. Both patches share the reflected fields and StackStars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runecarved
{
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
    internal static class EnemyModifierHudPatch
    {
        internal static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Read from the dictionary's value type, its second generic argument, so the hud entry
        /// class is never referenced by name.
        /// </summary>
        internal static readonly FieldInfo GuiField = AccessTools.Field(HudsField.FieldType.GetGenericArguments()[1], "m_gui");

        private const string LabelName = "RunecarvedEnemyModifiers";
        private static bool missingHealthWarningLogged;
        private static bool missingStarsWarningLogged;

        private static void Postfix(EnemyHud __instance, Character c, bool isMount)
        {
            if (c == null || c.IsPlayer() || isMount) return;

            var hudsBoxed = (IDictionary)HudsField.GetValue(__instance);
            var hud = hudsBoxed[c];
            if (hud == null) return;
            var gui = (GameObject)GuiField.GetValue(hud);

            var modifiers = EnemyModifiers.GetModifiers(c);
            var health = gui.transform.Find("Health");
            if (health == null)
            {
                // Warns once, and only when there would be labels to show.
                if (!missingHealthWarningLogged && modifiers.Count > 0)
                {
                    Jotunn.Logger.LogWarning("Cannot display enemy modifiers: health bar is missing.");
                    missingHealthWarningLogged = true;
                }
                return;
            }

            // Boss star layout is left alone; for other enemies the second star moves below the
            // first.
            if (!c.IsBoss()) StackStars(gui.transform);
            var row = 0;
            foreach (var modifier in modifiers)
            {
                UpdateLabel(gui.transform, health, row++, modifier.DisplayToken, c.IsBoss());
            }
            // Rows from the modifier count up to the catalog size are hidden, so labels left from
            // an earlier, larger set disappear.
            for (; row < EnemyModifierCatalog.All.Count; row++)
            {
                var label = health.Find(LabelName + row);
                if (label != null) label.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Labels are created once per row and then reused; style and position are set only at
        /// creation, so a row keeps the boss or non-boss layout it was first made with.
        /// </summary>
        private static void UpdateLabel(Transform gui, Transform health, int row, string token, bool boss)
        {
            var name = LabelName + row;
            var existing = health.Find(name);
            if (existing == null)
            {
                var sourceName = gui.Find("Name").GetComponent<TextMeshProUGUI>();
                var label = UnityEngine.Object.Instantiate(sourceName, health, false);
                label.name = name;
                label.alignment = boss ? TextAlignmentOptions.Capline : TextAlignmentOptions.CaplineLeft;
                label.enableAutoSizing = false;
                label.fontSize = sourceName.fontSize * 0.8f;
                label.enableVertexGradient = false;
                label.color = new Color(0.35f, 0.85f, 1f, 1f);
                label.raycastTarget = false;
                var rect = label.rectTransform;
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(boss ? 0.5f : 0f, 1f);
                // Boss rows are 20 high or 1.2 times the font size, whichever is larger, and
                // spaced by that height; other rows are 20 high and spaced 16, so row 2 sits at -2
                // - 2*16 = -34.
                var height = boss ? Mathf.Max(20f, label.fontSize * 1.2f) : 20f;
                var spacing = boss ? height : 16f;
                rect.sizeDelta = new Vector2(boss ? 0f : 80f, height);
                rect.anchoredPosition = new Vector2(boss ? 0f : 20f, -2f - row * spacing);
                existing = label.transform;
            }

            existing.gameObject.SetActive(true);
            var text = existing.GetComponent<TextMeshProUGUI>();
            text.text = Localization.instance.Localize(token);
        }

        /// <summary>
        /// Places star (1) one row below star, using the taller icon height plus 1 as the row
        /// height, then continues the column with up to six clones of the first star. Clones are
        /// made only when needed and are afterwards just toggled on or off.
        /// </summary>
        internal static void StackStars(Transform gui, int extraStars = 0)
        {
            var levelThree = gui.Find("level_3");
            if (levelThree == null) return;
            if (levelThree.Find("star") is not RectTransform firstStar ||
                levelThree.Find("star (1)") is not RectTransform secondStar)
            {
                if (!missingStarsWarningLogged)
                {
                    Jotunn.Logger.LogWarning("Cannot stack enemy stars: star icons are missing.");
                    missingStarsWarningLogged = true;
                }
                return;
            }

            var rowHeight = Mathf.Max(firstStar.rect.height, secondStar.rect.height) + 1f;
            secondStar.anchoredPosition = firstStar.anchoredPosition - new Vector2(0f, rowHeight);
            for (var index = 0; index < 6; index++)
            {
                var name = "RunecarvedExtraStar" + index;
                var extra = levelThree.Find(name);
                if (extra == null && index < extraStars)
                {
                    var star = UnityEngine.Object.Instantiate(firstStar, levelThree, false);
                    star.name = name;
                    // Extra index i sits i+2 rows down, directly below the two stacked stars.
                    star.anchoredPosition = firstStar.anchoredPosition - new Vector2(0f, rowHeight * (index + 2));
                    extra = star;
                }
                if (extra != null) extra.gameObject.SetActive(index < extraStars);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    internal static class EnemyModifierHighLevelHudPatch
    {
        private static void Postfix(EnemyHud __instance)
        {
            var hudsBoxed = (IDictionary)EnemyModifierHudPatch.HudsField.GetValue(__instance);
            foreach (DictionaryEntry entry in hudsBoxed)
            {
                var character = (Character)entry.Key;
                if (character == null || character.IsPlayer() || character.IsBoss()) continue;
                var gui = (GameObject)EnemyModifierHudPatch.GuiField.GetValue(entry.Value);
                var levelThree = gui.transform.Find("level_3");
                if (levelThree == null) continue;
                // Stars are level minus one; extras beyond the stacked two are capped at six, so
                // for example level 6 gives 5 stars and 3 extras.
                var stars = character.GetLevel() - 1;
                var hasModifier = stars > 2 && EnemyModifiers.GetModifiers(character).Count > 0;
                EnemyModifierHudPatch.StackStars(gui.transform, hasModifier ? Mathf.Min(stars - 2, 6) : 0);
                // Forces the level-3 star group visible for enemies that get extra stars.
                if (hasModifier) levelThree.gameObject.SetActive(true);
            }
        }
    }
}
