/*
 * Builds the save/load menu as the scene holds it, with four page toggles, a Return button and
 * four slot grids whose slots come from a factory. It then checks what is spoken as the menu opens
 * in save or load mode, as focus moves through slots, delete buttons and page toggles, and as the
 * menu closes. Opening follows one order: Initialize, one frame, set the mode, show, then three
 * more frames before the first line is checked. Move and Click run one frame after each input, so
 * each assertion sees the line that input produced.
 */
using System;
using LL.SaveLoad;
using Naninovel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class SaveLoadTests
{
    /// <summary>
    /// Every filled slot gets this fixed save time, which each spoken slot line formats as
    /// year/month/day hours:minutes.
    /// </summary>
    static readonly DateTime Date = new(2026, 12, 14, 10, 0, 0);

    [Fact]
    public void SaveMenuSpeaksModePageSlotsAndControls()
    {
        using var s = new Session();
        var menu = Menu(s);
        // States is keyed by slot number, so key 2 fills Slot 2 and leaves Slot 1 empty.
        menu.saveGrid.States[2] = Save("1.0");
        Open(menu);
        // Focus opens on the first slot, not Return: the page handler moves it off Return on open.
        Assert.Equal("Save. Page 1. Slot 1, empty.", s.Last);
        // Up from the first slot reaches Back.
        Assert.Equal("Back, button.", Move(s, MoveDirection.Up));
        Assert.Equal("Slot 1, empty.", Move(s, MoveDirection.Down));
        Assert.Equal("Slot 2, 2026/12/14 10:00. Version: 1.0.", Move(s, MoveDirection.Down));
        // Right from a filled slot reaches its delete button, spoken as the slot line with Delete,
        // button appended; Left goes back to the slot.
        Assert.Equal("Slot 2, 2026/12/14 10:00. Version: 1.0. Delete, button.", Move(s, MoveDirection.Right));
        Assert.Equal("Slot 2, 2026/12/14 10:00. Version: 1.0.", Move(s, MoveDirection.Left));
        // Pages hold six slots, since page 2 opens at Slot 7. From Slot 2, four moves reach Slot 6
        // and the fifth reaches the selected Page 1 toggle.
        for (var i = 0; i < 5; i++) Move(s, MoveDirection.Down);
        Assert.Equal("Page 1, selected, radio option.", s.Last);
        Assert.Equal("Page 2, not selected, radio option.", Move(s, MoveDirection.Right));
        // Clicking the Page 2 toggle selects that page and speaks the toggle again as selected.
        Click(EventSystem.current.currentSelectedGameObject);
        Assert.Equal("Page 2, selected, radio option.", s.Last);
        Assert.Equal("Back, button.", Move(s, MoveDirection.Down));
        // Down from the toggles reaches Back, then Slot 7, the first slot of page 2.
        Assert.Equal("Slot 7, empty.", Move(s, MoveDirection.Down));
        // Switching to Load keeps the current page and speaks its toggle. The log names it type
        // Normal, index 1: zero-based index 1 is page 2.
        menu.SetPresentationMode(LL_SaveLoadMode.Load);
        Assert.Equal("Page 2, selected, radio option.", s.Last);
        Assert.True(s.Logged("[SAVE_LOAD_PAGE] mode=Load type=Normal index=1"));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void SlotIsSpokenOnlyWhenFreshForItsPlace()
    {
        using var s = new Session();
        var menu = Menu(s);
        // CurrentState supplies the state that clicking a slot in save mode stores, so Slot 1
        // later reads version 2.0.
        menu.CurrentState = () => Save("2.0");
        Open(menu);
        var slot1 = EventSystem.current.currentSelectedGameObject;
        // Saving re-binds the selected slot: focus leaves it for the page toggle while it is stale.
        var mark = s.Spoken.Length;
        Click(slot1);
        Assert.Equal(new[] { "Page 1, selected, radio option." }, s.SpokenSince(mark));
        Assert.Equal("Back, button.", Move(s, MoveDirection.Down));
        Assert.Equal("Slot 1, 2026/12/14 10:00. Version: 2.0.", Move(s, MoveDirection.Down));
        // A slot bound under a number that is not its place on the page is held, skipped and never read.
        var slot2 = menu.saveGrid.Slots[1];
        // Binding the second slot under number 9 makes its number disagree with its place, and the
        // slot is made non-interactable.
        slot2.Bind(9, null);
        Assert.False(slot2.GetComponent<Button>().IsInteractable());
        mark = s.Spoken.Length;
        // Selecting the held slot anyway sends focus to the page toggle. Down from Slot 1 then
        // skips it and reads Slot 3.
        EventUtils.Select(slot2.gameObject);
        Assert.Equal(new[] { "Page 1, selected, radio option." }, s.SpokenSince(mark));
        Assert.Equal("Slot 3, empty.", Move(s, MoveDirection.Down, slot1));
    }

    [Fact]
    public void LockedSaveAddsLockedSuffixAndKeepsDeleteOut()
    {
        using var s = new Session();
        var menu = Menu(s);
        menu.saveGrid.States[1] = Save("1.0", true);
        Open(menu);
        Assert.Equal("Save. Page 1. Slot 1, 2026/12/14 10:00. Version: 1.0. Locked.", s.Last);
        var mark = s.Spoken.Length;
        // Right from a locked slot goes nowhere: nothing is spoken and focus stays on the slot,
        // because its delete button is kept out of navigation.
        Move(s, MoveDirection.Right);
        Assert.Empty(s.SpokenSince(mark));
        Assert.Equal(menu.saveGrid.Slots[0].gameObject, EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void LoadModeReadsTheQuickSavePageAndHidingReturnsFocusToTheOpener()
    {
        using var s = new Session();
        // The title page with its Load button selected stands for the opener, whose selection is
        // expected back once the menu hides.
        var title = s.Host.Register(Host.Page<Naninovel.UI.CustomUI>("LL_TitleUI"), false);
        var opener = Host.Add<Button>(title, "LoadButton");
        title.SetVisibility(true);
        EventUtils.Select(opener.gameObject);
        var menu = Menu(s);
        menu.quickLoadGrid.States[2] = Save("0.9");
        menu.Initialize();
        Player.RunFrame();
        menu.SetPresentationMode(LL_SaveLoadMode.Load);
        menu.ChangeVisibility(true);
        for (var i = 0; i < 3; i++) Player.RunFrame();
        Assert.Equal("Load. Page 1. Slot 1, empty.", s.Last);
        // Choosing the quick-save page by its page info speaks its toggle as Quick saves.
        menu.pageList.SelectPage(new LL_SaveLoadPageInfo(LL_SaveLoadPageType.QuickSave, 0));
        Assert.Equal("Quick saves, selected, radio option.", s.Last);
        // Starting from the quick grid's first slot, Down reads Slot 2, the state stored under key
        // 2 of quickLoadGrid.
        Assert.Equal("Slot 2, 2026/12/14 10:00. Version: 0.9.", Move(s, MoveDirection.Down, menu.quickLoadGrid.Slots[0].gameObject));
        menu.ChangeVisibility(false);
        for (var i = 0; i < 3; i++) Player.RunFrame();
        Assert.Same(opener.gameObject, EventSystem.current.currentSelectedGameObject);
    }

    /// <summary>
    /// The optional from selects a starting object first, for places that moving would not reach.
    /// </summary>
    private static string Move(Session s, MoveDirection direction, GameObject from = null)
    {
        if (from != null) EventUtils.Select(from);
        EventSystem.current.Move(direction);
        Player.RunFrame();
        return s.Last;
    }

    private static void Click(GameObject target)
    {
        Session.Click(target);
        Player.RunFrame();
    }

    /// <summary>
    /// The version and lock flag are stored in the map as a custom printer state, and the slot line
    /// reads them as Version and Locked.
    /// </summary>
    private static GameStateMap Save(string version, bool locked = false)
    {
        var state = new GameStateMap { SaveDateTime = Date };
        state.SetState(new LL_TextPrinterCustomGameState { VersionName = version, IsLocked = locked });
        return state;
    }

    private static void Open(LL_SaveLoadMenu menu)
    {
        menu.Initialize();
        Player.RunFrame();
        menu.SetPresentationMode(LL_SaveLoadMode.Save);
        menu.ChangeVisibility(true);
        for (var i = 0; i < 3; i++) Player.RunFrame();
    }

    // The menu as the scene holds it: page toggles (quick, auto, two numbered pages), Return and four slot grids.
    private static LL_SaveLoadMenu Menu(Session s)
    {
        var menu = Host.Page<LL_SaveLoadMenu>("LL_SaveUI");
        menu.pageList = Host.Add<LL_SaveLoadPageList>(menu, "Content/PagePanel/Pages");
        // Both sprites are shared by all toggles, and each background starts on the sprite
        // matching its toggle's initial state.
        Sprite on = new() { name = "on" }, off = new() { name = "off" };
        foreach (var (type, index) in new[] { (LL_SaveLoadPageType.QuickSave, 0), (LL_SaveLoadPageType.AutoSave, 0), (LL_SaveLoadPageType.Normal, 0), (LL_SaveLoadPageType.Normal, 1) })
        {
            // Each toggle path joins the page type and index, so page 2's toggle ends in Normal1.
            var path = "Content/PagePanel/Pages/" + type + index;
            var info = new LL_SaveLoadPageInfo(type, index);
            // Only the toggle whose info equals the list's selected page starts on. Setting it
            // without notification keeps change handlers from firing while the menu is built.
            Host.Add<Toggle>(menu, path).SetIsOnWithoutNotify(info == menu.pageList.SelectedPageInfo);
            var toggle = Host.Add<LL_SaveLoadToggleBehavior>(menu, path);
            toggle.PageInfo = info; toggle.onSprite = on; toggle.offSprite = off;
            toggle.background = Host.Add<Image>(menu, path + "/Background");
            toggle.background.sprite = toggle.IsOn ? on : off;
            menu.pageList.toggles.Add(toggle);
        }
        menu.returnButton = Host.Add<Button>(menu, "Content/NavigationPanel/ReturnButton");
        Host.Picture(menu, "Content/NavigationPanel/ReturnButton", "fanhui moren");
        menu.loadGrid = Grid(menu, "LoadPanel"); menu.quickLoadGrid = Grid(menu, "QuickLoadPanel");
        menu.autoSaveGrid = Grid(menu, "AutoSavePanel"); menu.saveGrid = Grid(menu, "SavePanel");
        return s.Host.Register(menu);
    }

    private static LL_GameStateSlotsGrid Grid(LL_SaveLoadMenu menu, string name)
    {
        var grid = Host.Add<LL_GameStateSlotsGrid>(menu, "Content/Grids/" + name + "/GameStateSlotsGrid");
        // The factory builds each slot on demand from its zero-based index. The object is named
        // with index + 1, so index 0 gives Slot1, matching the spoken slot numbers.
        grid.SlotFactory = index =>
        {
            var slot = new GameObject("Slot" + (index + 1)).AddComponent<LL_GameStateSlot>();
            slot.gameObject.AddComponent<Button>(); slot.gameObject.AddComponent<CanvasGroup>();
            Host.Picture(slot, "Background", "cundangkuang moren");
            slot.dateText = Host.Text(slot, "DateText", ""); slot.versionText = Host.Text(slot, "VersionText", "");
            slot.deleteButton = Host.Add<Button>(slot, "DeleteSlotButton");
            Host.Picture(slot, "DeleteSlotButton", "delete");
            return slot;
        };
        return grid;
    }
}
