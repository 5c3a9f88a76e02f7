/*
 * Makes the game's history panel navigable by keyboard or controller and speaks it aloud.
 * BacklogPageHandler binds the close button and one row per record in the game's linked list, then
 * rebuilds explicit navigation between their control handlers whenever rows, availability or
 * visibility change. A visibility change is split into BeginVisibility and CompleteVisibility,
 * linked by a revision number, so only the latest transition focuses the newest row on open or
 * returns focus to the control that was selected before opening. Record spawning and clearing are
 * bracketed by BeginMutation and a completion call, and refreshes and speech stay suspended in
 * between. BacklogTextHandler reads a TMP label's parsed characters through a reflected count
 * field.
 */
using HarmonyLib;
using Naninovel;
using Naninovel.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

internal sealed class BacklogPageHandler
{
    private readonly BacklogHandler _owner;
    private readonly LinkedList<BacklogMessageUI> _messages;
    /// <summary>
    /// One row handler per native record, kept until Forget finds its record gone from the list.
    /// </summary>
    private readonly Dictionary<BacklogMessageUI, BacklogMessageHandler> _rows = new();
    private readonly List<BacklogControlHandler> _controls = new();
    /// <summary>
    /// Rows in list order that are bound and have a primary control; _positions maps each row to
    /// its index here, and RefreshNavigation rebuilds both.
    /// </summary>
    private readonly List<BacklogMessageHandler> _available = new();
    private readonly Dictionary<BacklogMessageHandler, int> _positions = new();
    /// <summary>
    /// The panel's own focus settings, captured at construction so Disconnect can put them back.
    /// </summary>
    private readonly GameObject _originalFocus;
    private readonly ScriptableUIBehaviour.FocusMode _originalMode;
    private BacklogControlHandler _close = null!;
    private ScrollRect _scroll = null!;
    private Scrollbar _scrollbar = null!;
    private Navigation _scrollbarNavigation;
    private Image _closeImage = null!;
    private Sprite _closeSprite = null!;
    /// <summary>
    /// Row whose record text was spoken last; selecting its other controls again speaks only their
    /// label.
    /// </summary>
    private BacklogMessageHandler? _lastRead;
    /// <summary>
    /// Control and enclosing page that were selected when the panel opened; ReturnFocus selects
    /// that control again on close.
    /// </summary>
    private Selectable? _returnControl;
    private CustomUI? _returnPage;
    /// <summary>
    /// Incremented by every BeginVisibility and by Disable; CompleteVisibility ignores any older
    /// revision.
    /// </summary>
    private long _revision;
    /// <summary>
    /// _needsOpen marks the first announcement after opening, which gets the open or empty summary;
    /// _mutating suspends navigation between BeginMutation and its completion.
    /// </summary>
    private bool _bound, _ready, _needsOpen, _mutating;
    private bool _connected = true;

    internal BacklogPanel Panel { get; }

    internal BacklogPageHandler(BacklogHandler owner, BacklogPanel panel,
        LinkedList<BacklogMessageUI> messages)
    {
        _owner = owner;
        Panel = panel;
        _messages = messages;
        _originalFocus = panel.FocusObject;
        _originalMode = panel.FocusModeType;
    }

    /// <summary>
    /// Finds the close button, scroll view and scrollbar by fixed child paths and checks the close
    /// sprite's name. On any mismatch it logs and returns with _bound still false, so refreshes and
    /// speech stay inert.
    /// </summary>
    internal void Bind()
    {
        var closeTransform = Panel.transform.Find("CloseButton");
        var scrollTransform = Panel.transform.Find("Content/ScrollView");
        var scrollbarTransform = Panel.transform.Find("Content/ScrollView/Scrollbar");
        if (closeTransform == null || scrollTransform == null || scrollbarTransform == null)
        {
            DebugLogger.Error("backlog_page_paths_missing", 
                "Inspected history close/scroll/scrollbar paths are unavailable.");
            return;
        }
        var close = closeTransform.GetComponent<Button>();
        _closeImage = closeTransform.GetComponent<Image>();
        _scroll = scrollTransform.GetComponent<ScrollRect>();
        _scrollbar = scrollbarTransform.GetComponent<Scrollbar>();
        if (close == null || _closeImage == null || _closeImage.sprite == null
            || _closeImage.sprite.name != "Guanbi moren" || _scroll == null
            || _scroll.content == null || _scroll.viewport == null || _scrollbar == null)
        {
            DebugLogger.Error("backlog_page_components_invalid",
                "Native history page components do not match inspected evidence.");
            return;
        }
        _closeSprite = _closeImage.sprite;
        _scrollbarNavigation = _scrollbar.navigation;
        _close = BindControl(close, null, "close");
        _bound = true;
        foreach (var message in _messages) BindMessage(message);
        // Focuses close until RefreshNavigation points the panel at the newest row.
        Panel.FocusObject = close.gameObject;
        Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.FocusFirstInteractable;
        Main.Log.LogInfo(
            $"[BACKLOG_BIND] object='{Panel.gameObject.name}' records={_messages.Count} source=original_linked_list");
    }

    /// <summary>
    /// Adds the handler component to the control's own GameObject and registers it for navigation;
    /// a null message marks a page-level control such as close.
    /// </summary>
    internal BacklogControlHandler BindControl(Selectable control,
        BacklogMessageHandler? message, string kind)
    {
        var handler = control.gameObject.AddComponent<BacklogControlHandler>();
        handler.Configure(this, control, message, kind);
        _controls.Add(handler);
        return handler;
    }

    private void BindMessage(BacklogMessageUI native)
    {
        // A record seen twice keeps its first handler.
        if (_rows.ContainsKey(native)) return;
        var message = new BacklogMessageHandler(this, native);
        _rows.Add(native, message);
        message.Bind();
    }

    /// <summary>
    /// Focus and speech need every one of these: connected, bound, visibility transition finished,
    /// no mutation running, the panel shown and active, and the owner's consent.
    /// </summary>
    private bool CanRead => _connected && _bound && _ready && !_mutating
        && Panel != null && Panel.Visible && Panel.isActiveAndEnabled && _owner.CanRead(Panel);

    internal void BeginMutation() => _mutating = true;
    internal void SpawnCompleted()
    {
        if (!_connected || !_bound) return;
        // A spawn appends at the end, so only the last record can be new. If it is the last-read
        // row's record, _lastRead is reset so that its text is spoken in full again.
        if (_messages.Last != null)
        {
            BindMessage(_messages.Last.Value);
            if (_lastRead?.Native == _messages.Last.Value) _lastRead = null;
        }
        // Forget runs before _mutating is cleared, and the refresh runs after it, because
        // RefreshNavigation returns early while the flag is set.
        Forget();
        _mutating = false;
        if (Panel.Visible) RefreshNavigation();
    }

    internal void ClearCompleted()
    {
        Forget();
        _mutating = false;
        _lastRead = null;
        if (_connected && _bound && Panel.Visible) RefreshNavigation();
    }

    /// <summary>
    /// Drops the rows and controls of records the game removed from its list (cleared, or the
    /// oldest past capacity), so later refreshes no longer visit them.
    /// </summary>
    private void Forget()
    {
        var kept = new HashSet<BacklogMessageUI>(_messages);
        // Iterates a copy of the keys because removing from the dictionary while enumerating it
        // would throw.
        foreach (var native in new List<BacklogMessageUI>(_rows.Keys))
            if (!kept.Contains(native)) _rows.Remove(native);
        // Page-level controls have no message and are always kept.
        _controls.RemoveAll(control => control.Message != null && !_rows.ContainsKey(control.Message.Native));
    }

    /// <summary>
    /// Changed content resets _lastRead so that the next selection reads the record again.
    /// </summary>
    internal void MessageChanged(BacklogMessageUI native)
    {
        if (_lastRead?.Native == native) _lastRead = null;
        if (_connected && _bound && Panel.Visible) RefreshNavigation();
    }

    /// <summary>
    /// Only on a hidden-to-shown change does it remember the current selection and its page and arm
    /// the open announcement. Both directions mark the page not ready until CompleteVisibility
    /// arrives with the returned number. For example, an open that returns 5 followed by a close
    /// that returns 6 makes the completion for 5 a no-op.
    /// </summary>
    internal long BeginVisibility(bool visible)
    {
        if (visible && !Panel.Visible)
        {
            var selected = EventUtils.Selected;
            _returnControl = selected == null ? null : selected.GetComponent<Selectable>();
            _returnPage = selected == null ? null : selected.GetComponentInParent<CustomUI>(true);
            _needsOpen = true;
            _lastRead = null;
        }
        _ready = false;
        if (!visible) _needsOpen = false;
        return ++_revision;
    }

    internal void CompleteVisibility(bool visible, long revision)
    {
        // A completion is also dropped if the panel's visibility has since flipped away from the
        // requested state.
        if (!_connected || revision != _revision || Panel == null || Panel.Visible != visible) return;
        _ready = visible;
        if (visible) Focus();
        else ReturnFocus();
    }

    /// <summary>
    /// For a panel that is already shown when hooked, so it skips the revision handshake.
    /// </summary>
    internal void InitializeVisible()
    {
        if (!Panel.Visible) return;
        _ready = true;
        _needsOpen = true;
        Focus();
    }

    /// <summary>
    /// Close moves up to the newest row and down to the oldest one. A row's up and down target the
    /// neighbouring row's control chosen by Match for this kind; past either end they go to close,
    /// or wrap around when close is unavailable. With 3 rows, row 0 moving up goes to close, and
    /// row 2 moving down goes to close. Left and right switch between the row's Voice and Favorite
    /// controls, or stay put. A control with no available row, including an unavailable close, gets
    /// explicit navigation with no targets.
    /// </summary>
    internal void RefreshNavigation()
    {
        if (!_connected || !_bound || _mutating) return;
        _available.Clear();
        _positions.Clear();
        foreach (var native in _messages)
            if (_rows.TryGetValue(native, out var row) && row.Bound && row.Primary != null)
            {
                _positions.Add(row, _available.Count);
                _available.Add(row);
            }
        foreach (var control in _controls)
        {
            var navigation = new Navigation { mode = Navigation.Mode.Explicit };
            if (control == _close && control.Available)
            {
                navigation.selectOnUp = _available.Count == 0
                    ? _close.Control : _available[^1].Primary!.Control;
                navigation.selectOnDown = _available.Count == 0
                    ? _close.Control : _available[0].Primary!.Control;
                navigation.selectOnLeft = _close.Control;
                navigation.selectOnRight = _close.Control;
            }
            else if (control.Message != null && _positions.TryGetValue(control.Message, out var position))
            {
                navigation.selectOnUp = position > 0
                    ? _available[position - 1].Match(control.Kind).Control
                    : (_close.Available ? _close.Control
                        : _available[^1].Match(control.Kind).Control);
                navigation.selectOnDown = position + 1 < _available.Count
                    ? _available[position + 1].Match(control.Kind).Control
                    : (_close.Available ? _close.Control : _available[0].Match(control.Kind).Control);
                var other = control == control.Message.Voice
                    ? control.Message.Favorite : control.Message.Voice;
                var lateral = other != null && other.Available ? other.Control : control.Control;
                navigation.selectOnLeft = lateral;
                navigation.selectOnRight = lateral;
            }
            control.SetNavigation(navigation);
        }
        // Takes the scrollbar out of navigation; Disconnect restores its original settings.
        _scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        var focus = _available.Count > 0 ? _available[^1].Primary! : _close;
        Panel.FocusObject = focus.Control.gameObject;
        Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.FocusFirstInteractable;
    }

    /// <summary>
    /// Refreshes first so _available is current. If no handled control is selected, it selects the
    /// newest row. On open, a selection resting on close moves to the newest row when rows exist.
    /// Otherwise, on open, the already selected control is announced directly, because no new
    /// selection takes place.
    /// </summary>
    private void Focus()
    {
        RefreshNavigation();
        if (!CanRead) return;
        if (EventSystem.current == null)
        {
            DebugLogger.Error("backlog_event_system_missing", 
                "Original EventSystem is unavailable during history focus.");
            return;
        }
        var focus = _available.Count > 0 ? _available[^1].Primary! : _close;
        if (!focus.Available) return;
        var current = _controls.Find(control => control.Available
            && control.Control.gameObject == EventUtils.Selected);
        if (current == null || (_needsOpen && current == _close && _available.Count > 0))
            EventUtils.Select(focus.Control.gameObject);
        else if (_needsOpen) Announce(current, true);
    }

    internal bool TryGetAuthor(string actor, out string author)
        => _owner.TryGetAuthor(actor, out author);

    internal void Selected(BacklogControlHandler control)
    {
        // Refreshes before announcing so that the row list and its positions match the current
        // records.
        RefreshNavigation();
        if (CanRead && control.Available) Announce(control, true);
    }

    internal void ValueChanged(BacklogControlHandler control)
    {
        // Speaks a value change only when the control is still selected, and only its label,
        // without the record.
        if (CanRead && control.Available && control.Control.gameObject == EventUtils.Selected)
            Announce(control, false);
    }

    /// <summary>
    /// When the selected control becomes unavailable and nothing is selected anymore, selection
    /// moves to its row's primary control, or to close for page-level controls.
    /// </summary>
    internal void AvailabilityChanged(BacklogControlHandler control, bool wasSelected)
    {
        RefreshNavigation();
        if (!CanRead || !wasSelected || control.Available || EventUtils.Selected != null) return;
        var fallback = control.Message == null ? _close : control.Message.Primary;
        if (fallback != null && fallback.Available && EventSystem.current != null)
            EventUtils.Select(fallback.Control.gameObject);
    }

    /// <summary>
    /// Close speaks a localized button label. A row control speaks its label, prefixed with the
    /// record text when includeMessage is set and either the row differs from _lastRead or this is
    /// the opening announcement.
    /// </summary>
    private void Announce(BacklogControlHandler control, bool includeMessage)
    {
        if (!CanRead || !control.Available) return;
        string text;
        if (control == _close)
        {
            // Compares the close sprite with the one captured at bind; on a mismatch it logs and
            // stays silent.
            if (_closeImage == null || _closeImage.sprite != _closeSprite)
            {
                DebugLogger.Error("backlog_close_image_changed", 
                    "History close image no longer matches the inspected source.");
                return;
            }
            text = Loc.Get("settings_button", Loc.Get("image_title_back"));
        }
        else
        {
            if (control.Message == null || !_available.Contains(control.Message)) return;
            if (!control.Message.TryLabel(control, out text)) return;
            if (includeMessage)
            {
                if (!ReferenceEquals(_lastRead, control.Message) || _needsOpen)
                {
                    if (!control.Message.TryRead(out var record)) return;
                    text = Loc.Get("backlog_record", record, text);
                    _lastRead = control.Message;
                }
            }
            // Scrolls only when the row's rect is not already inside the view.
            if (!UIUtils.Contains(_scroll, control.Message.Rect)) UIUtils.ScrollTo(_scroll, control.Message.Rect);
        }
        // The first announcement after opening is wrapped with the record count. For example, 12
        // records use "backlog_open" with 12, and 0 records use "backlog_empty".
        if (_needsOpen) text = Loc.Get(_messages.Count == 0 ? "backlog_empty" : "backlog_open",
            _messages.Count, text);
        _needsOpen = false;
        ScreenReader.Say(text);
        // The row number is the 1-based index in _available, or 0 for close.
        Main.Log.LogInfo(
            $"[BACKLOG_SELECT] records={_messages.Count} kind={control.Kind} row={(control.Message == null ? 0 : _available.IndexOf(control.Message) + 1)}");
    }

    /// <summary>
    /// Gives up unless the remembered control and page are still shown, active and interactable,
    /// and the owner allows reading.
    /// </summary>
    private void ReturnFocus()
    {
        _lastRead = null;
        if (_returnControl == null || _returnPage == null || !_returnPage.Visible
            || !_returnControl.isActiveAndEnabled || !_returnControl.IsInteractable()
            || !_owner.CanRead(_returnPage)) return;
        if (EventSystem.current == null)
        {
            DebugLogger.Error("backlog_return_event_system_missing", 
                "Original EventSystem is unavailable during history return.");
            return;
        }
        var selected = EventUtils.Selected;
        // Leaves the selection alone when something outside this panel is already selected.
        if (selected != null && selected != _returnControl.gameObject
            && selected.GetComponentInParent<BacklogPanel>(true) != Panel) return;
        if (selected != _returnControl.gameObject)
            EventUtils.Select(_returnControl.gameObject);
    }

    internal void Disable()
    {
        _ready = false;
        _needsOpen = false;
        _lastRead = null;
        // Invalidates any pending CompleteVisibility.
        _revision++;
    }

    /// <summary>
    /// Clearing _connected makes refresh, visibility completion and spawn handling return early.
    /// The handler components are destroyed, and the scrollbar and panel focus settings are
    /// restored.
    /// </summary>
    internal void Disconnect()
    {
        _connected = false;
        Disable();
        foreach (var control in _controls)
        {
            control.Disconnect();
            UnityEngine.Object.Destroy(control);
        }
        if (_scrollbar != null) _scrollbar.navigation = _scrollbarNavigation;
        if (Panel != null)
        {
            Panel.FocusObject = _originalFocus;
            Panel.FocusModeType = _originalMode;
        }
        _controls.Clear();
        _rows.Clear();
        _available.Clear();
        _positions.Clear();
    }
}

/// <summary>
/// Reads a TMP label's text as the characters TMP parsed, rather than the raw source string.
/// </summary>
internal static class BacklogTextHandler
{
    /// <summary>
    /// Private TMP field resolved by reflection; when it is null, Available is false and TryRead
    /// fails.
    /// </summary>
    private static readonly FieldInfo? _count =
        AccessTools.Field(typeof(TMP_Text), "m_totalCharacterCount");

    internal static bool Available => _count != null;

    internal static bool TryRead(TMP_Text? text, out string? result)
    {
        result = null;
        if (text == null || _count == null)
        {
            DebugLogger.Error("backlog_text_api_missing",
                "Original bound TMP component or native parsed-count field is unavailable.");
            return false;
        }
        try
        {
            // Forces TMP to parse the text so that textInfo and the count field are current before
            // they are read.
            text.GetPreferredValues();
            var count = (int)_count.GetValue(text);
            var info = text.textInfo;
            // The count must fit inside the character array, because only the first count entries
            // are copied.
            if (info?.characterInfo == null || count < 0 || count > info.characterInfo.Length)
            {
                DebugLogger.Error("backlog_text_buffer_invalid",
                    "Native TMP measurement returned an invalid character buffer/count.");
                return false;
            }
            var chars = new char[count];
            for (var i = 0; i < count; i++) chars[i] = info.characterInfo[i].character;
            result = new string(chars);
            return true;
        }
        catch (Exception exception)
        {
            DebugLogger.Error("backlog_text_read_failed",
                $"Original TMP measurement/reflection failed: {exception}");
            return false;
        }
    }
}
