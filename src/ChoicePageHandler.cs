/*
 * Makes one choice panel navigable by keys and readable through the screen reader. Sync attaches a
 * ChoiceButtonHandler to each choice button and removes stale ones. Refresh rebuilds the list of
 * available buttons, links them into a wrapping up/down ring and moves focus into it. Announce and
 * TryAnnounce speak the selected button once its text is generated. BeginVisibility and
 * CompleteVisibility bracket each show or hide with a revision counter. ConnectInput must succeed
 * before any button counts as available, and Disconnect restores the panel's original focus
 * settings.
 */
using System;
using System.Collections.Generic;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

// One concrete native ChoiceHandlerPanel.
internal sealed class ChoicePageHandler
{
    internal ChoiceHandlerPanel Panel { get; }
    internal long AnnouncementSequence { get { return _announcementSequence; } }
    /// <summary>
    /// Both branches clear presentation readiness and return the incremented revision, so 3 becomes
    /// 4 whether showing or hiding. Hiding also forgets the opening announcement and any pending
    /// selection, so the next show reads the choice count again.
    /// </summary>
    internal long BeginVisibility(bool visible)
    {
        _presentationReady = false;
        if (visible) return _visibilityRevision += 1;
        _openingAnnounced = false;
        _pendingSelection = null;
        return ++_visibilityRevision;
    }
    /// <summary>
    /// Presentation counts as ready only after a show, and only a show asks Refresh to announce the
    /// current selection. After a hide in which the panel no longer reports visible, Refresh finds
    /// nothing available and clears every navigation link.
    /// </summary>
    internal void CompleteVisibility(bool visible)
    {
        _presentationReady = visible;
        Refresh("VISIBILITY_COMPLETE", visible);
    }
    /// <summary>
    /// Lets a caller tell whether a revision returned by BeginVisibility is still the latest one
    /// for a connected handler.
    /// </summary>
    internal bool IsCurrentVisibility(long revision)
    {
        return _connected && revision == _visibilityRevision;
    }
    internal bool IsVisible { get { return _connected && Panel != null && Panel.Visible && Panel.isActiveAndEnabled; } }

    /// <summary>
    /// The panel's focus mode and focus object are saved for Disconnect to restore. Its own focus
    /// mode is then disabled, so focus is set only by Refresh and TryAnnounce.
    /// </summary>
    internal ChoicePageHandler(StoryHandler owner, ChoiceHandlerPanel panel)
    {
        _owner = owner; Panel = panel;
        _originalFocusMode = panel.FocusModeType;
        _originalFocus = panel.FocusObject;
        panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Disabled;
    }

    /// <summary>
    /// Registers the panel as a blocking UI at most once, passing every configured binding name
    /// except Continue and ShowBacklog as allowed. If the panel already blocks input or the
    /// bindings are missing, _ready stays false and Refresh never collects available buttons.
    /// </summary>
    internal void ConnectInput(IInputManager input, InputConfiguration configuration)
    {
        if (_input != null) return;
        if (Panel.BlockInputWhenVisible) { DebugLogger.Error("choice_input_configuration_changed", "Inspected choice panel unexpectedly owns an input blocker; no second blocker added."); return; }
        if (configuration == null || configuration.Bindings == null) { DebugLogger.Error("choice_input_configuration_missing", "Original configured input bindings are unavailable."); return; }
        List<string> allowed = new List<string>();
        foreach (InputBinding binding in configuration.Bindings)
        {
            if (binding.Name == "Continue" || binding.Name == "ShowBacklog") continue;
            allowed.Add(binding.Name);
        }
        _input = input;
        _input.AddBlockingUI(Panel, allowed.ToArray());
        _ready = true;
        Main.Log.LogInfo("[CHOICE_INPUT] original visibility blocker attached; Continue/ShowBacklog excluded.");
    }

    /// <summary>
    /// The result keeps the order of the choices list, and that order defines the navigation ring.
    /// An existing handler is reused when its Choice matches, and null entries are logged and
    /// skipped. Handlers whose choice disappeared are disconnected and destroyed.
    /// </summary>
    internal void Sync(IReadOnlyList<ChoiceHandlerButton> choices)
    {
        List<ChoiceButtonHandler> next = new List<ChoiceButtonHandler>();
        foreach (ChoiceHandlerButton choice in choices)
        {
            if (choice == null) { DebugLogger.Error("choice_button_missing", "Original ChoiceButtons list contains a missing choice."); continue; }
            ChoiceButtonHandler handler = _buttons.Find(delegate(ChoiceButtonHandler button) { return button != null && button.Choice == choice; });
            if (handler == null)
            {
                handler = choice.gameObject.AddComponent<ChoiceButtonHandler>();
                // Removing a component whose Configure failed leaves no unconfigured handler on
                // the button.
                if (!handler.Configure(this, choice)) { UnityEngine.Object.Destroy(handler); continue; }
            }
            next.Add(handler);
        }
        foreach (ChoiceButtonHandler old in _buttons)
        {
            if (old == null || next.Contains(old)) continue;
            old.Disconnect();
            UnityEngine.Object.Destroy(old);
        }
        _buttons.Clear(); _buttons.AddRange(next);
        Refresh("CHOICES_CHANGED", false);
    }

    internal void Refresh(string reason, bool announceCurrent)
    {
        if (!_connected || Panel == null) return;
        _available.Clear();
        // Available buttons are collected only while input is connected and the panel is visible.
        // Otherwise the list stays empty and the loop below sets every link to null.
        if (_ready && IsVisible)
            foreach (ChoiceButtonHandler button in _buttons)
                if (button != null && button.IsAvailable) _available.Add(button);
        bool navigationChanged = false;
        foreach (ChoiceButtonHandler button in _buttons)
        {
            if (button == null || button.Button == null) continue;
            Navigation navigation = button.Button.navigation;
            int index = _available.IndexOf(button);
            // The neighbours wrap around. With three available buttons, index 0 gets up =
            // available[2] and down = available[1], and index 2 gets down = available[0]. A single
            // button links to itself, and unavailable buttons (index -1) get null links.
            Button topButton = index < 0 ? null : _available[(index + _available.Count - 1) % _available.Count].Button;
            Button bottomButton = index < 0 ? null : _available[(index + 1) % _available.Count].Button;
            // The navigation property is written back only when something differs, and only a real
            // change triggers the CHOICE_NAV log line.
            bool changed = navigation.mode != Navigation.Mode.Explicit ||
                navigation.selectOnUp != topButton || navigation.selectOnLeft != topButton ||
                navigation.selectOnDown != bottomButton || navigation.selectOnRight != bottomButton;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = navigation.selectOnLeft = topButton;
            navigation.selectOnDown = navigation.selectOnRight = bottomButton;
            if (changed) button.Button.navigation = navigation;
            navigationChanged |= changed;
        }
        if (navigationChanged) Main.Log.LogInfo("[CHOICE_NAV] event=" + reason + " available=" + _available.Count);
        // Focus is left alone when nothing is available, the owner refuses reading, or input
        // processing is off.
        if (_available.Count == 0 || !_owner.CanRead(Panel) || !_owner.Input.ProcessInput) return;
        if (EventSystem.current == null) { DebugLogger.Error("choice_event_system_missing", "The original EventSystem is unavailable for choice navigation."); return; }
        ChoiceButtonHandler current = _available.Find(delegate(ChoiceButtonHandler button) { return button.Button.gameObject == EventUtils.Selected; });
        // If an available button is already selected, focus stays on it and it is announced only
        // when requested. Otherwise the first available button is selected.
        if (current != null) { Panel.FocusObject = current.Button.gameObject; if (announceCurrent) Announce(current); return; }
        ChoiceButtonHandler first = _available[0];
        Panel.FocusObject = first.Button.gameObject;
        EventUtils.Select(first.Button.gameObject);
    }

    /// <summary>
    /// The button is stored as pending, and TryAnnounce may return early. A later text-ready
    /// callback can then retry, because HandleTextReady calls TryAnnounce whenever a selection is
    /// pending.
    /// </summary>
    internal void Announce(ChoiceButtonHandler button)
    {
        if (!_ready || !IsVisible || !_owner.CanRead(Panel) || !button.IsAvailable) return;
        if (_available.IndexOf(button) < 0) return;
        _pendingSelection = button;
        TryAnnounce();
    }

    /// <summary>
    /// With nothing pending, a button whose text became ready while already selected starts the
    /// opening announcement, as long as it has not been made yet.
    /// </summary>
    internal void HandleTextReady(ChoiceButtonHandler button)
    {
        if (!_connected) return;
        if (_pendingSelection != null) { TryAnnounce(); return; }
        if (!_openingAnnounced && button.IsAvailable && EventUtils.Selected == button.Button.gameObject) Announce(button);
    }

    internal void HandleTextGenerated(UnityEngine.Object source)
    {
        if (!_connected) return;
        foreach (ChoiceButtonHandler button in _buttons) if (button != null) button.HandleTextGenerated(source);
    }

    /// <summary>
    /// Positions are logged 1-based, so 0 means not found. next is the available index of the
    /// source's selectOnDown target.
    /// </summary>
    internal void LogNavigation(string reason, Selectable source)
    {
        if (!_connected || !IsVisible) return;
        GameObject selected = EventUtils.Selected;
        int current = _available.FindIndex(delegate(ChoiceButtonHandler button){return button.Button.gameObject == selected;});
        Navigation navigation = source == null ? new Navigation() : source.navigation;
        int next = _available.FindIndex(delegate(ChoiceButtonHandler button){return button.Button == navigation.selectOnDown;});
        Main.Log.LogInfo("[CHOICE_MOVE] event=" + reason + " selected=" + (current + 1) + " available=" + _available.Count +
            " sourceMode=" + navigation.mode + " next=" + (next + 1) + " processInput=" + _owner.Input.ProcessInput +
            " eventSystem=" + (EventSystem.current != null));
    }

    private void TryAnnounce()
    {
        ChoiceButtonHandler button = _pendingSelection;
        if (!_presentationReady || !_ready || !IsVisible || button == null || !button.IsAvailable || !_owner.CanRead(Panel) ||
            EventUtils.Selected != button.Button.gameObject) return;
        // Until the opening announcement has been made, every available button must have its text
        // ready before anything is spoken.
        if (!_openingAnnounced)
            foreach (ChoiceButtonHandler available in _available)
                if (!available.IsTextReady) return;
        if (!button.IsTextReady) { DebugLogger.Write("Choice summary awaits its original TMP text-generated event."); return; }
        int index = _available.IndexOf(button);
        if (index < 0) return;
        string text = button.ReadText();
        // The pending selection is cleared and the sequence counter advances only after all checks
        // pass and the text has been read.
        _pendingSelection = null;
        _announcementSequence++;
        Panel.FocusObject = button.Button.gameObject;
        Main.Log.LogInfo("[CHOICE_SELECT] object='" + button.Button.gameObject.name + "' index=" + (index + 1) + " total=" + _available.Count);
        // The first announcement after a show uses story_choice_open with the count and the text.
        // Later ones speak only the text.
        if (!_openingAnnounced)
        {
            _openingAnnounced = true;
            Main.Log.LogInfo("[CHOICE_OPEN] total=" + _available.Count);
            ScreenReader.Say(Loc.Get("story_choice_open", _available.Count, text));
        }
        else ScreenReader.Say(Loc.Get("story_text", text));
    }

    /// <summary>
    /// _connected is cleared first, so callbacks that arrive during teardown return early. Handlers
    /// are destroyed and the panel's saved focus mode and focus object are restored.
    /// </summary>
    internal void Disconnect()
    {
        _connected = false; _pendingSelection = null; ReleaseInput();
        foreach (ChoiceButtonHandler button in _buttons)
            if (button != null) { button.Disconnect(); UnityEngine.Object.Destroy(button); }
        _buttons.Clear(); _available.Clear();
        if (Panel != null) { Panel.FocusModeType = _originalFocusMode; Panel.FocusObject = _originalFocus; }
    }

    /// <summary>
    /// Clearing _ready empties the available list on the next Refresh. The blocker is removed only
    /// if one was attached, so repeated calls do nothing extra.
    /// </summary>
    internal void ReleaseInput()
    {
        _ready = false;
        if (_input != null) _input.RemoveBlockingUI(Panel);
        _input = null;
    }

    private readonly StoryHandler _owner;
    private readonly ScriptableUIBehaviour.FocusMode _originalFocusMode;
    private readonly GameObject _originalFocus;
    private IInputManager _input;
    /// <summary>
    /// All live handlers in choice order; _available is the subset that can currently be navigated.
    /// </summary>
    private readonly List<ChoiceButtonHandler> _buttons = new List<ChoiceButtonHandler>();
    private readonly List<ChoiceButtonHandler> _available = new List<ChoiceButtonHandler>();
    /// <summary>
    /// _connected starts true and only Disconnect clears it; _ready is set by ConnectInput and
    /// cleared by ReleaseInput.
    /// </summary>
    private bool _connected = true; private bool _ready; private long _announcementSequence;
    private long _visibilityRevision; private bool _presentationReady;
    /// <summary>
    /// _pendingSelection holds a button waiting to be spoken until TryAnnounce's conditions are all
    /// met.
    /// </summary>
    private bool _openingAnnounced; private ChoiceButtonHandler _pendingSelection;
}
