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

    public void Awake() => instance = this;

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

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(new Message { m_type = type, m_text = text, m_amount = amount, m_icon = icon });
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Add(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    // Every line written to the chat, oldest first.
    public readonly List<string> m_lines = new();
    public bool m_hasFocus;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_hasFocus;

    public void AddString(string text) => m_lines.Add(text);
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

    public Inventory GetInventory() => m_inventory;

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

    public void Hide()
    {
        m_visible = false;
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
    // and a lucky roll against m_craftBonusChance adds one more.
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !m_craftRecipe.m_item || !player) return;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            return;
        }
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

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player) UpdateHuds(player, null, Time.deltaTime);
    }

    // Keeps one hud per creature shown near the player, and drops the others.
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        m_refPoint = player ? player.transform.position : m_refPoint;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || m_huds.ContainsKey(c) || !TestShow(c, false)) continue;
            var gui = m_baseHud ? Object.Instantiate(m_baseHud, transform) : new GameObject("hud");
            gui.SetActive(true);
            m_huds[c] = new HudData { m_character = c, m_gui = gui };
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
        public List<KeySetting> m_keys = new();
        public int m_keyRows = 10;

        public void Initialize()
        {
            UpdateBindings();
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
