/*
 * Connects Naninovel's dialogue printer and choice panel to accessibility handlers by
 * Harmony-patching engine methods and keeping one handler per panel instance. Attach installs the
 * patches and waits for engine initialization, which resolves the engine services, registers the
 * managed UIs that already exist, connects choice input and creates the keyboard actions. After
 * that, the patched engine methods call back through the static _current instance to register
 * panels created later, resync choice lists and track visibility. ClearBindings runs on engine
 * destruction or Detach and drops every subscription and handler, while the patches themselves are
 * removed only by Detach. StoryInputHandler owns the four story keys, and each key goes through
 * StoryHandler's gating checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using LL.Naninovel.Printers;

namespace AlvaVel
{
    internal sealed class StoryHandler
    {
        /// <summary>
        /// UnpatchSelf on this instance removes only the patches applied through it, so other
        /// patches on the same engine methods are left in place.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.story");
        /// <summary>
        /// Keyed by panel instance; Register returns early on a known key, so each panel gets
        /// exactly one handler.
        /// </summary>
        private readonly Dictionary<LL_RevealableTextPrinterPanel, StoryPageHandler> _stories
            = new Dictionary<LL_RevealableTextPrinterPanel, StoryPageHandler>();
        private readonly Dictionary<ChoiceHandlerPanel, ChoicePageHandler> _choices
            = new Dictionary<ChoiceHandlerPanel, ChoicePageHandler>();
        /// <summary>
        /// The Harmony patch methods are static, so this field is their only route to the live
        /// instance; Attach sets it before InstallHooks for that reason.
        /// </summary>
        private static StoryHandler _current;
        /// <summary>
        /// Filled in by InstallHooks and read by SyncChoices to get a panel's current button list.
        /// </summary>
        private PropertyInfo _choiceButtons;
        private IUIManager _ui;
        private ICameraManager _camera;
        private IInputManager _input;
        private IScriptPlayer _player;
        private StoryInputHandler _keys;
        /// <summary>
        /// Set to the most recently registered or revealed printer; only this handler accepts the
        /// story keys (see CanUseControls).
        /// </summary>
        private StoryPageHandler _activeStory;
        private InputAction _nativeNavigate;
        /// <summary>
        /// _attached lets Detach return early when nothing was attached; _hooksInstalled stops
        /// HandleInitialized from wiring services when patching did not happen.
        /// </summary>
        private bool _attached;
        private bool _hooksInstalled;

        internal IScriptPlayer Player { get { return _player; } }
        internal IInputManager Input { get { return _input; } }

        /// <summary>
        /// If the engine has already finished initializing, the event will not fire again for that
        /// run, so the handler is called directly; the event subscription still covers later
        /// re-initializations.
        /// </summary>
        internal void Attach()
        {
            _current = this;
            InstallHooks();
            Engine.OnInitializationFinished += HandleInitialized;
            Engine.OnDestroyed += ClearBindings;
            _attached = true;
            if (Engine.Initialized) HandleInitialized();
        }

        internal void Detach()
        {
            if (!_attached) return;
            Engine.OnInitializationFinished -= HandleInitialized;
            Engine.OnDestroyed -= ClearBindings;
            // Bindings are cleared before unpatching, while _current still points here.
            ClearBindings();
            RemoveHooks();
            _current = null;
            _attached = false;
        }

        /// <summary>
        /// Works all-or-nothing: every target is resolved first, and if any is null nothing is
        /// patched and _hooksInstalled stays false. If a Patch call throws partway through,
        /// RemoveHooks undoes the patches that were already applied.
        /// </summary>
        private void InstallHooks()
        {
            try
            {
                ConstructorInfo create = AccessTools.Constructor(typeof(ManagedUI),
                    new Type[] { typeof(string), typeof(GameObject), typeof(IManagedUI) });
                MethodInfo reveal = AccessTools.DeclaredMethod(typeof(UITextPrinter), "Reveal",
                    new Type[] { typeof(float), typeof(AsyncToken) });
                MethodInfo visibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour),
                    "SetVisibility", new Type[] { typeof(bool) });
                MethodInfo changeVisibility = AccessTools.DeclaredMethod(typeof(ScriptableUIBehaviour),
                    "ChangeVisibility", new Type[] { typeof(bool), typeof(float?), typeof(AsyncToken) });
                MethodInfo addButton = AccessTools.DeclaredMethod(typeof(ChoiceHandlerPanel), "AddChoiceButton");
                MethodInfo removeButton = AccessTools.DeclaredMethod(typeof(ChoiceHandlerPanel), "RemoveChoiceButton");
                MethodInfo clearButtons = AccessTools.DeclaredMethod(typeof(ChoiceHandlerPanel), "RemoveAllChoiceButtons");
                MethodInfo delayedClear = AccessTools.DeclaredMethod(typeof(ChoiceHandlerPanel), "RemoveAllChoiceButtonsDelayed");
                MethodInfo initialize = AccessTools.DeclaredMethod(typeof(ChoiceHandlerButton), "Initialize");
                MethodInfo lockChanged = AccessTools.DeclaredMethod(typeof(ChoiceHandlerButton), "HandleLockChanged");
                MethodInfo enable = AccessTools.DeclaredMethod(typeof(CustomUI), "OnEnable");
                MethodInfo disable = AccessTools.DeclaredMethod(typeof(CustomUI), "OnDisable");
                MethodInfo move = AccessTools.DeclaredMethod(typeof(Selectable), "OnMove", new Type[] { typeof(AxisEventData) });
                _choiceButtons = AccessTools.Property(typeof(ChoiceHandlerPanel), "ChoiceButtons");
                if (create == null || reveal == null || visibility == null || changeVisibility == null ||
                    addButton == null || removeButton == null || clearButtons == null || delayedClear == null ||
                    initialize == null || lockChanged == null || enable == null || disable == null ||
                    move == null || _choiceButtons == null)
                {
                    DebugLogger.Error("story_hook_missing",
                        "A verified story/choice API hook is unavailable; story hooks were not installed.");
                    return;
                }
                // A postfix on the ManagedUI constructor catches UIs that are created after
                // initialization.
                _harmony.Patch(create, postfix: Hook("RegistrationPostfix"));
                // A prefix, so the dialogue is read out before the reveal starts, not after it.
                _harmony.Patch(reveal, prefix: Hook("RevealPrefix"));
                _harmony.Patch(visibility, postfix: Hook("VisibilityPostfix"));
                _harmony.Patch(changeVisibility, postfix: Hook("ChangeVisibilityPostfix"));
                // All four choice-list mutators share one postfix, which re-registers the panel
                // and resyncs its buttons.
                _harmony.Patch(addButton, postfix: Hook("ChoicesPostfix"));
                _harmony.Patch(removeButton, postfix: Hook("ChoicesPostfix"));
                _harmony.Patch(clearButtons, postfix: Hook("ChoicesPostfix"));
                _harmony.Patch(delayedClear, postfix: Hook("ChoicesPostfix"));
                _harmony.Patch(initialize, postfix: Hook("ChoiceDataPostfix"));
                _harmony.Patch(lockChanged, postfix: Hook("ChoiceDataPostfix"));
                _harmony.Patch(enable, postfix: Hook("ChoiceEnabledPostfix"));
                _harmony.Patch(disable, postfix: Hook("ChoiceDisabledPostfix"));
                // Patches OnMove on every Selectable; the prefix and postfix act only when the
                // object carries a ChoiceButtonHandler.
                _harmony.Patch(move, prefix: Hook("ChoiceMovePrefix"), postfix: Hook("ChoiceMovePostfix"));
                _hooksInstalled = true;
                Main.Log.LogInfo("Story hooks installed: full text before Reveal, original controls, choice creation/visibility/data.");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("story_hook_failed", "Story game API patch installation failed: " + ex);
                RemoveHooks();
            }
        }

        /// <summary>
        /// Looks up a private static method of this class by name, so each string passed here has
        /// to match a method name exactly.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(StoryHandler), name);
        }

        private void RemoveHooks()
        {
            try { _harmony.UnpatchSelf(); _hooksInstalled = false; }
            catch (Exception ex) { DebugLogger.Error("story_unpatch_failed", "Story game API patch cleanup failed: " + ex); }
        }

        private void HandleInitialized()
        {
            // A non-null _input means initialization already succeeded. It can be reached twice:
            // from Attach directly and from the engine event.
            if (_input != null) return;
            if (!_hooksInstalled) return;
            if (!Engine.TryGetService(out _ui) || !Engine.TryGetService(out _camera) ||
                !Engine.TryGetService(out _input) || !Engine.TryGetService(out _player))
            {
                DebugLogger.Error("story_service_missing", "Story accessibility requires original UI, camera, input and script services.");
                // A failed lookup can leave some services assigned. _input is reset so a later
                // call retries and so CanUseControls stays false.
                _input = null;
                return;
            }
            _player.OnAutoPlay += HandleAutoPlay;
            _player.OnSkip += HandleSkip;
            List<IManagedUI> pages = new List<IManagedUI>();
            _ui.GetManagedUIs(pages);
            foreach (IManagedUI page in pages) Register(page);
            // Choice panels registered before initialization were skipped by Register's
            // ConnectChoice call because _input was null; this loop connects every known panel.
            foreach (ChoicePageHandler choice in _choices.Values) ConnectChoice(choice);
            _keys = new StoryInputHandler(this);
            InputConfiguration input = Engine.GetConfiguration<InputConfiguration>();
            if (input == null || input.InputActions == null ||
                (_nativeNavigate = input.InputActions.FindAction("UI/Navigate")) == null)
            {
                DebugLogger.Error("choice_native_navigation_missing",
                    "Original installed UI/Navigate action is unavailable.");
            }
            else _nativeNavigate.performed += HandleNativeNavigate;
            // TextMeshPro raises this global event for any text object; each choice handler
            // receives it and checks the source itself.
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(HandleTextGenerated);
            Main.Log.LogInfo("[STORY_INPUT] event callbacks enabled: leftBracket/rightBracket/backslash/r; story context only.");
        }

        /// <summary>
        /// Accepts only the two panel types whose game objects have these exact names; every other
        /// managed UI is ignored. A newly registered story printer becomes the active one.
        /// </summary>
        private void Register(IManagedUI page)
        {
            LL_RevealableTextPrinterPanel story = page as LL_RevealableTextPrinterPanel;
            if (story != null && story.gameObject.name == "LL_DialoguePrinter")
            {
                if (_stories.ContainsKey(story)) return;
                StoryPageHandler handler = new StoryPageHandler(this, story);
                _stories.Add(story, handler);
                handler.Bind();
                _activeStory = handler;
                return;
            }
            ChoiceHandlerPanel choice = page as ChoiceHandlerPanel;
            if (choice != null && choice.gameObject.name == "LL_ButtonListChoiceHandler")
            {
                if (_choices.ContainsKey(choice)) return;
                ChoicePageHandler handler = new ChoicePageHandler(this, choice);
                _choices.Add(choice, handler);
                // Before initialization there is no input service, so connecting is deferred to
                // HandleInitialized or the OnEnable postfix.
                if (_input != null) ConnectChoice(handler);
                SyncChoices(choice);
            }
        }

        private void ConnectChoice(ChoicePageHandler page)
        {
            page.ConnectInput(_input, Engine.GetConfiguration<InputConfiguration>());
            page.Refresh("INITIAL", true);
        }

        /// <summary>
        /// Ignores panels that are not registered. A reflection exception, or a value that is not a
        /// read-only list of buttons, is logged and the sync is skipped.
        /// </summary>
        private void SyncChoices(ChoiceHandlerPanel panel)
        {
            ChoicePageHandler page;
            if (!_choices.TryGetValue(panel, out page)) return;
            object value;
            try
            {
                value = _choiceButtons.GetValue(panel);
            }
            catch (Exception ex) { DebugLogger.Error("choice_list_failed", "Original choice-list reflection failed: " + ex); return; }
            var buttons = value as IReadOnlyList<ChoiceHandlerButton>;
            if (buttons == null)
            {
                DebugLogger.Error("choice_list_invalid",
                    "Verified ChoiceButtons property did not return the original choice list.");
                return;
            }
            page.Sync(buttons);
        }

        internal bool CanRead(IManagedUI page)
        {
            // Reading is blocked while services are missing, the camera is not rendering UI, the
            // console is open or another modal UI is active.
            if (_ui == null || _camera == null || !_camera.RenderUI || ConsoleGUI.Visible) return false;
            if (_ui.AnyModal && !_ui.IsActiveModalUI(page)) return false;
            GameObject selected = EventUtils.Selected;
            // Also blocked while a text input field has selection, so typing there does not
            // trigger reading.
            return selected == null ||
                (selected.GetComponent<InputField>() == null && selected.GetComponent<TMP_InputField>() == null);
        }

        internal bool CanUseKeys(StoryPageHandler page)
        {
            // On top of the control checks, the engine must be sampling its Continue input and no
            // choice panel may be visible, so the bracket keys stay idle while a choice is shown.
            if (!CanUseControls(page) || !_input.IsSampling("Continue")) return false;
            foreach (ChoicePageHandler choice in _choices.Values)
                if (choice.IsVisible) return false;
            return true;
        }

        internal bool CanUseControls(StoryPageHandler page)
        {
            // Short-circuit order matters: the _input null check comes before _input.ProcessInput
            // is read.
            return page == _activeStory && page.IsVisible && CanRead(page.Panel) && _input != null && _input.ProcessInput;
        }

        internal void Browse(int direction)
        {
            if (_activeStory != null && CanUseKeys(_activeStory)) _activeStory.Browse(direction);
        }

        internal void Click()
        {
            if (_activeStory != null && CanUseKeys(_activeStory)) _activeStory.Click();
        }

        internal void Repeat()
        {
            if (_activeStory != null && CanUseKeys(_activeStory)) _activeStory.ReadDialogue("REPEAT");
        }

        /// <summary>
        /// The active flag is not used; the handler receives an event key for both the on and off
        /// transitions.
        /// </summary>
        private void HandleAutoPlay(bool active) { if (_activeStory != null) _activeStory.HandlePlayerState("image_story_auto"); }
        private void HandleSkip(bool active) { if (_activeStory != null) _activeStory.HandlePlayerState("image_story_skip"); }

        /// <summary>
        /// Patches stay installed, and _input becomes null, so the next engine initialization
        /// passes HandleInitialized's guard and rebuilds every binding.
        /// </summary>
        private void ClearBindings()
        {
            if (_nativeNavigate != null) _nativeNavigate.performed -= HandleNativeNavigate;
            _nativeNavigate = null;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(HandleTextGenerated);
            if (_keys != null) _keys.Disconnect();
            _keys = null;
            if (_player != null)
            {
                _player.OnAutoPlay -= HandleAutoPlay;
                _player.OnSkip -= HandleSkip;
            }
            foreach (ChoicePageHandler choice in _choices.Values) choice.Disconnect();
            foreach (StoryPageHandler story in _stories.Values) story.Disconnect();
            _choices.Clear();
            _stories.Clear();
            _activeStory = null;
            _ui = null;
            _camera = null;
            _input = null;
            _player = null;
        }

        /// <summary>
        /// Harmony binds uiComponent by matching its name to the constructor's IManagedUI
        /// parameter.
        /// </summary>
        private static void RegistrationPostfix(IManagedUI uiComponent)
        {
            _current.Register(uiComponent);
        }

        private void HandleTextGenerated(UnityEngine.Object source)
        {
            foreach (ChoicePageHandler choice in _choices.Values) choice.HandleTextGenerated(source);
        }

        /// <summary>
        /// Refreshes and logs every visible, readable choice panel after the game's own navigation
        /// action, keeping their state in line with the engine's selection.
        /// </summary>
        private void HandleNativeNavigate(InputAction.CallbackContext context)
        {
            foreach (ChoicePageHandler choice in _choices.Values)
                if (choice.IsVisible && CanRead(choice.Panel))
                {
                    choice.Refresh("NATIVE_NAVIGATE", false);
                    choice.LogNavigation("ACTION", null);
                }
        }

        private static void ChoiceMovePrefix(Selectable __instance, AxisEventData eventData)
        {
            // The prefix and postfix bracket the move, so the handler can compare the selection
            // before and after.
            ChoiceButtonHandler handler = __instance.GetComponent<ChoiceButtonHandler>();
            if (handler != null) handler.BeforeMove(eventData);
        }

        private static void ChoiceMovePostfix(Selectable __instance, AxisEventData eventData)
        {
            ChoiceButtonHandler handler = __instance.GetComponent<ChoiceButtonHandler>();
            if (handler != null) handler.AfterMove(eventData);
        }

        private static void ChoiceEnabledPostfix(CustomUI __instance)
        {
            ChoiceHandlerPanel panel = __instance as ChoiceHandlerPanel;
            ChoicePageHandler page;
            // Input is reconnected on enable only once services exist; before that,
            // HandleInitialized does the connecting.
            if (panel != null && _current._input != null && _current._choices.TryGetValue(panel, out page))
                _current.ConnectChoice(page);
        }

        private static void ChoiceDisabledPostfix(CustomUI __instance)
        {
            ChoiceHandlerPanel panel = __instance as ChoiceHandlerPanel;
            ChoicePageHandler page;
            // Disabling a panel releases its input but keeps its handler registered, so a later
            // OnEnable can reconnect it.
            if (panel != null && _current._choices.TryGetValue(panel, out page)) page.ReleaseInput();
        }

        private static void RevealPrefix(UITextPrinter __instance)
        {
            // Printers of other panel types are skipped.
            LL_RevealableTextPrinterPanel panel = __instance.PrinterPanel as LL_RevealableTextPrinterPanel;
            if (panel == null) return;
            // Registers on demand, in case the printer was created before the constructor postfix
            // existed or was filtered at that time.
            _current.Register(panel);
            StoryPageHandler page;
            if (!_current._stories.TryGetValue(panel, out page)) return;
            // The printer that is revealing becomes the active story, so a second printer takes
            // over the keys when it speaks.
            _current._activeStory = page;
            _current._activeStory.ReadDialogue("BEFORE_REVEAL");
        }

        private static void ChoicesPostfix(ChoiceHandlerPanel __instance)
        {
            // Registers first so that SyncChoices finds a handler for this panel.
            _current.Register(__instance);
            _current.SyncChoices(__instance);
        }

        private static void ChoiceDataPostfix(ChoiceHandlerButton __instance)
        {
            // Passing true includes inactive parents, so buttons under a hidden panel still
            // resolve it.
            ChoiceHandlerPanel panel = __instance.GetComponentInParent<ChoiceHandlerPanel>(true);
            if (panel == null) return;
            _current.Register(panel);
            _current.SyncChoices(panel);
        }

        /// <summary>
        /// SetVisibility is instant, so the begin and complete steps run back to back.
        /// </summary>
        private static void VisibilityPostfix(ScriptableUIBehaviour __instance, bool visible)
        {
            ChoiceHandlerPanel panel = __instance as ChoiceHandlerPanel;
            ChoicePageHandler page;
            if (panel != null && _current._choices.TryGetValue(panel, out page))
            {
                page.BeginVisibility(visible);
                page.CompleteVisibility(visible);
                return;
            }
            ChoiceHandlerButton button = __instance as ChoiceHandlerButton;
            // For a single button, its panel's data is resynced.
            if (button != null) ChoiceDataPostfix(button);
        }

        private static void ChangeVisibilityPostfix(ScriptableUIBehaviour __instance, bool visible, ref Naninovel.UniTask __result)
        {
            ChoiceHandlerPanel panel = __instance as ChoiceHandlerPanel;
            ChoicePageHandler page;
            if (panel != null && _current._choices.TryGetValue(panel, out page))
            {
                // ChangeVisibility animates, so completion is attached to the returned task.
                // Replacing __result makes the caller await the continuation too. The revision
                // discards stale completions: after a show and then a hide started before the show
                // ends, the hide holds the newer revision and the show's continuation does
                // nothing.
                long revision = page.BeginVisibility(visible);
                page.Refresh("VISIBILITY_CHANGED", false);
                __result = __result.ContinueWith(() =>
                {
                    if (page.IsCurrentVisibility(revision)) page.CompleteVisibility(visible);
                });
                return;
            }
            ChoiceHandlerButton button = __instance as ChoiceHandlerButton;
            if (button != null)
            {
                // A button's data is synced at once, and its parent panel refreshes again after
                // the button's animation ends.
                ChoiceDataPostfix(button);
                ChoiceHandlerPanel parent = button.GetComponentInParent<ChoiceHandlerPanel>(true);
                ChoicePageHandler parentPage;
                if (parent != null && _current._choices.TryGetValue(parent, out parentPage))
                    __result = __result.ContinueWith(() =>
                    {
                        parentPage.Refresh("BUTTON_VISIBILITY_COMPLETE", false);
                    });
            }
        }
    }

    /// <summary>
    /// Owns four standalone keyboard actions that exist outside the game's configured input map and
    /// are bound to the bracket, backslash and R keys.
    /// </summary>
    internal sealed class StoryInputHandler
    {
        private readonly InputAction _previous;
        private readonly InputAction _next;
        private readonly InputAction _click;
        private readonly InputAction _repeat;
        private readonly StoryHandler _owner;

        /// <summary>
        /// Actions are enabled as soon as they are built, which is why StoryHandler constructs this
        /// only after services are resolved.
        /// </summary>
        internal StoryInputHandler(StoryHandler owner)
        {
            _owner = owner;
            _previous = new InputAction("AccessibilityStoryPrevious", InputActionType.Button, "<Keyboard>/leftBracket");
            _next = new InputAction("AccessibilityStoryNext", InputActionType.Button, "<Keyboard>/rightBracket");
            _click = new InputAction("AccessibilityStoryClick", InputActionType.Button, "<Keyboard>/backslash");
            _repeat = new InputAction("AccessibilityStoryRepeat", InputActionType.Button, "<Keyboard>/r");
            _previous.performed += Previous;
            _next.performed += Next;
            _click.performed += Click;
            _repeat.performed += Repeat;
            _previous.Enable();
            _next.Enable();
            _click.Enable();
            _repeat.Enable();
        }

        /// <summary>
        /// Previous browses with -1 and Next with +1; StoryHandler drops any key press while
        /// CanUseKeys is false.
        /// </summary>
        private void Previous(InputAction.CallbackContext context) { _owner.Browse(-1); }
        private void Next(InputAction.CallbackContext context) { _owner.Browse(1); }
        private void Click(InputAction.CallbackContext context) { _owner.Click(); }
        private void Repeat(InputAction.CallbackContext context) { _owner.Repeat(); }

        /// <summary>
        /// Disables, unsubscribes, then disposes each action, so the instance cannot be reused
        /// afterwards; ClearBindings discards it and HandleInitialized builds a new one.
        /// </summary>
        internal void Disconnect()
        {
            _previous.Disable(); _next.Disable(); _click.Disable(); _repeat.Disable();
            _previous.performed -= Previous; _next.performed -= Next; _click.performed -= Click; _repeat.performed -= Repeat;
            _previous.Dispose(); _next.Dispose(); _click.Dispose(); _repeat.Dispose();
        }
    }
}
