/*
 * Checks browsing of phone chat messages with the W and S keys by building a phone chat page
 * beside a shown dialogue printer, spawning bubbles and reading what each key press speaks.
 * Browsing starts from the newest message and speaks a notice at either end. It restarts when the
 * panel is hidden, cleared or disabled. It stays silent while the printer is hidden, a modal or
 * choice page is shown, the console is open or UI rendering is off. Press compares spoken counts
 * around one key, so a silent press yields an empty array.
 */
using LL.Naninovel.Printers;
using LL.Naninovel.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class PhoneTests
{
    // The phone chat and the dialogue printer, both shown, as the story shows them during a chat scene.
    private static (LL_PhoneChatPanel phone, LL_RevealableTextPrinterPanel printer) Chat(Session s)
    {
        // Gives the author identifier a display name, which prefixes its bubbles. The second
        // test's unregistered author is read without a prefix.
        s.Host.Characters.SetAuthorName("jiang", "Jiang");
        // Only the printer's visibility matters to the phone; its story controls are not built.
        var printer = s.Host.Register(Host.Page<LL_RevealableTextPrinterPanel>("LL_DialoguePrinter"), false);
        var phone = Host.Page<LL_PhoneChatPanel>("LL_PhoneChatUI");
        phone.Content = Host.Child(phone, "Content").transform;
        s.Host.Register(phone, false);
        printer.SetVisibility(true); phone.SetVisibility(true);
        // One frame runs after both pages are shown and before any bubble is spawned.
        Player.RunFrame();
        return (phone, printer);
    }

    private static string[] Press(Session s, string key)
    {
        var mark = s.Spoken.Length;
        Keyboard.Press(key);
        return s.SpokenSince(mark);
    }

    [Fact]
    public void WAndSBrowseMessagesFromTheNewestAndStopAtTheEnds()
    {
        using var s = new Session();
        var (phone, printer) = Chat(s);
        phone.SpawnBubble("jiang", "Hi");
        // A bubble with null text and a sprite is read as a sticker, described from the sprite's
        // name.
        phone.SpawnBubble("jiang", null, new Sprite { name = "jiangxiaoyin_thank" });
        Player.RunFrame();
        // The first W reads the newest bubble, the sticker, and the next reads the older text. A
        // third W, past the oldest, speaks the end notice and stays put, so the S after it reads
        // the sticker again.
        Assert.Equal(new[] { "Jiang. Sticker: thank you." }, Press(s, "w"));
        Assert.Equal(new[] { "Jiang. Hi" }, Press(s, "w"));
        Assert.Equal(new[] { "First message reached." }, Press(s, "w"));
        Assert.Equal(new[] { "Jiang. Sticker: thank you." }, Press(s, "s"));
        Assert.Equal(new[] { "Last message reached." }, Press(s, "s"));
        // While the printer is hidden, neither key speaks anything.
        printer.SetVisibility(false);
        Assert.Empty(Press(s, "w"));
        Assert.Empty(Press(s, "s"));
        printer.SetVisibility(true);
        phone.ClearMessages();
        // With the printer shown again and the chat cleared, a key press speaks the empty notice.
        Assert.Equal(new[] { "No phone messages." }, Press(s, "s"));
        // The prefix match covers every phone error code.
        Assert.False(s.Logged("[ERROR] phone_"));
    }

    [Fact]
    public void HidingOrClearingThePanelRestartsBrowsingFromTheEnds()
    {
        using var s = new Session();
        var (phone, _) = Chat(s);
        foreach (var text in new[] { "One", "Two", "Three" }) phone.SpawnBubble("jiang", text);
        Player.RunFrame();
        // Two presses from the newest land on Two. Hiding and showing the panel drops that
        // position, so S starts again from the oldest end and reads One instead of Three.
        Press(s, "w"); Press(s, "w");
        phone.SetVisibility(false); phone.SetVisibility(true);
        Assert.Equal(new[] { "Jiang. One" }, Press(s, "s"));
        phone.ClearMessages();
        // This author has no registered display name, so the bubble is read as its text alone.
        phone.SpawnBubble("someone", "Later");
        Player.RunFrame();
        Assert.Equal(new[] { "Later" }, Press(s, "w"));
    }

    [Fact]
    public void AModalConsoleOrChoiceInFrontOrHiddenUIBlocksAndDisablingRestartsBrowsing()
    {
        using var s = new Session();
        var (phone, _) = Chat(s);
        foreach (var text in new[] { "One", "Two" }) phone.SpawnBubble("jiang", text);
        Player.RunFrame();
        Press(s, "w");
        var dialog = s.Host.Register(Host.Page<Naninovel.UI.ConfirmationPanel>("Other"));
        var choice = s.Host.Register(Host.Page<Naninovel.UI.ChoiceHandlerPanel>("LL_ButtonListChoiceHandler"), false);
        choice.AddChoiceButton("Stay");
        // Gate turns one blocker on, checks that both keys stay silent, then turns it off, so each
        // blocker is tested alone.
        void Gate(System.Action on, System.Action off) { on(); Assert.Empty(Press(s, "w")); Assert.Empty(Press(s, "s")); off(); }
        Gate(() => dialog.SetVisibility(true), () => dialog.SetVisibility(false));
        Gate(() => Naninovel.ConsoleGUI.Visible = true, () => Naninovel.ConsoleGUI.Visible = false);
        Gate(() => choice.SetVisibility(true), () => choice.SetVisibility(false));
        Gate(() => s.Host.Camera.RenderUI = false, () => s.Host.Camera.RenderUI = true);
        Gate(() => phone.gameObject.SetActive(false), () => phone.gameObject.SetActive(true));
        // The first press left the position on Two. W reads Two again instead of One because
        // deactivating the phone restarted browsing.
        Assert.Equal(new[] { "Jiang. Two" }, Press(s, "w"));
    }

    [Fact]
    public void AnUnknownStickerIsNotDescribedAndTheBrowseIsReported()
    {
        using var s = new Session();
        var (phone, _) = Chat(s);
        // A sprite name without a verified description is reported as an error code instead of
        // being described.
        phone.SpawnBubble("jiang", null, new Sprite { name = "jiang_wave" });
        Player.RunFrame();
        Assert.Equal(new[] { "Accessibility error: phone_sticker_unverified. Details are in the log." }, Press(s, "w"));
        Assert.True(s.Logged("phone_sticker_unverified"));
        // No READ event is logged, so the error browse does not count as a read message.
        Assert.False(s.Logged("event=READ"));
    }

    [Fact]
    public void ATextStillBeingRebuiltIsReadWhenTmpReportsIt()
    {
        using var s = new Session();
        var (phone, printer) = Chat(s);
        phone.SpawnBubble("jiang", "<b>Where</b> are you?");
        // Spawned without a frame, the bubble's text is not yet rebuilt. The press therefore
        // speaks nothing and logs a pending-text event, and the next frame reads the text with the
        // bold tags stripped.
        Assert.Empty(Press(s, "w"));
        Assert.True(s.Logged("event=TEXT_PENDING index=1"));
        var mark = s.Spoken.Length;
        Player.RunFrame();
        Assert.Equal(new[] { "Jiang. Where are you?" }, s.SpokenSince(mark));
        // A text rebuilt while the printer is hidden is not read late.
        phone.SpawnBubble("jiang", "Hello?");
        Press(s, "s");
        printer.SetVisibility(false);
        mark = s.Spoken.Length;
        Player.RunFrame();
        Assert.Empty(s.SpokenSince(mark));
    }
}
