/*
 * Adds screen-reader support to the engine's confirmation dialog by patching engine methods with
 * Harmony. Attach installs the hooks and subscribes to engine initialization. Initialize fetches
 * the UI, camera and input services, registers existing panels and listens for TMP text changes.
 * Static hooks reach the live instance through _current and route message, visibility, input-mode
 * and disable events to the panel's ConfirmationPageHandler. Only panels whose GameObject is named
 * LL_ConfirmationUI are tracked, and ClearBindings forgets pages and services when the engine is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;

namespace AlvaVel;

internal sealed class ConfirmationHandler
{
    /// <summary>
    /// Harmony hooks are static, so they reach the instance through this field, which is set by
    /// Attach and cleared by Detach.
    /// </summary>
    private static ConfirmationHandler _current;
    private readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.confirmation");
    private readonly Dictionary<ConfirmationPanel, ConfirmationPageHandler> _pages =
        new Dictionary<ConfirmationPanel, ConfirmationPageHandler>();
    private IUIManager _ui;
    private ICameraManager _camera;
    private IInputManager _input;
    private bool _attached;
    private bool _hooksInstalled;
    private bool _initialized;

    /// <summary>
    /// The immediate Initialize call covers an engine that has already finished initializing. In
    /// that case the subscription alone would not run Initialize for the current engine.
    /// </summary>
    internal void Attach()
    {
        if (_attached) return;
        _attached = true;
        _current = this;
        InstallHooks();
        Engine.OnInitializationFinished += Initialize;
        Engine.OnDestroyed += ClearBindings;
        if (Engine.Initialized) Initialize();
    }

    /// <summary>
    /// All six targets are resolved before anything is patched, so one missing target means none
    /// are installed. If patching throws, RemoveHooks undoes whatever was already applied.
    /// </summary>
    private void InstallHooks()
    {
        try
        {
            var registration = AccessTools.Constructor(typeof(ManagedUI), new[] { typeof(string), typeof(GameObject), typeof(IManagedUI) });
            var message = AccessTools.DeclaredMethod(typeof(ConfirmationPanel), "SetMessage");
            var visibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "SetVisibility", new[] { typeof(bool) });
            var changeVisibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "ChangeVisibility", new[] { typeof(bool), typeof(float?), typeof(AsyncToken) });
            var inputMode = AccessTools.DeclaredMethod(typeof(CustomUI), "HandleInputModeChanged", new[] { typeof(InputMode) });
            var disabled = AccessTools.DeclaredMethod(typeof(CustomUI), "OnDisable");
            if (registration == null || message == null || visibility == null || changeVisibility == null || inputMode == null || disabled == null)
            {
                DebugLogger.Error("confirmation_api_missing", "A verified native confirmation hook is unavailable; dialog hooks were not installed.");
                return;
            }
            _harmony.Patch(registration, postfix: Hook("RegistrationPostfix"));
            _harmony.Patch(message, postfix: Hook("MessagePostfix"));
            _harmony.Patch(visibility, prefix: Hook("VisibilityPrefix"), postfix: Hook("VisibilityPostfix"));
            // SetVisibility and ChangeVisibility share the prefix. ChangeVisibility returns a
            // task, so its completion is chained onto that task instead of running in the postfix.
            _harmony.Patch(changeVisibility, prefix: Hook("VisibilityPrefix"), postfix: Hook("ChangeVisibilityPostfix"));
            _harmony.Patch(inputMode, postfix: Hook("InputModePostfix"));
            _harmony.Patch(disabled, postfix: Hook("DisabledPostfix"));
            _hooksInstalled = true;
            Main.Log.LogInfo("Confirmation hooks installed: native question/button/visibility/input-mode events; no keys registered.");
        }
        catch (Exception exception)
        {
            DebugLogger.Error("confirmation_hook_failed", "Native confirmation API patch failed: " + exception);
            RemoveHooks();
        }
    }

    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(ConfirmationHandler), name);
    }

    /// <summary>
    /// Pages are registered before InitializeVisible runs, so panels already showing at startup get
    /// their initial state. A missing service leaves _initialized false, and later calls to
    /// Initialize try again.
    /// </summary>
    private void Initialize()
    {
        if (!_hooksInstalled || _initialized) return;
        if (!Engine.TryGetService(out _ui) || !Engine.TryGetService(out _camera) || !Engine.TryGetService(out _input))
        { DebugLogger.Error("confirmation_service_missing", "Native dialog accessibility requires original UI, camera and input services."); return; }
        _initialized = true;
        List<IManagedUI> pages = new List<IManagedUI>();
        _ui.GetManagedUIs(pages);
        foreach (IManagedUI page in pages) Register(page);
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(TextGenerated);
        foreach (ConfirmationPageHandler page in _pages.Values) page.InitializeVisible();
    }

    private void Register(IManagedUI page)
    {
        ConfirmationPanel panel = page as ConfirmationPanel;
        if (panel == null || panel.gameObject.name != "LL_ConfirmationUI" || _pages.ContainsKey(panel)) return;
        ConfirmationPageHandler handler = new ConfirmationPageHandler(this, panel);
        _pages.Add(panel, handler);
        handler.Bind();
    }

    /// <summary>
    /// Reading is refused unless UI rendering and input processing are on, the console is hidden,
    /// and no other modal UI is active. It is also refused when the current selection is a legacy
    /// or TMP input field.
    /// </summary>
    internal bool CanRead(IManagedUI page)
    {
        if (!_attached || !_initialized || _ui == null || _camera == null || !_camera.RenderUI ||
            _input == null || !_input.ProcessInput || ConsoleGUI.Visible || (_ui.AnyModal && !_ui.IsActiveModalUI(page))) return false;
        GameObject selected = EventUtils.Selected;
        return selected == null || (selected.GetComponent<UnityEngine.UI.InputField>() == null &&
            selected.GetComponent<TMP_InputField>() == null);
    }

    private void TextGenerated(UnityEngine.Object source)
    {
        foreach (ConfirmationPageHandler page in _pages.Values) page.TextGenerated(source);
    }

    /// <summary>
    /// Runs after every ManagedUI construction, so panels created after Initialize are still picked
    /// up; Register ignores anything that isn't the named confirmation panel.
    /// </summary>
    private static void RegistrationPostfix(IManagedUI uiComponent)
    {
        _current.Register(uiComponent);
    }

    private static void MessagePostfix(ConfirmationPanel __instance)
    {
        // Registers on demand when a message arrives for a panel not yet in the dictionary.
        if (!_current._pages.ContainsKey(__instance)) _current.Register(__instance);
        ConfirmationPageHandler page;
        if (_current._pages.TryGetValue(__instance, out page)) page.MessageChanged();
    }

    /// <summary>
    /// Harmony hands __state from prefix to postfix. A default state with a null Page marks an
    /// untracked panel. The revision taken here pairs the later completion with this particular
    /// visibility change.
    /// </summary>
    private static void VisibilityPrefix(ScriptableUIBehaviour __instance, bool visible, out VisibilityState __state)
    {
        __state = new VisibilityState();
        ConfirmationPanel panel = __instance as ConfirmationPanel;
        ConfirmationPageHandler page;
        if (panel != null && _current._pages.TryGetValue(panel, out page))
            __state = new VisibilityState { Page = page, Revision = page.BeginVisibility(visible) };
    }

    private static void VisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state)
    {
        if (__state.Page != null)
            __state.Page.CompleteVisibility(visible, __state.Revision);
    }

    private static void ChangeVisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, VisibilityState __state, ref UniTask __result)
    {
        if (__state.Page == null) return;
        // Replacing __result makes callers who await ChangeVisibility also wait for
        // CompleteVisibility.
        __result = __result.ContinueWith(delegate { __state.Page.CompleteVisibility(visible, __state.Revision); });
    }

    private static void InputModePostfix(CustomUI __instance, InputMode mode)
    {
        ConfirmationPanel panel = __instance as ConfirmationPanel;
        ConfirmationPageHandler page;
        if (panel == null || !_current._pages.TryGetValue(panel, out page)) return;
        page.RefreshNavigation("INPUT_MODE");
        // After the native input-mode handler has run, the panel's own focus mode is disabled
        // again.
        panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Disabled;
    }

    private static void DisabledPostfix(CustomUI __instance)
    {
        ConfirmationPanel panel = __instance as ConfirmationPanel;
        ConfirmationPageHandler page;
        if (panel != null && _current._pages.TryGetValue(panel, out page)) page.Disable();
    }

    /// <summary>
    /// Also serves as the engine-destroyed callback. Resetting _initialized lets the next
    /// initialization fetch services and register panels again.
    /// </summary>
    private void ClearBindings()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(TextGenerated);
        foreach (ConfirmationPageHandler page in _pages.Values) page.Disconnect();
        _pages.Clear();
        _ui = null;
        _camera = null;
        _input = null;
        _initialized = false;
    }

    private void RemoveHooks()
    {
        try
        {
            _harmony.UnpatchSelf();
            // If unpatching throws, this line is skipped and _hooksInstalled stays true.
            _hooksInstalled = false;
        }
        catch (Exception exception)
        {
            DebugLogger.Error("confirmation_unpatch_failed", "Native confirmation API cleanup failed: " + exception);
        }
    }

    /// <summary>
    /// Engine events are unsubscribed first, so Initialize cannot run while bindings and hooks are
    /// being torn down.
    /// </summary>
    internal void Detach()
    {
        if (!_attached) return;
        Engine.OnInitializationFinished -= Initialize;
        Engine.OnDestroyed -= ClearBindings;
        ClearBindings();
        RemoveHooks();
        _current = null;
        _attached = false;
    }

    /// <summary>
    /// Carries the tracked page and its visibility revision from the prefix to the matching
    /// postfix.
    /// </summary>
    internal struct VisibilityState
    {
        internal ConfirmationPageHandler Page;
        internal long Revision;
    }
}
