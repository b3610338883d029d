/*
 * Builds and runs the rune inscribing window. Build lays out a header, two scrolling lists, an
 * info line, a progress bar and Apply/Close buttons, then fills the lists. RefreshLists rescans
 * the local player's inventory on every call: it groups runes into stacks by
 * RuneEffects.GetRuneKey, lists items that ModifierCatalog recognises, and recreates every row
 * button. Clicking a row sets selectedItem or selectedRuneKey and rebuilds the lists. Apply first
 * does a dry run through RuneEffects.Execute; Update then advances a timer each frame until
 * FinishApply applies the rune for real and removes one rune. The applying flag is shared state:
 * while it is set, UpdateInfo leaves the info line alone and the Apply button acts as Cancel.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Runecarved
{
    // Two-column panel: items on the left, runes on the right. Both lists are
    // recalculated from the local inventory whenever they are refreshed.
    internal sealed class RuneGuiPanel : MonoBehaviour
    {
        /// <summary>
        /// AddRow uses this as the row spacing, and RefreshLists uses it to size the content rect.
        /// For example, 8 items give a content height of 480, just over the 465-unit window, so the
        /// list scrolls.
        /// </summary>
        private const float RowHeight = 60f;
        private const float ListWidth = 540f;
        private const float ListHeight = 465f;

        private Text itemsHeader;
        private Text infoText;
        private Text applyLabel;
        /// <summary>
        /// SetProgress changes only this rect's anchorMax.x. A value of 0 hides the fill and 1
        /// spans the whole track.
        /// </summary>
        private RectTransform progressFill;
        /// <summary>
        /// These are the content rects returned by CreateScrollList. RefreshLists destroys and
        /// recreates their children on every refresh.
        /// </summary>
        private RectTransform itemContent;
        private RectTransform runeContent;

        /// <summary>
        /// RefreshLists compares this against the rebuilt item list. It keeps the selection only
        /// while that list still contains the item.
        /// </summary>
        private ItemDrop.ItemData selectedItem;
        /// <summary>
        /// Rune rows are grouped by this key, so several inventory slots that share it show as one
        /// row. RuneDescription reads the part before the first '|' as the prefab name without its
        /// ValreRio_Rune prefix.
        /// </summary>
        private string selectedRuneKey;   // key of the selected rune stack

        // Shown in the info line until another item or rune is selected. Takes
        // priority over the rune description so failures are visible.
        private string resultMessage;

        // How many seconds the current rune application has been in progress.
        private float applyElapsed;
        /// <summary>
        /// This is set by a successful dry run and cleared by CancelApply or FinishApply. Update
        /// advances the timer only while it is true.
        /// </summary>
        private bool applying;

        /// <summary>
        /// Call this once before anything else. It assigns every UI field that RefreshLists,
        /// UpdateInfo and SetProgress write to.
        /// </summary>
        public void Build()
        {
            GUIManager gui = GUIManager.Instance;

            // The panel frame is a woodpanel without a title; the title is a
            // header text added on top of it.
            GameObject panelObject = gui.CreateWoodpanel(transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                width: 1300,
                height: 860,
                draggable: false);
            RectTransform panel = (RectTransform)panelObject.transform;

            // Header sits in the woodpanel's border above the list area.
            gui.CreateText(
                text: "Rune Inscribing",
                parent: panel,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -40f),
                font: gui.AveriaSerifBold,
                fontSize: 48,
                color: gui.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: 700f,
                height: 70f,
                addContentSizeFitter: false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            itemsHeader = gui.CreateText(
                text: "Item",
                parent: panel,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(-290f, -95f),
                font: gui.AveriaSerifBold,
                fontSize: 36,
                color: gui.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: ListWidth,
                height: 46f,
                addContentSizeFitter: false).GetComponent<Text>();

            gui.CreateText(
                text: "Rune",
                parent: panel,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(290f, -95f),
                font: gui.AveriaSerifBold,
                fontSize: 36,
                color: gui.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: ListWidth,
                height: 46f,
                addContentSizeFitter: false);

            // Both windows hang from the panel's top centre, 290 units left and right of the
            // middle. A centre at -357.5 with half-height 232.5 puts each window's top edge 125
            // units below the panel top, under the column headers.
            itemContent = CreateScrollList(panel, new Vector2(-290f, -357.5f));
            runeContent = CreateScrollList(panel, new Vector2(290f, -357.5f));

            infoText = gui.CreateText(
                text: string.Empty,
                parent: panel,
                anchorMin: new Vector2(0.5f, 0f),
                anchorMax: new Vector2(0.5f, 0f),
                position: new Vector2(0f, 215f),
                font: gui.AveriaSerif,
                fontSize: 30,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 1200f,
                height: 110f,
                addContentSizeFitter: false).GetComponent<Text>();
            // Long lines wrap and may run past the text box vertically.
            infoText.horizontalOverflow = HorizontalWrapMode.Wrap;
            infoText.verticalOverflow = VerticalWrapMode.Overflow;
            infoText.alignment = TextAnchor.MiddleCenter;

            CreateProgressBar(panel);

            GameObject apply = gui.CreateButton(
                text: "Apply Rune",
                parent: panel,
                anchorMin: new Vector2(0.5f, 0f),
                anchorMax: new Vector2(0.5f, 0f),
                position: new Vector2(-170f, 55f),
                width: 320,
                height: 75);
            // The label is kept so the same button can switch its text between "Apply Rune" and
            // "Cancel".
            applyLabel = apply.GetComponentInChildren<Text>();
            applyLabel.fontSize = 32;
            apply.GetComponent<Button>().onClick.AddListener(OnApplyClicked);

            GameObject close = gui.CreateButton(
                text: "Close",
                parent: panel,
                anchorMin: new Vector2(0.5f, 0f),
                anchorMax: new Vector2(0.5f, 0f),
                position: new Vector2(170f, 55f),
                width: 320,
                height: 75);
            close.GetComponentInChildren<Text>().fontSize = 32;
            // Closing goes through RuneGui rather than destroying the panel directly.
            close.GetComponent<Button>().onClick.AddListener(() => RuneGui.Close());

            // Filling the lists at the end of Build means they already have rows the first time
            // the panel shows.
            RefreshLists();
        }

        // A fixed list window with a mask, scrolling vertically via ScrollRect.
        private RectTransform CreateScrollList(RectTransform parent, Vector2 position)
        {
            GameObject viewportObject = new GameObject("Viewport",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportObject.transform.SetParent(parent, false);
            // The translucent Image is the list's backdrop. RectMask2D clips rows that scroll
            // outside the window.
            viewportObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            RectTransform viewport = (RectTransform)viewportObject.transform;
            viewport.anchorMin = new Vector2(0.5f, 1f);
            viewport.anchorMax = new Vector2(0.5f, 1f);
            viewport.sizeDelta = new Vector2(ListWidth, ListHeight);
            viewport.anchoredPosition = position;

            GameObject contentObject = new GameObject("Content", typeof(RectTransform));
            contentObject.transform.SetParent(viewportObject.transform, false);
            RectTransform content = (RectTransform)contentObject.transform;
            // Content stretches across the viewport width and pivots on its top edge. Setting only
            // its height in RefreshLists therefore grows it downward, matching the negative row
            // positions from AddRow.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            ScrollRect scroll = viewportObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.scrollSensitivity = 30f;

            return content;
        }

        // Progress bar under the inscription info: a dark track with an amber fill
        // anchored from the left, scaled by xMax over the inscription duration.
        private void CreateProgressBar(RectTransform parent)
        {
            GameObject backgroundObject = new GameObject("ProgressBackground",
                typeof(RectTransform), typeof(Image));
            backgroundObject.transform.SetParent(parent, false);
            backgroundObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            RectTransform background = (RectTransform)backgroundObject.transform;
            background.anchorMin = new Vector2(0.5f, 0f);
            background.anchorMax = new Vector2(0.5f, 0f);
            background.sizeDelta = new Vector2(640f, 22f);
            // The track sits 135 units above the panel bottom, between the info text at 215 and
            // the buttons at 55.
            background.anchoredPosition = new Vector2(0f, 135f);

            GameObject fillObject = new GameObject("ProgressFill",
                typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(backgroundObject.transform, false);
            fillObject.GetComponent<Image>().color = new Color(1f, 0.72f, 0.2f, 1f);
            progressFill = (RectTransform)fillObject.transform;
            // Stretched across the track; SetProgress moves the right edge.
            progressFill.anchorMin = new Vector2(0f, 0f);
            // Both anchor x values start at 0 with zero offsets, so the fill starts with no width
            // but spans the track's full height. Its width comes only from anchorMax.x.
            progressFill.anchorMax = new Vector2(0f, 1f);
            progressFill.offsetMin = Vector2.zero;
            progressFill.offsetMax = Vector2.zero;
        }

        // Rebuild both lists from the inventory.
        private void RefreshLists()
        {
            Player player = Player.m_localPlayer;
            // With no local player there is no inventory to list, so the panel closes itself.
            if (player == null)
            {
                RuneGui.Close();
                return;
            }

            var items = new List<ItemDrop.ItemData>();
            var runeStacks = new Dictionary<string, List<ItemDrop.ItemData>>();

            foreach (ItemDrop.ItemData inventoryItem in player.GetInventory().GetAllItems())
            {
                // Runes are checked first, so a rune never lands in the item list even if
                // ModifierCatalog also recognises it.
                if (RuneGui.IsRune(inventoryItem))
                {
                    string key = RuneEffects.GetRuneKey(inventoryItem);
                    if (!runeStacks.TryGetValue(key, out List<ItemDrop.ItemData> stack))
                    {
                        stack = new List<ItemDrop.ItemData>();
                        runeStacks[key] = stack;
                    }
                    stack.Add(inventoryItem);
                }
                else if (ModifierCatalog.TryGetItemCategory(inventoryItem, out ModifierItemCategory _))
                {
                    items.Add(inventoryItem);
                }
            }

            // Clear selections that no longer exist in the inventory.
            if (selectedItem != null && !items.Contains(selectedItem))
            {
                selectedItem = null;
            }
            if (selectedRuneKey != null && !runeStacks.ContainsKey(selectedRuneKey))
            {
                selectedRuneKey = null;
            }

            // The old rows are destroyed and new ones are built from scratch, so each refresh
            // reflects the current inventory.
            ClearChildren(itemContent);
            ClearChildren(runeContent);

            int index = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                // Each row's click handler captures its own loop item, so clicking a row selects
                // that row's item.
                AddRow(itemContent, index++, DescribeItem(item), item == selectedItem,
                    () => SelectItem(item));
            }

            index = 0;
            foreach (KeyValuePair<string, List<ItemDrop.ItemData>> stack in runeStacks)
            {
                // The count sums m_stack over every slot in the group. For example, slots holding
                // 3 and 2 show "x5".
                int total = 0;
                foreach (ItemDrop.ItemData member in stack.Value)
                {
                    total += member.m_stack;
                }
                string runeKey = stack.Key;
                // The first slot supplies the name and the stored modifier for the whole group.
                string label = DescribeRune(stack.Value[0], total);
                AddRow(runeContent, index++, label, runeKey == selectedRuneKey,
                    () => SelectRune(runeKey));
            }

            // The height is row count times RowHeight. X stays 0 because the anchors already
            // stretch the content horizontally.
            itemContent.sizeDelta = new Vector2(0f, items.Count * RowHeight);
            runeContent.sizeDelta = new Vector2(0f, runeStacks.Count * RowHeight);

            // UpdateInfo runs last so the info line reflects any selections cleared above.
            UpdateInfo();
        }

        // "(equipped)" is appended for worn items so two copies of the same
        // equipment can be told apart.
        private static string DescribeItem(ItemDrop.ItemData item)
        {
            string text = Localization.instance.Localize(item.m_shared.m_name);
            if (item.m_equipped)
            {
                text += " (equipped)";
            }
            // Only the name, including any "(equipped)" suffix, takes the rarity's tooltip colour.
            // The rarity's display name follows uncoloured in square brackets.
            if (ItemRarityVisuals.TryGetRarity(item, out ItemRarityDefinition rarity))
            {
                return "<color=" + rarity.TooltipColor + ">" + text + "</color> [" +
                    rarity.DisplayName + "]";
            }
            return text;
        }

        private void AddRow(RectTransform content, int index, string label, bool selected,
            UnityAction onClick)
        {
            GameObject button = GUIManager.Instance.CreateButton(
                text: label,
                parent: content,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -(index * RowHeight) - 30f),
                width: 530,
                height: 56);

            Text text = button.GetComponentInChildren<Text>();
            text.fontSize = 30;
            // Rich text must be on for the colour tags from DescribeItem to render instead of
            // showing as literal text.
            text.supportRichText = true;

            if (selected)
            {
                // A selected row gets a "> " prefix and an amber background. The colour tags in
                // the label still render.
                text.text = "> " + label;
                button.GetComponent<Image>().color = new Color(1f, 0.8f, 0.4f, 1f);
            }

            button.GetComponent<Button>().onClick.AddListener(onClick);
        }

        private static void ClearChildren(RectTransform content)
        {
            // Children are walked from last to first so that removing one does not shift the
            // indices still to be visited.
            for (int childIndex = content.childCount - 1; childIndex >= 0; childIndex--)
            {
                UnityEngine.Object.Destroy(content.GetChild(childIndex).gameObject);
            }
        }

        private void SelectItem(ItemDrop.ItemData item)
        {
            // Changing either selection cancels a running inscription. It also clears
            // resultMessage so the info line shows the new selection.
            CancelApply();
            resultMessage = null;
            selectedItem = item;
            RefreshLists();
        }

        private void SelectRune(string runeKey)
        {
            CancelApply();
            resultMessage = null;
            selectedRuneKey = runeKey;
            RefreshLists();
        }

        // The stack is labelled with its stored modifier, if it holds one, and
        // the total count.
        private static string DescribeRune(ItemDrop.ItemData rune, int count)
        {
            string name = Localization.instance.Localize(rune.m_shared.m_name);
            if (RuneEffects.TryGetValheimData(rune, out string modifierId, out float value,
                    out ModifierItemCategory _) &&
                ModifierCatalog.TryGetById(modifierId, out ModifierDefinition definition))
            {
                // The non-greedy pattern removes each <...> tag separately. A tooltip line wrapped
                // in colour markup therefore keeps only its visible text inside the parentheses.
                string tooltip = System.Text.RegularExpressions.Regex.Replace(
                    definition.FormatTooltipLine(value, false), "<.*?>", string.Empty);
                name += " (" + tooltip + ")";
            }
            // The label reads as the name, any stored modifier in parentheses, then "x" and the
            // total count.
            return string.Format("{0} x{1}", name, count);
        }

        // The first inventory item belonging to the selected rune stack.
        // Re-resolved when needed, because the inventory may have changed
        // since the list was last built.
        private ItemDrop.ItemData FindSelectedRune()
        {
            Player player = Player.m_localPlayer;
            if (player == null || selectedRuneKey == null)
            {
                return null;
            }

            // This returns the first matching slot in GetAllItems order. FinishApply removes one
            // unit from that slot.
            foreach (ItemDrop.ItemData inventoryItem in player.GetInventory().GetAllItems())
            {
                if (RuneGui.IsRune(inventoryItem) &&
                    RuneEffects.GetRuneKey(inventoryItem) == selectedRuneKey)
                {
                    return inventoryItem;
                }
            }
            return null;
        }

        private void UpdateInfo()
        {
            // While an inscription runs, the info line keeps showing "Applying rune..." instead of
            // being overwritten by a refresh.
            if (applying)
            {
                return;
            }
            if (resultMessage != null)
            {
                infoText.text = resultMessage;
                return;
            }
            if (selectedItem == null || selectedRuneKey == null)
            {
                infoText.text = "Select an item and a rune.";
                return;
            }
            // This is reached only when both an item and a rune are selected. The rune's own item
            // description is then shown.
            infoText.text = RuneDescription(selectedRuneKey);
        }

        private static string RuneDescription(string key)
        {
            // A key whose first segment is Asgard resolves ValreRio_RuneAsgard. An unknown prefab
            // yields an empty description.
            string prefabName = RuneGui.RunePrefabPrefix + key.Split('|')[0];
            // An unknown prefab name gives null here, and the description is empty.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null
                ? Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_description)
                : string.Empty;
        }

        private void OnApplyClicked()
        {
            // The button toggles: clicking it during an inscription cancels it.
            if (applying)
            {
                CancelApply();
                return;
            }

            ItemDrop.ItemData rune = FindSelectedRune();
            // A selected key with no matching rune happens when that stack was used up after the
            // last refresh.
            if (selectedItem == null || rune == null)
            {
                resultMessage = "Select an item and a rune first.";
                infoText.text = resultMessage;
                return;
            }

            // A dry run checks the rune against the item first; failures are
            // shown instead of starting the progress bar.
            if (!RuneEffects.Execute(Player.m_localPlayer, rune, selectedItem, false,
                    out string failure))
            {
                resultMessage = "<color=#E03030>" + failure + "</color>";
                infoText.text = resultMessage;
                return;
            }

            resultMessage = null;
            // Nothing is consumed at this point. The rune is used only when FinishApply runs after
            // the timer completes.
            applying = true;
            applyElapsed = 0f;
            applyLabel.text = "Cancel";
            infoText.text = "Applying rune...";
        }

        private void CancelApply()
        {
            // The guard lets SelectItem and SelectRune call this harmlessly when nothing is in
            // progress.
            if (!applying)
            {
                return;
            }
            applying = false;
            applyElapsed = 0f;
            applyLabel.text = "Apply Rune";
            SetProgress(0f);
            // UpdateInfo runs after applying is cleared. Otherwise its early return would leave
            // "Applying rune..." in the info line.
            UpdateInfo();
        }

        private void SetProgress(float fraction)
        {
            // Clamp01 keeps the fill inside the track when the elapsed time overshoots the
            // duration on the last frame.
            progressFill.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
        }

        private void Update()
        {
            // Escape closes the panel.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                RuneGui.Close();
                return;
            }

            if (!applying)
            {
                return;
            }

            // Abort when an involved item or the rune left the inventory
            // (dropped, swapped away, or another window consumed it).
            Player player = Player.m_localPlayer;
            // The inventory must still hold the exact selected item and at least one rune with the
            // selected key. Otherwise the inscription stops and the lists are rebuilt.
            if (player == null || !player.GetInventory().ContainsItem(selectedItem) ||
                FindSelectedRune() == null)
            {
                CancelApply();
                RefreshLists();
                return;
            }

            // Adding frame time makes the bar follow real time whatever the frame rate.
            applyElapsed += Time.deltaTime;
            // The bar takes 3 seconds and is half full at 1.5 s.
            SetProgress(applyElapsed / RuneGui.ApplyDurationSeconds);
            // FinishApply clears applying, so it runs only once per inscription, on the first
            // frame the timer reaches the duration.
            if (applyElapsed >= RuneGui.ApplyDurationSeconds)
            {
                FinishApply();
            }
        }

        // Applies the rune for real. On success the rune is consumed unless
        // the no-cost cheat is on, and the result is shown to the player.
        private void FinishApply()
        {
            // Resetting the state first leaves the button and bar ready on the failure path too.
            applying = false;
            applyLabel.text = "Apply Rune";
            SetProgress(0f);

            Player player = Player.m_localPlayer;
            // The rune is looked up again because its slot may have changed during the wait.
            ItemDrop.ItemData rune = FindSelectedRune();
            string message = null;

            if (rune == null ||
                !RuneEffects.Execute(player, rune, selectedItem, true, out message))
            {
                // If the rune was gone, Execute is never called and message stays null, so the
                // fallback text is shown.
                resultMessage = "<color=#E03030>" + (message ?? "The rune could not be applied.") + "</color>";
                RefreshLists();
                return;
            }

            if (!player.NoCostCheat())
            {
                // The rune is removed only after Execute succeeded, one unit from the slot found
                // above.
                player.GetInventory().RemoveOneItem(rune);
            }
            // The level-up effect plays at the player's position, parented to the player.
            player.m_skillLevelupEffects.Create(player.transform.position, Quaternion.identity,
                player.transform);
            player.Message(MessageHud.MessageType.TopLeft, message);

            // The success text stays in the info line until the next item or rune is selected.
            resultMessage = message;
            RefreshLists();
        }

        private void OnDestroy()
        {
            // Release the input block if the panel is destroyed while still open.
            if (RuneGui.IsOpen)
            {
                GUIManager.BlockInput(false);
            }
        }
    }
}
