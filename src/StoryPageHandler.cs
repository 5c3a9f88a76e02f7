/*
 * Binds the story printer panel's dialogue and name texts and its control buttons, found by fixed
 * child paths, and speaks them through ScreenReader.Say. Bind must run first: it fills the text
 * fields and the _controls list that ReadDialogue, Browse, Click and Announce read. _browsed holds
 * the current control across Browse, Click and the state-change callbacks. Disconnect marks the
 * handler unusable, removes the toggle listeners and empties the list; after that IsVisible is
 * false, so reads stop.
 */
using System;
using System.Collections.Generic;
using LL.Naninovel.Printers;
using TMPro;
using Naninovel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

internal sealed class StoryPageHandler
{
    /// <summary>
    /// Prefix joined to every lookup path, so all controls and texts are searched below the printer
    /// node.
    /// </summary>
    private const string _printerPath = "Content/PrinterPanel/Printer/";
    internal LL_RevealableTextPrinterPanel Panel { get; }
    private readonly StoryHandler _owner;
    private readonly List<ControlBinding> _controls = new();
    private TMP_Text? _dialogue;
    private TMP_Text? _author;
    private Transform? _authorPanel;
    private ControlBinding? _browsed;
    /// <summary>
    /// Starts true and is cleared only by Disconnect; IsVisible checks it so a detached handler
    /// stops reading.
    /// </summary>
    private bool _connected = true;

    internal StoryPageHandler(StoryHandler owner, LL_RevealableTextPrinterPanel panel)
    {
        _owner = owner;
        Panel = panel;
    }

    internal void Bind()
    {
        var dialogueTransform = Panel.transform.Find(_printerPath + "TextPanel/DialogueText");
        _authorPanel = Panel.transform.Find(_printerPath + "AuthorNamePanel");
        var authorText = Panel.transform.Find(_printerPath + "AuthorNamePanel/AuthorNameText");
        // If any text node is missing, Bind returns before binding controls, so the control list
        // stays empty.
        if (dialogueTransform == null || _authorPanel == null || authorText == null)
        {
            DebugLogger.Error("story_text_missing", "Verified dialogue/name component paths are unavailable.");
            return;
        }
        _dialogue = dialogueTransform.GetComponent<TMP_Text>();
        _author = authorText.GetComponent<TMP_Text>();
        if (_dialogue == null || _author == null)
        {
            DebugLogger.Error("story_text_invalid", "Verified dialogue/name objects lack their original TMP components.");
            return;
        }

        // A control whose path, components or sprite fail a check is logged and skipped, so fewer
        // than eleven controls may end up bound. The third argument is a second accepted sprite
        // name, and null means only the first is accepted.
        BindControl("ControlPanel/Buttons/QuickSaveButton", "Kuaisucundang moren", null, "image_story_quick_save");
        BindControl("ControlPanel/Buttons/QuickLoadButton", "Kuaisududang moren", null, "image_story_quick_load");
        BindControl("ControlPanel/Buttons/SaveButton", "Cundang moren", null, "image_story_save");
        BindControl("ControlPanel/Buttons/LoadButton", "Dudang moren", null, "image_story_load");
        BindControl("ControlPanel/Buttons (1)/AutoPlayButton", "Zidong moren", "Zidong jinxing", "image_story_auto");
        BindControl("ControlPanel/Buttons (1)/SkipButton", "Kuaijin moren", "Kuaijin jinxing", "image_story_skip");
        BindControl("ControlPanel/Buttons (1)/LogButton", "Lishiwenben moren", null, "image_story_history");
        BindControl("ControlPanel/Buttons (1)/SettingsButton", "Shezhi moren", null, "image_title_settings");
        BindControl("ControlPanel/HideButton", "Guanbi moren", null, "image_story_hide");
        BindControl("VoiceButton", "Yuyinchongbo moren", null, "image_story_replay");
        BindControl("VoiceCollectToggle", "Shengyinshoucang moren", "Shengyinshoucang dianji", "image_title_voice");
        Main.Log.LogInfo($"[STORY_BIND] object='{Panel.gameObject.name}' controls={_controls.Count} text=TMP");
    }

    private void BindControl(string path, string normal, string? active, string key)
    {
        var transform = Panel.transform.Find(_printerPath + path);
        if (transform == null)
        {
            DebugLogger.Error("story_control_missing", $"Verified story control path is unavailable: {path}");
            return;
        }
        var control = transform.GetComponent<Selectable>();
        var image = transform.GetComponent<Image>();
        // Only a Button or Toggle that also has an Image is accepted; any other Selectable is
        // rejected.
        if (control == null || image == null || control is not Button && control is not Toggle)
        {
            DebugLogger.Error("story_control_invalid", $"Story control lacks its original Button/Toggle or Image: {path}");
            return;
        }
        var binding = new ControlBinding(control, image, normal, active, key);
        if (!binding.HasVerifiedImage)
        {
            DebugLogger.Error("story_image_unverified", $"Story control normal sprite does not match inspected evidence: {path}");
            return;
        }
        _controls.Add(binding);
        // Every bound Toggle gets the same listener, which Disconnect later removes.
        if (control is Toggle toggle)
            toggle.onValueChanged.AddListener(HandleFavoriteChanged);
    }

    internal bool IsVisible => _connected && Panel != null && Panel.Visible && Panel.isActiveAndEnabled;

    internal void ReadDialogue(string reason)
    {
        if (!IsVisible || !_owner.CanRead(Panel)) return;
        if (_dialogue == null || _author == null || _authorPanel == null)
        {
            DebugLogger.Error("story_text_unavailable", "Live story text binding is unavailable.");
            return;
        }
        // The mesh is refreshed before GetParsedText so the parsed text, which has its rich-text
        // tags removed, matches the current contents.
        _dialogue.ForceMeshUpdate();
        var text = _dialogue.GetParsedText();
        if (string.IsNullOrWhiteSpace(text)) return;
        var author = string.Empty;
        // The name is read only when both its panel and its text are active in the hierarchy;
        // otherwise it stays empty and the unnamed phrasing is used.
        if (_authorPanel.gameObject.activeInHierarchy && _author.gameObject.activeInHierarchy)
        {
            _author.ForceMeshUpdate();
            author = _author.GetParsedText();
        }
        Main.Log.LogInfo($"[STORY_TEXT] event={reason} object='{Panel.gameObject.name}' characters={text.Length} named={!string.IsNullOrWhiteSpace(author)}");
        ScreenReader.Say(string.IsNullOrWhiteSpace(author) ? Loc.Get("story_text", text) : Loc.Get("story_named_text", author, text));
    }

    internal void Browse(int direction)
    {
        // With nothing browsed, start sits just outside the list so the first step lands on an
        // end: with 4 controls, direction +1 gives start -1 and index (-1+1+4)%4 = 0, while
        // direction -1 gives start 0 and index (0-1+4)%4 = 3.
        var start = _browsed is null ? direction > 0 ? -1 : 0 : _controls.IndexOf(_browsed);
        // Tries each control at most once, wrapping around and skipping unavailable ones; with an
        // empty list the loop does not run.
        for (var offset = 1; offset <= _controls.Count; offset++)
        {
            // Adding Count keeps the sum non-negative for a step of +1 or -1 before the modulo.
            var index = (start + direction * offset + _controls.Count) % _controls.Count;
            var control = _controls[index];
            if (!control.IsAvailable) continue;
            _browsed = control;
            Announce(control);
            return;
        }
        // The selection is cleared when no control is available, so Click asks the user to choose
        // one.
        _browsed = null;
        ScreenReader.Say(Loc.Get("story_no_control"));
    }

    internal void Click()
    {
        if (_browsed is null || !_browsed.IsAvailable)
        {
            ScreenReader.Say(Loc.Get("story_choose_control"));
            return;
        }
        // The sprite is checked again, since it may have changed since Browse.
        if (!_browsed.HasVerifiedImage)
        {
            DebugLogger.Error("story_image_changed", "Browsed story control sprite changed to an unverified image.");
            return;
        }
        if (EventSystem.current == null)
        {
            DebugLogger.Error("story_event_system_missing", "The original EventSystem is unavailable for pointer dispatch.");
            return;
        }
        Main.Log.LogInfo($"[STORY_CLICK] object='{_browsed.Control.gameObject.name}' handler=pointerClick");
        // The left button is set because Button and Toggle click handlers react only to
        // left-button clicks.
        var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        // Execute returns false when the object has no pointer-click handler, and that case is
        // logged.
        if (!ExecuteEvents.Execute(_browsed.Control.gameObject, data, ExecuteEvents.pointerClickHandler))
            DebugLogger.Error("story_click_handler_missing", "The original control has no active pointerClick handler.");
    }

    private void Announce(ControlBinding control)
    {
        if (!control.HasVerifiedImage)
        {
            DebugLogger.Error("story_image_changed", $"Story control sprite changed to an unverified image: {control.Control.gameObject.name}");
            return;
        }
        var label = Loc.Get(control.Key);
        bool? state = null;
        // Auto-play and skip report their state from the player, other toggles from isOn, and
        // plain buttons report no state.
        if (control.Key == "image_story_auto")
            state = _owner.Player.AutoPlayActive;
        else if (control.Key == "image_story_skip")
            state = _owner.Player.SkipActive;
        else if (control.Control is Toggle toggle)
            state = toggle.isOn;
        if (state.HasValue) label = Loc.Get("story_control_state", label, Loc.Get(state.Value ? "story_state_on" : "story_state_off"));
        Main.Log.LogInfo($"[STORY_CONTROL] object='{control.Control.gameObject.name}' key={control.Key}");
        ScreenReader.Say(Loc.Get("settings_button", label));
    }

    internal void HandlePlayerState(string key)
    {
        // Re-announces only when the state change belongs to the browsed control and the owner
        // allows control use now.
        if (_browsed is not null && _browsed.Key == key && _browsed.IsAvailable && _owner.CanUseControls(this)) Announce(_browsed);
    }

    private void HandleFavoriteChanged(bool value)
    {
        // Runs for any bound toggle's change but re-announces the browsed control, and only if
        // that control is a Toggle.
        if (_browsed?.Control is Toggle && _browsed.IsAvailable && _owner.CanUseControls(this)) Announce(_browsed);
    }

    internal void Disconnect()
    {
        _connected = false;
        foreach (var control in _controls)
        {
            // Destroyed controls compare equal to null in Unity and are skipped; their listeners
            // cannot be removed.
            if (control.Control == null) continue;
            if (control.Control is Toggle toggle) toggle.onValueChanged.RemoveListener(HandleFavoriteChanged);
        }
        _controls.Clear();
        _browsed = null;
    }

    private sealed class ControlBinding
    {
        internal readonly Selectable Control;
        internal readonly Image Image;
        internal readonly string Key;
        private readonly string _normal;
        private readonly string? _active;
        internal ControlBinding(Selectable control, Image image, string normal, string? active, string key)
        {
            Control = control;
            Image = image;
            _normal = normal;
            _active = active;
            Key = key;
        }
        internal bool IsAvailable => Control != null && Control.isActiveAndEnabled && Control.IsInteractable();
        /// <summary>
        /// A sprite passes when its name equals the normal name, or the active name when one is
        /// set.
        /// </summary>
        internal bool HasVerifiedImage => Image != null && Image.sprite != null && (Image.sprite.name == _normal || (_active != null && Image.sprite.name == _active));
    }
}
