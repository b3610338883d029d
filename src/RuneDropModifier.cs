/*
 * Defines two rune rate world modifiers, one for enemy drops and one for chest loot, together with
 * their sliders in the world settings panel. Each instance pairs a global key with parallel arrays
 * of display names and percentages. CreateSettings turns these into slider settings whose key
 * reads "<globalKey> <percentage>". AddToWorldSettings clones a vanilla slider row into the panel
 * and shifts the layout to fit it. ReadWorldSettings and SaveWorldSettings move the value between
 * the slider and the world, and GetMultiplier reads the stored percentage during play, snapping it
 * to the nearest listed option. Sliders are found again by object name, so controlName must stay
 * unique.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Runecarved
{
    internal sealed class RuneDropModifier
    {
        private const int DefaultIndex = 0;

        /// <summary>
        /// names and percentages are paired by index. A listed percentage of 300 becomes a
        /// multiplier of 3.0.
        /// </summary>
        public static readonly RuneDropModifier Enemy = new RuneDropModifier(
            "runecarved_runedroprate",
            "RunecarvedRuneDropRate",
            "Rune Drop Rate",
            "Changes rune drop chances from normal enemies. Boss drops are unchanged.",
            new[] { "Few (1x)", "Normal (3x)", "High (5x)", "Very High (10x)", "Abundant (20x)" },
            new[] { "100", "300", "500", "1000", "2000" });

        /// <summary>
        /// The chest multiplier is used as a whole count of rune copies, so its percentages are
        /// multiples of 100.
        /// </summary>
        public static readonly RuneDropModifier Chest = new RuneDropModifier(
            "runecarved_runechestrate",
            "RunecarvedRuneChestRate",
            "Chest Rune Rate",
            "Changes the number of runes in newly generated loot chests. The chance remains 25%.",
            new[] { "1x", "2x", "3x", "4x" },
            new[] { "100", "200", "300", "400" });

        /// <summary>
        /// Indexed together with names and percentages. Chest lists four settings, so it only ever
        /// uses the first four entries.
        /// </summary>
        private static readonly WorldModifierOption[] Options =
        {
            WorldModifierOption.Default,
            (WorldModifierOption)5,
            (WorldModifierOption)10,
            (WorldModifierOption)11,
            (WorldModifierOption)12
        };

        private readonly string globalKey;
        private readonly string controlName;
        private readonly string label;
        private readonly string tooltip;
        private readonly string[] names;
        private readonly string[] percentages;

        private RuneDropModifier(string globalKey, string controlName, string label, string tooltip,
            string[] names, string[] percentages)
        {
            this.globalKey = globalKey;
            this.controlName = controlName;
            this.label = label;
            this.tooltip = tooltip;
            this.names = names;
            this.percentages = percentages;
        }

        /// <summary>
        /// Returns 1 when there is no zone system, no key, or a value that is not a finite number.
        /// Otherwise the stored value is snapped to the nearest listed option and divided by 100.
        /// For example, an enemy value of 450 is 50 away from 500 and 150 away from 300, so it
        /// gives 5.0.
        /// </summary>
        public float GetMultiplier()
        {
            if (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGlobalKey(globalKey, out string? value)
                || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float percentage)
                || float.IsNaN(percentage) || float.IsInfinity(percentage))
            {
                return 1f;
            }

            return float.Parse(percentages[FindNearestSettingIndex(percentage)], CultureInfo.InvariantCulture) / 100f;
        }

        public void AddToWorldSettings(ServerOptionsGUI settings)
        {
            if (settings.m_modifiersRoot == null)
            {
                Jotunn.Logger.LogError($"Could not add the {label} world modifier: the world settings panel has no modifier root.");
                return;
            }

            // Nothing is added when a slider with this control name already exists, so repeated
            // calls do not stack rows.
            foreach (KeySlider existing in settings.m_modifiersRoot.GetComponentsInChildren<KeySlider>(true))
            {
                if (existing.gameObject.name == controlName)
                {
                    return;
                }
            }

            // The first slider found under the modifier root serves as the template. Its parent is
            // treated as the row, and that row's parent as the layout container.
            KeySlider? template = settings.m_modifiersRoot.GetComponentInChildren<KeySlider>(true);
            if (template == null)
            {
                Jotunn.Logger.LogError($"Could not add the {label} world modifier: no vanilla modifier slider was found.");
                return;
            }

            Transform templateRow = template.transform.parent;
            if (templateRow == null || templateRow.parent == null)
            {
                Jotunn.Logger.LogError($"Could not add the {label} world modifier: the vanilla slider row has no layout parent.");
                return;
            }

            GameObject host = new GameObject(controlName + "Holder");
            // The clone is made under an inactive host, so it stays inactive in the hierarchy
            // while its slider is reconfigured. It is moved out and activated at the end, and the
            // host is then destroyed.
            host.SetActive(false);
            GameObject row = UnityEngine.Object.Instantiate(templateRow.gameObject, host.transform, false);
            row.name = controlName;

            KeySlider? slider = row.GetComponentInChildren<KeySlider>(true);
            if (slider == null)
            {
                Jotunn.Logger.LogError($"Could not add the {label} world modifier: cloned slider row has no KeySlider.");
                UnityEngine.Object.Destroy(host);
                return;
            }
            slider.gameObject.name = controlName;
            slider.m_modifier = WorldModifiers.Resources;
            slider.m_defaultIndex = DefaultIndex;
            slider.m_manualSet = false;
            slider.m_toolTip = tooltip;
            slider.m_settings = CreateSettings();

            // Every text except the slider's own name and tooltip labels is set to this modifier's
            // label, replacing the template's caption.
            foreach (TMPro.TMP_Text text in row.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (text != slider.m_nameLabel && text != slider.m_toolTipLabel)
                {
                    text.text = label;
                }
            }

            // SetParent appends the row as the last child. It is moved to sit directly below the
            // template further down.
            row.transform.SetParent(templateRow.parent, false);
            RectTransform? templateRect = templateRow as RectTransform;
            RectTransform? newRect = row.transform as RectTransform;
            RectTransform? parentRect = templateRow.parent as RectTransform;
            RectTransform? panelRect = templateRow.parent.parent as RectTransform;
            // On failure both the row and the host are destroyed, so no half-positioned row stays
            // in the panel.
            if (templateRect == null || newRect == null || parentRect == null || panelRect == null || panelRect.rect.height <= 0f)
            {
                Jotunn.Logger.LogError($"Could not position the {label} world modifier: the slider rows and panel need valid RectTransforms.");
                UnityEngine.Object.Destroy(row);
                UnityEngine.Object.Destroy(host);
                return;
            }

            int templateIndex = templateRow.GetSiblingIndex();
            float spacing = GetRowSpacing(settings, templateRow, templateIndex);
            // This list also holds the new row, which is still the last child after SetParent. Its
            // shift is overwritten by the explicit position set below.
            foreach (Transform followingTransform in GetFollowingRows(templateRow.parent, templateIndex))
            {
                RectTransform? following = followingTransform as RectTransform;
                if (following != null)
                {
                    following.anchoredPosition -= new Vector2(0f, spacing);
                }
            }
            // Every later row has moved down one spacing, so the new row takes the slot the row
            // after the template used to occupy.
            newRect.anchoredPosition = templateRect.anchoredPosition - new Vector2(0f, spacing);
            row.transform.SetSiblingIndex(templateIndex + 1);

            // The panel grows by one spacing and is then scaled by old / (old + spacing). For
            // example, a 600-unit panel with a spacing of 40 becomes 640 units at scale 0.9375,
            // which still renders 600 tall. The content parent moves by spacing times (1 − its
            // pivot's position between its anchors). With anchors 0 to 1 and a pivot of 0.5, that
            // is 20 units.
            float oldPanelHeight = panelRect.rect.height;
            panelRect.sizeDelta += new Vector2(0f, spacing);
            float pivotAnchor = Mathf.Lerp(parentRect.anchorMin.y, parentRect.anchorMax.y, parentRect.pivot.y);
            parentRect.anchoredPosition += new Vector2(0f, spacing * (1f - pivotAnchor));
            panelRect.localScale *= oldPanelHeight / (oldPanelHeight + spacing);
            row.SetActive(true);
            UnityEngine.Object.Destroy(host);
        }

        /// <summary>
        /// Returns every sibling after siblingIndex, in sibling order.
        /// </summary>
        private static System.Collections.Generic.List<Transform> GetFollowingRows(Transform parent, int siblingIndex)
        {
            var rows = new System.Collections.Generic.List<Transform>();
            for (int index = siblingIndex + 1; index < parent.childCount; index++)
            {
                rows.Add(parent.GetChild(index));
            }
            return rows;
        }

        /// <summary>
        /// Uses the vertical distance from the template to a later slider row under the same
        /// parent, taking the first row in hierarchy order whose distance is not zero. Rows 50
        /// units apart give 50. With no such row, the template's height plus 10 is used.
        /// </summary>
        private static float GetRowSpacing(ServerOptionsGUI settings, Transform templateRow, int templateIndex)
        {
            float sourceY = ((RectTransform)templateRow).anchoredPosition.y;
            foreach (KeySlider slider in settings.m_modifiersRoot.GetComponentsInChildren<KeySlider>(true))
            {
                Transform? sliderRow = slider.transform.parent;
                if (sliderRow != null && sliderRow.parent == templateRow.parent
                    && sliderRow.GetSiblingIndex() > templateIndex)
                {
                    float spacing = Mathf.Abs(((RectTransform)sliderRow).anchoredPosition.y - sourceY);
                    if (spacing > 0f)
                    {
                        return spacing;
                    }
                }
            }

            return ((RectTransform)templateRow).rect.height + 10f;
        }

        public void ReadWorldSettings(ServerOptionsGUI settings, World world)
        {
            KeySlider? slider = FindSlider(settings);
            if (slider == null)
            {
                return;
            }

            // m_preset is read through reflection and written back after the slider changes, so
            // loading a world's value leaves the selected preset as it was.
            var presetField = HarmonyLib.AccessTools.Field(typeof(ServerOptionsGUI), "m_preset");
            if (presetField == null)
            {
                Jotunn.Logger.LogError($"Could not read the {label} world modifier without the vanilla preset field.");
                return;
            }

            object? selectedPreset = presetField.GetValue(settings);
            // A world with no stored key shows the first setting, which is 100%.
            int index = FindWorldSettingIndex(world);
            slider.SetValue(Options[index]);
            slider.m_manualSet = false;
            presetField.SetValue(settings, selectedPreset);
        }

        public void SaveWorldSettings(ServerOptionsGUI settings, World world)
        {
            // Nothing is written without a world. The slider's own SetKeys does the writing.
            if (world == null)
            {
                return;
            }

            KeySlider? slider = FindSlider(settings);
            if (slider != null)
            {
                slider.SetKeys(world);
            }
        }

        private int FindWorldSettingIndex(World world)
        {
            if (world == null || world.m_startingGlobalKeys == null)
            {
                return DefaultIndex;
            }

            // A starting key looks like "runecarved_runechestrate 300". The prefix match ignores
            // case and the first key that parses wins, so this example selects index 2.
            string prefix = globalKey + " ";
            foreach (string key in world.m_startingGlobalKeys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(key.Substring(prefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float stored))
                {
                    return FindNearestSettingIndex(stored);
                }
            }

            return DefaultIndex;
        }

        /// <summary>
        /// The comparison is a strict less-than, so ties go to the earlier option. For example, 400
        /// lies 100 away from both 300 and 500 and selects 300.
        /// </summary>
        private int FindNearestSettingIndex(float percentage)
        {
            int selectedIndex = 0;
            float smallestDifference = float.MaxValue;
            for (int index = 0; index < percentages.Length; index++)
            {
                float optionPercentage = float.Parse(percentages[index], CultureInfo.InvariantCulture);
                float difference = Mathf.Abs(percentage - optionPercentage);
                if (difference < smallestDifference)
                {
                    selectedIndex = index;
                    smallestDifference = difference;
                }
            }
            return selectedIndex;
        }

        /// <summary>
        /// Returns null when the panel, its modifier root or a slider named controlName is missing,
        /// and callers then do nothing.
        /// </summary>
        private KeySlider? FindSlider(ServerOptionsGUI settings)
        {
            if (settings == null || settings.m_modifiersRoot == null)
            {
                return null;
            }

            foreach (KeySlider slider in settings.m_modifiersRoot.GetComponentsInChildren<KeySlider>(true))
            {
                if (slider.gameObject.name == controlName)
                {
                    return slider;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one setting per name. For Chest index 1 this gives the name "2x", the key
        /// "runecarved_runechestrate 200" and the tooltip "Chest Rune Rate multiplier: 200%.".
        /// </summary>
        private System.Collections.Generic.List<KeySlider.SliderSetting> CreateSettings()
        {
            var result = new System.Collections.Generic.List<KeySlider.SliderSetting>();
            for (int index = 0; index < names.Length; index++)
            {
                result.Add(new KeySlider.SliderSetting
                {
                    m_name = names[index],
                    m_toolTip = label + " multiplier: " + percentages[index] + "%.",
                    m_modifierValue = Options[index],
                    m_keys = new System.Collections.Generic.List<string> { globalKey + " " + percentages[index] }
                });
            }
            return result;
        }
    }
}
