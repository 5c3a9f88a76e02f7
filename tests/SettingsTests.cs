/*
 * Builds the settings page with display and skip toggles, five sliders, five buttons and a hidden
 * shortcut overlay, and wires the reset and shortcut buttons. It checks spoken lines and focus as
 * the page opens, as focus moves and wraps past unavailable controls, as settings reset and as the
 * page closes. The constructor pins CurrentCulture to en-US and Dispose restores it, so numbers in
 * spoken lines do not depend on the machine. Focus is checked through Selected, by the selected
 * object's name, and is expected to return to whichever button opened the page.
 */
using System;
using System.Globalization;
using LL.Behaviors;
using LL.Naninovel.Printers;
using LL.Naninovel.UIs;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// Menu turns on every toggle whose path does not end in Window or ReadOnly, so FullScreen and
    /// SkipEverything start on.
    /// </summary>
    static readonly string[] Toggles = { "WindowPanel/ToggleGroup/FullScreen", "WindowPanel/ToggleGroup/Window", "SkipModePanel/ToggleGroup/SkipEverything", "SkipModePanel/ToggleGroup/SkipReadOnly" };
    /// <summary>
    /// Each name is a panel holding one SettingsSlider, and every slider starts at 0.5.
    /// </summary>
    static readonly string[] Sliders = { "BgmVolumePanel_1", "SfxVolumePanel", "VoiceVolumePanel", "MessageSpeedPanel", "AutoDelayPanel" };
    static readonly (string path, string sprite)[] Buttons = { ("ResetAll", "chongzhishezhi moren"), ("ShortCut", "sys_bo_shortcut_normal"), ("FavoriteVoiceButton", "yuyinjianshang moren"), ("ReturnTitleButton", "huidaobiaoti moren"), ("ReturnButton", "fanhui moren") };
    /// <summary>
    /// The overlay's full spoken text, compared word for word when the shortcut panel opens.
    /// </summary>
    const string ShortcutList = "Shortcuts. Quick save F1; quick load F2; save F3; load F4; settings F5; auto F6; hide message window F7; history F8 or Up; play voice F9; favorite voice F10; fast-forward Ctrl; next message Enter, Space or Down. Back, button.";

    /// <summary>
    /// The culture in effect before the test, restored in Dispose.
    /// </summary>
    readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    public SettingsTests() => CultureInfo.CurrentCulture = new CultureInfo("en-US");
    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    // The settings page as the scene lays it out, with its buttons wired as in the inspector; the shortcut overlay starts hidden.
    private static LL_GameSettingsMenu Menu(Session s)
    {
        var menu = Host.Page<LL_GameSettingsMenu>("LL_SettingsUI");
        Host.Picture(menu, "Background", "beijing");
        foreach (var path in Toggles) Host.Add<Toggle>(menu, "Viewport/Content/" + path).isOn = !path.EndsWith("Window") && !path.EndsWith("ReadOnly");
        foreach (var panel in Sliders) Host.Add<Slider>(menu, "Viewport/Content/" + panel + "/SettingsSlider").value = 0.5f;
        foreach (var (path, sprite) in Buttons) { Host.Picture(menu, path, sprite); Host.Add<Button>(menu, path); }
        Host.Add<LL_OpenFavoriteVoiceButton>(menu, "FavoriteVoiceButton");
        Host.Picture(menu, "ShortcutPanel/ShortcutImage", "xuanfujianpan");
        Host.Picture(menu, "ShortcutPanel/ShortcutBack", "fanhui moren");
        var back = Host.Add<Button>(menu, "ShortcutPanel/ShortcutBack");
        // The overlay starts inactive; the controller receives it as its Panel, and the wired show
        // and hide listeners open and close it.
        Host.Child(menu, "ShortcutPanel").SetActive(false);
        var shortcuts = menu.gameObject.AddComponent<ShortcutPanelController>();
        shortcuts.Panel = Host.Child(menu, "ShortcutPanel");
        var reseter = menu.gameObject.AddComponent<LL_SettingReseter>();
        // Only the reset, shortcut and overlay back buttons get onClick listeners here.
        Control(menu, "ResetAll").GetComponent<Button>().onClick.AddListener(reseter.ResetAll);
        Control(menu, "ShortCut").GetComponent<Button>().onClick.AddListener(shortcuts.ShowShortcutPanel);
        back.onClick.AddListener(shortcuts.HideShortcutPanel);
        s.Host.Register(menu);
        Player.RunFrame();
        return menu;
    }

    static GameObject Control(Component menu, string path) => menu.transform.Find(path).gameObject;
    static string Selected => EventSystem.current.currentSelectedGameObject?.name;
    static void Move(MoveDirection direction) => EventSystem.current.Move(direction);
    static void Click(GameObject target) => Session.Click(target);

    [Fact]
    public void TheSettingsPageSpeaksEachControlAndGivesFocusBackWhenHidden()
    {
        using var s = new Session();
        var game = Host.Page<CustomUI>("LL_GameUI");
        var opener = Host.Add<Button>(game, "SettingsButton");
        s.Host.Register(game);
        game.SetVisibility(true);
        // Selecting the opener before the page is shown makes it the object focus returns to on
        // hide, as the return log line below confirms.
        EventSystem.current.SetSelectedGameObject(opener.gameObject);
        var menu = Menu(s);
        var mark = s.Spoken.Length;
        menu.ChangeVisibility(true);
        Player.RunFrame();
        // Opening speaks only the first control, the full-screen toggle.
        Assert.Equal(new[] { "Display mode, full screen, selected, radio option." }, s.SpokenSince(mark));
        Move(MoveDirection.Up);
        Assert.Equal(("ReturnButton", "Back, button."), (Selected, s.Last));
        Move(MoveDirection.Down);
        Move(MoveDirection.Left);
        Move(MoveDirection.Right);
        // Down from Back, then Left and Right, end on FullScreen.
        Assert.Equal("FullScreen", Selected);
        // Four moves down from FullScreen reach the music volume slider, whose 0.5 is read as 50%.
        for (var i = 0; i < 4; i++) Move(MoveDirection.Down);
        Assert.Equal("Volume, music, 50%, slider.", s.Last);
        // Changing the value while the slider is focused speaks the new percentage.
        Control(menu, "Viewport/Content/BgmVolumePanel_1/SettingsSlider").GetComponent<Slider>().value = 0.8f;
        Assert.Equal("Volume, music, 80%, slider.", s.Last);
        EventSystem.current.SetSelectedGameObject(Control(menu, "ResetAll"));
        mark = s.Spoken.Length;
        // ResetAll puts the slider back to 0.5 and speaks a confirmation.
        Click(Control(menu, "ResetAll"));
        Assert.Equal(new[] { "Reset action executed." }, s.SpokenSince(mark));
        Assert.Equal(0.5f, Control(menu, "Viewport/Content/BgmVolumePanel_1/SettingsSlider").GetComponent<Slider>().value);
        menu.ChangeVisibility(false);
        Player.RunFrame();
        Assert.Equal("SettingsButton", Selected);
        Assert.True(s.Logged("[SETTINGS_RETURN] object='SettingsButton'"));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void ClosingThePageOpenedFromAPrinterGivesFocusBackToItsButton()
    {
        using var s = new Session();
        var menu = Menu(s);
        // The printer is no modal page: it counts as active once no modal page is shown.
        var printer = Host.Page<LL_RevealableTextPrinterPanel>("LL_WidePrinter");
        var opener = Host.Add<Button>(printer, "SettingsButton");
        // The click calls the printer's TriggerSettting, which is expected to open the page with
        // focus on FullScreen.
        opener.onClick.AddListener(printer.TriggerSettting);
        s.Host.Register(printer, false);
        printer.SetVisibility(true);
        EventSystem.current.SetSelectedGameObject(opener.gameObject);
        Click(opener.gameObject);
        Assert.Equal("FullScreen", Selected);
        // SetVisibility(false) alone, with no extra frame, gives focus back to the printer's
        // button.
        menu.SetVisibility(false);
        Assert.Equal("SettingsButton", Selected);
    }

    [Fact]
    public void DownFromTheLastAvailableControlWrapsPastUnavailableOnes()
    {
        using var s = new Session();
        var menu = Menu(s);
        // A printer whose settings button opens the page (not the dialogue printer, which the story handler binds).
        var printer = Host.Page<LL_RevealableTextPrinterPanel>("LL_WidePrinter");
        s.Host.Register(printer, false);
        // With no favourites the favourite-voice button is unavailable, and ReturnButton is
        // deactivated below. The 4 toggles, 5 sliders and 5 buttons make 14 controls; without
        // these two, 12 remain, as the log reports.
        Control(menu, "FavoriteVoiceButton").GetComponent<LL_OpenFavoriteVoiceButton>().HasFavorites = false;
        printer.TriggerSettting();
        Control(menu, "ReturnButton").SetActive(false);
        EventSystem.current.SetSelectedGameObject(Control(menu, "ShortCut"));
        // Down from ShortCut skips the unavailable favourite button and reaches ReturnTitleButton.
        // The next Down skips the inactive ReturnButton and wraps to FullScreen, and Up wraps
        // back.
        Move(MoveDirection.Down);
        Assert.Equal(("ReturnTitleButton", "Title, button."), (Selected, s.Last));
        Move(MoveDirection.Down);
        Assert.Equal(("FullScreen", "Display mode, full screen, selected, radio option."), (Selected, s.Last));
        Move(MoveDirection.Up);
        Assert.Equal("ReturnTitleButton", Selected);
        Assert.True(s.Logged("available=12 order='image_settings_fullscreen"));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void TheShortcutPanelKeepsFocusOnItsBackButtonAndReturnsToItsButton()
    {
        using var s = new Session();
        var menu = Menu(s);
        menu.SetVisibility(true);
        EventSystem.current.SetSelectedGameObject(Control(menu, "ShortCut"));
        Click(Control(menu, "ShortCut"));
        // Opening the overlay moves focus to its back button and speaks the full shortcut list.
        Assert.Equal(("ShortcutBack", ShortcutList), (Selected, s.Last));
        var mark = s.Spoken.Length;
        // While the overlay is open, moves, a reset and even a direct selection of ReturnButton
        // all speak nothing.
        foreach (var direction in new[] { MoveDirection.Up, MoveDirection.Down, MoveDirection.Left }) Move(direction);
        menu.GetComponent<LL_SettingReseter>().ResetAll();
        EventSystem.current.SetSelectedGameObject(Control(menu, "ReturnButton"));
        Assert.Empty(s.SpokenSince(mark));
        EventSystem.current.SetSelectedGameObject(Control(menu, "ShortcutPanel/ShortcutBack"));
        Click(Control(menu, "ShortcutPanel/ShortcutBack"));
        // Closing the overlay gives focus back to the ShortCut button, which is spoken.
        Assert.Equal(("ShortCut", "Shortcuts, button."), (Selected, s.Last));
        Move(MoveDirection.Down);
        // The page's order after the overlay closes is unchanged: Down from ShortCut reaches
        // FavoriteVoiceButton.
        Assert.Equal("FavoriteVoiceButton", Selected);
    }
}
