// Stand-in for the host game's menu and dialog windows (not a rebuild): they print to the console,
// and GameHost presses their buttons from its input lines.
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Window calls print text to the console instead of drawing anything. Opening the main-menu window
/// name prints the menu. A progress window keeps one cancel delegate until Cancel or Close. A
/// message box stays in Open until Press runs one of the buttons that has been given a key.
/// </summary>
public class PlayerAction { }
public class PlayerActionsGUI { public PlayerAction Submit = new PlayerAction(); }
public class PlayerInput { public PlayerActionsGUI GUIActions = new PlayerActionsGUI(); }
public class XUi { }

public class GUIWindowManager
{
    public void Open(string _windowName, bool _bModal)
    {
        if (_windowName == XUiC_MainMenu.ID) new XUiC_MainMenu().OnOpen();
    }
}

public class LocalPlayerUI
{
    public static LocalPlayerUI primaryUI = new LocalPlayerUI();
    public GUIWindowManager windowManager = new GUIWindowManager();
    public XUi xui = new XUi();
    public PlayerInput playerInput = new PlayerInput();
}

public class XUiC_MainMenu
{
    public static string ID = "mainMenu";
    public static bool shownNewsScreenOnce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen() => Console.WriteLine("Main menu" + (shownNewsScreenOnce ? "" : " (news)"));
}

public static class XUiC_ProgressWindow
{
    private static bool open;
    private static Action onCancel;

    public static void Open(LocalPlayerUI _playerUi, string _text, Action _escDelegate = null, bool _modal = true,
        bool _escClosable = true, bool _closeOpenWindows = true)
    {
        open = true;
        onCancel = _escDelegate;
        Console.WriteLine("Progress: " + _text);
    }

    public static bool IsWindowOpen() => open;
    public static void SetText(LocalPlayerUI _playerUi, string _text, bool _appendCancel = true) => Console.WriteLine("Progress: " + _text);
    public static void Close(LocalPlayerUI _playerUi) { open = false; onCancel = null; }

    // The player presses cancel: the window closes and its delegate runs.
    public static void Cancel()
    {
        var a = onCancel;
        Close(null);
        a?.Invoke();
    }
}

public class XUiC_MessageBoxWindowGroup
{
    public static XUiC_MessageBoxWindowGroup Open;
    public readonly Button[] Buttons = { new Button(), new Button(), new Button() };

    public class Button
    {
        public string Key;
        public Action OnPress;
        public void Set(string _key, PlayerAction _shortcut, Action _onPress) { Key = _key; OnPress = _onPress; }
        public void DefaultCancel(string _key, Action _onPress) { Key = _key; OnPress = _onPress; }
    }

    public static void ShowCustom(XUi _xui, string _title, string _text, string _subtitle, Action<XUiC_MessageBoxWindowGroup> _setup)
    {
        var g = new XUiC_MessageBoxWindowGroup();
        _setup(g);
        Show(g, _title, _text);
    }

    public static void ShowOk(XUi _xui, string _title, string _text, string _subtitle, Action _onOk)
    {
        var g = new XUiC_MessageBoxWindowGroup();
        g.Buttons[0].Set("xuiOk", null, _onOk);
        Show(g, _title, _text);
    }

    private static void Show(XUiC_MessageBoxWindowGroup _g, string _title, string _text)
    {
        Open = _g;
        Console.WriteLine("Box: " + _title + "\n" + _text);
        for (int i = 0; i < _g.Buttons.Length; i++)
            if (_g.Buttons[i].Key != null) Console.WriteLine("Button " + (i + 1) + ": " + Localization.Get(_g.Buttons[i].Key));
    }

    // The player presses button n (from 1): the box closes and the button's action runs.
    public static void Press(int _n)
    {
        var g = Open;
        if (g == null || _n < 1 || _n > g.Buttons.Length || g.Buttons[_n - 1].Key == null) return;
        Open = null;
        g.Buttons[_n - 1].OnPress?.Invoke();
    }
}
