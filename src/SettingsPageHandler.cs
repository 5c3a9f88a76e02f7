/*
 * Adds screen-reader support to one settings menu. Bind checks each expected control and label
 * image, attaches a handler component to each control, and keeps explicit navigation and focus in
 * step with the menu. Visibility changes come in as a BeginVisibility call followed by
 * CompleteVisibility, and a revision counter ties the two together so stale completions are
 * dropped. While the shortcut panel is open, only its back button can be selected; when it is
 * closed, every other bound control can be. Disconnect destroys the handlers and restores the
 * menu's own focus settings.
 */
using System;
using System.Collections.Generic;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LL.Behaviors;
using LL.Naninovel.UIs;

namespace AlvaVel
{
    sealed class SettingsPageHandler
    {
        /// <summary>
        /// Consulted by IsActive and ReturnFocus to check whether a given page is the one currently
        /// active.
        /// </summary>
        readonly SettingsMenuHandler _owner;
        readonly LL_GameSettingsMenu _menu;
        readonly List<SettingsControlHandler> _controls = new List<SettingsControlHandler>();
        readonly SettingsNavigationHandler _navigationHandler = new SettingsNavigationHandler();
        /// <summary>
        /// Captured in the constructor, before Bind overwrites the menu's focus settings, so that
        /// Disconnect can put them back.
        /// </summary>
        readonly GameObject _originalFocus;
        readonly ScriptableUIBehaviour.FocusMode _originalFocusMode;
        /// <summary>
        /// The fullscreen toggle, used as the last fallback focus target when neither the current
        /// selection nor the menu's FocusObject can be selected.
        /// </summary>
        SettingsControlHandler _initialControl;
        SettingsControlHandler _shortcutButton;
        SettingsControlHandler _shortcutBack;
        GameObject _shortcutPanel;
        Image _shortcutImage;
        /// <summary>
        /// The sprite seen at bind time; Announce compares the image's current sprite against it to
        /// detect a swapped shortcut image.
        /// </summary>
        Sprite _shortcutSprite;
        ShortcutPanelController _shortcutController;
        LL_SettingReseter _reseter;
        /// <summary>
        /// Captured when the menu goes from hidden to shown, so that hiding can return selection to
        /// where it was.
        /// </summary>
        Selectable _returnControl;
        CustomUI _returnPage;
        /// <summary>
        /// Cleared by Disconnect; most entry points return early once it is false.
        /// </summary>
        bool _connected = true;
        /// <summary>
        /// Bumped by each BeginVisibility call. For example, show (revision 1) and then hide
        /// (revision 2) means a late completion carrying revision 1 is ignored.
        /// </summary>
        long _visibilityRevision;
        /// <summary>
        /// Counts announcements. If one happens between BeginVisibility and CompleteVisibility, the
        /// show-complete focus does not announce the current control again.
        /// </summary>
        long _announcementSequence;
        /// <summary>
        /// Keeps RefreshNavigation from running on a partly bound page.
        /// </summary>
        bool _bindingComplete;

        internal SettingsPageHandler(SettingsMenuHandler owner, LL_GameSettingsMenu menu)
        {
            _owner = owner;
            _menu = menu;
            _originalFocus = menu.FocusObject;
            _originalFocusMode = menu.FocusModeType;
        }

        internal void Bind()
        {
            // All toggles and sliders use this background image as their label. If it fails
            // verification, Bind stops here and _bindingComplete stays false.
            var background = VerifiedImage("Background", "beijing");
            if (background == null) return;
            // Only this handler is kept, because it becomes the default focus target.
            _initialControl = BindControl<Toggle>("Viewport/Content/WindowPanel/ToggleGroup/FullScreen", "image_settings_fullscreen", background);
            BindControl<Toggle>("Viewport/Content/WindowPanel/ToggleGroup/Window", "image_settings_window", background);
            BindControl<Toggle>("Viewport/Content/SkipModePanel/ToggleGroup/SkipEverything", "image_settings_skip_all", background);
            BindControl<Toggle>("Viewport/Content/SkipModePanel/ToggleGroup/SkipReadOnly", "image_settings_skip_read", background);
            BindControl<Slider>("Viewport/Content/BgmVolumePanel_1/SettingsSlider", "image_settings_music", background);
            BindControl<Slider>("Viewport/Content/SfxVolumePanel/SettingsSlider", "image_settings_sfx", background);
            BindControl<Slider>("Viewport/Content/VoiceVolumePanel/SettingsSlider", "image_settings_voice", background);
            BindControl<Slider>("Viewport/Content/MessageSpeedPanel/SettingsSlider", "image_settings_message_speed", background);
            BindControl<Slider>("Viewport/Content/AutoDelayPanel/SettingsSlider", "image_settings_auto_speed", background);
            // Buttons are verified against their own sprite, and that image becomes their label.
            BindButton("ResetAll", "chongzhishezhi moren", "image_settings_reset");
            _shortcutButton = BindButton("ShortCut", "sys_bo_shortcut_normal", "image_settings_shortcuts");
            BindButton("FavoriteVoiceButton", "yuyinjianshang moren", "image_title_voice");
            BindButton("ReturnTitleButton", "huidaobiaoti moren", "image_settings_title");
            BindButton("ReturnButton", "fanhui moren", "image_title_back");
            // If the panel is missing, _shortcutPanel stays null, so IsShortcutOpen is always
            // false and HandleShortcut rejects every panel.
            Transform panel = _menu.transform.Find("ShortcutPanel");
            if (panel == null)
                DebugLogger.Error("settings_shortcut_panel_missing", "Verified settings ShortcutPanel is unavailable.");
            else _shortcutPanel = panel.gameObject;
            _shortcutImage = VerifiedImage("ShortcutPanel/ShortcutImage", "xuanfujianpan");
            if (_shortcutImage != null) _shortcutSprite = _shortcutImage.sprite;
            // Passing true skips explicit navigation, and CanSelect then allows this button only
            // while the panel is open.
            _shortcutBack = BindButton("ShortcutPanel/ShortcutBack", "fanhui moren", "image_title_back", true);
            if (_shortcutBack != null) _shortcutBack.SetNavigationMode(Navigation.Mode.None);
            _shortcutController = _menu.GetComponent<ShortcutPanelController>();
            _reseter = _menu.GetComponent<LL_SettingReseter>();
            // Missing components are logged but binding continues. HandleShortcut and HandleReset
            // compare incoming instances against these fields, so a null field never matches a
            // real caller.
            if (_shortcutController == null || _reseter == null)
                DebugLogger.Error("settings_controller_missing", "Settings lacks its inspected shortcut or reset component.");
            // Points the menu's own focus setting at the fullscreen toggle, so the menu starts
            // there.
            if (_initialControl != null)
            {
                _menu.FocusObject = _initialControl.Control.gameObject;
                _menu.FocusModeType = ScriptableUIBehaviour.FocusMode.Visibility;
            }
            // Set before the refresh; otherwise RefreshNavigation would return without doing
            // anything.
            _bindingComplete = true;
            RefreshNavigation("BIND");
            Main.Log.LogInfo($"[SETTINGS_BIND] object='{_menu.gameObject.name}' controls={_controls.Count}");
        }

        /// <summary>
        /// Returns the Image only when the path exists and its sprite name exactly matches
        /// spriteName. Otherwise it logs and returns null, and callers treat null as "skip this
        /// control".
        /// </summary>
        Image VerifiedImage(string path, string spriteName)
        {
            Transform label = _menu.transform.Find(path);
            if (label == null)
            {
                DebugLogger.Error("settings_image_missing", "Verified settings image path is unavailable: " + path);
                return null;
            }
            Image image = label.GetComponent<Image>();
            if (image == null || image.sprite == null || image.sprite.name != spriteName)
            {
                DebugLogger.Error("settings_image_unverified", "Settings image does not match inspected sprite: " + path + " / expected='" + spriteName + "'");
                return null;
            }
            return image;
        }

        SettingsControlHandler BindButton(string path, string sprite, string key, bool shortcutBack = false)
        {
            Image image = VerifiedImage(path, sprite);
            return image == null ? null : BindControl<Button>(path, key, image, shortcutBack);
        }

        /// <summary>
        /// Adds a new handler component to the control's object. Disconnect later destroys it.
        /// </summary>
        SettingsControlHandler BindControl<T>(string path, string key, Image label, bool shortcutBack = false) where T : Selectable
        {
            Transform transform = _menu.transform.Find(path);
            if (transform == null)
            {
                DebugLogger.Error("settings_control_missing", "Verified settings control path is unavailable: " + path);
                return null;
            }
            T selectable = transform.GetComponent<T>();
            if (selectable == null)
            {
                DebugLogger.Error("settings_control_invalid", "Settings path lacks its inspected control type: " + path + " / " + typeof(T).Name);
                return null;
            }
            SettingsControlHandler control = transform.gameObject.AddComponent<SettingsControlHandler>();
            control.Configure(this, selectable, label, key, shortcutBack);
            // Regular controls get explicit navigation so the navigation handler can wire their
            // neighbours. The shortcut back button keeps its own mode.
            if (!shortcutBack)
                control.SetNavigationMode(Navigation.Mode.Explicit);
            _controls.Add(control);
            return control;
        }

        /// <summary>
        /// Every condition must hold, including the owner agreeing that this menu is the active
        /// page.
        /// </summary>
        bool IsActive => _connected && _menu != null && _menu.Visible && _menu.gameObject.activeInHierarchy && _owner.IsActive(_menu);
        bool IsShortcutOpen => _shortcutPanel != null && _shortcutPanel.activeInHierarchy;

        SettingsControlHandler FindControl(GameObject target)
        {
            foreach (SettingsControlHandler control in _controls)
                if (control != null && control.Control.gameObject == target) return control;
            return null;
        }

        /// <summary>
        /// A control must belong to the current layer. For example, with the panel open, the
        /// fullscreen toggle has IsShortcutBack false, which does not equal true, so it is
        /// rejected.
        /// </summary>
        bool CanSelect(SettingsControlHandler control)
        {
            return control != null && control.IsAvailable && control.IsShortcutBack == IsShortcutOpen;
        }

        internal void RefreshNavigation(string reason)
        {
            if (!_bindingComplete || !IsActive) return;
            _navigationHandler.Refresh(_controls, IsShortcutOpen, reason);
        }

        internal SettingsMenuHandler.VisibilityState BeginVisibility(bool visible)
        {
            // Captures the return target only on the hidden-to-shown transition, so a repeated
            // show call cannot overwrite it with a settings control.
            if (visible && !_menu.Visible)
            {
                GameObject selected = EventUtils.Selected;
                _returnControl = selected == null ? null : selected.GetComponent<Selectable>();
                _returnPage = selected == null ? null : selected.GetComponentInParent<CustomUI>(true);
            }
            return new SettingsMenuHandler.VisibilityState
            {
                Page = this,
                Revision = ++_visibilityRevision,
                AnnouncementSequence = _announcementSequence
            };
        }

        internal void CompleteVisibility(bool visible, SettingsMenuHandler.VisibilityState state)
        {
            // Drops the completion if the page is disconnected, a newer visibility request came
            // in, or visibility has already flipped back.
            if (!_connected || _menu == null || state.Revision != _visibilityRevision || _menu.Visible != visible) return;
            if (visible)
                Focus("SHOW_COMPLETE", state.AnnouncementSequence == _announcementSequence);
            else ReturnFocus();
        }

        internal void Focus(string reason, bool announceCurrent)
        {
            if (!IsActive) return;
            RefreshNavigation(reason);
            if (EventSystem.current == null)
            {
                DebugLogger.Error("settings_event_system_missing", "The game's EventSystem is unavailable for settings focus.");
                return;
            }
            SettingsControlHandler selected = FindControl(EventUtils.Selected);
            // A valid existing selection is kept; it is spoken only when the caller asks for that.
            if (CanSelect(selected))
            {
                if (announceCurrent) Announce(selected, "FOCUS");
                return;
            }
            // Fallback order: the shortcut back button while the panel is open, otherwise the
            // menu's FocusObject, and then the initial control.
            SettingsControlHandler target = IsShortcutOpen ? _shortcutBack : FindControl(_menu.FocusObject);
            if (!CanSelect(target)) target = _initialControl;
            if (!CanSelect(target))
            {
                DebugLogger.Error("settings_focus_target_missing", "Visible settings has no available verified focus target.");
                return;
            }
            // Stored so the next Focus call returns to this control.
            _menu.FocusObject = target.Control.gameObject;
            Main.Log.LogInfo($"[SETTINGS_FOCUS] event={reason} object='{target.Control.gameObject.name}'");
            EventUtils.Select(target.Control.gameObject);
        }

        void ReturnFocus()
        {
            if (EventSystem.current == null)
            {
                DebugLogger.Error("settings_event_system_missing", "The game's EventSystem is unavailable for settings return focus.");
                return;
            }
            GameObject selected = EventUtils.Selected;
            // Something outside settings already took the selection, so it is left alone.
            if (selected != null && FindControl(selected) == null) return;
            // Returns only if the captured control is still usable and its page is visible and
            // active. Otherwise, if a settings control still holds the selection, the selection is
            // cleared.
            if (_returnControl != null && _returnControl.isActiveAndEnabled && _returnControl.IsInteractable()
                && _returnPage != null && _returnPage.Visible && _owner.IsActive(_returnPage))
            {
                Main.Log.LogInfo($"[SETTINGS_RETURN] object='{_returnControl.gameObject.name}'");
                EventUtils.Select(_returnControl.gameObject);
            }
            else if (FindControl(selected) != null)
                EventUtils.Select(null);
            // Cleared in both cases so a stale target is not reused on the next hide.
            _returnControl = null;
            _returnPage = null;
        }

        internal void Announce(SettingsControlHandler control, string reason)
        {
            if (!IsActive || !CanSelect(control)) return;
            // Checks again that the label source has not been swapped since binding before
            // speaking.
            if (!control.HasVerifiedImage
                || (control.IsShortcutBack && (_shortcutImage == null || _shortcutImage.sprite != _shortcutSprite)))
            {
                DebugLogger.Error("settings_image_changed", "Settings label source changed after binding: " + control.Control.gameObject.name);
                return;
            }
            // Keeps the menu's focus target on the control being spoken, so later refocusing lands
            // here.
            _menu.FocusObject = control.Control.gameObject;
            string speech = control.GetAnnouncement();
            Main.Log.LogInfo($"[SETTINGS_{reason}] object='{control.Control.gameObject.name}' alternative='{control.AlternativeKey}' speech='{speech}'");
            // Incremented before speaking; CompleteVisibility compares this value to skip a
            // duplicate announcement.
            _announcementSequence++;
            ScreenReader.Say(speech);
        }

        internal void HandleShortcut(ShortcutPanelController controller, GameObject panel)
        {
            // Ignores events from any controller other than the one bound here.
            if (!_connected || controller != _shortcutController) return;
            if (panel == null || panel != _shortcutPanel)
            {
                DebugLogger.Error("settings_shortcut_panel_changed", "Shortcut controller no longer references the inspected settings panel.");
                return;
            }
            if (!IsActive) return;
            // When the panel has just closed, the back button is no longer selectable, so pointing
            // FocusObject at the shortcut button makes Focus land there.
            if (!IsShortcutOpen && _shortcutButton != null)
                _menu.FocusObject = _shortcutButton.Control.gameObject;
            Focus(IsShortcutOpen ? "SHORTCUT_SHOW" : "SHORTCUT_HIDE", false);
        }

        internal void HandleReset(LL_SettingReseter reseter)
        {
            // No reset announcement while the shortcut panel is open or the event came from
            // another resetter.
            if (reseter != _reseter || !IsActive || IsShortcutOpen) return;
            Main.Log.LogInfo("[SETTINGS_RESET] Original ResetAll completed.");
            ScreenReader.Say(Loc.Get("settings_reset_executed"));
        }

        internal void Disconnect()
        {
            // Cleared first so that callbacks arriving during teardown return early.
            _connected = false;
            foreach (var control in _controls)
            {
                if (control == null) continue;
                control.Disconnect();
                UnityEngine.Object.Destroy(control);
            }
            _controls.Clear();
            if (_menu != null)
            {
                _menu.FocusObject = _originalFocus;
                _menu.FocusModeType = _originalFocusMode;
            }
        }
    }
}
