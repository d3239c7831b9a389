// Stand-in for the game's HUD classes (Hud, KeyHints, MessageHud, UIInputHint, UIInputHandler)
// and the screens that block input (Menu, InventoryGui, TextInput, Game): plain GameObjects with
// their texts, nothing drawn. Hud and KeyHints make the children their prefab has when they are
// not set. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>Makes the children of the HUD prefabs.</summary>
internal static class HudParts
{
    internal static GameObject Make(string name, Transform parent, float width = 0f, float height = 0f)
    {
        GameObject go = new GameObject(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.offsetMin = new Vector2(-width / 2f, -height / 2f);
        rect.offsetMax = new Vector2(width / 2f, height / 2f);
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static TMP_Text Text(string name, Transform parent, string text)
    {
        TMP_Text t = Make(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>A key-hint row: the key in "key_bkg/Key", the hint in "Text".</summary>
    internal static GameObject KeyRow(string name, Transform parent, string key, string hint)
    {
        GameObject row = Make(name, parent);
        Text("Key", Make("key_bkg", row.transform).transform, key);
        Text("Text", row.transform, hint);
        return row;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_pieceCategoryRoot;
    /// <summary>One tab per build category; a tab's index is its category.</summary>
    public GameObject[] m_pieceCategoryTabs;

    /// <summary>Makes the build menu (a window with a "Bkg2" background and a row of category tabs) when it is not set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_pieceCategoryTabs != null)
        {
            return;
        }
        m_pieceSelectionWindow = HudParts.Make("PieceSelection", transform, 600f, 500f);
        HudParts.Make("Bkg2", m_pieceSelectionWindow.transform, 600f, 500f);
        m_pieceCategoryRoot = HudParts.Make("Categories", m_pieceSelectionWindow.transform, 600f, 50f);
        m_pieceCategoryTabs = new GameObject[(int)Piece.PieceCategory.Max];
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            GameObject tab = HudParts.Make(((Piece.PieceCategory)i).ToString(), m_pieceCategoryRoot.transform, 120f, 40f);
            tab.AddComponent<UIInputHandler>().m_onLeftDown += OnLeftClickCategory;
            HudParts.Text("Text", tab.transform, "");
            m_pieceCategoryTabs[i] = tab;
        }
        m_pieceSelectionWindow.SetActive(false);
    }

    private void Update() => UpdateBuild(Player.m_localPlayer, false);

    /// <summary>Shows the build menu while the player is in place mode, with a tab for each category of
    /// the table, labelled with its localised label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = player == null ? null : player.m_buildPieces;
        m_pieceSelectionWindow.SetActive(table != null);
        if (table == null)
        {
            return;
        }
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            int at = table.m_categories.IndexOf((Piece.PieceCategory)i);
            m_pieceCategoryTabs[i].SetActive(at >= 0);
            if (at >= 0)
            {
                m_pieceCategoryTabs[i].GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(table.m_categoryLabels[at]);
            }
        }
    }

    /// <summary>A click on a category tab selects that category.</summary>
    public void OnLeftClickCategory(UIInputHandler ih)
    {
        int index = Array.IndexOf(m_pieceCategoryTabs, ih.gameObject);
        if (index >= 0 && Player.m_localPlayer != null && Player.m_localPlayer.m_buildPieces != null)
        {
            Player.m_localPlayer.m_buildPieces.m_selectedCategory = (Piece.PieceCategory)index;
        }
    }
}

/// <summary>A UI element's pointer events.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
}

/// <summary>Shows the keyboard or the gamepad side of a key hint, and the hint objects of the current gamepad layout.</summary>
public class UIInputHint : MonoBehaviour
{
    public GameObject m_mouseKeyboardHint;
    public GameObject m_gamepadHint;
    public GameObject m_gamepadMouseHint;
    public List<InputLayoutSettings> m_inputLayoutSettings = new List<InputLayoutSettings>();

    [Serializable]
    public class InputLayoutSettings
    {
        public InputLayout m_inputLayout;
        public GameObject m_hintObject;
    }

    private void Update()
    {
        bool pad = ZInput.IsGamepadActive();
        m_mouseKeyboardHint?.SetActive(!pad);
        m_gamepadHint?.SetActive(pad);
        foreach (InputLayoutSettings s in m_inputLayoutSettings)
        {
            s.m_hintObject?.SetActive(pad && s.m_inputLayout == ZInput.InputLayout);
        }
    }
}

/// <summary>The key hints at the screen's edge: build hints in place mode, combat hints with an item in hand.</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public bool m_keyHintsEnabled = true;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    /// <summary>The gamepad text of the build menu key.</summary>
    public TMP_Text m_buildMenuKey;

    /// <summary>Makes the hint groups when they are not set: the build hints have a keyboard side with
    /// "Place" and "Remove" rows and a gamepad side with "Place" and "BuildMenu" rows.</summary>
    private void Awake()
    {
        instance = this;
        if (m_buildHints != null)
        {
            return;
        }
        m_buildHints = HudParts.Make("BuildHints", transform);
        UIInputHint input = m_buildHints.AddComponent<UIInputHint>();
        input.m_mouseKeyboardHint = HudParts.Make("Keyboard", m_buildHints.transform);
        HudParts.KeyRow("Place", input.m_mouseKeyboardHint.transform, "Mouse 1", "$hud_place");
        HudParts.KeyRow("Remove", input.m_mouseKeyboardHint.transform, "Mouse 3", "$hud_remove");
        input.m_gamepadHint = HudParts.Make("Gamepad", m_buildHints.transform);
        HudParts.Text("Text", HudParts.Make("Place", input.m_gamepadHint.transform).transform, "A $hud_place");
        m_buildMenuKey = HudParts.Text("Text", HudParts.Make("BuildMenu", input.m_gamepadHint.transform).transform, "Y $hud_buildmenu");
        m_combatHints = HudParts.Make("CombatHints", transform);
        m_inventoryHints = HudParts.Make("InventoryHints", transform);
        m_inventoryWithContainerHints = HudParts.Make("InventoryWithContainerHints", transform);
        m_fishingHints = HudParts.Make("FishingHints", transform);
    }

    /// <summary>Reads the key-hint setting; here it is kept as set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update() => UpdateHints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool show = m_keyHintsEnabled && player != null && !player.IsDead() && !Game.IsPaused() && !InventoryGui.IsVisible();
        bool build = show && player.InPlaceMode();
        m_buildHints.SetActive(build);
        m_combatHints.SetActive(show && !build && player.GetCurrentWeapon() != null);
        m_inventoryHints.SetActive(m_keyHintsEnabled && InventoryGui.IsVisible());
        m_inventoryWithContainerHints.SetActive(false);
        m_fishingHints.SetActive(false);
    }
}

/// <summary>Messages in the middle of the screen; unlock messages wait in a queue.</summary>
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
    }
}

/// <summary>The pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>Stand-in state: the menu is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>Stand-in state: the inventory is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's text entry dialog.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    /// <summary>Stand-in state: the dialog is open.</summary>
    public bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Game : MonoBehaviour
{
    /// <summary>Paused while the engine's time scale is 0.</summary>
    public static bool IsPaused() => Time.timeScale == 0f;
}
