/*
 * Writes diagnostic log lines about Unity scenes, Naninovel managed UI pages, the shortcut panel
 * and the startup intro sequence, without changing any of them. Attach subscribes to engine and
 * scene events and installs Harmony patches whose static callbacks forward to the one active
 * instance held in _current; Detach reverses both. Names captured from the ManagedUI constructor
 * are stored per page, so later show and hide lines can report a page as registered or still
 * pending. Every PAGE, SCENE and INTRO line takes a number from one shared counter, so their order
 * can be rebuilt even within a single frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlvaVel
{
    /// <summary>
    /// Reports startup, shortcut panel, page visibility, and scene changes.
    /// It never searches hierarchy names, creates pages, or changes UI state.
    /// </summary>
    internal sealed class PageDiagnosticsHandler
    {
        /// <summary>
        /// UnpatchSelf removes every patch made under this ID, so all hooks from this handler are
        /// undone together.
        /// </summary>
        private const string HarmonyId = "com.dormevio.accessibility.pages";
        /// <summary>
        /// Harmony callbacks are static and cannot receive an instance, so they reach the handler
        /// through this field.
        /// </summary>
        private static PageDiagnosticsHandler _current;
        private readonly Harmony _harmony = new(HarmonyId);
        /// <summary>
        /// Keyed by page instance, so registering the same page again overwrites its name; emptied
        /// on engine destruction and on Detach.
        /// </summary>
        private readonly Dictionary<IManagedUI, string> _registeredNames = new();
        private bool _attached, _hooksInstalled;
        /// <summary>
        /// Incremented by Record, RecordScene and IntroStepPrefix alike.
        /// </summary>
        private long _sequence;

        internal void Attach()
        {
            // Must be set before InstallHooks, because patched methods can run as soon as their
            // patch is applied.
            _current = this;
            InstallHooks();
            Engine.OnInitializationFinished += HandleEngineInitialized;
            Engine.OnDestroyed += HandleEngineDestroyed;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
            _attached = true;
            // sceneLoaded reports only later loads, so the scene already active at attach time is
            // logged here.
            RecordScene("INITIAL", SceneManager.GetActiveScene());
            // If the engine finished initializing before Attach, the event will not fire again, so
            // the snapshot is taken directly.
            if (Engine.Initialized) HandleEngineInitialized();
        }

        internal void Detach()
        {
            // Makes a repeated Detach, or a Detach without Attach, do nothing.
            if (!_attached) return;
            Engine.OnInitializationFinished -= HandleEngineInitialized;
            Engine.OnDestroyed -= HandleEngineDestroyed;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            RemoveHooks();
            _registeredNames.Clear();
            _current = null;
            _attached = false;
        }

        private void InstallHooks()
        {
            try
            {
                // All seven targets are resolved before any patch is applied; if one is missing,
                // none are patched, so the hooks are all or nothing.
                var registration = AccessTools.Constructor(typeof(ManagedUI), new[] { typeof(string), typeof(GameObject), typeof(IManagedUI) });
                var visibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour), "HandleVisibilityChanged", new[] { typeof(bool) });
                var show = AccessTools.DeclaredMethod(typeof(ShortcutPanelController), nameof(ShortcutPanelController.ShowShortcutPanel));
                var hide = AccessTools.DeclaredMethod(typeof(ShortcutPanelController), nameof(ShortcutPanelController.HideShortcutPanel));
                var introRoot = AccessTools.DeclaredMethod(typeof(LLIntroSequencePlayer), "CreateTimelineRoot");
                var introStep = AccessTools.DeclaredMethod(typeof(LLIntroSequencePlayer), nameof(LLIntroSequencePlayer.TransitionToStep));
                var introItems = AccessTools.DeclaredMethod(typeof(LLIntroSequencePlayer), nameof(LLIntroSequencePlayer.CreateTimelineItemStates));
                if (registration == null || visibility == null || show == null || hide == null || introRoot == null || introStep == null || introItems == null)
                { DebugLogger.Error("page_hook_missing", "A verified page hook target is missing; no hooks were installed."); return; }
                // If a later Patch call throws, the catch calls RemoveHooks to undo the patches
                // already applied, and _hooksInstalled stays false.
                _harmony.Patch(registration, postfix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(RegistrationPostfix)));
                _harmony.Patch(visibility, prefix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(VisibilityPrefix)));
                // Show and hide share one postfix; the log event name comes from the patched
                // method's name.
                _harmony.Patch(show, postfix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(ShortcutPostfix)));
                _harmony.Patch(hide, postfix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(ShortcutPostfix)));
                _harmony.Patch(introRoot, postfix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(IntroRootPostfix)));
                _harmony.Patch(introStep, prefix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(IntroStepPrefix)));
                _harmony.Patch(introItems, postfix: new HarmonyMethod(typeof(PageDiagnosticsHandler), nameof(IntroItemsPostfix)));
                _hooksInstalled = true;
                Main.Log.LogInfo("Page hooks installed: registration, visibility, ShortcutPanel, startup transitions, and intro image alternatives.");
            }
            catch (Exception error) { DebugLogger.Error("page_hook_failed", $"Game API patch installation failed: {error}"); RemoveHooks(); }
        }

        private void RemoveHooks()
        {
            // _hooksInstalled is cleared only if unpatching succeeds.
            try { _harmony.UnpatchSelf(); _hooksInstalled = false; }
            catch (Exception error) { DebugLogger.Error("page_unpatch_failed", $"Game API patch cleanup failed: {error}"); }
        }

        private void HandleEngineInitialized()
        {
            // With twelve managed UIs, this logs one count line followed by twelve INITIAL page
            // lines.
            if (!Engine.TryGetService<IUIManager>(out var ui))
            { DebugLogger.Error("ui_manager_missing", "UI manager is unavailable for the initialization snapshot."); return; }
            var pages = new List<IManagedUI>();
            ui.GetManagedUIs(pages);
            Main.Log.LogInfo($"Page initialization snapshot: {pages.Count} registered UI instances.");
            // The snapshot is still taken without hooks, but no REGISTER, SHOW or HIDE lines will
            // follow.
            if (!_hooksInstalled) DebugLogger.Error("page_hooks_unavailable", "Page snapshot is available, but transition hooks were not installed.");
            foreach (var page in pages) RecordPage("INITIAL", page, page.Visible);
        }

        private void HandleEngineDestroyed()
        {
            Main.Log.LogInfo("Page registry cleared on engine destruction.");
            _registeredNames.Clear();
        }

        private void Register(string registeredName, GameObject gameObject, IManagedUI page)
        {
            // An incomplete registration stores no name, so that page is later reported as
            // pending.
            if (page == null || gameObject == null || string.IsNullOrEmpty(registeredName))
            { DebugLogger.Error("invalid_page_registration", "Managed UI registration lacks its name, object, or component."); return; }
            _registeredNames[page] = registeredName;
            Record("REGISTER", gameObject, page.GetType(), registeredName, "registered", page.Visible);
        }

        private void RecordPage(string reason, IManagedUI page, bool visible)
        {
            if (page == null) { DebugLogger.Error("page_missing", "A page diagnostic callback supplied no page instance."); return; }
            // The explicit null test uses Unity's overloaded equality, which also catches
            // destroyed components that still pass the type check.
            if (page is not Component component || component == null) { DebugLogger.Error("page_component_missing", $"Managed page is not a Unity component: {page.GetType().FullName}"); return; }
            bool registered = _registeredNames.TryGetValue(page, out string name);
            // If the page was never registered, name stays null; Escape turns it into empty quotes
            // and the status reads pending.
            Record(reason, component.gameObject, page.GetType(), name, registered ? "registered" : "pending", visible);
        }

        private void Record(string reason, GameObject gameObject, Type componentType, string registeredName, string registrationStatus, bool visible)
        {
            // Every caller checks that gameObject is non-null, or obtains it from a live
            // component, before reaching here.
            string scene = gameObject.scene.name;
            string hierarchy = GetHierarchy(gameObject.transform);
            // The pre-increment makes the first logged line seq=1.
            Main.Log.LogInfo($"[PAGE] seq={++_sequence} frame={Time.frameCount} event={reason} name='{Escape(registeredName)}' registration={registrationStatus} object='{Escape(gameObject.name)}' id={gameObject.GetInstanceID()} type='{componentType.FullName}' scene='{Escape(scene)}' path='{Escape(hierarchy)}' visible={visible} activeSelf={gameObject.activeSelf} activeHierarchy={gameObject.activeInHierarchy}");
        }

        private void RecordShortcut(GameObject gameObject, ShortcutPanelController controller, string methodName)
        {
            if (gameObject == null)
            { DebugLogger.Error("shortcut_panel_missing", "ShortcutPanelController has no configured ShortcutPanel object."); return; }
            // The panel has no managed visibility flag, so its own activeSelf is reported as
            // visible.
            Record(methodName, gameObject, controller.GetType(), null, "unmanaged", gameObject.activeSelf);
        }

        /// <summary>
        /// The load mode is part of the event name, for example LOADED_Single or LOADED_Additive.
        /// </summary>
        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode) => RecordScene($"LOADED_{mode}", scene);
        private void HandleActiveSceneChanged(Scene previous, Scene current) => RecordScene("ACTIVE_CHANGED", current);

        private void RecordScene(string reason, Scene scene)
        {
            Main.Log.LogInfo($"[SCENE] seq={++_sequence} frame={Time.frameCount} event={reason} valid={scene.IsValid()} name='{Escape(scene.name)}' path='{Escape(scene.path)}' buildIndex={scene.buildIndex}");
        }

        private static string GetHierarchy(Transform transform)
        {
            var names = new List<string>();
            // Walks from the object up to its root. For Button under Menu under Canvas, this
            // collects Button, Menu, Canvas, which after reversal joins to Canvas/Menu/Button.
            for (var current = transform; current != null; current = current.parent) names.Add(current.name);
            names.Reverse();
            return string.Join("/", names);
        }

        private static string Escape(string value)
        {
            if (value == null) return string.Empty;
            // Backslashes are escaped first so the escapes added afterwards are not doubled; for
            // example, it's becomes it\'s and a newline becomes \n.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Harmony binds these parameters by name to the constructor arguments, so the names must
        /// stay name, gameObject and uiComponent.
        /// </summary>
        private static void RegistrationPostfix(string name, GameObject gameObject, IManagedUI uiComponent) => _current.Register(name, gameObject, uiComponent);

        private static void VisibilityPrefix(ScriptableUIBehaviour __instance, bool visible)
        {
            // Managed pages are logged with their registration status. Otherwise, only
            // EngineInitializationUI instances and exact ScriptableUIBehaviour instances are
            // logged, as unmanaged; all other subclasses are skipped.
            if (__instance is IManagedUI page) _current.RecordPage(visible ? "SHOW" : "HIDE", page, visible);
            else if (__instance is EngineInitializationUI || __instance.GetType() == typeof(ScriptableUIBehaviour))
                _current.Record(visible ? "SHOW" : "HIDE", __instance.gameObject, __instance.GetType(), null, "unmanaged", visible);
        }

        /// <summary>
        /// The triple-underscore parameter injects the controller's private ShortcutPanel field,
        /// and __originalMethod supplies ShowShortcutPanel or HideShortcutPanel as the event name.
        /// </summary>
        private static void ShortcutPostfix(ShortcutPanelController __instance, GameObject ___ShortcutPanel, MethodBase __originalMethod)
            => _current.RecordShortcut(___ShortcutPanel, __instance, __originalMethod.Name);

        private static void IntroRootPostfix(GameObject __result)
        {
            // __result is the root object the original method just created; a null root is
            // reported instead of logged.
            if (__result == null)
            { DebugLogger.Error("intro_root_missing", "Startup sequence root creation returned no object."); return; }
            _current.Record("INTRO_ROOT", __result, typeof(LLIntroSequencePlayer), null, "unmanaged", __result.activeSelf);
        }

        private static void IntroStepPrefix(LLIntroSequence sequence, int previousStep, int currentStep)
        {
            if (sequence == null)
            { DebugLogger.Error("intro_sequence_missing", "Startup step transition received no sequence asset."); return; }
            // As a static method, it advances the shared counter through _current, and as a prefix
            // it logs the requested step before the transition runs.
            Main.Log.LogInfo($"[INTRO] seq={++_current._sequence} frame={Time.frameCount} event=STEP_REQUEST name='{Escape(sequence.name)}' previousStep={previousStep} currentStep={currentStep} type='{typeof(LLIntroSequencePlayer).FullName}' method=TransitionToStep");
        }

        /// <summary>
        /// The collection returned by CreateTimelineItemStates is handed to IntroImageHandler.Bind;
        /// this handler writes no log line for it.
        /// </summary>
        private static void IntroItemsPostfix(IEnumerable __result) => IntroImageHandler.Bind(__result);
    }
}
