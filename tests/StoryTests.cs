/*
 * Tests the dialogue printer. Story builds the panel as the scene does and wraps it in a
 * UITextPrinter. The tests check that printed lines are spoken before their reveal finishes, that
 * the bracket keys browse the eleven controls in a wrapping order, and that backslash activates
 * the current control and r repeats the line. They also check that state changes are re-announced
 * and that the keys are silent outside the story context. Press takes a count of what was spoken
 * before a key, so each check sees only that key's speech.
 */
using System.Linq;
using LL.Naninovel.Printers;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class StoryTests
{
    /// <summary>
    /// Path prefix shared by every child of the printer panel.
    /// </summary>
    const string Printer = "Content/PrinterPanel/Printer/";

    // The dialogue printer as the scene builds it: texts, the eleven controls with their normal sprites; shown.
    static (LL_RevealableTextPrinterPanel panel, UITextPrinter printer) Story(Session s)
    {
        var panel = Host.Page<LL_RevealableTextPrinterPanel>("LL_DialoguePrinter");
        panel.DialogueText = Host.Text(panel, Printer + "TextPanel/DialogueText", "");
        Host.Text(panel, Printer + "AuthorNamePanel/AuthorNameText", "");
        // The order of this list is the browsing order: the right bracket starts at quick save,
        // and the left bracket from nothing wraps to the favourite toggle after the voice button.
        foreach (var (path, sprite) in new[] {
            ("ControlPanel/Buttons/QuickSaveButton", "Kuaisucundang moren"), ("ControlPanel/Buttons/QuickLoadButton", "Kuaisududang moren"),
            ("ControlPanel/Buttons/SaveButton", "Cundang moren"), ("ControlPanel/Buttons/LoadButton", "Dudang moren"),
            ("ControlPanel/Buttons (1)/AutoPlayButton", "Zidong moren"), ("ControlPanel/Buttons (1)/SkipButton", "Kuaijin moren"),
            ("ControlPanel/Buttons (1)/LogButton", "Lishiwenben moren"), ("ControlPanel/Buttons (1)/SettingsButton", "Shezhi moren"),
            ("ControlPanel/HideButton", "Guanbi moren"), ("VoiceButton", "Yuyinchongbo moren") })
        {
            Host.Add<Button>(panel, Printer + path);
            // Each control gets its normal sprite name, which the skip test later replaces to
            // exercise the plugin's sprite check.
            Host.Picture(panel, Printer + path, sprite);
        }
        // The favourite is a Toggle rather than a Button, so its on or off state is part of what
        // is spoken.
        Host.Add<Toggle>(panel, Printer + "VoiceCollectToggle");
        Host.Picture(panel, Printer + "VoiceCollectToggle", "Shengyinshoucang moren");
        s.Host.Register(panel, false);
        panel.SetVisibility(true);
        return (panel, new UITextPrinter(panel));
    }

    /// <summary>
    /// A null name deactivates the name panel, so the spoken line has no prefix; "Jiang" with
    /// "Hello there." gives "Jiang. Hello there.".
    /// </summary>
    static void Author(LL_RevealableTextPrinterPanel panel, string name)
    {
        Host.Child(panel, Printer + "AuthorNamePanel").SetActive(name != null);
        if (name != null) Host.Child(panel, Printer + "AuthorNamePanel/AuthorNameText").GetComponent<TMPro.TMP_Text>().text = name;
    }

    /// <summary>
    /// Joins new utterances with " | " and returns an empty string when the key caused no speech,
    /// which the Gate checks compare against.
    /// </summary>
    static string Press(Session s, string key)
    {
        var mark = s.Spoken.Length;
        Keyboard.Press(key);
        return string.Join(" | ", s.SpokenSince(mark));
    }

    [Fact]
    public void LinesAreReadBeforeTheyRevealAndControlsWorkFromTheKeyboard()
    {
        using var s = new Session();
        var (panel, printer) = Story(s);
        Author(panel, "Jiang");
        var reveal = printer.Print("Hello there.", 0.1f);
        Assert.False(reveal.IsCompleted);
        // The whole line is already spoken while the reveal is still running.
        Assert.Equal("Jiang. Hello there.", s.Last);
        Player.Wait(2);
        Assert.True(reveal.IsCompleted);
        Author(panel, null);
        printer.Print("<b>Quiet</b> now.", 0.1f);
        // Rich text tags are stripped before speaking.
        Assert.Equal("Quiet now.", s.Last);
        Player.Wait(1);

        // Three forward steps walk quick save, quick load, save, and nothing has been activated
        // yet.
        Assert.Equal("Quick save, button.", Press(s, "rightBracket"));
        Assert.Equal("Quick load, button.", Press(s, "rightBracket"));
        Assert.Equal("Save, button.", Press(s, "rightBracket"));
        var saved = 0;
        Host.Child(panel, Printer + "ControlPanel/Buttons/SaveButton").GetComponent<Button>().onClick.AddListener(() => saved++);
        // Backslash clicks the current control, Save, so the listener runs exactly once.
        Press(s, "backslash");
        Assert.Equal(1, saved);
        s.Host.Script.AutoPlayActive = true;
        // Moves past Load onto Auto, whose spoken state is read from AutoPlayActive.
        Press(s, "rightBracket");
        Assert.Equal("Auto, on, button.", Press(s, "rightBracket"));
        var mark = s.Spoken.Length;
        s.Host.Script.AutoPlayActive = false;
        // Turning auto play off while Auto is browsed re-announces it once, with no key pressed.
        Assert.Equal(new[] { "Auto, off, button." }, s.SpokenSince(mark));
        // r repeats the last printed line, not the last spoken control.
        Assert.Equal("Quiet now.", Press(s, "r"));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void BrowsingWrapsAndPassesOverUnavailableControls()
    {
        using var s = new Session();
        var (panel, _) = Story(s);
        // Backslash before any browsing has no current control to activate.
        Assert.Equal("First browse an available control with the bracket keys.", Press(s, "backslash"));
        Assert.Equal("Favorite voices, off, button.", Press(s, "leftBracket"));
        Assert.Equal("Quick save, button.", Press(s, "rightBracket"));
        Host.Child(panel, Printer + "ControlPanel/Buttons/QuickLoadButton").SetActive(false);
        Host.Child(panel, Printer + "ControlPanel/Buttons/SaveButton").GetComponent<Button>().interactable = false;
        // From quick save, the hidden quick load and the non-interactable save are both passed
        // over.
        Assert.Equal("Load, button.", Press(s, "rightBracket"));
        Assert.Equal("Quick save, button.", Press(s, "leftBracket"));
        Host.Child(panel, Printer + "ControlPanel").SetActive(false);
        Host.Child(panel, Printer + "VoiceButton").SetActive(false);
        // Deactivating the parent ControlPanel hides all ten of its buttons; with the voice button
        // also off, only the favourite remains.
        Assert.Equal("Favorite voices, off, button.", Press(s, "rightBracket"));
        Host.Child(panel, Printer + "VoiceCollectToggle").SetActive(false);
        Assert.Equal("No story controls are available.", Press(s, "rightBracket"));
        // Once nothing is available there is again no current control, so backslash gives the
        // browse prompt.
        Assert.Equal("First browse an available control with the bracket keys.", Press(s, "backslash"));
    }

    [Fact]
    public void SkipAndTheFavouriteReannounceTheirStateButNotUnderAChangedSprite()
    {
        using var s = new Session();
        var (panel, _) = Story(s);
        Assert.Equal("Favorite voices, off, button.", Press(s, "leftBracket"));
        var mark = s.Spoken.Length;
        // Changing the toggle while it is the browsed control re-announces its new state.
        Host.Child(panel, Printer + "VoiceCollectToggle").GetComponent<Toggle>().isOn = true;
        Assert.Equal(new[] { "Favorite voices, on, button." }, s.SpokenSince(mark));
        // Four steps back pass voice, hide, settings and log, so the fifth lands on skip.
        for (var i = 0; i < 4; i++) Press(s, "leftBracket");
        Assert.Equal("Skip, off, button.", Press(s, "leftBracket"));
        mark = s.Spoken.Length;
        s.Host.Script.SkipActive = true;
        Assert.Equal(new[] { "Skip, on, button." }, s.SpokenSince(mark));
        // A sprite that differs from the normal one makes the plugin log story_image_changed and
        // keep quiet about the skip state change.
        Host.Child(panel, Printer + "ControlPanel/Buttons (1)/SkipButton").GetComponent<Image>().sprite = new Sprite { name = "other" };
        s.Host.Script.SkipActive = false;
        Assert.True(s.Logged("[ERROR] story_image_changed"));
        Assert.DoesNotContain("Skip, off, button.", s.SpokenSince(mark));
    }

    [Fact]
    public void KeysActOnlyInTheStoryContext()
    {
        using var s = new Session();
        var (panel, printer) = Story(s);
        printer.Print("Line.");
        Player.Wait(1);
        var choice = s.Host.Register(Host.Page<ChoiceHandlerPanel>("LL_ButtonListChoiceHandler"), false);
        choice.AddChoiceButton("Stay");
        var dialog = s.Host.Register(Host.Page<ConfirmationPanel>("Other"));
        var field = Host.Add<InputField>(panel, "Field");
        // Turns one blocking condition on, checks that all four keys speak nothing, then restores
        // it.
        void Gate(System.Action on, System.Action off)
        {
            on();
            foreach (var key in new[] { "rightBracket", "leftBracket", "backslash", "r" }) Assert.Equal("", Press(s, key));
            off();
        }
        Gate(() => choice.SetVisibility(true), () => choice.SetVisibility(false));
        Gate(() => s.Host.Input.SetSampling("Continue", false), () => s.Host.Input.SetSampling("Continue", true));
        Gate(() => s.Host.Input.ProcessInput = false, () => s.Host.Input.ProcessInput = true);
        Gate(() => s.Host.Camera.RenderUI = false, () => s.Host.Camera.RenderUI = true);
        Gate(() => dialog.SetVisibility(true), () => dialog.SetVisibility(false));
        Gate(() => EventSystem.current.SetSelectedGameObject(field.gameObject), () => EventSystem.current.SetSelectedGameObject(null));
        Gate(() => panel.SetVisibility(false), () => panel.SetVisibility(true));
        // With every condition restored the keys work again, and browsing still starts at quick
        // save.
        Assert.Equal("Line.", Press(s, "r"));
        Assert.Equal("Quick save, button.", Press(s, "rightBracket"));
    }
}
