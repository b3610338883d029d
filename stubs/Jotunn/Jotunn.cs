// Small working replacement for the Jotunn mod library: its logger, console commands handed to the
// game console, custom localization fed into the game's Localization, prefab and item creation and
// registration in the game's ZNetScene and ObjectDB, status effect registration, the
// vanilla-prefabs-available moment, and a GUI manager that builds plain UI objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>
    /// Imitates a small part of the Jotunn library. Console commands are handed to the game
    /// console, and translations go into the game's localization. Cloned items and status effects
    /// wait in ItemManager until ObjectDB exists, and RaiseVanillaPrefabsAvailable registers them
    /// before raising its event. GUIManager builds bare RectTransform objects. Logger writes to the
    /// standard console instead of a BepInEx log source.
    /// </summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogDebug(object data) => Write("Debug", data);
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:Runecarved] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public Sprite[] Icons { get; set; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomLocalization
    {
        /// <summary>Adds an English text under a "$token" (the "$" is optional) to the game's localization.</summary>
        public void AddTranslation(string token, string text) => Localization.instance.AddWord(token.TrimStart('$'), text);

        public void AddTranslation(ref string token, string text) => AddTranslation(token, text);
    }

    public class CustomItem
    {
        /// <summary>Clones the game prefab under the new name and applies the config's texts and icons.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icons != null && itemConfig.Icons.Length > 0) shared.m_icons = itemConfig.Icons;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// The fixReference argument is ignored here. Jotunn uses it to resolve mock references to
        /// vanilla assets, so this stub keeps the effect exactly as it is given.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Hands the command to the game console, which runs it by name with the typed arguments.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            new Terminal.ConsoleCommand(command.Name, command.Help,
                args => command.Run(args.Args.Skip(1).ToArray()), command.IsCheat, command.CommandOptionList);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// Raised by the host once the game's prefabs exist, as the library does after ObjectDB
        /// loads; items and status effects added before then are registered first.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            ItemManager.Instance.RegisterPending();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A cube with a collider, and a ZNetView when asked, kept inactive as a prefab.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Engine.PrefabRoot, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(source, Engine.PrefabRoot, false);
            clone.name = name;
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) is GameObject networked) return networked;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> m_pendingItems = new List<CustomItem>();
        private readonly List<CustomStatusEffect> m_pendingEffects = new List<CustomStatusEffect>();

        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Registered in ObjectDB and ZNetScene at once when they exist, else once the game's prefabs are available.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || customItem.ItemDrop == null) return false;
            m_pendingItems.Add(customItem);
            if (ObjectDB.instance != null) RegisterPending();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect.StatusEffect == null) return false;
            m_pendingEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) RegisterPending();
            return true;
        }

        internal void RegisterPending()
        {
            if (ObjectDB.instance == null) return;
            foreach (CustomItem item in m_pendingItems)
            {
                PrefabManager.Instance.AddPrefab(item.ItemPrefab);
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
            }
            foreach (CustomStatusEffect effect in m_pendingEffects) ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
            m_pendingItems.Clear();
            m_pendingEffects.Clear();
        }
    }

    public class GUIManager
    {
        private static GameObject s_front;

        public static GUIManager Instance { get; } = new GUIManager();

        public static GameObject CustomGUIFront => s_front != null ? s_front : s_front = new GameObject("CustomGUIFront", typeof(RectTransform));

        public static bool IsInputBlocked { get; private set; }

        public static void BlockInput(bool state) => IsInputBlocked = state;

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// The draggable argument is ignored here. Jotunn adds a drag handler to the panel when
        /// draggable is true, so panels made by this stub cannot be moved.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = CreateRect("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject button = CreateRect(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            GameObject label = CreateRect("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            label.GetComponent<Text>().text = text;
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>
        /// The addContentSizeFitter argument is ignored here. Jotunn adds a ContentSizeFitter when
        /// it is true, so text made by this stub keeps the size it was given.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject textObject = CreateRect("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text component = textObject.GetComponent<Text>();
            component.text = text;
            component.font = font;
            component.fontSize = fontSize;
            component.color = color;
            if (outline) textObject.AddComponent<Outline>().effectColor = outlineColor;
            return textObject;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var rect = (RectTransform)gameObject.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            foreach (Type type in components) gameObject.AddComponent(type);
            return gameObject;
        }
    }
}
