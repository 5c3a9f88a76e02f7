/*
 * Tests the confirmation dialog's speech, focus and component checks. Dialog builds the dialog
 * with a chosen background sprite, a message text, the confirm, cancel and close buttons, and an
 * OK label on close. It then registers the dialog and runs one frame. Show sets the message and
 * whether it is a notice, makes the dialog visible, runs a frame and returns only the speech
 * caused by that. Move does the same for one navigation step.
 */
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class ConfirmationTests
{
    // The game's confirmation dialog as its scene builds it, with the given background sprite.
    private static ConfirmationPanel Dialog(Session s, string background = "erxuan beijing")
    {
        var dialog = Host.Page<ConfirmationPanel>("LL_ConfirmationUI");
        // Only the "erxuan beijing" background passes the dialog's check. Any other name logs
        // confirmation_components_invalid, and no binding or selection is logged afterwards.
        Host.Picture(dialog, "Content", background);
        Host.Text(dialog, "Content/DialoguePanel/MessageText", "");
        foreach (var name in new[] { "ConfirmButton", "CancelButton", "CloseButton" }) Host.Add<Button>(dialog, "Content/DialoguePanel/ButtonsPanel/" + name);
        Host.Text(dialog, "Content/DialoguePanel/ButtonsPanel/CloseButton/Text", "OK");
        s.Host.Register(dialog);
        Player.RunFrame();
        return dialog;
    }

    private static string[] Show(Session s, ConfirmationPanel dialog, string message, bool notice = false)
    {
        var mark = s.Spoken.Length;
        dialog.SetMessage(message, notice);
        dialog.SetVisibility(true);
        Player.RunFrame();
        return s.SpokenSince(mark);
    }

    private static string[] Move(Session s, MoveDirection direction)
    {
        var mark = s.Spoken.Length;
        EventSystem.current.Move(direction);
        Player.RunFrame();
        return s.SpokenSince(mark);
    }

    [Fact]
    public void AQuestionSpeaksWithCancelFirstThenOnlyTheButtonsAndHidingReturnsFocus()
    {
        using var s = new Session();
        var menu = s.Host.Register(Host.Page<CustomUI>("LL_TitleUI"), false);
        var start = Host.Add<Button>(menu, "StartButton");
        menu.SetVisibility(true);
        EventSystem.current.SetSelectedGameObject(start.gameObject);
        var dialog = Dialog(s);
        // The message and the focused button are joined with ". ", which gives "Quit the game?." A
        // question focuses Cancel first.
        Assert.Equal(new[] { "Quit the game?. Cancel, button." }, Show(s, dialog, "Quit the game?"));
        // Left goes from Cancel to Confirm, and Down from Confirm returns to Cancel; only the
        // button is spoken, not the message again.
        Assert.Equal(new[] { "Confirm, button." }, Move(s, MoveDirection.Left));
        Assert.Equal(new[] { "Cancel, button." }, Move(s, MoveDirection.Down));
        // Hiding the dialog gives focus back to the title menu's StartButton, which was selected
        // before the dialog opened.
        dialog.SetVisibility(false);
        Assert.Same(start.gameObject, EventSystem.current.currentSelectedGameObject);
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void AnInputModeSwitchKeepsFocusAndDisablingSilencesTheDialogUntilItIsShownAgain()
    {
        using var s = new Session();
        var dialog = Dialog(s);
        Show(s, dialog, "Quit the game?");
        s.Host.Input.InputMode = Naninovel.InputMode.Gamepad;
        s.Host.Input.InputMode = Naninovel.InputMode.MouseAndKeyboard;
        Assert.EndsWith("CancelButton", EventSystem.current.currentSelectedGameObject.name);
        Assert.Equal(new[] { "Confirm, button." }, Move(s, MoveDirection.Left));
        // After the dialog is turned off and on, moves speak nothing until Show is called again.
        dialog.gameObject.SetActive(false);
        dialog.gameObject.SetActive(true);
        Assert.Empty(Move(s, MoveDirection.Left));
        Assert.Equal(new[] { "Overwrite?. Cancel, button." }, Show(s, dialog, "Overwrite?"));
    }

    [Fact]
    public void ANoticeFocusesItsCloseButtonAndWaitsForARebuiltLabel()
    {
        using var s = new Session();
        var dialog = Dialog(s);
        // "Progress saved." ends with its own period and then gets the ". " joiner, hence the
        // double period. A notice focuses its close button and reads that button's label.
        Assert.Equal(new[] { "Progress saved.. OK, button." }, Show(s, dialog, "Progress saved.", notice: true));
        Assert.EndsWith("CloseButton", EventSystem.current.currentSelectedGameObject.name);
        dialog.SetVisibility(false);
        Player.RunFrame();
        // The close label changes with the next notice: it is read once TMP has rebuilt it.
        dialog.transform.Find("Content/DialoguePanel/ButtonsPanel/CloseButton/Text").GetComponent<TMPro.TMP_Text>().text = "<b>Got it</b>";
        // The new label is read with its markup removed, so "<b>Got it</b>" is spoken as "Got it".
        Assert.Equal(new[] { "Slot deleted.. Got it, button." }, Show(s, dialog, "Slot deleted.", notice: true));
        dialog.SetVisibility(false);
        Assert.Equal(new[] { "Overwrite?. Cancel, button." }, Show(s, dialog, "Overwrite?"));
    }

    [Fact]
    public void OnlyTheCheckedBackgroundGivesTheFixedButtonWords()
    {
        using var s = new Session();
        var other = Dialog(s, "plain beijing");
        Assert.True(s.Logged("[ERROR] confirmation_components_invalid"));
        Assert.False(s.Logged("[CONFIRMATION_BIND]"));
        Show(s, other, "Quit the game?");
        Assert.False(s.Logged("[CONFIRMATION_SELECT]"));
        other.SetVisibility(false);
        Object.Destroy(other.gameObject);
        var dialog = Dialog(s);
        Show(s, dialog, "Quit the game?");
        // Putting in a new Sprite object counts as a change even with the checked name. It logs
        // confirmation_image_changed, and Confirm is no longer spoken.
        dialog.transform.Find("Content").GetComponent<Image>().sprite = new Sprite { name = "erxuan beijing" };
        Move(s, MoveDirection.Left);
        Assert.True(s.Logged("[ERROR] confirmation_image_changed"));
        Assert.False(s.Logged("speech='Confirm, button.'"));
    }
}
