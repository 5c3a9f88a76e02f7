// Stand-in for the game's appreciation pages (CG, music, favourite voices, other gallery), their grids, slots, viewer and music player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LL.PublicModel;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LL.PublicModel
{
    // Host-side gallery data: what the game loads from its unlock records.
    public sealed class LL_CGEntry { public string Name; public Texture2D[] Textures = []; public bool[] Unlocked = []; }
    public sealed class LL_MusicEntry { public string Name, AuthorName; public bool Unlocked = true; }
    public sealed class LL_OtherGalleryEntry { public string Name; public Sprite Image; }
    public sealed class LL_FavoriteMessage { public string AuthorName, Message; }
}

namespace LL.Naninovel.UI
{
    // Shared by the gallery pages: the return button hides the page; turning a page toggle on turns the others off and the grid to its page (host sets both).
    public abstract class LL_GalleryPanel : CustomUI
    {
        public Button returnButton;
        public List<Toggle> pageToggles = new();
        bool wired;

        protected void Wire(Action<int> selectPage = null)
        {
            if (wired) return;
            wired = true;
            if (returnButton != null) returnButton.onClick.AddListener(() => ChangeVisibility(false));
            for (var i = 0; i < pageToggles.Count; i++)
            {
                var page = i + 1; var toggle = pageToggles[i];
                toggle.onValueChanged.AddListener(on =>
                {
                    if (!on) return;
                    foreach (var other in pageToggles) if (other != toggle) other.isOn = false;
                    selectPage?.Invoke(page);
                });
            }
        }

        internal static void WireClick(ref Button wired, Button button, Action click)
        {
            if (button == null || wired == button) return;
            wired = button;
            button.onClick.AddListener(() => click());
        }
    }

    // A page of slots over the host's items: SelectPage binds every slot to the item at its place.
    public abstract class LL_GalleryGrid<TSlot, TItem> : MonoBehaviour where TSlot : Component where TItem : class
    {
        public List<TSlot> Slots = new();
        public List<TItem> Items = new();
        public int CurrentPage { get; private set; } = 1;
        public int PageCount => Slots.Count == 0 ? 1 : Math.Max(1, (Items.Count + Slots.Count - 1) / Slots.Count);

        public void SelectPage(int pageNumber)
        {
            CurrentPage = Math.Clamp(pageNumber, 1, PageCount);
            for (var i = 0; i < Slots.Count; i++) BindSlot(Slots[i], (CurrentPage - 1) * Slots.Count + i);
        }

        protected TItem ItemAt(int itemIndex) => itemIndex >= 0 && itemIndex < Items.Count ? Items[itemIndex] : null;
        protected abstract void BindSlot(TSlot slot, int itemIndex);
    }

    public class LL_CGGalleryPanel : LL_GalleryPanel
    {
        public LL_CGGalleryGrid grid;
        public CGViewerPanel viewer;
        public Transform movieGrid;
        public List<Button> movieButtons = new();
        public List<string> Movies = new();
        public string PlayingMovie;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Initialize()
        {
            Wire(page => grid.SelectPage(page));
            return UniTask.NextFrame().ContinueWith(() => grid.SelectPage(1));
        }

        // Shows the movie list instead of the CG grid.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask ShowMovieGrid()
        {
            grid.gameObject.SetActive(false);
            if (movieGrid != null) movieGrid.gameObject.SetActive(true);
            return RefreshMovieSlots();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask RefreshMovieSlots()
        {
            return UniTask.NextFrame().ContinueWith(() => { for (var i = movieButtons.Count; i < Movies.Count; i++) CreateMovieSlot(i); });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Button CreateMovieSlot(int movieIndex)
        {
            var slot = new GameObject("MovieSlot " + (movieIndex + 1));
            if (movieGrid != null) slot.transform.SetParent(movieGrid);
            var button = slot.AddComponent<Button>();
            button.onClick.AddListener(() => PlayMovie(movieIndex));
            movieButtons.Add(button);
            return button;
        }

        // The movie plays for a frame, then the page is back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask PlayMovie(int movieIndex)
        {
            PlayingMovie = Movies[movieIndex];
            return UniTask.NextFrame().ContinueWith(() => PlayingMovie = null);
        }
    }

    public class LL_CGGalleryGrid : LL_GalleryGrid<CGGalleryGridSlot, LL_CGEntry>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BindSlot(CGGalleryGridSlot slot, int itemIndex) => slot.Bind(ItemAt(itemIndex));
    }

    public class CGGalleryGridSlot : MonoBehaviour
    {
        public LL_CGEntry Entry;
        public List<Texture2D> LoadedTextures = new();
        Button clicks;
        public bool AnyUnlocked => Entry != null && Array.IndexOf(Entry.Unlocked, true) >= 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(LL_CGEntry entry)
        {
            LL_GalleryPanel.WireClick(ref clicks, GetComponent<Button>(), OnButtonClick);
            Entry = entry;
            gameObject.SetActive(entry != null);
            LoadCGTextures();
        }

        // Loads the unlocked pictures of this entry; they replace the previous ones on the next frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask LoadCGTextures()
        {
            var entry = Entry;
            return UniTask.NextFrame().ContinueWith(() =>
            {
                if (entry != Entry) return;
                LoadedTextures.Clear();
                if (entry != null) for (var i = 0; i < entry.Textures.Length; i++) if (i < entry.Unlocked.Length && entry.Unlocked[i]) LoadedTextures.Add(entry.Textures[i]);
            });
        }

        // Opens the viewer on this entry's unlocked pictures.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnButtonClick()
        {
            var viewer = GetComponentInParent<LL_CGGalleryPanel>(true)?.viewer;
            if (viewer == null || LoadedTextures.Count == 0) return;
            viewer.EnqueueTextures(LoadedTextures);
            viewer.ShowNextTexture();
            viewer.SetVisibility(true);
        }
    }

    // Full-screen picture viewer: takes focus when shown; clicking it shows the next queued picture, and hides it after the last.
    public class CGViewerPanel : ScriptableUIBehaviour
    {
        public Queue<Texture2D> TextureQueue = new();
        Button clicks;

        void Awake() { FocusObject = gameObject; FocusModeType = FocusMode.Visibility; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueTextures(IEnumerable<Texture2D> textures)
        {
            LL_GalleryPanel.WireClick(ref clicks, GetComponent<Button>(), ShowNextTexture);
            TextureQueue.Clear();
            foreach (var texture in textures) TextureQueue.Enqueue(texture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowNextTexture()
        {
            if (TextureQueue.Count > 0) TextureQueue.Dequeue();
            else SetVisibility(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void HandleVisibilityChanged(bool visible)
        {
            base.HandleVisibilityChanged(visible);
            if (!visible) TextureQueue.Clear();
        }
    }

    public class LL_MusicGalleryPanel : LL_GalleryPanel
    {
        public LL_MusicGalleryGrid grid;
        public LL_SimpleMusicPlayer player;
        IInputSampler cancel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Initialize()
        {
            Wire(page => grid.SelectPage(page));
            player.Wire();
            if (cancel == null && Engine.TryGetService(out IInputManager input) && (cancel = input.GetSampler("Cancel")) != null) cancel.OnEnd += HandleCancelInput;
            return UniTask.NextFrame().ContinueWith(() =>
            {
                player.Playlist = grid.Items.FindAll(music => music.Unlocked);
                grid.SelectPage(1);
            });
        }

        // Cancel on the visible page stops what is playing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCancelInput()
        {
            if (this != null && Visible && player.Current != null) player.Stop();
        }

    }

    public class LL_MusicGalleryGrid : LL_GalleryGrid<LL_MusicGalleryGridSlot, LL_MusicEntry>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BindSlot(LL_MusicGalleryGridSlot slot, int itemIndex) => slot.Bind(ItemAt(itemIndex));
    }

    public class LL_MusicGalleryGridSlot : MonoBehaviour
    {
        public TMP_Text musicNameText;
        public LL_MusicEntry Entry;
        public bool ClipLoaded;
        Button clicks;
        public string AuthorName => Entry?.AuthorName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(LL_MusicEntry entry)
        {
            LL_GalleryPanel.WireClick(ref clicks, GetComponent<Button>(), OnButtonClick);
            Entry = entry;
            gameObject.SetActive(entry != null);
            LoadMusicClip().ContinueWith(UpdateDisplay);
        }

        // The clip of an unlocked track is ready on the next frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask LoadMusicClip()
        {
            ClipLoaded = false;
            var entry = Entry;
            return UniTask.NextFrame().ContinueWith(() => ClipLoaded = entry == Entry && entry != null && entry.Unlocked);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDisplay()
        {
            if (musicNameText != null) musicNameText.text = Entry == null ? "" : Entry.Unlocked ? Entry.Name : "???";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnButtonClick()
        {
            var player = GetComponentInParent<LL_MusicGalleryPanel>(true)?.player;
            if (ClipLoaded && player != null) player.PlayMusic(Entry);
        }
    }

    // Plays the gallery's tracks (no sound: it keeps what would be playing).
    public class LL_SimpleMusicPlayer : MonoBehaviour
    {
        public Button previousButton, continueButton, pauseButton, stopButton, nextButton;
        public List<LL_MusicEntry> Playlist = new();
        public LL_MusicEntry Current;
        public bool IsPlaying, IsPaused;
        bool wired;

        internal void Wire()
        {
            if (wired) return;
            wired = true;
            previousButton?.onClick.AddListener(Previous); continueButton?.onClick.AddListener(Continue);
            pauseButton?.onClick.AddListener(Pause); stopButton?.onClick.AddListener(Stop); nextButton?.onClick.AddListener(Next);
            ShowState();
        }

        // Play is offered while nothing plays, pause only while playing, stop while a track is playing or paused.
        void ShowState()
        {
            if (continueButton != null) continueButton.interactable = !IsPlaying;
            if (pauseButton != null) pauseButton.interactable = IsPlaying;
            if (stopButton != null) stopButton.interactable = IsPlaying || IsPaused;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayMusic(LL_MusicEntry music) { Current = music; IsPlaying = music != null; IsPaused = false; ShowState(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause() { if (IsPlaying) { IsPlaying = false; IsPaused = true; } ShowState(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Continue() { if (Current != null) { IsPlaying = true; IsPaused = false; } else if (Playlist.Count > 0) PlayMusic(Playlist[0]); ShowState(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop() { IsPlaying = false; IsPaused = false; ShowState(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Next() => Step(1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Previous() => Step(-1);

        // The track has ended: nothing is playing any more.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndMusic() { Stop(); Current = null; }

        void Step(int by)
        {
            if (Playlist.Count == 0) return;
            var index = Current == null ? (by > 0 ? -1 : 0) : Playlist.IndexOf(Current);
            PlayMusic(Playlist[((index + by) % Playlist.Count + Playlist.Count) % Playlist.Count]);
        }
    }

    public class LL_FavoriteMessagePannel : LL_GalleryPanel
    {
        public LL_FavoriteMessageGrid favoriteMessageGrid;
        public LL_FavoriteMessage PlayingMessage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Initialize()
        {
            Wire(page => favoriteMessageGrid.SelectPage(page));
            return UniTask.NextFrame().ContinueWith(() => favoriteMessageGrid.SelectPage(1));
        }
    }

    public class LL_FavoriteMessageGrid : LL_GalleryGrid<LL_FavoriteMessageGridSlot, LL_FavoriteMessage>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BindSlot(LL_FavoriteMessageGridSlot slot, int itemIndex)
        {
            var message = ItemAt(itemIndex);
            if (message != null) slot.Initialize(message, itemIndex); else slot.ClearDisplay();
        }

        internal void Delete(int sourceIndex) { Items.RemoveAt(sourceIndex); SelectPage(CurrentPage); }
    }

    public class LL_FavoriteMessageGridSlot : MonoBehaviour
    {
        public Button deleteButton;
        public TMP_Text messageText, authorNameText;
        int sourceDataIndex = -1;
        LL_FavoriteMessage message;
        Button clicks, deleteClicks;

        public bool HasValidData() => message != null && sourceDataIndex >= 0;
        public LL_FavoriteMessage GetCurrentMessage() => message;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(LL_FavoriteMessage favoriteMessage, int sourceIndex)
        {
            LL_GalleryPanel.WireClick(ref clicks, GetComponent<Button>(), OnButtonClick);
            LL_GalleryPanel.WireClick(ref deleteClicks, deleteButton, HandleDeleteButtonClicked);
            message = favoriteMessage;
            sourceDataIndex = sourceIndex;
            gameObject.SetActive(true);
            UpdateDisplay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDisplay()
        {
            if (messageText != null) messageText.text = message?.Message ?? "";
            if (authorNameText != null) authorNameText.text = message?.AuthorName ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearDisplay()
        {
            message = null;
            sourceDataIndex = -1;
            UpdateDisplay();
            gameObject.SetActive(false);
        }

        // Plays the message's voice.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnButtonClick()
        {
            var panel = GetComponentInParent<LL_FavoriteMessagePannel>(true);
            if (HasValidData() && panel != null) panel.PlayingMessage = message;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleDeleteButtonClicked()
        {
            var grid = GetComponentInParent<LL_FavoriteMessageGrid>(true);
            if (HasValidData() && grid != null) grid.Delete(sourceDataIndex);
        }
    }

    public class LL_OtherGalleryPanel : LL_GalleryPanel
    {
        public List<LL_OtherGalleryBGSlot> bgSlots = new();
        public List<LL_OtherGalleryCharSlot> charSlots = new();
        public List<LL_OtherGalleryEntry> Backgrounds = new(), Characters = new();
        public Button backgroundTab, characterTab, collapseButton;
        public GameObject sidebarContent;
        public int SelectedTab;
        public bool MenuOpen = true;
        bool wired;

        // Binds the slots to the host's entries on the next frame and shows the selected tab.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Refresh()
        {
            Wire();
            if (!wired)
            {
                wired = true;
                backgroundTab?.onClick.AddListener(() => SelectTab(0));
                characterTab?.onClick.AddListener(() => SelectTab(1));
                collapseButton?.onClick.AddListener(() => SetMenu(!MenuOpen));
            }
            return UniTask.NextFrame().ContinueWith(() =>
            {
                for (var i = 0; i < bgSlots.Count; i++) bgSlots[i].Bind(i < Backgrounds.Count ? Backgrounds[i] : null);
                for (var i = 0; i < charSlots.Count; i++) charSlots[i].Bind(i < Characters.Count ? Characters[i] : null);
                SelectTab(SelectedTab);
            });
        }

        // Opens or collapses the sidebar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMenu(bool open)
        {
            MenuOpen = open;
            if (sidebarContent != null) sidebarContent.SetActive(open);
        }

        // Tab 0 shows the backgrounds, tab 1 the characters.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectTab(int tab)
        {
            SelectedTab = tab;
            foreach (var slot in bgSlots) slot.gameObject.SetActive(tab == 0 && slot.Entry != null);
            foreach (var slot in charSlots) slot.gameObject.SetActive(tab == 1 && slot.Entry != null);
        }
    }

    public class LL_OtherGalleryBGSlot : MonoBehaviour
    {
        public Image image;
        public LL_OtherGalleryEntry Entry;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(LL_OtherGalleryEntry entry)
        {
            Entry = entry;
            if (image != null) image.sprite = entry?.Image;
        }
    }

    public class LL_OtherGalleryCharSlot : MonoBehaviour
    {
        public TMP_Text label;
        public LL_OtherGalleryEntry Entry;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(LL_OtherGalleryEntry entry)
        {
            Entry = entry;
            if (label != null) label.text = entry?.Name ?? "";
        }
    }
}
