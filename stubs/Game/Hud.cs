// Stand-in for the game's HUD and menus: the message HUD (printed as "[HUD] text"), the hotbar,
// the inventory and the game menu opened from the keyboard or gamepad, and the other panels the
// plugin asks about, each answering from its own state.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(-1000)]
public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() { instance = this; ZInput.instance ??= new ZInput(); }
    private void Update() { ZInput.instance?.Update(); }
    // Single-player games pause while the game menu is open.
    public static bool IsPaused() { return Menu.IsVisible(); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public static Action<string> Printed = text => System.Console.WriteLine("[HUD] " + text);
    private void Awake() { instance = this; }

    /// <summary>
    /// Every argument but the text is ignored, and the text only goes to Printed, which by default
    /// writes it to the console. The game's HUD draws the message on screen instead.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool replace = false)
    {
        Printed(text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible, m_radialOpen;
    private void Awake() { instance = this; }
    public static bool IsPieceSelectionVisible() { return instance && instance.m_pieceSelectionVisible; }
    public static bool InRadial() { return instance && instance.m_radialOpen; }
}

/// <summary>The quick-slot bar: the gamepad's hotbar buttons move the selection.</summary>
public class HotkeyBar : MonoBehaviour
{
    public int m_selected;

    private void Update()
    {
        if (!Player.m_localPlayer || InventoryGui.IsVisible()) return;
        if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = Math.Max(0, m_selected - 1);
        if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = Math.Min(transform.childCount - 1, m_selected + 1);
        if (ZInput.GetButtonDown("JoyHotbarUse")) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Used hotbar slot " + (m_selected + 1));
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_takeAllButton;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance && instance.m_visible; }

    private void Update()
    {
        if (!Player.m_localPlayer || Menu.IsVisible()) return;
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory")) { if (m_visible) Hide(); else Show(null, 1); }
        else if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        MessageHud.Printed(container ? "Inventory opened with " + container.name : "Inventory opened");
    }

    public void Hide() { m_visible = false; MessageHud.Printed("Inventory closed"); }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance && instance.m_visible; }

    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) || InventoryGui.IsVisible()) return;
        m_visible = !m_visible;
        MessageHud.Printed(m_visible ? "Game menu opened" : "Game menu closed");
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() { instance = this; }
    public bool HasFocus() { return m_hasFocus; }
}

public static class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class TextInput { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }
public static class UnifiedPopup { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class PlayerCustomizaton { public static bool m_visible; public static bool IsBarberGuiVisible() { return m_visible; } }

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public bool IsVisible() { return m_visible; }
}

public class Localization
{
    public static Localization instance = new Localization();
    // Key names are shown as they are; only "$" tokens would be translated, and there are none.
    public string Localize(string text) { return text; }
}

public static class Utils
{
    public static Camera GetMainCamera() { return GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main; }
}
