// Plain stand-in for the game's user interface: the console (commands by name, cheat gate, Tab
// completion and search suggestions, printing to standard output), the chat and menu states, the
// inventory window and grid with its tooltip, the enemy HUD, and the world settings panel with its
// key sliders. Plain objects hold the state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly Action<ConsoleEventArgs> m_action;
        private readonly Func<List<string>> m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat = false, Func<List<string>> optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public bool IsCheat { get; }
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    public TMP_InputField m_input;
    public TMP_Text m_search;
    public TMP_Text m_output;
    protected readonly List<string> m_chatBuffer = new List<string>();
    private List<string> m_tabMatches = new List<string>();
    private int m_tabIndex = -1;
    private string m_tabWord;

    static Terminal()
    {
        // Only devcommands and help are registered by this stub, unlike the game, whose terminal
        // registers its full set of built-in commands, so any other name gives the not-recognized
        // message unless something else constructs a ConsoleCommand for it.
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.Print("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command)) args.Context.Print(command.Command + " - " + command.Description);
        });
    }

    public IReadOnlyList<string> GetOutput() => m_chatBuffer;

    public virtual void Print(string text)
    {
        m_chatBuffer.Add(text);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) Print("'" + args.Args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            Print("'" + command.Command + "' is a cheat command. Enable cheats with 'devcommands' first.");
            return;
        }
        command.RunAction(args);
    }

    /// <summary>
    /// Tab pressed on the input: the word before the caret is completed from the command names,
    /// or from the command's own options after a space; the search line shows the matches.
    /// </summary>
    public void OnTab()
    {
        string text = m_input.text.Substring(0, Mathf.Clamp(m_input.caretPosition, 0, m_input.text.Length));
        int space = text.IndexOf(' ');
        string word = space < 0 ? text : text.Substring(text.LastIndexOf(' ') + 1);
        List<string> options = space < 0
            ? commands.Keys.ToList()
            : commands.TryGetValue(text.Substring(0, space).ToLowerInvariant(), out ConsoleCommand command) ? command.GetTabOptions() : null;
        updateSearch(word, options, true);
        tabCycle(word, options, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateSearch(string word, List<string> options, bool usePrefix)
    {
        if (m_search == null) return;
        m_search.text = options == null ? "" : string.Join("  ", options.Where(o => o.StartsWith(word ?? "", StringComparison.OrdinalIgnoreCase)).Take(10));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void tabCycle(string word, List<string> options, bool usePrefix)
    {
        if (options == null || options.Count == 0) return;
        if (m_tabWord != word || m_tabMatches.Count == 0)
        {
            m_tabMatches = options.Where(o => o.StartsWith(word ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            m_tabIndex = -1;
        }
        if (m_tabMatches.Count == 0) return;
        m_tabIndex = (m_tabIndex + 1) % m_tabMatches.Count;
        string text = m_input.text;
        string head = text.Substring(0, text.Length - (word ?? "").Length);
        m_input.text = head + m_tabMatches[m_tabIndex];
        m_tabWord = m_tabMatches[m_tabIndex];
        m_tabMatches = m_tabMatches.Count == 1 ? new List<string>() : m_tabMatches;
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}

public class InventoryElement
{
    public GameObject m_go;
    public Image m_icon;
    public Vector2i m_pos;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;
    public RectTransform m_gridRoot;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public List<InventoryElement> GetElements() => m_elements;

    /// <summary>One element per grid slot, row by row, each showing its item's icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int slots = inventory.GetWidth() * inventory.GetHeight();
        while (m_elements.Count < slots)
        {
            int index = m_elements.Count;
            var slot = new GameObject("Slot" + index, typeof(RectTransform));
            slot.transform.SetParent(m_gridRoot != null ? m_gridRoot : transform, false);
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(slot.transform, false);
            m_elements.Add(new InventoryElement { m_go = slot, m_icon = icon.GetComponent<Image>(), m_pos = new Vector2i(index % inventory.GetWidth(), index / inventory.GetWidth()) });
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos.x == element.m_pos.x && i.m_gridPos.y == element.m_pos.y);
            element.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            element.m_icon.enabled = item != null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(Localization.instance.Localize(item.m_shared.m_name), item.GetTooltip(), m_tooltipAnchor);
    }
}

public class InventoryGui : MonoBehaviour
{
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;

    public static InventoryGui instance { get; private set; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        m_visible = false;
        m_container.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }

    /// <summary>Upgrading replaces the chosen item with a new one of the next quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // This stub upgrades the item with no recipe, no requirement check, no crafting station
        // and no resource cost: it only checks that the item is in the inventory and below its
        // maximum quality. The game's DoCrafting works from the selected recipe and consumes the
        // required materials.
        ItemDrop.ItemData source = m_craftUpgradeItem;
        if (source == null || !player.GetInventory().ContainsItem(source) || source.m_quality >= source.m_shared.m_maxQuality) return;
        if (source.m_equipped) player.UnequipItem(source);
        player.GetInventory().RemoveItem(source);
        player.GetInventory().AddItem(source.m_dropPrefab.name, 1, source.m_quality + 1, source.m_variant, player.GetZDOID().UserID, player.m_name);
        m_craftUpgradeItem = null;
    }
}

/// <summary>Shows a HUD (name, health, stars) for each creature near the local player.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public RectTransform m_hudRoot;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public static EnemyHud instance { get; private set; }

    private void Awake() => instance = this;

    public GameObject GetHud(Character c) => m_huds.TryGetValue(c, out HudData hud) ? hud.m_gui : null;

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character character in Character.GetAllCharacters().ToArray())
        {
            if (!character.IsPlayer() && !character.IsDead() && Vector3.Distance(character.transform.position, player.transform.position) < m_maxShowDistance)
                ShowHud(character, false);
        }
        UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = Instantiate(c.IsBoss() ? m_baseHudBoss : m_baseHud, m_hudRoot, false);
        gui.SetActive(true);
        gui.transform.Find("Name").GetComponent<TextMeshProUGUI>().text = Localization.instance.Localize(c.m_name);
        m_huds[c] = new HudData { m_character = c, m_gui = gui };
    }

    /// <summary>Drops the HUDs of dead, gone or far creatures and sets the star rows from each level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in m_huds.Keys.ToArray())
        {
            HudData hud = m_huds[character];
            if (character == null || character.IsDead() || Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Destroy(hud.m_gui);
                m_huds.Remove(character);
                continue;
            }
            // Only the two star rows are set from the level here; the game's enemy HUD also keeps
            // each creature's health bar up to date and places the HUD over the creature, neither
            // of which this stub does.
            int level = character.GetLevel();
            hud.m_gui.transform.Find("level_2")?.gameObject.SetActive(level == 2);
            hud.m_gui.transform.Find("level_3")?.gameObject.SetActive(level == 3);
        }
    }
}

public enum WorldModifiers { Default, Combat, DeathPenalty, Resources, Raids, Portals }

public enum WorldModifierOption { Default, None, Less, MuchLess, More, MuchMore, Quick, Slow, Casual, VeryEasy, Easy, Hard, VeryHard, Hardcore }

public enum WorldPresets { Default, Custom, Normal, Casual, Easy, Hard, Hardcore, Immersive, Hammer }

public class KeyUI : MonoBehaviour
{
    public virtual void SetKeys(World world)
    {
    }

    public virtual void ReadKeys(World world)
    {
    }
}

/// <summary>One world setting: each position of the slider adds its keys to the world's starting keys.</summary>
public class KeySlider : KeyUI
{
    [Serializable]
    public class SliderSetting
    {
        public string m_name = "";
        public string m_toolTip = "";
        public WorldModifierOption m_modifierValue;
        public List<string> m_keys = new List<string>();
    }

    public WorldModifiers m_modifier;
    public int m_defaultIndex;
    public bool m_manualSet;
    public string m_toolTip = "";
    public List<SliderSetting> m_settings = new List<SliderSetting>();
    public TMP_Text m_nameLabel;
    public TMP_Text m_toolTipLabel;
    private int m_index = -1;

    public int GetIndex() => m_index < 0 ? m_defaultIndex : m_index;
    public SliderSetting GetSetting() => m_settings[GetIndex()];

    public void SetValue(WorldModifierOption value)
    {
        int index = m_settings.FindIndex(s => s.m_modifierValue == value);
        m_index = index < 0 ? m_defaultIndex : index;
        m_manualSet = true;
        if (m_nameLabel != null) m_nameLabel.text = m_settings[m_index].m_name;
    }

    public override void SetKeys(World world)
    {
        foreach (string key in GetSetting().m_keys) world.m_startingGlobalKeys.Add(key);
    }

    public override void ReadKeys(World world)
    {
        int index = m_settings.FindIndex(s => s.m_keys.Count > 0 && s.m_keys.All(world.m_startingGlobalKeys.Contains));
        m_index = index < 0 ? m_defaultIndex : index;
    }
}

public class ServerOptionsGUI : MonoBehaviour
{
    private static KeyUI[] m_modifiers = new KeyUI[0];
    public RectTransform m_modifiersRoot;
    private WorldPresets m_preset = WorldPresets.Default;

    public static KeyUI[] GetModifiers() => m_modifiers;
    public WorldPresets GetPreset() => m_preset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_modifiers = m_modifiersRoot.GetComponentsInChildren<KeyUI>(true);

    /// <summary>A preset moves every listed setting to its default and marks the preset chosen.</summary>
    public void SetPreset(WorldPresets preset)
    {
        // The preset argument is only stored here, and every slider goes to its own default index
        // whatever preset is passed. In the game each preset gives the sliders its own values, so
        // a hard preset, for example, would not leave them all at default.
        m_preset = preset;
        foreach (KeySlider slider in m_modifiers.OfType<KeySlider>()) slider.SetValue(slider.m_settings[slider.m_defaultIndex].m_modifierValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadKeys(World world)
    {
        foreach (KeyUI modifier in m_modifiers) modifier.ReadKeys(world);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetKeys(World world)
    {
        world.m_startingGlobalKeys.Clear();
        foreach (KeyUI modifier in m_modifiers) modifier.SetKeys(world);
    }
}
