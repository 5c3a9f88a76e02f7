/*
 * Tests speech and navigation on the CG gallery, its viewer and movie list, and the other-images
 * page. CGPage builds the CG page with six category buttons, four page buttons, a return button, a
 * viewer, and one grid slot for each flag given. Each slot's entry has three textures, all locked
 * or all unlocked together. The page is then registered, initialised, given two frames and shown.
 * OtherPage builds the other-images page with labelled tabs and buttons and two background and
 * character slots. It registers, shows and refreshes the page, then runs two frames.
 */
using LL.Naninovel.UI;
using LL.PublicModel;
using Naninovel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class GalleryTests
{
    /// <summary>
    /// These are object names, not spoken text: the first category is read as 刘佳音 and the second as
    /// 江晓音.
    /// </summary>
    static readonly string[] Characters = { "liujiayin", "jiangxiaoyin", "dongyue", "qita", "quanbu", "yingxiang" };

    // The CG page as the scene holds it: six category buttons, four page buttons, return, viewer, a grid of slots.
    static LL_CGGalleryPanel CGPage(Session s, params bool[] unlocked)
    {
        var page = Host.Page<LL_CGGalleryPanel>("LL_CGGalleryUI");
        foreach (var name in Characters) { Host.Add<Button>(page, "BrowserPanel/Juese Buttons/" + name); Host.Picture(page, "BrowserPanel/Juese Buttons/" + name + "/Icon", name); }
        foreach (var name in new[] { "yi", "er", "san", "si" }) { Host.Add<Button>(page, "BrowserPanel/yema/" + name); Host.Picture(page, "BrowserPanel/yema/" + name + "/Icon", name); }
        page.returnButton = Host.Add<Button>(page, "BrowserPanel/ReturnTitleButton"); Host.Picture(page, "BrowserPanel/ReturnTitleButton/Icon", "fanhui");
        Host.Add<Button>(page, "ViewerPanel");
        page.viewer = Host.Add<CGViewerPanel>(page, "ViewerPanel");
        page.grid = Host.Add<LL_CGGalleryGrid>(page, "BrowserPanel/Grid");
        for (var i = 0; i < unlocked.Length; i++)
        {
            page.grid.Slots.Add(Host.Add<CGGalleryGridSlot>(page, "BrowserPanel/Grid/Slot" + i));
            Host.Add<Button>(page, "BrowserPanel/Grid/Slot" + i);
            // Three textures per entry is why the viewer reads "of 3".
            page.grid.Items.Add(new LL_CGEntry { Name = "cg" + i, Textures = new[] { new Texture2D(), new Texture2D(), new Texture2D() }, Unlocked = new[] { unlocked[i], unlocked[i], unlocked[i] } });
        }
        s.Host.Register(page);
        page.Initialize();
        Player.RunFrame(); Player.RunFrame();
        page.SetVisibility(true);
        return page;
    }

    static void Click(Component target) => Session.Click(target.gameObject);
    static GameObject Selected => EventSystem.current.currentSelectedGameObject;

    // The other-images page: two tabs, collapse and return buttons with labels, and its background and character slots.
    static LL_OtherGalleryPanel OtherPage(Session s)
    {
        var page = Host.Page<LL_OtherGalleryPanel>("LL_OtherGalleryUI");
        Button Labelled(string path, string label) { Host.Text(page, path + "/Label", label); return Host.Add<Button>(page, path); }
        page.backgroundTab = Labelled("Sidebar/SidebarContent/Tabs/BackgroundTab", "Backgrounds");
        page.characterTab = Labelled("Sidebar/SidebarContent/Tabs/CharacterTab", "Characters");
        page.collapseButton = Labelled("Sidebar/CollapseButton", "Collapse");
        page.returnButton = Labelled("ReturnButton", "Return");
        for (var i = 0; i < 2; i++)
        {
            Host.Add<Button>(page, "Content/BG" + i); page.bgSlots.Add(Host.Add<LL_OtherGalleryBGSlot>(page, "Content/BG" + i));
            Host.Add<Button>(page, "Content/Char" + i); var slot = Host.Add<LL_OtherGalleryCharSlot>(page, "Content/Char" + i);
            slot.label = Host.Text(page, "Content/Char" + i + "/Label", ""); page.charSlots.Add(slot);
            page.Backgrounds.Add(new LL_OtherGalleryEntry { Name = "bg" + i }); page.Characters.Add(new LL_OtherGalleryEntry { Name = "Jiang" });
        }
        s.Host.Register(page);
        page.SetVisibility(true);
        page.Refresh();
        Player.RunFrame(); Player.RunFrame();
        return page;
    }

    [Fact]
    public void CGGalleryViewerMoviesAndOtherImagesAreSpokenAndNavigable()
    {
        using var s = new Session();
        var page = CGPage(s, false, true, false);
        Assert.Equal("Image gallery. 刘佳音", s.Last);
        // From the first category, five Downs reach the sixth and the sixth Down reaches the first
        // slot, so the page buttons are not on this vertical path.
        for (var i = 0; i < 6; i++) EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("Image 1, locked", s.Last);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("Image 2, unlocked", s.Last);
        // Clicking an unlocked slot opens the viewer on variant 1. Each click on the viewer moves
        // to the next variant, and a click on the last one closes it.
        Click(page.grid.Slots[1]);
        Assert.Equal("Image variant 1 of 3. Enter for next image or return.", s.Last);
        Click(page.viewer);
        Assert.Equal("Image variant 2 of 3. Enter for next image or return.", s.Last);
        Click(page.viewer); Click(page.viewer);
        Assert.False(page.viewer.Visible);
        // The movie list replaces the grid: its buttons follow the category buttons.
        page.Movies.AddRange(new[] { "op", "ed" });
        page.ShowMovieGrid();
        Player.RunFrame(); Player.RunFrame();
        EventUtils.Select(page.transform.Find("BrowserPanel/Juese Buttons/yingxiang").gameObject);
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("Movie 1", s.Last);
        // Return hides the page; the other-images page opens on its first tab.
        Click(page.transform.Find("BrowserPanel/ReturnTitleButton"));
        Player.RunFrame(); Player.RunFrame();
        Assert.False(page.Visible);
        var mark = s.Spoken.Length;
        OtherPage(s);
        EventSystem.current.Move(MoveDirection.Down);
        EventSystem.current.Move(MoveDirection.Down);
        // The other-images page reads its title with the first tab, then the second tab, then the
        // first background slot.
        Assert.Equal(new[] { "Other images. Backgrounds", "Characters", "Background 1" }, s.SpokenSince(mark));
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void ViewerStandsAloneWhileShownAndClosingReturnsFocus()
    {
        using var s = new Session();
        var page = CGPage(s, true);
        Click(page.grid.Slots[0]);
        var mark = s.Spoken.Length;
        // While the viewer is shown, every direction keeps focus on the viewer and speaks nothing,
        // and the slot's navigation is set to None.
        foreach (var direction in new[] { MoveDirection.Down, MoveDirection.Up, MoveDirection.Left, MoveDirection.Right }) EventSystem.current.Move(direction);
        Assert.Same(page.viewer.gameObject, Selected);
        Assert.Empty(s.SpokenSince(mark));
        Assert.Equal(Navigation.Mode.None, page.grid.Slots[0].GetComponent<Button>().navigation.mode);
        Click(page.viewer); Click(page.viewer); Click(page.viewer);
        // After the third variant, closing speaks 刘佳音 and the next Down reads 江晓音, so focus
        // returns to the first category button.
        Assert.Equal(new[] { "Image variant 2 of 3. Enter for next image or return.", "Image variant 3 of 3. Enter for next image or return.", "刘佳音" }, s.SpokenSince(mark));
        EventSystem.current.Move(MoveDirection.Down);
        Assert.Equal("江晓音", s.Last);
    }

    [Fact]
    public void ClickOnASlotStillLoadingItsPicturesIsStoppedBeforeTheGame()
    {
        using var s = new Session();
        var page = CGPage(s, true, false);
        // With the second slot removed, one slot is left for two entries, so paging changes which
        // entry that slot shows.
        page.grid.Slots.RemoveAt(1);
        page.grid.SelectPage(1); Player.RunFrame();
        // The page button turns the slot to the locked entry; its old pictures stay until the new ones load.
        page.grid.SelectPage(2);
        // Clicking before the next frame does not open the viewer, even though the slot still
        // holds the unlocked entry's pictures.
        Click(page.grid.Slots[0]);
        Assert.False(page.viewer.Visible);
        Player.RunFrame();
        // Once loaded, the slot reads as the locked second entry, and clicking it still leaves the
        // viewer closed.
        EventUtils.Select(page.grid.Slots[0].gameObject);
        Assert.Equal("Image 2, locked", s.Last);
        Click(page.grid.Slots[0]);
        Assert.False(page.viewer.Visible);
    }
}
