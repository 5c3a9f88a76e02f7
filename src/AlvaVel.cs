/*
 * Connects the game's save/load slots and settings menu to a screen reader through the native Tolk
 * library. SaveLoadSlotHandler keeps a slot non-interactable until its captured date, its state
 * object and its page position all agree, and only then builds a spoken description.
 * SettingsMenuHandler installs Harmony postfixes on UI registration, visibility, shortcut, reset
 * and gameplay-settings calls, and forwards them to one SettingsPageHandler per settings menu.
 * SettingsControlHandler sits on each settings control and announces on select or value change,
 * while SettingsNavigationHandler rebuilds up/down links into a wrapping loop over the controls
 * available at that moment. ScreenReader.Initialize must succeed before Say produces speech.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LL.Behaviors;
using LL.Naninovel.Printers;
using LL.Naninovel.Services;
using LL.Naninovel.UI;
using LL.Naninovel.UIs;
using LL.SaveLoad;
using Naninovel;
using Naninovel.Commands;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AlvaVel;

// Save/load per-slot semantic owner.
internal sealed class SaveLoadSlotHandler
{
    private readonly SaveLoadPageHandler _page;
    private CanvasGroup _group;
    private TMP_Text _dateText;
    private TMP_Text _versionText;
    /// <summary>
    /// State object captured together with the date; Fresh requires it to still be the same
    /// instance as Native.State, so a slot rebound to a different state stops counting as fresh.
    /// </summary>
    private GameStateMap _state;
    private string _date;
    private bool _dateCaptured;
    private bool _fresh;
    /// <summary>
    /// While _held is true the CanvasGroup is forced non-interactable, and _originalInteractivity
    /// holds the value to restore once the slot is fresh again or disconnects.
    /// </summary>
    private bool _held;
    private bool _originalInteractivity;
    private bool _bound;

    internal LL_GameStateSlot Native { get; }
    internal GameStateSlotsGrid Grid { get; }
    internal SaveLoadControlHandler Primary { get; private set; }
    internal SaveLoadControlHandler Delete { get; private set; }
    /// <summary>
    /// The last clause checks that the native slot still shows the slot this handler expects. For
    /// example, on page 2 with 6 items per page and _index 3, it expects SlotNumber (2-1)*6+3+1 =
    /// 10.
    /// </summary>
    internal bool Fresh => _bound && _fresh && _dateCaptured && ReferenceEquals(_state, Native.State) && _index >= 0 && Native.SlotNumber == (Grid.CurrentPage - 1) * Grid.ItemsPerPage + _index + 1;
    /// <summary>
    /// Stays -1 until Snapshot or BeginLoad sets it, so Fresh is false before either has run.
    /// </summary>
    private int _index = -1;

    internal SaveLoadSlotHandler(SaveLoadPageHandler page, GameStateSlotsGrid grid, LL_GameStateSlot slot)
    {
        _page = page; Grid = grid; Native = slot;
    }

    internal void Bind()
    {
        // Children are looked up by name. If any is missing, the method returns with _bound still
        // false, and every later call (Hold, CheckReady, Fresh) then does nothing or reports not
        // ready.
        var background = Native.transform.Find("Background"); var deleteNode = Native.transform.Find("DeleteSlotButton");
        var dateNode = Native.transform.Find("DateText"); var versionNode = Native.transform.Find("VersionText");
        if (background == null || deleteNode == null || dateNode == null || versionNode == null) { DebugLogger.Error("save_load_slot_paths_missing", "Inspected native save slot image/date/version/delete paths are unavailable."); return; }
        var root = Native.GetComponent<Button>(); _group = Native.GetComponent<CanvasGroup>();
        var image = background.GetComponent<Image>(); var deleteImage = deleteNode.GetComponent<Image>();
        var deleteButton = deleteNode.GetComponent<Button>(); _dateText = dateNode.GetComponent<TMP_Text>(); _versionText = versionNode.GetComponent<TMP_Text>();
        // The sprite-name and active-state checks must all match the expected layout; on any
        // mismatch the slot stays unbound and Primary and Delete remain null.
        if (root == null || _group == null || image == null || image.sprite == null || image.sprite.name != "cundangkuang moren" || deleteButton == null || deleteImage == null || deleteImage.sprite == null || deleteImage.sprite.name != "delete" || _dateText == null || _versionText == null || !_dateText.gameObject.activeSelf || !_versionText.gameObject.activeSelf) { DebugLogger.Error("save_load_slot_components_invalid", "Native slot components or visible date/version fields differ from inspected evidence."); return; }
        // _bound is set only after both controls are registered, and Fresh checks _bound before
        // TryRead touches Primary.
        Primary = _page.BindControl(root, this, null, "slot", image);
        Delete = _page.BindControl(deleteButton, this, null, "delete", deleteImage);
        _bound = true;
    }

    /// <summary>
    /// The date is captured only on the first snapshot after an invalidation, only for positive
    /// slot numbers, and only while bound and not held. A held slot gets its date through
    /// DateChanged instead. CheckReady then either releases the hold or keeps it.
    /// </summary>
    internal void Snapshot(int index) { _index = index; if (!_dateCaptured && Native.SlotNumber > 0 && _bound && !_held) { _date = _dateText.text; _dateCaptured = true; _state = Native.State; _fresh = true; } CheckReady(); }
    /// <summary>
    /// Converts a zero-based item index into a page-relative index. Item 10 on page 2 with 6 per
    /// page gives index 4, so Fresh then expects SlotNumber 11.
    /// </summary>
    internal void BeginLoad(int itemIndex) { _index = itemIndex - (Grid.CurrentPage - 1) * Grid.ItemsPerPage; Invalidate(); }
    /// <summary>
    /// Clears freshness and the captured date, locks the slot, and reports it to the page through
    /// DisplacePending.
    /// </summary>
    internal void Invalidate() { _fresh = false; _dateCaptured = false; Hold(); _page.DisplacePending(this); }
    private void Hold()
    {
        // Holding twice would overwrite the saved interactivity with false, so only the first hold
        // records it.
        if (!_bound || _held) return;
        _originalInteractivity = _group.interactable; _held = true; _group.interactable = false;
    }
    /// <summary>
    /// Same reset as Invalidate but without notifying the page; a later Bound call completes the
    /// cycle.
    /// </summary>
    internal void BeginBind() { _fresh = false; _dateCaptured = false; Hold(); }
    /// <summary>
    /// Supplies the date while the slot is held, because Snapshot skips capture in that case.
    /// </summary>
    internal void DateChanged(string value) { _date = value; _dateCaptured = true; }
    /// <summary>
    /// The slot becomes fresh only if a date was also captured and the index still matches;
    /// otherwise CheckReady keeps it held.
    /// </summary>
    internal void Bound() { _state = Native.State; _fresh = true; CheckReady(); _page.SlotChanged(this); }
    private void CheckReady()
    {
        if (!_bound) return;
        // Fresh releases the hold and restores the recorded interactivity; any failing condition
        // re-locks the slot and notifies the page.
        if (Fresh) { if (_held) _group.interactable = _originalInteractivity; _held = false; return; }
        Hold(); _page.DisplacePending(this);
    }

    internal bool TryRead(out string speech)
    {
        speech = null;
        // Speaks nothing unless the slot is fresh and the primary control's image still validates.
        if (!Fresh || !Primary.ValidateImage()) return false;
        if (Native.Empty) speech = Loc.Get("save_load_slot_empty", Native.SlotNumber);
        else
        {
            // An occupied slot needs a non-empty captured date and both visible text fields;
            // otherwise it is logged and reported as unreadable.
            if (string.IsNullOrEmpty(_date) || !_dateText.isActiveAndEnabled || !_versionText.isActiveAndEnabled) { DebugLogger.Error("save_load_date_unavailable", "Current occupied native slot has no available original formatted date."); return false; }
            speech = Loc.Get("save_load_slot_occupied", Native.SlotNumber, _date);
            // The version is appended only when the state holds the custom printer state with a
            // non-empty VersionName; the locked wrapper is applied last, around the full text.
            var version = Native.State.GetState<LL_TextPrinterCustomGameState>()?.VersionName;
            if (!string.IsNullOrEmpty(version)) speech = Loc.Get("save_load_version", speech, version);
            if (Native.IsLocked) speech = Loc.Get("save_load_locked", speech);
        }
        return true;
    }

    /// <summary>
    /// Restores interactivity if the slot was held but keeps the captured date, so a reconnect
    /// still needs Bound or Snapshot to become fresh.
    /// </summary>
    internal void Disconnect()
    {
        _fresh = false;
        if (_held && _group != null) _group.interactable = _originalInteractivity;
        _held = false;
    }
}
internal static class ScreenReader
{
    /// <summary>
    /// _loaded decides whether Shutdown unloads; _available gates every Say call.
    /// </summary>
    private static bool _loaded, _available;

    [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void Tolk_Load();
    [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void Tolk_Unload();
    [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Tolk_IsLoaded();
    [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Tolk_HasSpeech();
    /// <summary>
    /// Text is passed as a UTF-16 pointer and both bools are marshaled as single bytes to match the
    /// native signature.
    /// </summary>
    [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Tolk_Output([MarshalAs(UnmanagedType.LPWStr)] string text, [MarshalAs(UnmanagedType.I1)] bool interrupt);

    internal static void Initialize()
    {
        try
        {
            // A load failure, such as a missing DLL, lands in the catch and leaves both flags
            // false, so Say then logs instead of speaking.
            Tolk_Load();
            _loaded = Tolk_IsLoaded();
            // Speech counts as available only when the library reports itself loaded and has a
            // speech provider.
            _available = _loaded && Tolk_HasSpeech();
            if (!_available) Main.Log.LogError("Tolk initialization did not provide speech; startup announcement cannot be delivered.");
            else Main.Log.LogInfo("Tolk initialized; a speech provider is available.");
        }
        catch (Exception ex) { Main.Log.LogError("Native Tolk initialization failed: " + ex); }
    }

    internal static void Say(string text)
    {
        // Empty or whitespace-only text is rejected before the availability check.
        if (string.IsNullOrWhiteSpace(text)) { Main.Log.LogError("Empty announcement rejected."); return; }
        if (!_available) { Main.Log.LogError("Tolk speech unavailable; announcement not delivered: " + text); return; }
        if (DebugLogger.Enabled) DebugLogger.Write("ScreenReader output: " + text);
        // interrupt is true, so each announcement cuts off any speech still playing.
        try { if (!Tolk_Output(text, true)) Main.Log.LogError("Native Tolk_Output returned false; announcement not delivered: " + text); }
        catch (Exception ex) { Main.Log.LogError("Native Tolk output failed: " + ex); }
    }

    internal static void Shutdown()
    {
        // Does nothing if loading never succeeded. Both flags are reset even when the unload
        // throws.
        if (!_loaded) return;
        try { Tolk_Unload(); }
        catch (Exception ex) { Main.Log.LogError("Native Tolk shutdown failed: " + ex); }
        _loaded = false;
        _available = false;
    }
}
// One native settings control. Announces its label and current value without
// changing the visible UI.
public sealed class SettingsControlHandler : MonoBehaviour, ISelectHandler
{
    private SettingsPageHandler _page;
    private Selectable _control;
    private Slider _slider;
    private Toggle _toggle;
    private Image _labelImage;
    private Sprite _sourceSprite;
    private Navigation _originalNavigation;
    private bool _navigationChanged;
    private bool _shortcutBack;
    private string _alternativeKey;

    internal Selectable Control => _control;
    internal string AlternativeKey => _alternativeKey;
    internal bool IsShortcutBack => _shortcutBack;
    internal bool IsAvailable => _control != null && _control.isActiveAndEnabled && _control.IsInteractable();
    /// <summary>
    /// Compares against the sprite captured in Configure, so a later swap of the label image's
    /// sprite makes this false.
    /// </summary>
    internal bool HasVerifiedImage => _labelImage != null && _labelImage.sprite == _sourceSprite;

    internal void Configure(SettingsPageHandler page, Selectable control, Image image, string key, bool shortcutBack)
    {
        _page = page;
        _control = control;
        _slider = control as Slider;
        _toggle = control as Toggle;
        _labelImage = image;
        _sourceSprite = image.sprite;
        _alternativeKey = key;
        _shortcutBack = shortcutBack;
        // Saved so that Disconnect can put back the navigation as it was before any rewiring.
        _originalNavigation = control.navigation;
        // The same method groups are removed in Disconnect; only a slider or a toggle gets a
        // listener.
        if (_slider != null) _slider.onValueChanged.AddListener(HandleSliderChanged);
        if (_toggle != null) _toggle.onValueChanged.AddListener(HandleToggleChanged);
    }

    internal void SetNavigationMode(Navigation.Mode mode)
    {
        var navigation = _control.navigation; navigation.mode = mode; SetNavigation(navigation);
    }
    internal bool SetNavigation(Navigation navigation)
    {
        // Returns whether anything changed, which lets SettingsNavigationHandler log only real
        // changes.
        if (_control.navigation.Equals(navigation)) return false;
        _control.navigation = navigation; _navigationChanged = true; return true;
    }

    /// <summary>
    /// Navigation is refreshed before the announcement, so links reflect current availability when
    /// focus lands.
    /// </summary>
    public void OnSelect(BaseEventData eventData) { if (_page == null) return; _page.RefreshNavigation("SELECT"); _page.Announce(this, "SELECT"); }
    /// <summary>
    /// Enabling or disabling a control changes which controls are available, so the page rebuilds
    /// navigation.
    /// </summary>
    private void OnEnable() { if (_page != null) _page.RefreshNavigation("CONTROL_ENABLED"); }
    private void OnDisable() { if (_page != null) _page.RefreshNavigation("CONTROL_DISABLED"); }
    /// <summary>
    /// Value changes are announced only while this control holds selection, so changes to
    /// unselected controls stay silent.
    /// </summary>
    private void HandleSliderChanged(float value) { if (_page != null && EventUtils.Selected == _control.gameObject) _page.Announce(this, "VALUE"); }
    private void HandleToggleChanged(bool value) { if (_page != null && EventUtils.Selected == _control.gameObject) _page.Announce(this, "VALUE"); }

    internal string GetAnnouncement()
    {
        var label = Loc.Get(_alternativeKey);
        // normalizedValue is the slider position scaled to 0..1, whatever the slider's own range
        // is.
        if (_slider != null) return Loc.Get("settings_slider", label, _slider.normalizedValue);
        if (_toggle != null) return Loc.Get("settings_toggle", label, Loc.Get(_toggle.isOn ? "settings_selected" : "settings_unselected"));
        var button = Loc.Get("settings_button", label);
        return _shortcutBack ? Loc.Get("image_settings_shortcut_content", button) : button;
    }

    internal void Disconnect()
    {
        _page = null;
        if (_slider != null) _slider.onValueChanged.RemoveListener(HandleSliderChanged);
        if (_toggle != null) _toggle.onValueChanged.RemoveListener(HandleToggleChanged);
        // Navigation is restored only when SetNavigation actually altered it.
        if (_navigationChanged && _control != null) _control.navigation = _originalNavigation;
    }
}
// Global Harmony patches own no controls. They only forward existing open/close
// and shortcut callbacks to mounted owners, and disconnect them on teardown.
internal sealed class SettingsMenuHandler
{
    /// <summary>
    /// Harmony calls the static patch methods without an instance, so they reach the handler
    /// through this field, which is set in Attach and cleared in Detach.
    /// </summary>
    private static SettingsMenuHandler _current;
    private readonly Harmony _harmony = new("com.dormevio.accessibility.settings");
    private readonly Dictionary<LL_GameSettingsMenu, SettingsPageHandler> _pages = new();
    private IUIManager _manager;
    private bool _attached;
    private bool _hooksInstalled;

    internal void Attach()
    {
        // _current is set before hooks are installed because every patch method dereferences it.
        _current = this;
        InstallHooks();
        Engine.OnInitializationFinished += HandleInitialized;
        Engine.OnDestroyed += ClearBindings;
        _attached = true;
        // Covers attaching after the engine has already finished initializing, when the event
        // would not fire again.
        if (Engine.Initialized) HandleInitialized();
    }
    internal void Detach()
    {
        if (!_attached) return;
        Engine.OnInitializationFinished -= HandleInitialized;
        Engine.OnDestroyed -= ClearBindings;
        ClearBindings(); RemoveHooks(); _current = null; _attached = false;
    }

    private void InstallHooks()
    {
        try
        {
            // Each target is looked up by exact signature; a null result means the expected game
            // method was not found.
            var registration = AccessTools.Constructor(typeof(ManagedUI), new[] { typeof(string), typeof(GameObject), typeof(IManagedUI) });
            var visibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "SetVisibility", new[] { typeof(bool) });
            var changeVisibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "ChangeVisibility", new[] { typeof(bool), typeof(float?), typeof(AsyncToken) });
            var showShortcut = AccessTools.DeclaredMethod(typeof(ShortcutPanelController), nameof(ShortcutPanelController.ShowShortcutPanel));
            var hideShortcut = AccessTools.DeclaredMethod(typeof(ShortcutPanelController), nameof(ShortcutPanelController.HideShortcutPanel));
            var reset = AccessTools.DeclaredMethod(typeof(LL_SettingReseter), nameof(LL_SettingReseter.ResetAll));
            var favorite = AccessTools.DeclaredMethod(typeof(LL_OpenFavoriteVoiceButton), "RefreshVisibility");
            var gameplaySettings = AccessTools.DeclaredMethod(typeof(LL_RevealableTextPrinterPanel), nameof(LL_RevealableTextPrinterPanel.TriggerSettting));
            // Installation is all-or-nothing: if any target is missing, no patch is applied and
            // _hooksInstalled stays false.
            if (registration == null || visibility == null || changeVisibility == null || showShortcut == null || hideShortcut == null || reset == null || favorite == null || gameplaySettings == null)
            { DebugLogger.Error("settings_hook_missing", "A verified settings hook is unavailable; no settings hooks were installed."); return; }
            _harmony.Patch(registration, postfix: Hook(nameof(RegistrationPostfix)));
            _harmony.Patch(visibility, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(VisibilityPostfix)));
            _harmony.Patch(changeVisibility, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(ChangeVisibilityPostfix)));
            _harmony.Patch(showShortcut, postfix: Hook(nameof(ShortcutPostfix)));
            _harmony.Patch(hideShortcut, postfix: Hook(nameof(ShortcutPostfix)));
            _harmony.Patch(reset, postfix: Hook(nameof(ResetPostfix)));
            _harmony.Patch(favorite, postfix: Hook(nameof(FavoriteVisibilityPostfix)));
            _harmony.Patch(gameplaySettings, postfix: Hook(nameof(GameplaySettingsPostfix)));
            _hooksInstalled = true;
            Main.Log.LogInfo("Settings hooks installed: original controls/events only. No keys registered.");
        }
        catch (Exception ex) { DebugLogger.Error("settings_hook_failed", "Settings game API patch installation failed: " + ex); RemoveHooks(); }
    }
    private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(SettingsMenuHandler), name); }
    /// <summary>
    /// UnpatchSelf removes only the patches registered under this handler's Harmony id.
    /// </summary>
    private void RemoveHooks() { try { _harmony.UnpatchSelf(); _hooksInstalled = false; } catch (Exception ex) { DebugLogger.Error("settings_unpatch_failed", "Settings game API patch cleanup failed: " + ex); } }

    private void HandleInitialized()
    {
        if (!Engine.TryGetService<IUIManager>(out _manager)) { DebugLogger.Error("settings_ui_manager_missing", "Settings accessibility requires the existing UI manager."); return; }
        if (!_hooksInstalled) { DebugLogger.Error("settings_hooks_unavailable", "Settings hooks were not installed; binding was skipped."); return; }
        var managed = new List<IManagedUI>();
        _manager.GetManagedUIs(managed);
        foreach (var ui in managed)
            if (ui is LL_GameSettingsMenu settings) { Register(settings); _pages[settings].Focus("INITIAL", true); }
    }

    /// <summary>
    /// True when no modal is open or the page is the active modal; always false before
    /// initialization sets _manager.
    /// </summary>
    internal bool IsActive(IManagedUI page) { return _manager != null && (!_manager.AnyModal || _manager.IsActiveModalUI(page)); }

    private void Register(LL_GameSettingsMenu settings)
    {
        if (_pages.ContainsKey(settings)) return;
        var page = new SettingsPageHandler(this, settings);
        _pages.Add(settings, page);
        page.Bind();
    }
    private void ClearBindings()
    {
        foreach (var page in _pages.Values) page.Disconnect();
        _pages.Clear(); _manager = null;
    }

    /// <summary>
    /// Harmony passes this from the prefix to the matching postfix through __state, so each
    /// visibility change is completed with the page and counters captured when it began.
    /// </summary>
    internal struct VisibilityState
    {
        internal SettingsPageHandler Page;
        internal long Revision;
        internal long AnnouncementSequence;
    }
    private static void RegistrationPostfix(IManagedUI uiComponent) { if (uiComponent is LL_GameSettingsMenu settings) _current.Register(settings); }
    private static void VisibilityPrefix(ScriptableUIBehaviour __instance, bool visible, out VisibilityState __state)
    {
        // Untracked UIs get a default state with a null Page.
        __state = new VisibilityState();
        if (__instance is LL_GameSettingsMenu settings && _current._pages.TryGetValue(settings, out var page))
            __state = page.BeginVisibility(visible);
    }
    private static void VisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state) { _current.CompleteVisibility(__instance, visible, __state); }
    /// <summary>
    /// ChangeVisibility is asynchronous, so completion is chained onto the returned UniTask by
    /// replacing __result rather than run at once.
    /// </summary>
    private static void ChangeVisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state, ref UniTask __result)
    {
        // Returns early for untracked UIs unless a managed UI is being hidden, because that case
        // still has to refocus the settings pages.
        if (__state.Page == null && (visible || !(__instance is IManagedUI))) return;
        var owner = _current; var instance = __instance;
        // The handler is captured now; CompleteVisibility checks _attached, so a continuation that
        // finishes after Detach does nothing.
        __result = __result.ContinueWith(() => owner.CompleteVisibility(instance, visible, __state));
    }
    private void CompleteVisibility(ScriptableUIBehaviour instance, bool visible, VisibilityState state)
    {
        if (!_attached) return;
        if (state.Page != null) state.Page.CompleteVisibility(visible, state);
        // Hiding any managed UI refocuses every settings page without the initial flag, so focus
        // can return once a modal closes.
        if (!visible && instance is IManagedUI)
            foreach (var page in _pages.Values) page.Focus("MODAL_RETURN", false);
    }
    /// <summary>
    /// ___ShortcutPanel is Harmony's injection of the controller's private ShortcutPanel field.
    /// </summary>
    private static void ShortcutPostfix(ShortcutPanelController __instance, GameObject ___ShortcutPanel)
    { foreach (var page in _current._pages.Values) page.HandleShortcut(__instance, ___ShortcutPanel); }
    private static void ResetPostfix(LL_SettingReseter __instance) { foreach (var page in _current._pages.Values) page.HandleReset(__instance); }
    private static void FavoriteVisibilityPostfix(LL_OpenFavoriteVoiceButton __instance)
    {
        // Passing true includes inactive parents, so the menu is found even while it is hidden.
        var settings = __instance.GetComponentInParent<LL_GameSettingsMenu>(true);
        if (settings != null && _current._pages.TryGetValue(settings, out var page)) page.RefreshNavigation("FAVORITE_VISIBILITY");
    }
    private static void GameplaySettingsPostfix()
    {
        // Before initialization there is no UI manager to query, so the postfix does nothing.
        if (_current._manager == null) return;
        var settings = _current._manager.GetUI<ISettingsUI>() as LL_GameSettingsMenu;
        if (settings != null && _current._pages.TryGetValue(settings, out var page)) page.RefreshNavigation("GAMEPLAY_SETTINGS_OPENED");
    }
}

// Exclusive navigation for the settings page. Availability may change
// at runtime, so visible transitions are never precomputed at bind time.
internal sealed class SettingsNavigationHandler
{
    /// <summary>
    /// Rebuilt on every Refresh; it holds only the controls reachable at that moment, in the order
    /// given.
    /// </summary>
    private readonly List<SettingsControlHandler> _available = new();

    internal void Refresh(IReadOnlyList<SettingsControlHandler> controls, bool shortcutOpen, string reason)
    {
        _available.Clear();
        // While the shortcut panel is open the list stays empty, so every non-shortcut control
        // gets null up/down links.
        if (!shortcutOpen) foreach (var control in controls) if (control != null && !control.IsShortcutBack && control.IsAvailable) _available.Add(control);
        var changed = false;
        foreach (var control in controls)
        {
            // Shortcut-back controls keep their own navigation and are never rewired.
            if (control == null || control.IsShortcutBack) continue;
            var navigation = control.Control.navigation; navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = null; navigation.selectOnRight = null;
            var index = _available.IndexOf(control);
            // Links wrap around the available list. With 3 available controls, index 0 goes up to
            // (0+3-1)%3 = 2 and down to 1, and index 2 goes down to 0. Unavailable controls get
            // null links, since IndexOf returns -1 for them.
            navigation.selectOnUp = index < 0 ? null : _available[(index + _available.Count - 1) % _available.Count].Control;
            navigation.selectOnDown = index < 0 ? null : _available[(index + 1) % _available.Count].Control;
            changed |= control.SetNavigation(navigation);
        }
        // The order is logged only when at least one control's navigation actually changed.
        if (!changed) return;
        var ids = new List<string>(); foreach (var control in _available) ids.Add(control.AlternativeKey);
        Main.Log.LogInfo("[SETTINGS_NAV] event=" + reason + " available=" + _available.Count + " order='" + string.Join(" -> ", ids) + "'");
    }
}
