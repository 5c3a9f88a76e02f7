/*
 * Builds the music gallery and favourite-voice pages from bare Unity objects at the paths the
 * plug-in looks up, registers them with the host, and checks what is spoken as focus moves, items
 * are clicked and Cancel is released. Each page is initialized, given two frames, then shown; the
 * music test does this by hand and VoicePage does it itself. Assertions compare the lines spoken
 * after a remembered count, so earlier lines do not interfere.
 */
using LL.Naninovel.UI;
using LL.PublicModel;
using Naninovel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class MusicTests
{
    /// <summary>
    /// Creates a button at path and a picture on its Icon child, passing the path as the picture's
    /// third argument, then returns the button for wiring.
    /// </summary>
    static Button Icon(Component page, string path) { var button = Host.Add<Button>(page, path); Host.Picture(page, path + "/Icon", path); return button; }

    /// <summary>
    /// Appends the toggles to pageToggles in index order, each with an Icon picture, so list
    /// position matches the number in the object name.
    /// </summary>
    static void Pages(LL_GalleryPanel page, int count)
    {
        for (var i = 0; i < count; i++) { page.pageToggles.Add(Host.Add<Toggle>(page, "PagePanel/Pages/PageToggle (" + i + ")")); Host.Picture(page, "PagePanel/Pages/PageToggle (" + i + ")/Icon", "page"); }
    }

    // The music page: back button, the player's five buttons and slider, four page toggles, a grid of track slots.
    static LL_MusicGalleryPanel MusicPage(Session s, params string[] tracks)
    {
        var page = Host.Page<LL_MusicGalleryPanel>("LL_MusicGalleryUI");
        page.returnButton = Icon(page, "BrowserPanel/Buttons/BachButton");
        page.player = Host.Add<LL_SimpleMusicPlayer>(page, "MusicPlayer");
        var buttons = new Button[5];
        // The name array fixes the order Last, Continue, Pause, Stop, Next, which the tuple
        // assignment maps to previous, continue, pause, stop and next in the same positions.
        for (var i = 0; i < 5; i++) buttons[i] = Icon(page, "MusicPlayer/Tools/Buttons/" + new[] { "Last", "Continue", "Pause", "Stop", "Next" }[i]);
        (page.player.previousButton, page.player.continueButton, page.player.pauseButton, page.player.stopButton, page.player.nextButton) = (buttons[0], buttons[1], buttons[2], buttons[3], buttons[4]);
        // The slider is not stored on the player; the test finds it again by path.
        Host.Add<Slider>(page, "MusicPlayer/Tools/Buttons/Slider");
        Pages(page, 4);
        page.grid = Host.Add<LL_MusicGalleryGrid>(page, "BrowserPanel/Grid");
        for (var i = 0; i < tracks.Length; i++)
        {
            // The Button and the slot component share one GameObject, so a click sent to the slot
            // object reaches the button's handler there.
            Host.Add<Button>(page, "BrowserPanel/Grid/Slot" + i);
            var slot = Host.Add<LL_MusicGalleryGridSlot>(page, "BrowserPanel/Grid/Slot" + i);
            slot.musicNameText = Host.Text(page, "BrowserPanel/Grid/Slot" + i + "/Name", "");
            page.grid.Slots.Add(slot);
            // Slots and items are added in pairs, so slot i shows tracks[i]. Every entry has the
            // same author, which is why each spoken track line ends with Composer.
            page.grid.Items.Add(new LL_MusicEntry { Name = tracks[i], AuthorName = "Composer" });
        }
        s.Host.Register(page);
        return page;
    }

    // The favourite-voice page: return button, ten page toggles, a grid of voice slots each with its delete button.
    static LL_FavoriteMessagePannel VoicePage(Session s, int slots, params LL_FavoriteMessage[] saved)
    {
        var page = Host.Page<LL_FavoriteMessagePannel>("LL_FavoriteMessagesUI");
        page.returnButton = Icon(page, "ReturnTitleButton");
        Pages(page, 10);
        page.favoriteMessageGrid = Host.Add<LL_FavoriteMessageGrid>(page, "Grid");
        // Unlike the music page, all slots are built first and the saved entries are added
        // afterwards. There can therefore be more slots than entries: with two slots and one
        // entry, the second slot stays empty.
        for (var i = 0; i < slots; i++)
        {
            Host.Add<Button>(page, "Grid/Slot" + i);
            var slot = Host.Add<LL_FavoriteMessageGridSlot>(page, "Grid/Slot" + i);
            slot.deleteButton = Host.Add<Button>(page, "Grid/Slot" + i + "/Delete");
            slot.authorNameText = Host.Text(page, "Grid/Slot" + i + "/Author", "");
            slot.messageText = Host.Text(page, "Grid/Slot" + i + "/Message", "");
            page.favoriteMessageGrid.Slots.Add(slot);
        }
        page.favoriteMessageGrid.Items.AddRange(saved);
        s.Host.Register(page);
        page.Initialize();
        Player.RunFrame(); Player.RunFrame();
        page.SetVisibility(true);
        return page;
    }

    static void Click(Component target) => Session.Click(target.gameObject);
    static void Move(MoveDirection direction) => EventSystem.current.Move(direction);

    [Fact]
    public void MusicGalleryAndFavouriteVoicesAreSpokenAndNavigable()
    {
        using var s = new Session();
        var music = MusicPage(s, "Rain", "Dawn");
        music.Initialize();
        Player.RunFrame(); Player.RunFrame();
        music.SetVisibility(true);
        // Opening speaks the page title followed by the first slot, which holds focus.
        Assert.Equal("Music gallery. Rain. Composer", s.Last);
        Move(MoveDirection.Down); Move(MoveDirection.Up);
        // Down speaks the second track and Up the first, and they are read back as the last two
        // spoken lines.
        Assert.Equal(new[] { "Dawn. Composer", "Rain. Composer" }, s.SpokenSince(s.Spoken.Length - 2));
        Click(music.grid.Slots[0]);
        Assert.Same(music.grid.Items[0], music.player.Current);
        // This value is what the focus line below reads: 0.25 is spoken as 25 %.
        music.transform.Find("MusicPlayer/Tools/Buttons/Slider").GetComponent<Slider>().value = 0.25f;
        // From the first slot, the first Up reaches Back and the second reaches the playback
        // slider, which gives the order in the array below.
        Move(MoveDirection.Up); Move(MoveDirection.Up);
        Assert.Equal(new[] { "Back", "Playback position, 25 %, slider" }, s.SpokenSince(s.Spoken.Length - 2));
        // Cancel stops the music and leaves through the back button.
        s.Host.Input.GetSampler("Cancel").End();
        Player.RunFrame(); Player.RunFrame();
        Assert.False(music.player.IsPlaying);
        Assert.False(music.Visible);
        // The mark is taken before the voice page is built, so its opening line is included.
        var mark = s.Spoken.Length;
        var voices = VoicePage(s, 2, new LL_FavoriteMessage { AuthorName = "Jiang", Message = "Thank you" });
        Move(MoveDirection.Down);
        // Down from the only filled row goes to its delete button, which is spoken as the row line
        // with Delete appended.
        Assert.Equal(new[] { "Favorite voices. Jiang. Thank you", "Jiang. Thank you. Delete" }, s.SpokenSince(mark));
        s.Host.Input.GetSampler("Cancel").End();
        Player.RunFrame(); Player.RunFrame();
        Assert.False(voices.Visible);
        // Logged matches substrings, so this checks that no error line of any kind was written.
        Assert.False(s.Logged("[ERROR]"));
    }

    [Fact]
    public void DeletingAVoiceRebindsTheRowsAndDropsTheEmptyOnesFromTheOrder()
    {
        using var s = new Session();
        var voices = VoicePage(s, 2, new LL_FavoriteMessage { AuthorName = "Jiang", Message = "Thank you" }, new LL_FavoriteMessage { AuthorName = "Mei", Message = "Good night" });
        var slots = voices.favoriteMessageGrid.Slots;
        Move(MoveDirection.Down);
        // Down first put focus on the first row's delete button. Deleting removes that entry, and
        // the remaining voice is rebound into the first row.
        Click(slots[0].deleteButton);
        Assert.Single(voices.favoriteMessageGrid.Items);
        var mark = s.Spoken.Length;
        // Down from the first row's delete button skips the now empty second row and reaches the
        // page toggle. Two Ups then come back through the rebound row's delete button and the row
        // itself.
        Move(MoveDirection.Down); Move(MoveDirection.Up); Move(MoveDirection.Up);
        Assert.Equal(new[] { "Page 1", "Mei. Good night. Delete", "Mei. Good night" }, s.SpokenSince(mark));
        // The empty row's delete button is taken out of navigation by setting its mode to None.
        Assert.Equal(Navigation.Mode.None, slots[1].deleteButton.navigation.mode);
        Move(MoveDirection.Down);
        Click(slots[0].deleteButton);
        Move(MoveDirection.Up);
        // mark + 4 skips the three lines above and the Down onto the delete button. The click then
        // moves focus to the page toggle, and Up from there reaches Back because no filled row is
        // left.
        Assert.Equal(new[] { "Page 1", "Back" }, s.SpokenSince(mark + 4));
    }
}
