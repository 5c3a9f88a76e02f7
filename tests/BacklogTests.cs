/*
 * Exercises the history page end to end. Page and Row build the page and its rows in code, with
 * the same object paths the scene uses. Row is set as the page's MessageFactory, so messages added
 * with SpawnMessage come back as rows with a message text, a replay button and a favourite toggle.
 * Each test registers the page with a Session's host, shows it, and then checks what is spoken,
 * the scroll offset and the selected object. Speech is checked by saving s.Spoken.Length as a mark
 * before an action and reading SpokenSince(mark), so only the speech from that action is compared.
 */
using LL.Behaviors;
using LL.Naninovel.Printers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class BacklogTests
{
    // The history page as the game's scene has it: close button, scroll view (viewport 150 high, rows 100 high) and scrollbar.
    private static LL_BacklogPanel Page()
    {
        var page = Host.Page<LL_BacklogPanel>("LL_BacklogUI");
        Host.Add<Button>(page, "CloseButton");
        Host.Picture(page, "CloseButton", "Guanbi moren");
        var scroll = Host.Add<ScrollRect>(page, "Content/ScrollView");
        scroll.viewport = (RectTransform)Host.Child(page, "Content/ScrollView/Viewport").transform;
        // The scroll assertions depend on this height. Rows are 100 high, so the second row spans
        // 100 to 200, and bringing its bottom edge into view raises the content by 200 - 150 = 50;
        // returning to the first row puts it back to 0.
        scroll.viewport.sizeDelta = new Vector2(800, 150);
        scroll.content = (RectTransform)Host.Child(page, "Content/ScrollView/Viewport/Content").transform;
        Host.Add<Scrollbar>(page, "Content/ScrollView/Scrollbar");
        // Messages spawned through the page are built by Row, which is why the tests can cast
        // SpawnMessage results to LL_BacklogMessageUI and find the toggle by its path.
        page.MessageFactory = Row;
        return page;
    }

    // One row as the row prefab builds it: message text, replay button and favourite toggle with its sprites.
    private static LL_BacklogMessageUI Row(Transform container)
    {
        var go = new GameObject("Message");
        go.transform.SetParent(container);
        var row = go.AddComponent<LL_BacklogMessageUI>();
        var text = Host.Text(row, "ControlPanel/AuthorPanel/Context/MessageText", "");
        var voice = Host.Add<Button>(row, "ControlPanel/Buttons/VoiceButton");
        Host.Picture(row, "ControlPanel/Buttons/VoiceButton", "Yuyinchongbo moren");
        const string path = "ControlPanel/Buttons/VoiceCollectToggle";
        Host.Add<Toggle>(row, path);
        Host.Add<Image>(row, path);
        var favorite = Host.Add<LL_ChangeSpriteToggle>(row, path);
        favorite.onSprite = new Sprite { name = "Shengyinshoucang xuanzhong" };
        favorite.offSprite = new Sprite { name = "Shengyinshoucang moren" };
        row.Setup(text, voice, favorite);
        return row;
    }

    /// <summary>
    /// Speech and scroll position are only asserted after both frames have run, not straight after
    /// ChangeVisibility.
    /// </summary>
    private static void Show(LL_BacklogPanel page)
    {
        page.ChangeVisibility(true);
        Player.RunFrame();
        Player.RunFrame();
    }

    private static GameObject Selected => EventSystem.current.currentSelectedGameObject;

    [Fact]
    public void HistoryReadsRecordsAndTheirControlsAndScrollsRowsIntoView()
    {
        using var s = new Session();
        s.Host.Characters.SetAuthorName("jiang", "Jiang");
        var page = s.Host.Register(Page());
        page.SpawnMessage("Good", null);
        // The bold tag opens here and closes in the appended text; the announcement reads "Hello"
        // with no markup, so the two parts are joined before the tags are removed.
        var last = (LL_BacklogMessageUI)page.SpawnMessage("<b>Hel", "jiang");
        last.Append("lo</b>");
        var content = (RectTransform)page.transform.Find("Content/ScrollView/Viewport/Content");
        Assert.Equal(0, content.anchoredPosition.y);
        var mark = s.Spoken.Length;
        Show(page);
        // The opening line joins the record count, the newest row's author and text, and its
        // focused control, in that order, with ". " between them.
        Assert.Equal(new[] { "2 records. Jiang. Hello. Replay voice, button." }, s.SpokenSince(mark));
        Assert.Equal(50, content.anchoredPosition.y); // the newest row (100..200) scrolled into the 150 viewport
        // Moving right from the replay button reaches the favourite toggle in the same row, and
        // clicking it flips the spoken state from not selected to selected.
        EventSystem.current.Move(MoveDirection.Right);
        Assert.Equal("Favorite voices, not selected, checkbox.", s.Last);
        Session.Click(Selected);
        Assert.Equal("Favorite voices, selected, checkbox.", s.Last);
        // Moving up from the newest row lands on the older row's favourite toggle, so the column
        // is kept. The row text "Good" is read before the control, and the content scrolls back to
        // 0.
        EventSystem.current.Move(MoveDirection.Up);
        Assert.Equal("Good. Favorite voices, not selected, checkbox.", s.Last);
        Assert.Equal(0, content.anchoredPosition.y);
        EventSystem.current.Move(MoveDirection.Left);
        Assert.Equal("Replay voice, button.", s.Last);
        // Moving up from the first row's replay button leaves the list and reaches the close
        // button.
        EventSystem.current.Move(MoveDirection.Up);
        Assert.Equal("Back, button.", s.Last);
        // With every row removed, the page's FocusObject falls back to the close button.
        page.ClearMessages();
        Assert.Equal("CloseButton", page.FocusObject.name);
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void AnInputModeSwitchRefocusesTheNewestRowAndDisablingSilencesThePage()
    {
        using var s = new Session();
        var page = s.Host.Register(Page());
        page.SpawnMessage("One", null);
        var last = (LL_BacklogMessageUI)page.SpawnMessage("Two", null);
        Show(page);
        // Focus is cleared first, so the replay button being selected after the switch to gamepad
        // and back can only come from the page refocusing its newest row.
        EventSystem.current.SetSelectedGameObject(null);
        s.Host.Input.InputMode = Naninovel.InputMode.Gamepad;
        s.Host.Input.InputMode = Naninovel.InputMode.MouseAndKeyboard;
        Assert.Equal(last.PlayVoiceButton.gameObject, Selected);
        // Turning the page off and on again without showing it leaves it silent: the next move
        // speaks nothing.
        page.gameObject.SetActive(false);
        page.gameObject.SetActive(true);
        var mark = s.Spoken.Length;
        EventSystem.current.Move(MoveDirection.Up);
        Assert.Empty(s.SpokenSince(mark));
    }

    [Fact]
    public void EmptyHistoryOpensOnCloseWithNoRecords()
    {
        using var s = new Session();
        var page = s.Host.Register(Page());
        var mark = s.Spoken.Length;
        Show(page);
        // With no rows, the count is read as "No records" and focus starts on the close button.
        Assert.Equal(new[] { "No records. Back, button." }, s.SpokenSince(mark));
        Assert.Equal("CloseButton", Selected.name);
    }

    [Fact]
    public void FocusFallsBackToTheRowsPrimaryControlWhenTheSelectedOneBecomesUnavailable()
    {
        using var s = new Session();
        s.Host.Characters.SetAuthorName("jiang", "Jiang");
        var page = s.Host.Register(Page());
        var row = (LL_BacklogMessageUI)page.SpawnMessage("Hi", "jiang");
        Show(page);
        EventSystem.current.Move(MoveDirection.Right);
        var favorite = row.transform.Find("ControlPanel/Buttons/VoiceCollectToggle").GetComponent<Toggle>();
        Assert.Equal(favorite.gameObject, Selected);
        var mark = s.Spoken.Length;
        // Disabling the selected toggle moves focus to the row's replay button, and that button is
        // the only thing spoken.
        favorite.interactable = false;
        Assert.Equal(row.PlayVoiceButton.gameObject, Selected);
        Assert.Equal(new[] { "Replay voice, button." }, s.SpokenSince(mark));
        row.PlayVoiceButton.interactable = false; // no usable control left in the row: focus stays unset, nothing spoken
        Assert.Null(Selected);
        Assert.Equal(mark + 1, s.Spoken.Length);
    }
}
