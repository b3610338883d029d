/*
 * Shows and hides a full-screen rune inscribing window and adds a Runes button to the inventory
 * screen. A configured key, H by default, toggles the window while the local player is alive and
 * no chat, console, menu, text input, store or map is open. Open builds the panel under the front
 * custom GUI canvas and blocks game input; Close destroys it and unblocks input, and the static
 * panel field alone records whether the window is open. Two Harmony postfixes on the inventory GUI
 * create the button on Awake and, on every Update, move it under whichever panel is showing.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Runecarved
{
    internal static class RuneGui
    {
        /// <summary>
        /// RuneEffects strips this prefix to get a rune's name and prepends it to find a rune
        /// prefab.
        /// </summary>
        public const string RunePrefabPrefix = "ValreRio_Rune";
        public const float ApplyDurationSeconds = 3f;

        /// <summary>
        /// Null until Bind runs, and until then HandleHotkey ignores every key press.
        /// </summary>
        private static ConfigEntry<KeyCode> openKey;
        private static RuneGuiPanel panel;

        public static bool IsOpen => panel != null;

        public static void Bind(ConfigFile config)
        {
            openKey = config.Bind("Rune GUI", "OpenKey", KeyCode.H, "Key that opens the rune inscribing window.");
        }

        /// <summary>
        /// Closing needs no check, so the key can shut the window even in a state where opening
        /// would be refused.
        /// </summary>
        public static void HandleHotkey()
        {
            if (openKey == null || !Input.GetKeyDown(openKey.Value))
            {
                return;
            }

            if (IsOpen)
            {
                Close();
            }
            else if (CanOpen())
            {
                Open();
            }
        }

        public static void Open()
        {
            // Refuses a second panel and needs the front custom GUI canvas to exist.
            if (IsOpen || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // The inscribing GUI replaces the inventory; otherwise both windows overlap.
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }

            var root = new GameObject("RunecarvedRuneGui", typeof(RectTransform));
            root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            var rect = (RectTransform)root.transform;
            // Zero offsets with full anchors stretch the root over the whole canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            panel = root.AddComponent<RuneGuiPanel>();
            panel.Build();

            // Paired with the release in Close; the panel must go through Close so input does not
            // stay blocked.
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            if (panel == null)
            {
                return;
            }

            // The panel's game object is the root created in Open, so the whole window is
            // destroyed.
            Object.Destroy(panel.gameObject);
            panel = null;
            GUIManager.BlockInput(false);
        }

        private static bool CanOpen()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                return false;
            }

            return !(Chat.instance != null && Chat.instance.HasFocus())
                && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
                && !StoreGui.IsVisible() && !Minimap.IsOpen();
        }

        public static bool IsRune(ItemDrop.ItemData item)
        {
            // A rune is any item whose drop prefab name starts with the shared prefix.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(RunePrefabPrefix);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class RuneGuiInventoryButtonPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_player == null || GUIManager.Instance == null)
            {
                return;
            }

            Transform parent = __instance.m_player;
            // The button is looked up by name so that a repeated Awake does not add a second one.
            if (parent.Find("RunecarvedRuneButton") != null)
            {
                return;
            }

            GameObject button = GUIManager.Instance.CreateButton("Runes", parent,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(100f, -30f),
                180f, 45f);
            button.name = "RunecarvedRuneButton";
            // The click goes through Open, which closes the inventory before showing the window.
            button.GetComponent<Button>().onClick.AddListener(RuneGui.Open);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class RuneGuiInventoryButtonPositionPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_player == null || __instance.m_container == null)
            {
                return;
            }

            // The button may currently sit under either panel, so both are searched.
            Transform button = __instance.m_player.Find("RunecarvedRuneButton");
            if (button == null)
            {
                button = __instance.m_container.Find("RunecarvedRuneButton");
            }

            if (button == null)
            {
                return;
            }

            // The button follows the container panel while it is shown and otherwise returns to
            // the player panel.
            Transform target = __instance.m_container.gameObject.activeInHierarchy
                ? __instance.m_container
                : __instance.m_player;

            // Reparenting happens only when the parent changes; passing false keeps its local
            // layout relative to the new parent.
            if (button.parent != target)
            {
                button.SetParent(target, false);
            }
        }
    }
}
