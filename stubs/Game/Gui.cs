// Stand-in for the game's GUI (Hud, InventoryGui, InventoryGrid, Minimap, TextsDialog, UITooltip, EnemyHud, MessageHud, Chat, StoreGui, settings panel): plain state a run or a test can read.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public Image[] m_foodIcons = Array.Empty<Image>();

    // The HUD as the game's prefab holds it: a root, and in it the guardian power's element with its icon, name and cooldown text.
    public void Awake()
    {
        instance = this;
        if (m_rootObject) return;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_gpRoot = (RectTransform)new GameObject("GuardianPower", typeof(RectTransform)).transform;
        m_gpRoot.SetParent(m_rootObject.transform, false);
        m_gpIcon = Part<Image>("Icon");
        m_gpName = Part<TextMeshProUGUI>("Name");
        m_gpCooldown = Part<TextMeshProUGUI>("TimeText");
    }

    private T Part<T>(string name) where T : Component
    {
        var part = new GameObject(name, typeof(RectTransform), typeof(T));
        part.transform.SetParent(m_gpRoot, false);
        return part.GetComponent<T>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (Player.m_localPlayer) UpdateGuardianPower(Player.m_localPlayer);
    }

    // Shows the guardian power slot with the time left before the power can be used again.
    public void UpdateGuardianPower(Player player)
    {
        // This stub shows the slot whenever there is a player, and never hides it or fills in the
        // icon or name, while the game hides the slot when the player has no guardian power.
        if (!m_gpRoot || !player) return;
        m_gpRoot.gameObject.SetActive(true);
        if (m_gpCooldown)
            m_gpCooldown.text = player.m_guardianPowerCooldown > 0f ? Mathf.CeilToInt(player.m_guardianPowerCooldown) + "s" : "";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public struct Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public struct UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public static MessageHud instance;

    // Every message shown, oldest first.
    public readonly List<Message> m_messages = new();
    public readonly List<UnlockMsg> m_unlockMsgQueue = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Messages are only recorded here and never drawn or timed out, unlike the game's hud, which
    /// shows them on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(new Message { m_type = type, m_text = text, m_amount = amount, m_icon = icon });
    }

    /// <summary>
    /// Entries are only added here and nothing ever takes one off, whereas the game shows queued
    /// unlock messages one after another.
    /// </summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Add(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_hasFocus;
}

public class UITooltip : MonoBehaviour
{
    // The element hovered and the tooltip box shown for it.
    private static UITooltip m_current;
    private static GameObject m_tooltip;

    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_topic = "";
    public string m_text = "";
    public Vector2 m_anchorOffset;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
        if (anchor) m_anchor = anchor;
        m_anchorOffset = anchorOffset;
    }

    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        m_current = this;
        if (m_tooltipPrefab) m_tooltip = Object.Instantiate(m_tooltipPrefab, transform);
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Object.Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public Scrollbar m_scrollbar;
    public readonly List<InventoryElement> m_elements = new();

    private Inventory m_inventory;

    // Lays out one element per slot of the inventory.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        while (m_elements.Count < width * height)
        {
            int index = m_elements.Count;
            GameObject go = m_elementPrefab ? Object.Instantiate(m_elementPrefab, transform) : new GameObject("element");
            InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
            element.Position = new Vector2i(index % width, index / width);
            if (!element.m_tooltip) element.m_tooltip = go.GetComponentInChildren<UITooltip>(true);
            m_elements.Add(element);
        }
        // Only tooltips are refreshed here, and no icon, stack count or durability is drawn on an
        // element, unlike the game's inventory grid.
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            if (item != null && element.m_tooltip) CreateItemTooltip(item, element.m_tooltip);
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), m_tooltipAnchor);
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new();
    public TMP_Text m_textArea;
    public TMP_Text m_textAreaTopic;
    public int m_shown = -1;

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
        if (m_texts.Count > 0) ShowText(0);
    }

    // The pages are rebuilt from what the player has read; the stand-in's player has read nothing.
    public void UpdateTextsList()
    {
        m_texts.Clear();
        m_shown = -1;
    }

    public void ShowText(int index)
    {
        if (index < 0 || index >= m_texts.Count) return;
        m_shown = index;
        if (m_textAreaTopic) m_textAreaTopic.text = m_texts[index].m_topic;
        if (m_textArea) m_textArea.text = m_texts[index].m_text;
    }

    public void Update()
    {
        if (m_shown >= 0 && m_shown < m_texts.Count && m_textArea && m_textArea.text != m_texts[m_shown].m_text)
            m_textArea.text = m_texts[m_shown].m_text;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public Button m_tabCraft;
    public TMP_Text m_recipeDecription;
    public Scrollbar m_recipeListScroll;
    public GameObject[] m_recipeRequirementList = Array.Empty<GameObject>();
    public TextsDialog m_textsDialog;
    public float m_craftBonusChance = 0.1f;

    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public Container m_currentContainer;

    private bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        if (m_container) m_container.gameObject.SetActive(container);
    }

    // Closing the screen lets go of the container shown, so others may use it again.
    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (m_container) m_container.gameObject.SetActive(false);
    }

    public void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (player && m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_currentContainer && m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
    }

    public void OnOpenTexts()
    {
        if (m_textsDialog && Player.m_localPlayer) m_textsDialog.Setup(Player.m_localPlayer);
    }

    // Crafts the chosen recipe: an upgrade raises the item's quality, otherwise the item is added,
    // and a lucky roll against m_craftBonusChance adds one more. At an upgrading station an
    // upgrade fails when its material's upgrade chance is below the player's roll; the item then
    // breaks when the material's break chance reaches the rest of the roll, and otherwise comes
    // back a level lower.
    public void DoCrafting(Player player)
    {
        // No materials are checked or taken from the inventory here, while the game's crafting
        // consumes the recipe's resources.
        if (!m_craftRecipe || !m_craftRecipe.m_item || !player) return;
        if (m_craftUpgradeItem != null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Piece.Requirement material = station && station.m_upgrader
                ? Array.Find(m_craftRecipe.m_resources, requirement => requirement.m_upgraderResource && requirement.m_resItem)
                : null;
            ItemDrop.ItemData.SharedData shared = material?.m_resItem.m_itemData.m_shared;
            float roll = shared != null ? player.GetItemUpgradeChance() : 0f;
            if (shared == null || shared.m_upgradeChance >= roll)
            {
                m_craftUpgradeItem.m_quality++;
                return;
            }
            ItemDrop.ItemData item = m_craftUpgradeItem;
            m_craftUpgradeItem = null;
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);
            if (shared.m_breakChance >= 1f - roll) return;
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, 1, Mathf.Max(1, item.m_quality - 1), item.m_variant,
                item.m_crafterID, item.m_crafterName, item.m_gridPos, false, false, false);
            return;
        }
        // The recipe's own amount is not used: a normal craft here always gives one item.
        int amount = UnityEngine.Random.value < m_craftBonusChance ? 2 : 1;
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, amount);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public Sprite m_icon;
        public Image m_iconElement;
        public float m_worldSize;
        public bool m_animate;
        public bool m_doubleSize;
    }

    public static Minimap instance;

    public readonly List<PinData> m_pins = new();
    public bool m_open;
    public bool m_pinUpdateRequired;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update() => UpdatePins();

    public static bool IsOpen() => instance && instance.m_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author ?? ""
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    // Drops the pins whose owner has left, and redraws the icons when something changed.
    public void UpdatePins()
    {
        int removed = m_pins.RemoveAll(pin => pin.m_ownerID != 0L && ZNet.instance && ZNet.instance.GetPeer(pin.m_ownerID) == null
                                              && pin.m_ownerID != ZDOMan.GetSessionID());
        if (removed > 0) m_pinUpdateRequired = true;
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        foreach (PinData pin in m_pins)
            if (pin.m_iconElement) pin.m_iconElement.sprite = pin.m_icon;
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public TMP_Text m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public Vector3 m_refPoint;
    public readonly Dictionary<Character, HudData> m_huds = new();

    // The name plate as the game's prefab holds it: the name, the star rows and the alerted and aware markers.
    public void Awake()
    {
        instance = this;
        if (m_baseHud) return;
        m_baseHud = new GameObject("BaseHud", typeof(RectTransform));
        m_baseHud.transform.SetParent(transform, false);
        m_baseHud.SetActive(false);
        new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(m_baseHud.transform, false);
        foreach (string part in new[] { "level_2", "level_3", "Alerted", "Aware" })
            new GameObject(part, typeof(RectTransform)).transform.SetParent(m_baseHud.transform, false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player) UpdateHuds(player, null, Time.deltaTime);
    }

    private static RectTransform Part(GameObject gui, string name) => gui.transform.Find(name) as RectTransform;

    // Keeps one hud per creature shown near the player, and drops the others.
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        // Distance alone decides whether a hud appears here, and the sadle argument and TestShow's
        // isVisible are ignored. No name, stars or health bar is filled in, while the game's enemy
        // hud updates these every frame.
        m_refPoint = player ? player.transform.position : m_refPoint;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || m_huds.ContainsKey(c) || !TestShow(c, false)) continue;
            var gui = m_baseHud ? Object.Instantiate(m_baseHud, transform) : new GameObject("hud");
            gui.SetActive(true);
            m_huds[c] = new HudData
            {
                m_character = c, m_gui = gui, m_level2 = Part(gui, "level_2"), m_level3 = Part(gui, "level_3"),
                m_alerted = Part(gui, "Alerted"), m_aware = Part(gui, "Aware"), m_name = Part(gui, "Name")?.GetComponent<TMP_Text>(),
            };
        }
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            HudData hud = m_huds[c];
            hud.m_hoverTimer += dt;
            if (!c || !TestShow(c, true))
            {
                if (hud.m_gui) Object.Destroy(hud.m_gui);
                m_huds.Remove(c);
            }
        }
    }

    public bool TestShow(Character c, bool isVisible)
    {
        if (!c) return false;
        return (c.transform.position - m_refPoint).sqrMagnitude <= m_maxShowDistance * m_maxShowDistance;
    }
}

namespace Valheim.SettingsGui
{
    public class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public KeyCode[] m_blockedButtons;
    }

    public class KeyboardMouseSettings : MonoBehaviour
    {
        // The game's own rows on its keyboard settings screen, one per rebindable key.
        private static readonly string[] GameKeys =
        {
            "Forward", "Backward", "Left", "Right", "Jump", "Crouch", "Run", "Use", "Hide", "Sit",
            "Inventory", "Map", "Chat", "Console",
        };

        public List<KeySetting> m_keys = new();
        // Rows in the left column; the rest wrap into the right one.
        public int m_keyRows = 10;

        // The row whose button was clicked: the next key pressed is bound to it.
        private string m_waitingFor;

        // The screen as the game builds it: a grid that fills its left column top to bottom, then the
        // right one. A left-column row has its label left of its key's button, a right-column row
        // the other way round.
        public void Awake()
        {
            if (m_keys.Count > 0) return;
            var column = new GameObject("Keys").AddComponent<RectTransform>();
            column.SetParent(transform, false);
            var grid = column.gameObject.AddComponent<GridLayoutGroup>();
            grid.startAxis = GridLayoutGroup.Axis.Vertical;
            grid.cellSize = new Vector2(400f, 40f);
            grid.spacing = new Vector2(0f, 5f);
            column.sizeDelta = new Vector2(800f, m_keyRows * 45f - 5f);
            for (int i = 0; i < GameKeys.Length; i++)
            {
                float side = i < m_keyRows ? 1f : -1f;
                var row = new GameObject(GameKeys[i]).AddComponent<RectTransform>();
                row.SetParent(column, false);
                var label = new GameObject("Label").AddComponent<RectTransform>();
                label.SetParent(row, false);
                label.localPosition = new Vector3(-100f * side, 0f, 0f);
                label.gameObject.AddComponent<TextMeshProUGUI>().text = GameKeys[i];
                var button = new GameObject("Button").AddComponent<RectTransform>();
                button.SetParent(row, false);
                button.localPosition = new Vector3(120f * side, 0f, 0f);
                button.gameObject.AddComponent<Button>();
                var keyText = new GameObject("Text").AddComponent<RectTransform>();
                keyText.SetParent(button, false);
                keyText.gameObject.AddComponent<TextMeshProUGUI>();
                m_keys.Add(new KeySetting { m_keyName = GameKeys[i], m_keyTransform = row, m_blockedButtons = new[] { KeyCode.Escape } });
            }
        }

        // The screen opens: each row's button starts a rebinding of its key.
        public void Initialize()
        {
            foreach (KeySetting key in m_keys)
            {
                Button button = key.m_keyTransform ? key.m_keyTransform.GetComponentInChildren<Button>() : null;
                if (!button) continue;
                string name = key.m_keyName;
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => OpenBindDialog(name));
            }
            UpdateBindings();
        }

        /// <summary>
        /// Only the row waiting for a key is remembered here, and no prompt is shown, unlike the
        /// game's settings screen, which opens a bind dialog.
        /// </summary>
        public void OpenBindDialog(string keyName) => m_waitingFor = keyName;

        // While a rebinding waits, the first keyboard or mouse key pressed that the row doesn't block becomes its binding.
        public void Update()
        {
            if (m_waitingFor == null) return;
            KeySetting row = m_keys.Find(key => key.m_keyName == m_waitingFor);
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key >= KeyCode.JoystickButton0 || !Input.GetKeyDown(key)) continue;
                if (row?.m_blockedButtons != null && Array.IndexOf(row.m_blockedButtons, key) >= 0) continue;
                if (ZInput.instance != null && ZInput.instance.m_buttons.TryGetValue(m_waitingFor, out ZInput.ButtonDef button))
                    button.Rebind(ZInput.KeyCodeToPath(key));
                m_waitingFor = null;
                UpdateBindings();
                return;
            }
        }

        // Shows each key row's binding on its button.
        public void UpdateBindings()
        {
            ZInput input = ZInput.instance;
            if (input == null) return;
            foreach (KeySetting key in m_keys)
            {
                if (!key.m_keyTransform || !input.m_buttons.TryGetValue(key.m_keyName, out ZInput.ButtonDef button)) continue;
                Button row = key.m_keyTransform.GetComponentInChildren<Button>();
                TMP_Text label = row ? row.GetComponentInChildren<TMP_Text>() : null;
                if (label) label.text = ZInput.PathToDisplayName(button.GetActionPath(true));
            }
        }

        public Task OnOkAsync()
        {
            ZInput.instance?.Save();
            return Task.CompletedTask;
        }

        public void ResetBindings()
        {
            ZInput.instance?.Reset();
            UpdateBindings();
        }
    }
}
