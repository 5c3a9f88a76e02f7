/*
 * Gives one gallery-style panel screen-reader support. Bind attaches an AppreciationControlHandler
 * to each known native control found by child path, and Refresh adds per-slot rows and movie
 * buttons read from the panel's fields. Rebuild links every currently available control into one
 * wrap-around navigation chain sorted by Order. Selection comes back through Selected, which
 * speaks the control's caption and, for the first caption after opening, adds the page's localized
 * name. Revision numbers let only the latest show or hide finish, and Disconnect undoes the
 * handlers, the cancel subscription and the focus object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LL.Naninovel.UI;
using LL.PublicModel;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace AlvaVel
{
    internal sealed class AppreciationPageHandler
    {
        private readonly AppreciationHandler _owner;
        private readonly List<AppreciationControlHandler> _controls = new List<AppreciationControlHandler>();
        /// <summary>
        /// One row per grid slot component, created once by Row and reused across refreshes;
        /// Refresh drops entries whose slot was destroyed.
        /// </summary>
        private readonly Dictionary<Component, AppreciationRowHandler> _rows = new Dictionary<Component, AppreciationRowHandler>();
        /// <summary>
        /// Localization key of the page name, used in the opening announcement.
        /// </summary>
        private readonly string _key;
        /// <summary>
        /// Panel focus object at construction, restored by Disconnect.
        /// </summary>
        private readonly GameObject _originalFocus;
        /// <summary>
        /// Native return button that Cancel clicks; null when the panel type has none or its path
        /// lookup failed.
        /// </summary>
        private AppreciationControlHandler _return;
        private AppreciationControlHandler _viewerControl;
        private CGViewerPanel _viewer;
        private IInputSampler _cancel;
        private bool _connected = true;
        /// <summary>
        /// Stops Rebuild from running again while a rebuild is in progress.
        /// </summary>
        private bool _rebuilding;
        /// <summary>
        /// Set after the first caption spoken since the panel was shown, so only that caption
        /// carries the opening prefix; hiding clears it.
        /// </summary>
        private bool _openingAnnounced;
        /// <summary>
        /// Raised by each BeginVisibility call; only a VisibilityCompleted carrying the latest
        /// value acts.
        /// </summary>
        private long _visibilityRevision;
        /// <summary>
        /// Image count and current position of the CG viewer; _viewerSpokenIndex holds the index
        /// last spoken, with -1 meaning none yet, so the viewer control is spoken once per image.
        /// </summary>
        private int _viewerCount;
        private int _viewerIndex;
        private int _viewerSpokenIndex = -1;

        internal CustomUI Panel { get; }

        internal bool Connected => _connected;

        /// <summary>
        /// Reading also needs the owner to permit this page.
        /// </summary>
        internal bool CanRead => _connected && _owner.CanRead(this);

        internal AppreciationHandler Owner => _owner;

        internal AppreciationPageHandler(AppreciationHandler owner, CustomUI panel, string key)
        {
            _owner = owner;
            Panel = panel;
            _key = key;
            // Captured before any handler changes the panel's focus object.
            _originalFocus = panel.FocusObject;
        }

        /// <summary>
        /// Chooses controls by the panel's concrete type and gives each a fixed Order: category
        /// tabs 0 to 5, page toggles from 200, player buttons from 300, the slider at 310 and the
        /// return button at 400. Rebuild then places them in that sequence around the grid rows,
        /// which start at 100. Paths that fail to resolve log an error and are skipped.
        /// </summary>
        internal void Bind()
        {
            if (Panel is LL_CGGalleryPanel)
            {
                string[] keys = { "liujiayin", "jiangxiaoyin", "dongyue", "qita", "quanbu", "yingxiang" };
                string[] captions = { "image_gallery_liu", "image_gallery_jiang", "image_gallery_dong", "image_gallery_other", "image_gallery_all", "image_gallery_movies" };
                for (var i = 0; i < keys.Length; i++)
                    ImageControl("BrowserPanel/Juese Buttons/" + keys[i], captions[i], i);
                string[] pages = { "yi", "er", "san", "si" };
                for (var i = 0; i < pages.Length; i++)
                {
                    // page is copied on each pass so each closure speaks its own number, 1 to 4,
                    // not the loop variable's final value.
                    var page = i + 1; BindPath("BrowserPanel/yema/" + pages[i], () => Loc.Get("save_load_page_number", page), 200 + i, true);
                }
                _return = ImageControl("BrowserPanel/ReturnTitleButton", "image_settings_title", 400);
                // The viewer's own Button becomes a viewer-only control, so IsAvailable offers it
                // only while the viewer is visible.
                var transform = Panel.transform.Find("ViewerPanel"); _viewer = transform == null ? null : transform.GetComponent<CGViewerPanel>();
                if (_viewer == null)
                    DebugLogger.Error("gallery_viewer_missing", "Verified CG viewer unavailable.");
                else
                    _viewerControl = Add(_viewer.GetComponent<Button>(), () => Loc.Get("gallery_viewer", _viewerIndex, _viewerCount), 0, viewer: true);
            }
            else if (Panel is LL_MusicGalleryPanel)
            {
                _return = ImageControl("BrowserPanel/Buttons/BachButton", "image_title_back", 400);
                string[] names = { "Last", "Continue", "Pause", "Stop", "Next" };
                string[] captions = { "image_music_previous", "image_music_play", "image_music_pause", "image_music_stop", "image_music_next" };
                for (var i = 0; i < names.Length; i++)
                    ImageControl("MusicPlayer/Tools/Buttons/" + names[i], captions[i], 300 + i);
                BindPath("MusicPlayer/Tools/Buttons/Slider", Progress, 310, false);
                BindPages(4);
            }
            else if (Panel is LL_FavoriteMessagePannel)
            {
                _return = ImageControl("ReturnTitleButton", "image_title_back", 400);
                BindPages(10);
            }
            else if (Panel is LL_OtherGalleryPanel)
            {
                TextControl("Sidebar/SidebarContent/Tabs/BackgroundTab", 0);
                TextControl("Sidebar/SidebarContent/Tabs/CharacterTab", 1);
                TextControl("Sidebar/CollapseButton", 300);
                _return = TextControl("ReturnButton", 400);
            }
            Main.Log.LogInfo($"[GALLERY_BIND] object='{Panel.gameObject.name}' controls={_controls.Count}");
        }

        internal void Connect()
        {
            // Subscribes at most once, only for the favorite message panel and only while
            // connected.
            if (!_connected || _cancel != null || !(Panel is LL_FavoriteMessagePannel)) return;
            _cancel = _owner.Cancel;
            if (_cancel == null) { DebugLogger.Error("gallery_cancel_missing", "Original Cancel sampler unavailable."); return; }
            _cancel.OnEnd += Cancel;
        }

        /// <summary>
        /// Toggles named PageToggle (0) to PageToggle (count-1) are spoken as pages 1 to count,
        /// with orders from 200.
        /// </summary>
        private void BindPages(int count)
        {
            for (var i = 0; i < count; i++)
            {
                var number = i + 1;
                BindPath("PagePanel/Pages/PageToggle (" + i + ")", () => Loc.Get("save_load_page_number", number), 200 + i, true);
            }
        }

        /// <summary>
        /// Looks the slider up again on each call and speaks its normalized value; returns null
        /// when it is missing, which leaves nothing to say.
        /// </summary>
        private string Progress()
        {
            var transform = Panel.transform.Find("MusicPlayer/Tools/Buttons/Slider");
            var slider = transform == null ? null : transform.GetComponent<Slider>();
            if (slider == null) { DebugLogger.Error("gallery_slider_missing", "Original music slider unavailable."); return null; }
            return Loc.Get("gallery_progress", slider.normalizedValue);
        }

        /// <summary>
        /// With verifyImage, the image passed on is the child Icon's Image when that child exists,
        /// otherwise the control's own Image.
        /// </summary>
        private AppreciationControlHandler BindPath(string path, Func<string> caption, int order, bool verifyImage)
        {
            var transform = Panel.transform.Find(path);
            var selectable = transform == null ? null : transform.GetComponent<Selectable>();
            if (selectable == null) { DebugLogger.Error("gallery_control_missing", "Verified gallery control unavailable: " + path); return null; }
            Image image = null;
            if (verifyImage)
            {
                var icon = transform.Find("Icon");
                image = icon == null ? transform.GetComponent<Image>() : icon.GetComponent<Image>();
            }
            return Add(selectable, caption, order, image);
        }

        /// <summary>
        /// The caption reads the Label when spoken, so changed text is read as it currently stands.
        /// </summary>
        private AppreciationControlHandler TextControl(string path, int order)
        {
            var transform = Panel.transform.Find(path + "/Label");
            var label = transform == null ? null : transform.GetComponent<TMP_Text>();
            if (label == null) { DebugLogger.Error("gallery_label_missing", "Verified gallery Label unavailable: " + path); return null; }
            return BindPath(path, () => Text(label), order, false);
        }

        private AppreciationControlHandler ImageControl(string path, string key, int order) => BindPath(path, () => Loc.Get(key), order, true);

        internal static string Text(TMP_Text label)
        {
            // A failed read returns null rather than a caption, so Selected stays silent.
            if (!BacklogTextHandler.TryRead(label, out var text)) return null;
            return Loc.Get("gallery_content", text);
        }

        /// <summary>
        /// Registers once per Selectable: a second call returns the existing handler and ignores
        /// the new caption and order. A new handler is added as a component on the control's
        /// GameObject and tracked by the owner.
        /// </summary>
        internal AppreciationControlHandler Add(Selectable selectable, Func<string> caption, int order, Image image = null, bool viewer = false, AppreciationRowHandler row = null)
        {
            if (selectable == null) { DebugLogger.Error("gallery_selectable_missing", "Native gallery control has no Selectable."); return null; }
            foreach (var item in _controls) if (item.Control == selectable) return item;
            var handler = selectable.gameObject.AddComponent<AppreciationControlHandler>();
            handler.Configure(this, selectable, caption, order, image, viewer, row);
            _controls.Add(handler);
            _owner.Track(handler);
            return handler;
        }

        /// <summary>
        /// Creates and binds a row the first time a slot is seen; a non-negative index also resets
        /// its index and navigation order.
        /// </summary>
        internal AppreciationRowHandler Row(Component source, int index = -1)
        {
            if (!_rows.TryGetValue(source, out var row))
            {
                row = new AppreciationRowHandler(this, source);
                _rows.Add(source, row);
                row.Bind();
            }
            if (index >= 0) row.SetIndex(index);
            return row;
        }

        /// <summary>
        /// Does nothing until the owner reports it is initialized; member reads that fail skip
        /// their part.
        /// </summary>
        internal void Refresh()
        {
            if (!_connected || !_owner.Initialized) return;
            if (Panel is LL_CGGalleryPanel gallery)
            {
                ReadRows(gallery, "grid");
                if (_owner.Read(gallery, "movieButtons", out List<Button> movies))
                    for (var i = 0; i < movies.Count; i++)
                    {
                        var index = i + 1;
                        Add(movies[i], () => Loc.Get("gallery_movie", index), 100 + i);
                    }
            }
            else if (Panel is LL_MusicGalleryPanel music)
            {
                ReadRows(music, "grid");
            }
            else if (Panel is LL_FavoriteMessagePannel favorites)
            {
                ReadRows(favorites, "favoriteMessageGrid");
            }
            else if (Panel is LL_OtherGalleryPanel other)
            {
                if (_owner.Read(other, "bgSlots", out List<LL_OtherGalleryBGSlot> bg)) for (var i = 0; i < bg.Count; i++) Row(bg[i], i).DisplayReady();
                if (_owner.Read(other, "charSlots", out List<LL_OtherGalleryCharSlot> chars)) for (var i = 0; i < chars.Count; i++) Row(chars[i], i).DisplayReady();
            }
            // Destroyed Unity objects compare equal to null; keys are gathered first because
            // removing from a dictionary while enumerating it throws.
            var removedRows = new List<Component>();
            foreach (var item in _rows.Keys)
                if (item == null) removedRows.Add(item);
            foreach (var item in removedRows) _rows.Remove(item);
            Rebuild();
        }

        /// <summary>
        /// index also counts null entries, so each row's position matches its place in the Slots
        /// collection.
        /// </summary>
        private void ReadRows(object panel, string field)
        {
            if (!_owner.Read(panel, field, out object grid) || !_owner.Read(grid, "Slots", out IEnumerable slots)) return;
            var index = 0;
            foreach (Component slot in slots)
            {
                if (slot != null)
                {
                    var existing = _rows.ContainsKey(slot);
                    // A row seen before keeps the index used in its caption and only takes the new
                    // position; a new row is marked ready at once.
                    var row = existing ? Row(slot) : Row(slot, index);
                    row.SetPosition(index);
                    if (!existing) row.DisplayReady();
                }
                index++;
            }
        }

        internal bool IsAvailable(AppreciationControlHandler control)
        {
            // Viewer controls are available only while the viewer shows and all others only while
            // it is hidden, so the two never share a chain.
            if (!control.NativeAvailable) return false;
            var viewerVisible = _viewer != null && _viewer.Visible;
            return control.Viewer == viewerVisible;
        }

        internal void Rebuild()
        {
            if (!_connected || _rebuilding) return;
            _rebuilding = true;
            // Runs backwards so RemoveAt does not shift items still to be visited.
            for (var i = _controls.Count - 1; i >= 0; i--)
            {
                var item = _controls[i];
                if (item == null || item.Control == null) { if (item != null) { _owner.Forget(item); item.Disconnect(); } _controls.RemoveAt(i); }
            }
            var available = new List<AppreciationControlHandler>();
            foreach (var item in _controls) if (IsAvailable(item)) available.Add(item);
            available.Sort((a, b) => a.Order.CompareTo(b.Order));
            foreach (var item in _controls)
                if (!available.Contains(item))
                    item.SetNavigation(new Navigation { mode = Navigation.Mode.None });
            for (var i = 0; i < available.Count; i++)
            {
                var item = available[i];
                // Wraps at both ends: with three available controls ordered 0, 200 and 400, the
                // first's previous is index (0+3-1)%3 = 2, the return button, and the last's next
                // is index 0. A single control links to itself.
                var previous = available[(i + available.Count - 1) % available.Count].Control;
                var next = available[(i + 1) % available.Count].Control;
                // Sliders get no left or right target, leaving those directions to change the
                // slider's value.
                item.SetNavigation(new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = previous, selectOnDown = next, selectOnLeft = item.Control is Slider ? null : previous, selectOnRight = item.Control is Slider ? null : next });
            }
            _rebuilding = false;
        }

        internal void Changed(AppreciationControlHandler control, bool valueChanged)
        {
            if (!_connected) return;
            Rebuild();
            // Speaks again only for a value change on the control that is currently selected.
            if (valueChanged && CanRead && EventUtils.Selected == control.Control.gameObject && IsAvailable(control)) Selected(control);
        }

        /// <summary>
        /// Keeps an existing selection that is an available control, speaking it only when opening
        /// and not yet announced; otherwise selects the available control with the lowest Order.
        /// Skipped while the event system is already selecting.
        /// </summary>
        internal void Focus(bool opening)
        {
            if (!CanRead || EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            Rebuild();
            AppreciationControlHandler selected = null;
            foreach (var item in _controls)
                if (IsAvailable(item) && EventUtils.Selected == item.Control.gameObject) { selected = item; break; }
            if (selected != null) { if (opening && !_openingAnnounced) Selected(selected); return; }
            // selected is null here, so the first available control starts the search and any
            // lower Order replaces it.
            foreach (var item in _controls) if (IsAvailable(item) && (selected == null || item.Order < selected.Order)) selected = item;
            if (selected == null) return;
            Panel.FocusObject = selected.Control.gameObject;
            EventUtils.Select(selected.Control.gameObject);
        }

        internal void Selected(AppreciationControlHandler control)
        {
            if (!CanRead || !IsAvailable(control)) return;
            // Skips repeating the viewer caption for an image already spoken; ViewerQueue and
            // ViewerNext change the index and allow it again.
            if (control.Viewer && _viewerSpokenIndex == _viewerIndex) return;
            var caption = control.Caption();
            if (string.IsNullOrWhiteSpace(caption)) return;
            if (control.Viewer) _viewerSpokenIndex = _viewerIndex;
            if (!_openingAnnounced) { caption = Loc.Get("gallery_open", Loc.Get(_key), caption); _openingAnnounced = true; }
            Panel.FocusObject = control.Control.gameObject;
            Main.Log.LogInfo($"[GALLERY_SELECT] owner='{Panel.gameObject.name}' control='{control.Control.gameObject.name}' order={control.Order}");
            ScreenReader.Say(caption);
        }

        internal long BeginVisibility(bool visible)
        {
            // Returns the new revision for the matching VisibilityCompleted call; a hide clears
            // the opening announcement at once.
            if (!visible) _openingAnnounced = false;
            return ++_visibilityRevision;
        }

        internal void Visibility(bool visible)
        {
            if (!visible) { _openingAnnounced = false; return; }
            Refresh(); Focus(true);
        }

        internal void VisibilityCompleted(bool visible, long revision)
        {
            // A completion from an older show or hide, overtaken by a newer BeginVisibility, is
            // ignored.
            if (!_connected || revision != _visibilityRevision) return;
            if (visible) { Refresh(); Focus(true); return; }
            _openingAnnounced = false;
        }

        internal void Cancel()
        {
            // Acts only while the return button is available, so nothing happens while the viewer
            // is shown.
            if (!CanRead || _return == null || !IsAvailable(_return)) return;
            if (EventSystem.current == null) { DebugLogger.Error("gallery_event_system_missing", "Native EventSystem unavailable for return action."); return; }
            Main.Log.LogInfo($"[GALLERY_CANCEL] owner='{Panel.gameObject.name}' nativeButton='{_return.Control.gameObject.name}'");
            // Sends a left click to the return button so its own click handler runs; false means
            // no handler received it.
            if (!ExecuteEvents.Execute<IPointerClickHandler>(_return.Control.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler))
                DebugLogger.Error("gallery_return_handler_missing", "Original return pointer handler unavailable.");
        }

        internal void ViewerQueue(CGViewerPanel viewer)
        {
            // A new queue resets the position to 0 and the spoken index to -1, so the next viewer
            // selection is spoken.
            if (_owner.Read(viewer, "TextureQueue", out Queue<Texture2D> queue)) { _viewerCount = queue.Count; _viewerIndex = 0; _viewerSpokenIndex = -1; }
        }

        internal void ViewerNext()
        {
            _viewerIndex++;
            if (_viewer != null && _viewer.Visible && _viewerControl != null) Selected(_viewerControl);
        }

        internal void ViewerVisibility(bool visible)
        {
            Rebuild();
            // Showing the viewer speaks it; hiding it returns focus to the current or
            // lowest-ordered available control.
            if (visible && _viewerControl != null) Selected(_viewerControl); else Focus(false);
        }

        internal void Disconnect()
        {
            // Marked disconnected first so callbacks arriving during teardown return early.
            _connected = false;
            if (_cancel != null) { _cancel.OnEnd -= Cancel; _cancel = null; }
            foreach (var item in _controls)
                if (item != null) { _owner.Forget(item); item.Disconnect(); UnityEngine.Object.Destroy(item); }
            _controls.Clear(); _rows.Clear();
            if (Panel != null) Panel.FocusObject = _originalFocus;
        }
    }
}
