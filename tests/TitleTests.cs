using System.Linq;
using LL.Naninovel.UI;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TitleTests
{
    const string Opening = "Main menu. Start game. Copyright by 铃墨文化 2025.. 1.0.3";

    /// <summary>
    /// Nine buttons with the normal sprite names the plugin compares against; one changed sprite
    /// leaves eight bound.
    /// </summary>
    static readonly (string Path, string Sprite)[] Buttons =
    {
        ("ButtonsPanel/NewGameButton", "Kaishiyouxi moren"), ("ButtonsPanel/ContinueButton", "Jiazaiyouxi moren"),
        ("ButtonsPanel/SettingsButton", "Xitong moren"), ("ButtonsPanel/AppreciateButton", "Ewai moren"),
        ("ButtonsPanel/ExitButton", "Tuichu moren"), ("AppreciatioPannel/CGGalleryButton", "CGjianshang moren"),
        ("AppreciatioPannel/VoiceButton", "yuyinjianshang moren"), ("AppreciatioPannel/MGGalleryButton", "yinyuejianshang moren"),
        ("AppreciatioPannel/BackButton", "title_menu_back_normal"),
    };

    // The title page as the game lays it out: version label, copyright image, main and appreciation panels.
    static TitleMenu Menu(Session s, string changedPath = null)
    {
        var menu = Host.Page<TitleMenu>("TitleUI");
        // The opening is held back until this label reports a version.
        Host.Text(menu, "VerLabel", "").gameObject.AddComponent<LL_VersionLabel>();
        Host.Picture(menu, "SideMask", "Zhujiemian cetou");
        foreach (var (path, sprite) in Buttons)
        {
            Host.Add<Button>(menu, path);
            // Only the path named by changedPath gets the sprite "changed", so exactly one button
            // fails the sprite check.
            Host.Picture(menu, path, path == changedPath ? "changed" : sprite);
        }
        // The appreciation panel starts hidden, so only the main buttons are reachable at first.
        Host.Child(menu, "AppreciatioPannel").SetActive(false);
        s.Host.Register(menu);
        Player.RunFrame();
        return menu;
    }

    static void Show(TitleMenu menu)
    {
        menu.ChangeVisibility(true);
        // The tests expect the opening and the initial selection to be in place after these three
        // frames.
        Player.RunFrame(); Player.RunFrame(); Player.RunFrame();
    }

    [Fact]
    public void TitleMenuSpeaksOpeningButtonsAndAppreciationPanel()
    {
        using var s = new Session();
        var menu = Menu(s);
        var mark = s.Spoken.Length;
        Show(menu);
        // The initially selected new game button is covered by the opening rather than spoken
        // separately.
        Assert.Equal(new[] { Opening }, s.SpokenSince(mark));
        Assert.Equal("NewGameButton", EventSystem.current.currentSelectedGameObject.name);
        EventSystem.current.Move(MoveDirection.Down);
        EventSystem.current.Move(MoveDirection.Down);
        // Each downward move speaks only the newly selected label.
        Assert.Equal(new[] { Opening, "Load game", "Game settings" }, s.SpokenSince(mark));
        Host.Child(menu, "ButtonsPanel").SetActive(false);
        Host.Child(menu, "AppreciatioPannel").SetActive(true);
        Assert.Equal("CGGalleryButton", EventSystem.current.currentSelectedGameObject.name);
        // Showing the appreciation panel moves the selection to its first button and speaks its
        // label.
        Assert.Equal(new[] { Opening, "Load game", "Game settings", "Image gallery" }, s.SpokenSince(mark));
        // Back to keyboard after another mode: the menu's cached navigation and keyboard focus mode return.
        var load = Host.Child(menu, "ButtonsPanel/ContinueButton").GetComponent<Button>();
        // Clearing the navigation makes the restore below observable.
        load.navigation = new Navigation { mode = Navigation.Mode.None };
        s.Host.Input.InputMode = Naninovel.InputMode.Gamepad;
        // Leaving gamepad mode for mouse and keyboard is what triggers the restore.
        s.Host.Input.InputMode = Naninovel.InputMode.MouseAndKeyboard;
        Assert.Equal(Navigation.Mode.Automatic, load.navigation.mode);
        Assert.Equal(Naninovel.ScriptableUIBehaviour.FocusMode.MouseAndKeyboard, menu.FocusModeType);
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void OpeningWaitsForTheVersionLabel()
    {
        using var s = new Session();
        // An empty version keeps the opening waiting even though the selection is made.
        s.Host.GameInfo.Version = "";
        var menu = Menu(s);
        var mark = s.Spoken.Length;
        Show(menu);
        Assert.Equal("NewGameButton", EventSystem.current.currentSelectedGameObject.name);
        Assert.Empty(s.SpokenSince(mark));
        s.Host.GameInfo.Version = "1.0.3";
        // Refresh after the version is set releases the held opening, which is then spoken once.
        Host.Child(menu, "VerLabel").GetComponent<LL_VersionLabel>().Refresh();
        Assert.Equal(new[] { Opening }, s.SpokenSince(mark));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void ButtonWithAnotherSpriteIsReportedNotBound()
    {
        using var s = new Session();
        var menu = Menu(s, "ButtonsPanel/ContinueButton");
        // The mismatch is logged with the button path and the unexpected sprite name.
        Assert.True(s.Logged("title_image_unverified: Title button normal sprite does not match inspected evidence: ButtonsPanel/ContinueButton / changed"));
        Assert.True(s.Logged("[TITLE_BIND] object='TitleUI' buttons=8"));
        // The mismatched button gets no handler, so selecting it speaks nothing new.
        Assert.Null(Host.Child(menu, "ButtonsPanel/ContinueButton").GetComponent<AlvaVel.TitleButtonHandler>());
        var mark = s.Spoken.Length;
        Show(menu);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("ContinueButton", EventSystem.current.currentSelectedGameObject.name);
        // Moving onto the unbound continue button adds nothing after the opening.
        Assert.Equal(new[] { Opening }, s.SpokenSince(mark));
    }
}
