/*
 * Tests the choice list's speech and navigation. Choices registers a ChoiceHandlerPanel and adds
 * one button per summary string. PlainPanel can add a button with no label when Plain is set. Each
 * test shows the panel and runs a frame before checking what was announced. The tests cover
 * wrap-around, the inputs paused while the list is open, delayed removal, waiting for labels, and
 * locked or unlabelled entries being skipped.
 */
using System.Linq;
using AlvaVel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class ChoiceTests
{
    static ChoiceHandlerPanel Choices(Session s, params string[] summaries)
    {
        var panel = s.Host.Register(Host.Page<ChoiceHandlerPanel>("LL_ButtonListChoiceHandler"), false);
        foreach (var summary in summaries) panel.AddChoiceButton(summary);
        return panel;
    }

    // A choice panel whose next button is made without a LabeledButton label when Plain is set.
    class PlainPanel : ChoiceHandlerPanel
    {
        public bool Plain;
        /// <summary>
        /// The plain button has a Button and a ChoiceHandlerButton but nothing to label it; adding
        /// it logs choice_label_missing, and the opening count leaves it out.
        /// </summary>
        protected override ChoiceHandlerButton CreateChoiceButton()
        {
            if (!Plain) return base.CreateChoiceButton();
            var go = new GameObject("Plain");
            go.transform.SetParent(transform);
            go.AddComponent<UnityEngine.UI.Button>();
            return go.AddComponent<ChoiceHandlerButton>();
        }
    }

    static bool Sampling(Session s, string name) => s.Host.Input.IsSampling(name);

    [Fact]
    public void ChoiceListIsAnnouncedWithItsCountAndEachSelection()
    {
        using var s = new Session();
        // These four inputs are set to sample first, so the test can see which of them the open
        // panel pauses and which it leaves alone.
        foreach (var name in new[] { "ShowBacklog", "Cancel", "Skip", "AutoPlay" }) s.Host.Input.SetSampling(name, true);
        var panel = Choices(s, "Go left", "Go right");
        var mark = s.Spoken.Length;
        // Showing the panel speaks nothing by itself; the count, the prompt and the first choice
        // come together after the next frame.
        panel.SetVisibility(true);
        Assert.Empty(s.SpokenSince(mark));
        Player.RunFrame();
        Assert.Equal(new[] { "2 choices. Please choose. Go left" }, s.SpokenSince(mark));
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("Go right", s.Last);
        // Down from the last of two choices wraps to the first, and Up from the first wraps to the
        // last.
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("Go left", s.Last);
        EventSystem.current.Move(MoveDirection.Up);
        Assert.Equal("Go right", s.Last);
        // A real down-arrow press through the enabled UI/Navigate action is logged as an ACTION
        // move, separate from the EventSystem moves above.
        s.Host.InputConfig.InputActions.FindAction("UI/Navigate").Enable();
        UnityEngine.InputSystem.Keyboard.Press("downArrow");
        Assert.True(s.Logged("[CHOICE_MOVE] event=ACTION selected=2 available=2"));

        // While the list is shown, Continue and ShowBacklog stop sampling and the other three keep
        // it; hiding the list brings all five back.
        Assert.False(Sampling(s, "Continue"));
        Assert.False(Sampling(s, "ShowBacklog"));
        Assert.True(new[] { "Cancel", "Skip", "AutoPlay" }.All(name => Sampling(s, name)));
        panel.SetVisibility(false);
        Assert.True(new[] { "Continue", "ShowBacklog", "Cancel", "Skip", "AutoPlay" }.All(name => Sampling(s, name)));

        var buttons = panel.ChoiceButtons.ToArray();
        // Delayed removal takes the ChoiceButtonHandler off each button at once, and destroys the
        // buttons only after the next frame; == is used so that a destroyed object compares as
        // null.
        panel.RemoveAllChoiceButtonsDelayed();
        Assert.All(buttons, button => Assert.Null(button.GetComponent<ChoiceButtonHandler>()));
        Player.RunFrame();
        Assert.All(buttons, button => Assert.True(button == null));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void OpeningWaitsUntilEveryLabelIsGenerated()
    {
        using var s = new Session();
        // The second button starts with an empty label, which holds back the whole announcement.
        var panel = Choices(s, "Go left", "");
        var mark = s.Spoken.Length;
        panel.SetVisibility(true);
        Player.RunFrame();
        Assert.Empty(s.SpokenSince(mark));
        // Giving the missing label speaks nothing at once; the announcement comes on the next
        // frame.
        panel.ChoiceButtons[1].Initialize("Wait here", false);
        Assert.Empty(s.SpokenSince(mark));
        Player.RunFrame();
        Assert.Equal(new[] { "2 choices. Please choose. Go left" }, s.SpokenSince(mark));
    }

    [Fact]
    public void LockedAndUnlabeledChoicesAreSkippedAndTheOrderFollowsLockChanges()
    {
        using var s = new Session();
        var panel = s.Host.Register(Host.Page<PlainPanel>("LL_ButtonListChoiceHandler"), false);
        foreach (var summary in new[] { "A", "B", "C" }) panel.AddChoiceButton(summary);
        panel.Plain = true; panel.AddChoiceButton("Plain");
        Assert.True(s.Logged("[ERROR] choice_label_missing"));
        panel.SetVisibility(true);
        Player.RunFrame();
        Assert.Equal("3 choices. Please choose. A", s.Last);
        // Locking B makes Down from A skip to C, and then wrap back to A.
        panel.ChoiceButtons[1].HandleLockChanged(true);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("C", s.Last);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("A", s.Last);
        // Unlocking B puts it back into the order, so Down from A reaches it again.
        panel.ChoiceButtons[1].HandleLockChanged(false);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("B", s.Last);
        // With A removed, Down from B goes to C and then wraps to B.
        panel.RemoveChoiceButton(panel.ChoiceButtons[0]);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("C", s.Last);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("B", s.Last);
    }
}
