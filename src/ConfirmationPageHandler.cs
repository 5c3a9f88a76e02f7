/*
 * Makes a confirmation panel readable by a screen reader. It attaches a handler to each of its
 * three buttons, links the available ones with wrap-around navigation, picks a default button when
 * the panel shows, and gives selection back to the earlier control when it hides. Show and hide
 * are split in two calls: BeginVisibility returns a new revision and CompleteVisibility acts only
 * if that revision is still the latest. Speech that finds TMP text still regenerating is held in
 * _pending, and TextGenerated retries it when the question or close label is rebuilt. Disconnect
 * removes the handlers and restores the panel's own focus settings.
 */
using System;
using System.Collections.Generic;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel
{
    // Builds one spoken notification from the dialog's parsed question text and its control labels.
    internal sealed class ConfirmationPageHandler
    {
        /// <summary>
        /// Prefix shared by the question and button lookups, relative to the panel's transform.
        /// </summary>
        private const string _dialoguePath = "Content/DialoguePanel/";
        private readonly ConfirmationHandler _owner;
        private readonly List<ConfirmationControlHandler> _controls = new List<ConfirmationControlHandler>();
        private readonly List<ConfirmationControlHandler> _available = new List<ConfirmationControlHandler>();
        /// <summary>
        /// These two are captured before Bind overwrites them, so that Disconnect can restore the
        /// panel's own focus target and mode.
        /// </summary>
        private readonly GameObject _originalFocus;
        private readonly ScriptableUIBehaviour.FocusMode _originalFocusMode;
        private Image _background;
        private Sprite _sourceBackground;
        private TMP_Text _message;
        private TMP_Text _closeLabel;
        /// <summary>
        /// _pending is the control whose announcement waits for text regeneration. It is cleared on
        /// message, visibility or selection changes.
        /// </summary>
        private ConfirmationControlHandler _cancel, _close, _pending;
        private Selectable _returnControl;
        private CustomUI _returnPage;
        /// <summary>
        /// Incremented by BeginVisibility, Disable and Disconnect. CompleteVisibility compares
        /// against it to drop completions from transitions that were overtaken.
        /// </summary>
        private long _revision;
        /// <summary>
        /// _needsPrompt means the next announcement must start with the question text.
        /// MessageChanged and InitializeVisible set it, and it is cleared after speaking or on
        /// hide.
        /// </summary>
        private bool _connected = true, _ready, _bound, _needsPrompt;

        internal ConfirmationPanel Panel { get; }

        internal ConfirmationPageHandler(ConfirmationHandler owner, ConfirmationPanel panel)
        {
            _owner = owner; Panel = panel;
            _originalFocus = panel.FocusObject; _originalFocusMode = panel.FocusModeType;
        }

        /// <summary>
        /// Any failed lookup logs an error and leaves _bound false. Every later navigation, focus
        /// and speech path then does nothing.
        /// </summary>
        internal void Bind()
        {
            Transform content = Panel.transform.Find("Content");
            Transform message = Panel.transform.Find(_dialoguePath + "MessageText");
            Transform close = Panel.transform.Find(_dialoguePath + "ButtonsPanel/CloseButton/Text");
            if (content == null || message == null || close == null)
            {
                DebugLogger.Error("confirmation_paths_missing", "Inspected confirmation content/question/close text paths are unavailable.");
                return;
            }
            _background = content.GetComponent<Image>();
            _message = message.GetComponent<TMP_Text>();
            _closeLabel = close.GetComponent<TMP_Text>();
            // The background must be the known sprite, because the confirm and cancel buttons are
            // read from fixed keys rather than from visible text.
            if (_background == null || _background.sprite == null || _background.sprite.name != "erxuan beijing" || _message == null || _closeLabel == null)
            {
                DebugLogger.Error("confirmation_components_invalid", "Confirmation image or actual TMP components do not match inspected evidence.");
                return;
            }
            _sourceBackground = _background.sprite;
            // Confirm and cancel get localization keys, while close passes null and is read from
            // its TMP label.
            BindButton("ConfirmButton", "image_confirmation_confirm");
            _cancel = BindButton("CancelButton", "image_confirmation_cancel");
            _close = BindButton("CloseButton", null);
            // The page is bound only if all three buttons resolved. A missing button returns null,
            // which leaves the count below three.
            _bound = _controls.Count == 3;
            if (!_bound) return;
            Panel.FocusObject = _cancel.Button.gameObject;
            Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Visibility;
            Main.Log.LogInfo("[CONFIRMATION_BIND] object='" + Panel.gameObject.name + "' controls=3 question=TMP default=cancel");
        }

        private ConfirmationControlHandler BindButton(string name, string key)
        {
            Transform source = Panel.transform.Find(_dialoguePath + "ButtonsPanel/" + name);
            if (source == null || source.GetComponent<Button>() == null)
            {
                DebugLogger.Error("confirmation_button_missing", "Inspected original confirmation button is unavailable: " + name);
                return null;
            }
            ConfirmationControlHandler control = source.gameObject.AddComponent<ConfirmationControlHandler>();
            control.Configure(this, source.GetComponent<Button>(), key);
            _controls.Add(control);
            return control;
        }

        /// <summary>
        /// Forces the next announcement to include the new question and drops any held speech.
        /// Focus defaults to close when its button object is active, and to cancel otherwise.
        /// </summary>
        internal void MessageChanged()
        {
            _needsPrompt = true; _pending = null;
            if (!_bound) return;
            Panel.FocusObject = _close.Button.gameObject.activeSelf ? _close.Button.gameObject : _cancel.Button.gameObject;
            Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Visibility;
        }

        /// <summary>
        /// Called when a show or hide starts. The returned revision must be passed back to
        /// CompleteVisibility.
        /// </summary>
        internal long BeginVisibility(bool visible)
        {
            // The prior selection and its enclosing CustomUI are saved only on a hidden-to-visible
            // change, so ReturnFocus can restore them.
            if (visible && !Panel.Visible)
            {
                GameObject selected = EventUtils.Selected;
                _returnControl = selected == null ? null : selected.GetComponent<Selectable>();
                _returnPage = selected == null ? null : selected.GetComponentInParent<CustomUI>(true);
            }
            // Reading stays off until the transition completes. Hiding also cancels the pending
            // question prompt.
            _ready = false; _pending = null; if (!visible) _needsPrompt = false;
            return ++_revision;
        }

        internal void CompleteVisibility(bool visible, long revision)
        {
            // Example: a show returns revision 5, then a hide returns 6. The late completion for 5
            // no longer matches, so it is ignored.
            if (!_connected || revision != _revision || Panel == null || Panel.Visible != visible) return;
            _ready = visible;
            if (visible) Focus("VISIBILITY_COMPLETE", true);
            else ReturnFocus();
        }

        /// <summary>
        /// Covers a panel that is already visible when attached, for which no transition will
        /// report completion.
        /// </summary>
        internal void InitializeVisible()
        {
            if (!Panel.Visible) return;
            _ready = true; _needsPrompt = true; Focus("INITIAL", true);
        }

        /// <summary>
        /// All of these must hold before focus changes or speech, including the owner's own
        /// readability check for this panel.
        /// </summary>
        private bool CanRead => _connected && _bound && _ready && Panel != null && Panel.Visible && Panel.isActiveAndEnabled && _owner.CanRead(Panel);

        internal void RefreshNavigation(string reason)
        {
            if (!_connected || !_bound) return;
            _available.Clear();
            foreach (ConfirmationControlHandler control in _controls) if (control.IsAvailable) _available.Add(control);
            foreach (ConfirmationControlHandler control in _controls)
            {
                int i = _available.IndexOf(control);
                // With three available controls, control 0 gets previous (0+3-1)%3 = 2 and next 1,
                // so movement wraps around. Unavailable controls get null links.
                Selectable previous = i < 0 ? null : _available[(i + _available.Count - 1) % _available.Count].Button;
                Selectable next = i < 0 ? null : _available[(i + 1) % _available.Count].Button;
                Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = previous, selectOnLeft = previous, selectOnDown = next, selectOnRight = next };
                control.SetNavigation(navigation);
            }
            DebugLogger.Write("Confirmation native links refreshed: " + reason + " available=" + _available.Count);
        }

        /// <summary>
        /// If no available control is selected, this only selects a default. Otherwise it
        /// re-announces the current control, but only while a question prompt or held speech is
        /// outstanding.
        /// </summary>
        internal void Focus(string reason, bool announceCurrent)
        {
            RefreshNavigation(reason);
            if (!CanRead || _available.Count == 0) return;
            if (EventSystem.current == null)
            {
                DebugLogger.Error("confirmation_event_system_missing", "Original EventSystem is unavailable during dialog focus.");
                return;
            }
            ConfirmationControlHandler current = _available.Find(control => control.Button.gameObject == EventUtils.Selected);
            if (current == null)
            {
                // Default preference is cancel, then close, then the first available control.
                EventUtils.Select((_available.Contains(_cancel) ? _cancel : _available.Contains(_close) ? _close : _available[0]).Button.gameObject);
                return;
            }
            if (announceCurrent && (_needsPrompt || _pending != null)) Announce(current);
        }

        internal void Selected(ConfirmationControlHandler control)
        {
            RefreshNavigation("SELECT");
            if (CanRead && control.IsAvailable) Announce(control);
        }

        private void Announce(ConfirmationControlHandler control)
        {
            if (!CanRead || !control.IsAvailable) return;
            if (_message == null || _closeLabel == null)
            {
                DebugLogger.Error("confirmation_text_destroyed", "Original bound confirmation TMP components are unavailable.");
                return;
            }
            _pending = control;
            // While the question is still regenerating, the control stays in _pending so that
            // TextGenerated can retry it.
            if (_needsPrompt && _message.havePropertiesChanged) return;
            string action;
            if (control.AlternativeKey != null)
            {
                // Fixed keys are valid only while the background is still the sprite verified in
                // Bind. Otherwise the speech is dropped.
                if (_background == null || _background.sprite != _sourceBackground)
                {
                    _pending = null;
                    DebugLogger.Error("confirmation_image_changed", "Original image-only confirmation labels changed to an unverified image.");
                    return;
                }
                action = Loc.Get(control.AlternativeKey);
            }
            else
            {
                if (!_closeLabel.isActiveAndEnabled) { _pending = null; DebugLogger.Error("confirmation_close_label_hidden", "Actual notification close label is unavailable."); return; }
                // The close label is mid-regeneration, so _pending is kept for a retry.
                if (_closeLabel.havePropertiesChanged) return;
                action = _closeLabel.GetParsedText();
                if (string.IsNullOrWhiteSpace(action)) { _pending = null; DebugLogger.Error("confirmation_close_label_empty", "Ready actual notification close label has no parsed text."); return; }
            }
            // The action text is wrapped by the settings_button string. When a prompt is due, that
            // result becomes the second argument of confirmation_open, after the question.
            string speech = Loc.Get("settings_button", action);
            if (_needsPrompt)
            {
                string prompt = _message.GetParsedText();
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    _pending = null;
                    DebugLogger.Error("confirmation_prompt_empty", "Ready original confirmation question has no parsed text.");
                    return;
                }
                speech = Loc.Get("confirmation_open", prompt, speech);
            }
            // Both flags are cleared only once speech happens, so the question is read once per
            // message.
            _pending = null; _needsPrompt = false; ScreenReader.Say(speech);
            Main.Log.LogInfo("[CONFIRMATION_SELECT] object='" + control.Button.gameObject.name + "' speech='" + speech.Replace("\r", " ").Replace("\n", " ") + "'");
        }

        /// <summary>
        /// Retries held speech only for the question or close label. If selection moved off the
        /// held control or reading stopped, the held control is discarded instead.
        /// </summary>
        internal void TextGenerated(UnityEngine.Object source)
        {
            if (_pending == null || (source != _message && source != _closeLabel)) return;
            if (EventUtils.Selected != _pending.Button.gameObject || !CanRead) { _pending = null; return; }
            Announce(_pending);
        }

        private void ReturnFocus()
        {
            // Selection goes back only if the saved control and its page are still visible,
            // interactable and readable.
            if (_returnControl == null || _returnPage == null || !_returnPage.Visible || !_returnControl.isActiveAndEnabled || !_returnControl.IsInteractable() || !_owner.CanRead(_returnPage)) return;
            if (EventSystem.current == null)
            {
                DebugLogger.Error("confirmation_return_event_system_missing", "Original EventSystem is unavailable during dialog return.");
                return;
            }
            GameObject selected = EventUtils.Selected;
            // Selection that has moved outside this panel is left alone. Selection on this panel,
            // or none at all, is replaced.
            if (selected != null && selected != _returnControl.gameObject && selected.GetComponentInParent<ConfirmationPanel>(true) != Panel) return;
            if (selected != _returnControl.gameObject) EventUtils.Select(_returnControl.gameObject);
        }

        internal void Disable()
        {
            // Bumping the revision makes any in-flight CompleteVisibility ignored.
            _ready = false; _pending = null; _revision++;
        }

        internal void Disconnect()
        {
            _connected = false; _pending = null; _revision++;
            // Each handler is disconnected before its component is destroyed.
            foreach (ConfirmationControlHandler control in _controls) { control.Disconnect(); UnityEngine.Object.Destroy(control); }
            _controls.Clear(); _available.Clear();
            if (Panel != null) { Panel.FocusObject = _originalFocus; Panel.FocusModeType = _originalFocusMode; }
        }
    }
}
