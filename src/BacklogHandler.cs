/*
 * Hooks the game's history (backlog) panel through Harmony so that each history page and each
 * message row gets an accessibility handler. Attach patches the panel's list, message, visibility,
 * input-mode and disable methods, then waits for the engine to finish initializing before it
 * resolves services and registers existing panels. Panels created later are registered from a
 * ManagedUI constructor postfix, or lazily just before their first list mutation. Every static
 * patch reaches the instance through _current and forwards to the per-panel BacklogPageHandler,
 * with begin/complete pairs around spawn, clear and visibility changes. BacklogMessageHandler
 * binds one row's text, replay button and favorite toggle, checks them against expected
 * components, and builds the spoken text and control labels.
 */
namespace AlvaVel;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LL.Behaviors;
using LL.Naninovel.Printers;
using UnityEngine;
using UnityEngine.UI;
using Naninovel;
using Naninovel.UI;

/// <summary>
/// Coordinates the hooks and owns one page handler per history panel. The static patch methods
/// cannot hold instance state, so they reach this object through _current.
/// </summary>
internal sealed class BacklogHandler
{
    /// <summary>
    /// Passed from a visibility prefix to its postfix through Harmony's __state. The default value
    /// has a null Page, which means the panel is not tracked, so the postfix does nothing.
    /// </summary>
    internal struct VisibilityState
    {
        internal BacklogPageHandler Page;
        internal long Revision;
    }
    /// <summary>
    /// Set in Attach and cleared in Detach after the hooks are removed. Patch methods dereference
    /// it without a null check, so they must only run while the handler is attached.
    /// </summary>
    private static BacklogHandler _current;
    private readonly Harmony _harmony = new("com.dormevio.accessibility.backlog");
    /// <summary>
    /// Keyed by panel instance. Register refuses a panel that is already present, so each panel has
    /// at most one handler.
    /// </summary>
    private readonly Dictionary<BacklogPanel, BacklogPageHandler> _pages = new();
    private FieldInfo _messages;
    private IUIManager _ui;
    private ICameraManager _camera;
    private IInputManager _input;
    private ICharacterManager _characters;
    /// <summary>
    /// _attached guards Attach and Detach. _installed becomes true only after every patch succeeds.
    /// _initialized marks that services were resolved, and ClearBindings resets it so a later
    /// engine initialization can run again.
    /// </summary>
    private bool _attached, _installed, _initialized;

    internal void Attach()
    {
        if (_attached) return;
        _attached = true;
        _current = this;
        InstallHooks();
        Naninovel.Engine.OnInitializationFinished += Initialize;
        Naninovel.Engine.OnDestroyed += ClearBindings;
        // Covers attaching after the engine has already finished initializing.
        if (Naninovel.Engine.Initialized) Initialize();
    }

    private static HarmonyMethod Hook(string name) => new(typeof(BacklogHandler), name);

    private void InstallHooks()
    {
        try
        {
            // Every target is resolved before anything is patched. If any one is missing, nothing
            // is patched at all.
            _messages = AccessTools.Field(typeof(BacklogPanel), "messages");
            var registration = AccessTools.Constructor(typeof(ManagedUI), [typeof(string), typeof(GameObject), typeof(IManagedUI)]);
            var spawn = AccessTools.DeclaredMethod(typeof(BacklogPanel), "SpawnMessage");
            var clear = AccessTools.DeclaredMethod(typeof(BacklogPanel), "ClearMessages");
            var append = AccessTools.DeclaredMethod(typeof(LL_BacklogMessageUI), "Append");
            var visibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "SetVisibility", [typeof(bool)]);
            var change = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "ChangeVisibility", [typeof(bool), typeof(float?), typeof(AsyncToken)]);
            var mode = AccessTools.DeclaredMethod(typeof(CustomUI), "HandleInputModeChanged", [typeof(InputMode)]);
            var disable = AccessTools.DeclaredMethod(typeof(CustomUI), "OnDisable");
            var interactable = AccessTools.PropertySetter(typeof(Selectable), nameof(Selectable.interactable));
            if (_messages is null || !BacklogTextHandler.Available || registration is null || spawn is null || clear is null || append is null || visibility is null || change is null || mode is null || disable is null || interactable is null)
            {
                DebugLogger.Error("backlog_api_missing", "A verified native history list/parser/lifecycle API is unavailable; hooks not installed.");
                return;
            }
            // Catches history panels created after Initialize has enumerated the existing UIs.
            _harmony.Patch(registration, postfix: Hook(nameof(RegistrationPostfix)));
            // The shared prefix and a specific postfix bracket each list mutation, so the page
            // sees both its start and its completion.
            _harmony.Patch(spawn, prefix: Hook(nameof(MutationPrefix)), postfix: Hook(nameof(SpawnPostfix)));
            _harmony.Patch(clear, prefix: Hook(nameof(MutationPrefix)), postfix: Hook(nameof(ClearPostfix)));
            _harmony.Patch(append, postfix: Hook(nameof(AppendPostfix)));
            // Both visibility paths share one prefix. The synchronous path completes in its
            // postfix, while the async path completes when the returned task finishes.
            _harmony.Patch(visibility, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(VisibilityPostfix)));
            _harmony.Patch(change, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(ChangeVisibilityPostfix)));
            _harmony.Patch(mode, postfix: Hook(nameof(InputModePostfix)));
            _harmony.Patch(disable, postfix: Hook(nameof(DisabledPostfix)));
            _harmony.Patch(interactable, prefix: Hook(nameof(InteractivityPrefix)), postfix: Hook(nameof(InteractivityPostfix)));
            // Set only after every Patch call returns. An exception leaves it false, and
            // RemoveHooks then undoes any patches already applied.
            _installed = true;
            Main.Log.LogInfo("Backlog hooks installed: nine original list/message/lifecycle hooks; no keys registered.");
        }
        catch (Exception exception)
        {
            DebugLogger.Error("backlog_hook_failed", "Original history API patch failed: " + exception);
            RemoveHooks();
        }
    }

    private void Initialize()
    {
        // Without hooks nothing would keep the pages current. Repeated initialization events are
        // ignored until ClearBindings resets the flag.
        if (!_installed || _initialized) return;
        // All four services are required. If any is missing, _initialized stays false, so a later
        // OnInitializationFinished can try again.
        if (!Naninovel.Engine.TryGetService(out _ui) || !Naninovel.Engine.TryGetService(out _camera) ||
            !Naninovel.Engine.TryGetService(out _input) || !Naninovel.Engine.TryGetService(out _characters))
        {
            DebugLogger.Error("backlog_service_missing", "History accessibility requires native UI, camera, input and character services.");
            return;
        }
        _initialized = true;
        var pages = new List<IManagedUI>();
        _ui.GetManagedUIs(pages);
        foreach (var page in pages) Register(page);
        // Runs only after every panel is registered, letting each handler set itself up for the
        // panel's current visibility.
        foreach (var page in _pages.Values) page.InitializeVisible();
    }

    private void Register(IManagedUI page)
    {
        // Only an LL_BacklogPanel whose GameObject is named "LL_BacklogUI" is tracked. Other UIs
        // and panels already in _pages are silently ignored.
        if (!_installed || page is not LL_BacklogPanel panel || panel.gameObject.name != "LL_BacklogUI" || _pages.ContainsKey(panel)) return;
        LinkedList<BacklogMessageUI> messages;
        // Reads the panel's private list by reflection. The handler receives the panel's own list
        // object, so later spawns and clears change what it sees.
        try { messages = (LinkedList<BacklogMessageUI>)_messages.GetValue(panel); }
        catch (Exception exception) { DebugLogger.Error("backlog_list_read_failed", "Original history list binding failed: " + exception); return; }
        if (messages is null) { DebugLogger.Error("backlog_list_missing", "Original history LinkedList is unavailable."); return; }
        var handler = new BacklogPageHandler(this, panel, messages);
        _pages.Add(panel, handler);
        handler.Bind();
    }

    /// <summary>
    /// Reading is allowed only when the handler is initialized, UI rendering and input processing
    /// are on, the console is hidden, and either no modal is open or this page is the active modal.
    /// It also requires that no text input field is selected. Because &amp;&amp; binds tighter than
    /// ||, the two GetComponent checks form one group. selected == null uses Unity's equality, so
    /// it also matches destroyed objects.
    /// </summary>
    internal bool CanRead(IManagedUI page) => _attached && _initialized && _ui is not null && _camera is { RenderUI: true } &&
        _input is { ProcessInput: true } && !Naninovel.ConsoleGUI.Visible && (!_ui.AnyModal || _ui.IsActiveModalUI(page)) &&
        (EventUtils.Selected is not { } selected || selected == null || selected.GetComponent<InputField>() == null &&
        selected.GetComponent<TMPro.TMP_InputField>() == null);

    /// <summary>
    /// Returns false if the service is missing or the lookup throws. On success, author may be
    /// empty, and callers treat whitespace as unnamed.
    /// </summary>
    internal bool TryGetAuthor(string actor, out string author)
    {
        author = null;
        if (_characters is null) { DebugLogger.Error("backlog_characters_missing", "Original character naming service is unavailable."); return false; }
        try { author = _characters.GetAuthorName(actor); return true; }
        catch (Exception exception) { DebugLogger.Error("backlog_author_read_failed", "Original current author-name lookup failed: " + exception); return false; }
    }

    /// <summary>
    /// Harmony injects the constructor argument named uiComponent by name, so this parameter name
    /// must match it.
    /// </summary>
    private static void RegistrationPostfix(IManagedUI uiComponent) => _current.Register(uiComponent);
    private static void MutationPrefix(BacklogPanel __instance)
    {
        // Registers a panel that was missed earlier before it mutates, so its first spawn or clear
        // is still bracketed.
        if (!_current._pages.ContainsKey(__instance)) _current.Register(__instance);
        if (_current._pages.TryGetValue(__instance, out var page)) page.BeginMutation();
    }
    private static void SpawnPostfix(BacklogPanel __instance) { if (_current._pages.TryGetValue(__instance, out var page)) page.SpawnCompleted(); }
    private static void ClearPostfix(BacklogPanel __instance) { if (_current._pages.TryGetValue(__instance, out var page)) page.ClearCompleted(); }
    private static void AppendPostfix(LL_BacklogMessageUI __instance)
    {
        // Maps a row to its panel through the nearest parent BacklogPanel, including inactive
        // objects.
        var panel = __instance.GetComponentInParent<BacklogPanel>(true);
        if (panel != null && _current._pages.TryGetValue(panel, out var page)) page.MessageChanged(__instance);
    }
    private static void VisibilityPrefix(ScriptableUIBehaviour __instance, bool visible, out VisibilityState __state)
    {
        __state = default;
        // The revision returned by BeginVisibility travels to the matching postfix, which pairs
        // each completion with its own begin.
        if (__instance is BacklogPanel panel && _current._pages.TryGetValue(panel, out var page)) __state = new VisibilityState { Page = page, Revision = page.BeginVisibility(visible) };
    }
    private static void VisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state)
    { if (__state.Page != null) __state.Page.CompleteVisibility(visible, __state.Revision); }
    private static void ChangeVisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state, ref UniTask __result)
    { if (__state.Page != null) __result = __result.ContinueWith(() => __state.Page.CompleteVisibility(visible, __state.Revision)); }
    private static void InputModePostfix(CustomUI __instance, InputMode mode)
    { if (__instance is BacklogPanel panel && _current._pages.TryGetValue(panel, out var page)) page.RefreshNavigation(); }
    private static void DisabledPostfix(CustomUI __instance)
    { if (__instance is BacklogPanel panel && _current._pages.TryGetValue(panel, out var page)) page.Disable(); }
    private static void InteractivityPrefix(Selectable __instance, out bool __state)
    {
        // Records whether this backlog control was selected before interactable changes, so the
        // postfix can tell AvailabilityChanged whether focus was on it.
        __state = __instance.GetComponent<BacklogControlHandler>() != null && EventUtils.Selected == __instance.gameObject;
    }
    private static void InteractivityPostfix(Selectable __instance, bool __state)
    { if (__instance.GetComponent<BacklogControlHandler>() is var control && control != null) control.AvailabilityChanged(__state); }

    /// <summary>
    /// Called when the engine is destroyed. It drops pages and services but leaves the hooks
    /// installed, so the next initialization event rebuilds everything.
    /// </summary>
    private void ClearBindings()
    {
        foreach (var page in _pages.Values) page.Disconnect();
        _pages.Clear(); _ui = null; _camera = null; _input = null; _characters = null; _initialized = false;
    }
    private void RemoveHooks()
    {
        // _installed is cleared only if unpatching succeeds.
        try { _harmony.UnpatchSelf(); _installed = false; }
        catch (Exception exception) { DebugLogger.Error("backlog_unpatch_failed", "Original history API cleanup failed: " + exception); }
    }
    internal void Detach()
    {
        if (!_attached) return;
        // Unsubscribes first so that no initialization can re-register pages during teardown.
        Naninovel.Engine.OnInitializationFinished -= Initialize;
        Naninovel.Engine.OnDestroyed -= ClearBindings;
        ClearBindings();
        RemoveHooks();
        _current = null;
        _attached = false;
    }
}

/// <summary>
/// Binds one history row to its text, replay button and favorite toggle, and produces the spoken
/// text and labels for them.
/// </summary>
internal sealed class BacklogMessageHandler
{
    /// <summary>
    /// Resolved once per type. Bind checks these for null before using them.
    /// </summary>
    private static readonly FieldInfo _favorite = AccessTools.Field(typeof(LL_BacklogMessageUI), "favoriteToggle");
    private static readonly FieldInfo _onSprite = AccessTools.Field(typeof(LL_ChangeSpriteToggle), "onSprite");
    private static readonly FieldInfo _offSprite = AccessTools.Field(typeof(LL_ChangeSpriteToggle), "offSprite");
    private TMPro.TMP_Text _text;
    private UnityEngine.UI.Image _voiceImage;
    private UnityEngine.UI.Image _favoriteImage;
    private Sprite _voiceSprite;
    private Sprite _favoriteOn, _favoriteOff;
    private readonly BacklogPageHandler _page;
    internal Naninovel.BacklogMessageUI Native { get; }
    internal BacklogControlHandler Voice { get; private set; }
    internal BacklogControlHandler Favorite { get; private set; }
    internal RectTransform Rect { get; private set; }
    internal bool Bound { get; private set; }
    /// <summary>
    /// Prefers the replay control, falls back to favorite, and returns null when neither is
    /// available.
    /// </summary>
    internal BacklogControlHandler Primary => Voice != null && Voice.Available ? Voice : Favorite != null && Favorite.Available ? Favorite : null;

    internal BacklogMessageHandler(BacklogPageHandler page, Naninovel.BacklogMessageUI native)
    {
        _page = page; Native = native;
    }
    internal void Bind()
    {
        // Any failed check returns early with Bound false and Voice and Favorite left null.
        if (Native is not LL_BacklogMessageUI message || _favorite is null || _onSprite is null || _offSprite is null)
        { DebugLogger.Error("backlog_row_api_missing", "Inspected native history row/favorite fields are unavailable."); return; }
        var textObject = message.transform.Find("ControlPanel/AuthorPanel/Context/MessageText");
        var voiceObject = message.transform.Find("ControlPanel/Buttons/VoiceButton");
        var favoriteObject = message.transform.Find("ControlPanel/Buttons/VoiceCollectToggle");
        if (textObject == null || voiceObject == null || favoriteObject == null)
        { DebugLogger.Error("backlog_row_paths_missing", "Verified history message text/replay/favorite paths are unavailable."); return; }
        _text = textObject.GetComponent<TMPro.TMP_Text>();
        Rect = message.GetComponent<RectTransform>();
        var voiceButton = voiceObject.GetComponent<UnityEngine.UI.Button>();
        var favoriteToggle = favoriteObject.GetComponent<UnityEngine.UI.Toggle>();
        _voiceImage = voiceObject.GetComponent<UnityEngine.UI.Image>();
        _favoriteImage = favoriteObject.GetComponent<UnityEngine.UI.Image>();
        // The button found by path must be the same object as the row's PlayVoiceButton, and the
        // replay image must show the expected sprite name.
        if (_text == null || Rect == null || voiceButton == null || voiceButton != message.PlayVoiceButton ||
            favoriteToggle == null || _voiceImage == null || _voiceImage.sprite == null || _voiceImage.sprite.name != "Yuyinchongbo moren" || _favoriteImage == null)
        { DebugLogger.Error("backlog_row_components_invalid", "Native history components do not match inspected original bindings."); return; }
        try
        {
            var favorite = (LL_ChangeSpriteToggle)_favorite.GetValue(message);
            // The favorite behaviour must reference the same Toggle found by path, otherwise its
            // sprites would describe a different control.
            if (favorite == null || favorite.Toggle != favoriteToggle)
            { DebugLogger.Error("backlog_favorite_binding_invalid", "Original favorite behavior does not reference the inspected native Toggle."); return; }
            _favoriteOn = (Sprite)_onSprite.GetValue(favorite); _favoriteOff = (Sprite)_offSprite.GetValue(favorite);
        }
        catch (Exception exception) { DebugLogger.Error("backlog_favorite_read_failed", "Original favorite image binding reflection failed: " + exception); return; }
        if (_favoriteOn == null || _favoriteOff == null || _favoriteOff.name != "Shengyinshoucang moren")
        { DebugLogger.Error("backlog_favorite_images_missing", "Original favorite sprite identities are unavailable or changed."); return; }
        // Snapshots the replay sprite so TryLabel can detect a later change.
        _voiceSprite = _voiceImage.sprite;
        Voice = _page.BindControl(voiceButton, this, "voice"); Favorite = _page.BindControl(favoriteToggle, this, "favorite"); Bound = true;
    }
    /// <summary>
    /// For example, "favorite" with an available Favorite returns Favorite. Any other kind, or an
    /// unavailable favorite, falls back to Primary.
    /// </summary>
    internal BacklogControlHandler Match(string kind) => kind == "favorite" && Favorite != null && Favorite.Available ? Favorite : Primary;
    internal bool TryRead(out string text)
    {
        text = null;
        if (!BacklogTextHandler.TryRead(_text, out var narrative)) return false;
        if (string.IsNullOrWhiteSpace(narrative))
        { DebugLogger.Error("backlog_message_empty", "The current original history row has no parsed message text."); return false; }
        if (!_page.TryGetAuthor(Native.AuthorId, out var author)) return false;
        // A blank author uses the unnamed format with only the narrative. Otherwise the author
        // name is included.
        text = string.IsNullOrWhiteSpace(author) ? Loc.Get("story_text", narrative) : Loc.Get("story_named_text", author, narrative);
        return true;
    }
    internal bool TryLabel(BacklogControlHandler control, out string label)
    {
        label = null;
        // Anything that is not the replay control is treated as the favorite toggle.
        if (control == Voice)
        {
            if (_voiceImage == null || _voiceImage.sprite != _voiceSprite)
            { DebugLogger.Error("backlog_replay_image_changed", "Original replay image no longer matches inspected source."); return false; }
            label = Loc.Get("settings_button", Loc.Get("image_story_replay")); return true;
        }
        // The shown sprite must match the toggle's state. For example, isOn true while the off
        // sprite is displayed fails, and no label is produced.
        if (control.Control is not UnityEngine.UI.Toggle toggle || toggle == null || _favoriteImage == null || _favoriteImage.sprite != (toggle.isOn ? _favoriteOn : _favoriteOff))
        { DebugLogger.Error("backlog_favorite_image_changed", "Original favorite toggle state/image no longer matches its source references."); return false; }
        label = Loc.Get("backlog_favorite", Loc.Get("image_title_voice"), toggle.isOn ? Loc.Get("settings_selected") : Loc.Get("settings_unselected")); return true;
    }
}
