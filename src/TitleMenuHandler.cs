using HarmonyLib;
using LL.Naninovel.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TitleMenu = Naninovel.UI.TitleMenu;
using Engine = Naninovel.Engine;
using IUIManager = Naninovel.IUIManager;
using IInputManager = Naninovel.IInputManager;

namespace AlvaVel
{
    /// <summary>
    /// One instance is live at a time: Attach stores it in _current, and Detach clears it.
    /// </summary>
    internal sealed class TitleMenuHandler
    {
        /// <summary>
        /// Static Harmony patches cannot capture an instance, so they reach the live handler
        /// through this field. Patches that check it for null do nothing after Detach.
        /// </summary>
        static TitleMenuHandler _current;

        /// <summary>
        /// Holds one binding per title menu. Register skips menus already present, and
        /// ClearBindings empties the dictionary when the engine is destroyed.
        /// </summary>
        readonly Dictionary<TitleMenu, MenuBinding> _menus = new Dictionary<TitleMenu, MenuBinding>();
        /// <summary>
        /// UnpatchSelf in RemoveHooks removes every patch applied through this instance, and only
        /// those.
        /// </summary>
        readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.title");
        /// <summary>
        /// Both services are fetched in HandleInitialized and nulled by ClearBindings.
        /// MenuBinding.IsAvailable fails while _manager is null.
        /// </summary>
        IUIManager _manager;
        IInputManager _input;
        /// <summary>
        /// Makes Detach do nothing when called before Attach or called twice.
        /// </summary>
        bool _attached;
        /// <summary>
        /// Set only after every patch has been applied. HandleInitialized refuses to bind menus
        /// while it is false.
        /// </summary>
        bool _hooksInstalled;

        /// <summary>
        /// Patches are installed before the engine events are subscribed, so the registration
        /// postfix is active before any binding happens. The direct call at the end covers an
        /// engine that had already finished initializing when Attach ran.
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

        /// <summary>
        /// Unsubscribes first so no engine event can rebind menus during teardown, then disconnects
        /// the bindings and removes the patches.
        /// </summary>
        internal void Detach()
        {
            if (!_attached) return;
            Engine.OnInitializationFinished -= HandleInitialized;
            Engine.OnDestroyed -= ClearBindings;
            ClearBindings();
            RemoveHooks();
            _current = null;
            _attached = false;
        }

        /// <summary>
        /// Resolves all eight targets before patching anything, so a missing method leaves the game
        /// entirely unpatched rather than half patched. If patching throws partway through,
        /// RemoveHooks undoes the patches already applied.
        /// </summary>
        void InstallHooks()
        {
            try
            {
                // This is the ManagedUI constructor that receives the component being registered,
                // which RegistrationPostfix inspects.
                var register = AccessTools.Constructor(typeof(Naninovel.UI.ManagedUI),
                    new[] { typeof(string), typeof(GameObject), typeof(Naninovel.UI.IManagedUI) });
                var inputMode = AccessTools.DeclaredMethod(typeof(Naninovel.UI.CustomUI), "HandleInputModeChanged",
                    new[] { typeof(Naninovel.InputMode) });
                var handleVisibility = AccessTools.DeclaredMethod(typeof(Naninovel.UI.CustomUI),
                    "HandleVisibilityChanged", new[] { typeof(bool) });
                var visibility = AccessTools.DeclaredMethod(typeof(Naninovel.ScriptableUIBehaviour), "SetVisibility",
                    new[] { typeof(bool) });
                var change = AccessTools.DeclaredMethod(typeof(Naninovel.ScriptableUIBehaviour), "ChangeVisibility",
                    new[] { typeof(bool), typeof(float?), typeof(Naninovel.AsyncToken) });
                var version = AccessTools.DeclaredMethod(typeof(LL_VersionLabel), "Refresh");
                var move = AccessTools.DeclaredMethod(typeof(Selectable), "OnMove",
                    new[] { typeof(AxisEventData) });
                var selection = AccessTools.DeclaredMethod(typeof(EventSystem), "SetSelectedGameObject",
                    new[] { typeof(GameObject), typeof(BaseEventData) });
                if (register == null || inputMode == null || handleVisibility == null || visibility == null ||
                    change == null || version == null || move == null || selection == null)
                {
                    DebugLogger.Error("title_hook_missing", "A verified title-menu hook is unavailable; no title hooks were installed.");
                    return;
                }

                _harmony.Patch(register, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(RegistrationPostfix)));
                _harmony.Patch(inputMode, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(InputModePostfix)));
                _harmony.Patch(handleVisibility, prefix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(VisibilityFocusPrefix)));
                _harmony.Patch(visibility, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(VisibilityPostfix)));
                _harmony.Patch(change, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(ChangeVisibilityPostfix)));
                _harmony.Patch(version, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(VersionPostfix)));
                // OnMove gets both a prefix and a postfix, so that navigation state is logged
                // before and after each move.
                _harmony.Patch(move, prefix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(MovePrefix)),
                    postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(MovePostfix)));
                _harmony.Patch(selection, postfix: new HarmonyMethod(typeof(TitleMenuHandler), nameof(SelectionPostfix)));
                _hooksInstalled = true;
                Main.Log.LogInfo("Title hooks installed: original navigation, focus return, registration, and visibility completion. No keys registered.");
            }
            catch (Exception ex) { DebugLogger.Error("title_hook_failed", "Title game API patch installation failed: " + ex); RemoveHooks(); }
        }

        /// <summary>
        /// The flag is cleared only when unpatching succeeds.
        /// </summary>
        void RemoveHooks()
        {
            try { _harmony.UnpatchSelf(); _hooksInstalled = false; }
            catch (Exception ex) { DebugLogger.Error("title_unpatch_failed", "Title game API patch cleanup failed: " + ex); }
        }

        /// <summary>
        /// Requires the UI manager, installed hooks and the input manager, in that order. It binds
        /// every title menu already registered with the manager and focuses it with an
        /// announcement. Indexing _menus right after Register works even for a menu bound earlier,
        /// because Register leaves the existing entry in place.
        /// </summary>
        void HandleInitialized()
        {
            if (!Engine.TryGetService(out _manager))
            { DebugLogger.Error("title_ui_manager_missing", "Title accessibility requires the existing UI manager."); return; }
            if (!_hooksInstalled)
            { DebugLogger.Error("title_hooks_unavailable", "Title navigation hooks were not installed; title binding was skipped."); return; }
            if (!Engine.TryGetService(out _input))
            { DebugLogger.Error("title_input_manager_missing", "Title accessibility requires the existing input manager."); return; }
            var existing = new List<Naninovel.UI.IManagedUI>();
            _manager.GetManagedUIs(existing);
            foreach (var ui in existing)
                if (ui is TitleMenu title)
            { Register(title); _menus[title].Focus("INITIAL", true); }
        }

        /// <summary>
        /// The binding is added to the dictionary before Bind runs, so lookups during binding
        /// already find it.
        /// </summary>
        void Register(TitleMenu title)
        {
            if (_menus.ContainsKey(title)) return;
            var binding = new MenuBinding(this, title);
            _menus.Add(title, binding);
            binding.Bind();
        }

        /// <summary>
        /// Nulling _manager makes IsAvailable false for any binding that is still referenced, such
        /// as one captured by a pending visibility continuation.
        /// </summary>
        void ClearBindings()
        {
            foreach (var binding in _menus.Values) binding.Disconnect();
            _menus.Clear();
            _manager = null;
            _input = null;
        }

        /// <summary>
        /// Runs after every ManagedUI constructor and binds only title menus.
        /// </summary>
        static void RegistrationPostfix(Naninovel.UI.IManagedUI uiComponent)
        {
            if (uiComponent is TitleMenu title) _current.Register(title);
        }

        /// <summary>
        /// Acts only when a title menu switches to mouse-and-keyboard input. It restores the cached
        /// navigation and focuses a button without re-announcing it.
        /// </summary>
        static void InputModePostfix(Naninovel.UI.CustomUI __instance, Naninovel.InputMode mode)
        {
            if (_current == null) return;
            if (!(__instance is TitleMenu title) || mode != Naninovel.InputMode.MouseAndKeyboard) return;
            RestoreNavigation(title, "INPUT_MODE");
            if (_current._menus.TryGetValue(title, out var binding)) binding.Focus("INPUT_MODE", false);
        }

        /// <summary>
        /// Runs before a non-title CustomUI handles being hidden, and only in mouse-and-keyboard
        /// mode. It restores navigation on every shown title menu so focus can return to it.
        /// </summary>
        static void VisibilityFocusPrefix(Naninovel.UI.CustomUI __instance, bool visible)
        {
            if (visible || _current == null || __instance is TitleMenu || _current._input == null ||
                _current._input.InputMode != Naninovel.InputMode.MouseAndKeyboard) return;
            foreach (var binding in _current._menus.Values) binding.RestoreForFocusReturn();
        }

        /// <summary>
        /// Applies the same guards as VisibilityFocusPrefix, but for a page whose hiding has
        /// completed. It asks every binding to refocus its appreciation panel.
        /// </summary>
        internal static void AppreciationChildHiddenCompleted(Naninovel.UI.CustomUI hiddenPage)
        {
            if (_current == null || hiddenPage == null || hiddenPage is TitleMenu || _current._input == null ||
                _current._input.InputMode != Naninovel.InputMode.MouseAndKeyboard) return;
            foreach (var binding in _current._menus.Values)
                binding.FocusAppreciationAfterChildReturn();
        }

        /// <summary>
        /// Copies each cached Navigation from title.Selectables back onto its Selectable. "changed"
        /// counts only entries that differed, so nine cached entries with two altered log
        /// restored=9 changed=2. Missing selectables are logged and not counted. The focus mode is
        /// then forced to mouse and keyboard.
        /// </summary>
        static void RestoreNavigation(TitleMenu title, string reason)
        {
            int restored = 0, changed = 0;
            foreach (var data in title.Selectables)
            {
                if (data.Selectable == null)
                {
                    DebugLogger.Error("title_selectable_missing", "Title navigation cache contains a missing selectable.");
                    continue;
                }
                if (!data.Selectable.navigation.Equals(data.Navigation)) changed++;
                data.Selectable.navigation = data.Navigation;
                restored++;
            }
            title.FocusModeType = Naninovel.ScriptableUIBehaviour.FocusMode.MouseAndKeyboard;
            Main.Log.LogInfo("[TITLE_NAV] event=" + reason + " mode=MouseAndKeyboard restored=" +
                restored + " changed=" + changed);
        }

        /// <summary>
        /// A show focuses and announces the current button. A hide resets the opening state, so the
        /// next showing speaks the full opening again.
        /// </summary>
        static void VisibilityPostfix(Naninovel.ScriptableUIBehaviour __instance, bool visible)
        {
            if (__instance is TitleMenu title && _current._menus.TryGetValue(title, out var binding))
            {
                if (visible) binding.Focus("SET_VISIBLE", true);
                else binding.ResetOpening();
            }
        }

        /// <summary>
        /// On a hide, only the opening state is reset. On a show, the returned task is wrapped so
        /// that focus happens after the transition finishes. The sequence is captured before the
        /// wait: if sequence 4 is captured and an announcement during the transition raises it to
        /// 5, the continuation focuses without announcing, so the button is not spoken twice.
        /// </summary>
        static void ChangeVisibilityPostfix(Naninovel.ScriptableUIBehaviour __instance, bool visible, ref Naninovel.UniTask __result)
        {
            if (!visible && __instance is TitleMenu hidden && _current._menus.TryGetValue(hidden, out var closedBinding))
                closedBinding.ResetOpening();
            if (!visible || !(__instance is TitleMenu title) || !_current._menus.TryGetValue(title, out var binding)) return;
            var sequence = binding.AnnouncementSequence;
            __result = Naninovel.UniTaskExtensions.ContinueWith(__result, () =>
            {
                binding.Focus("SHOW_COMPLETE", binding.AnnouncementSequence == sequence);
            });
        }

        /// <summary>
        /// The search includes inactive parents. The binding re-checks whether an opening
        /// announcement was waiting for the version text.
        /// </summary>
        static void VersionPostfix(LL_VersionLabel __instance)
        {
            var title = __instance.GetComponentInParent<TitleMenu>(true);
            if (title != null && _current._menus.TryGetValue(title, out var binding)) binding.VersionReady();
        }

        /// <summary>
        /// Diagnostic only: logs bound buttons before a move without altering it.
        /// </summary>
        static void MovePrefix(Selectable __instance, AxisEventData eventData)
        {
            if (_current == null || __instance == null || eventData == null ||
                !TryFindBinding(__instance.gameObject, out var binding)) return;
            LogNavigationState("BEFORE", binding, __instance, eventData.moveDir);
        }

        /// <summary>
        /// Pairs with MovePrefix, so a log shows how one move changed the selection.
        /// </summary>
        static void MovePostfix(Selectable __instance, AxisEventData eventData)
        {
            if (_current == null || __instance == null || eventData == null ||
                !TryFindBinding(__instance.gameObject, out var binding)) return;
            LogNavigationState("AFTER", binding, __instance, eventData.moveDir);
        }

        /// <summary>
        /// MoveDirection.None marks a selection change that did not come from a move event.
        /// </summary>
        static void SelectionPostfix(GameObject selected)
        {
            if (_current == null || selected == null || !TryFindBinding(selected, out var binding)) return;
            LogNavigationState("SELECTED", binding, selected.GetComponent<Selectable>(), MoveDirection.None);
        }

        /// <summary>
        /// Searches the bindings linearly and returns the first one that owns the object as a bound
        /// button.
        /// </summary>
        static bool TryFindBinding(GameObject target, out MenuBinding binding)
        {
            binding = null;
            if (target == null || _current == null) return false;
            foreach (var candidate in _current._menus.Values)
            {
                if (!candidate.Contains(target)) continue;
                binding = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the explicitly configured neighbours next to the ones Unity's Find methods resolve,
        /// together with EventSystem and focus state, so mismatches show up in the log. Each
        /// missing reference prints as "&lt;null&gt;".
        /// </summary>
        static void LogNavigationState(string eventName, MenuBinding binding, Selectable source, MoveDirection direction)
        {
            if (binding == null || source == null) return;
            var eventSystem = EventSystem.current;
            var navigation = source.navigation;
            string selected = eventSystem == null || eventSystem.currentSelectedGameObject == null
                ? "<null>" : eventSystem.currentSelectedGameObject.name;
            string findUp = source.FindSelectableOnUp() == null ? "<null>" : source.FindSelectableOnUp().gameObject.name;
            string findDown = source.FindSelectableOnDown() == null ? "<null>" : source.FindSelectableOnDown().gameObject.name;
            string findLeft = source.FindSelectableOnLeft() == null ? "<null>" : source.FindSelectableOnLeft().gameObject.name;
            string findRight = source.FindSelectableOnRight() == null ? "<null>" : source.FindSelectableOnRight().gameObject.name;
            string up = navigation.selectOnUp == null ? "<null>" : navigation.selectOnUp.gameObject.name;
            string down = navigation.selectOnDown == null ? "<null>" : navigation.selectOnDown.gameObject.name;
            string left = navigation.selectOnLeft == null ? "<null>" : navigation.selectOnLeft.gameObject.name;
            string right = navigation.selectOnRight == null ? "<null>" : navigation.selectOnRight.gameObject.name;
            string sendEvents = eventSystem == null ? "<null>" : eventSystem.sendNavigationEvents.ToString();
            Main.Log.LogInfo("[TITLE_DIAG] event=" + eventName +
                " source='" + source.gameObject.name + "' direction=" + direction +
                " selected='" + selected + "' sendNavigationEvents=" + sendEvents +
                " active=" + source.isActiveAndEnabled + " interactable=" + source.IsInteractable() +
                " focusMode=" + binding.Title.FocusModeType + " navMode=" + navigation.mode +
                " configuredUp='" + up + "' configuredDown='" + down + "' configuredLeft='" + left +
                "' configuredRight='" + right + "' findUp='" + findUp + "' findDown='" + findDown +
                "' findLeft='" + findLeft + "' findRight='" + findRight + "'");
        }

        internal sealed class MenuBinding
        {
            readonly TitleMenuHandler _owner;
            readonly TitleMenu _title;
            /// <summary>
            /// Contains only buttons that passed every check in BindButton, so it holds between
            /// zero and nine entries.
            /// </summary>
            readonly List<TitleButtonHandler> _buttons = new List<TitleButtonHandler>();
            /// <summary>
            /// _activePanel is the panel of the last enabled button. _appreciationPanel is set when
            /// a bound button's parent is named AppreciatioPannel.
            /// </summary>
            GameObject _activePanel, _appreciationPanel;
            /// <summary>
            /// Increases once per spoken announcement. ChangeVisibilityPostfix compares it to
            /// detect speech during a transition.
            /// </summary>
            long _announcementSequence;
            TMP_Text _version;
            Image _copyrightImage;
            Sprite _copyrightSprite;
            /// <summary>
            /// _primaryAnnounced limits the opening message to once per showing. _waitingForVersion
            /// marks an opening deferred until the version text appears. _connected becomes false
            /// in Disconnect.
            /// </summary>
            bool _primaryAnnounced, _connected = true, _waitingForVersion;

            internal long AnnouncementSequence => _announcementSequence;
            internal TitleMenu Title => _title;

            internal MenuBinding(TitleMenuHandler owner, TitleMenu title)
            {
                _owner = owner; _title = title;
            }

            /// <summary>
            /// Announce also calls this for non-primary panels, so returning from the appreciation
            /// panel to ButtonsPanel speaks the opening again.
            /// </summary>
            internal void ResetOpening()
            {
                _primaryAnnounced = false; _waitingForVersion = false;
            }

            /// <summary>
            /// Acts only while an opening is pending. It re-announces the selected primary-panel
            /// button, which re-reads the version text.
            /// </summary>
            internal void VersionReady()
            {
                if (!_waitingForVersion || !IsAvailable()) return;
                var selected = FindAvailable(Naninovel.EventUtils.Selected);
                if (selected != null && selected.Panel.name == "ButtonsPanel") Announce(selected);
            }

            /// <summary>
            /// Unlike IsAvailable, this does not require the title to be the active modal UI.
            /// </summary>
            internal void RestoreForFocusReturn()
            {
                if (!_connected || _title == null || !_title.Visible || !_title.gameObject.activeInHierarchy) return;
                RestoreNavigation(_title, "FOCUS_RETURN");
            }

            /// <summary>
            /// Skips while the EventSystem is already in the middle of a selection, because a
            /// nested selection is rejected. It picks the first available appreciation button in
            /// binding order, so the gallery button is chosen before the back button.
            /// </summary>
            internal void FocusAppreciationAfterChildReturn()
            {
                if (!IsAvailable() || _appreciationPanel == null || EventSystem.current == null ||
                    EventSystem.current.alreadySelecting) return;
                TitleButtonHandler target = null;
                foreach (var button in _buttons)
                    if (button != null && button.Panel == _appreciationPanel && button.IsAvailable) { target = button; break; }
                if (target == null) return;
                RestoreNavigation(_title, "APPRECIATION_RETURN");
                var previous = Naninovel.EventUtils.Selected == null ? "<null>" : Naninovel.EventUtils.Selected.name;
                _title.FocusObject = target.Button.gameObject;
                Main.Log.LogInfo("[TITLE_FOCUS] event=APPRECIATION_RETURN object='" +
                    target.Button.gameObject.name + "' previous='" + previous + "'");
                Naninovel.EventUtils.Select(target.Button.gameObject);
            }

            /// <summary>
            /// Matches only bound button objects, not other children of the title.
            /// </summary>
            internal bool Contains(GameObject target)
            {
                if (target == null) return false;
                foreach (var button in _buttons)
                    if (button != null && button.Button != null && button.Button.gameObject == target) return true;
                return false;
            }

            internal void Bind()
            {
                var verLabel = _title.transform.Find("VerLabel");
                _version = verLabel == null ? null : verLabel.GetComponent<TMP_Text>();
                if (_version == null) DebugLogger.Error("title_version_missing", "Verified title VerLabel TMP is unavailable.");
                var side = _title.transform.Find("SideMask");
                _copyrightImage = side == null ? null : side.GetComponent<Image>();
                if (_copyrightImage == null || _copyrightImage.sprite == null ||
                    _copyrightImage.sprite.name != "Zhujiemian cetou")
                    DebugLogger.Error("title_copyright_unverified", "Title SideMask does not match the inspected copyright image.");
                else _copyrightSprite = _copyrightImage.sprite;
                BindButton("ButtonsPanel/NewGameButton", "Kaishiyouxi moren", "image_title_start");
                BindButton("ButtonsPanel/ContinueButton", "Jiazaiyouxi moren", "image_title_load");
                BindButton("ButtonsPanel/SettingsButton", "Xitong moren", "image_title_settings");
                BindButton("ButtonsPanel/AppreciateButton", "Ewai moren", "image_title_extra");
                BindButton("ButtonsPanel/ExitButton", "Tuichu moren", "image_title_exit");
                BindButton("AppreciatioPannel/CGGalleryButton", "CGjianshang moren", "image_title_gallery");
                BindButton("AppreciatioPannel/VoiceButton", "yuyinjianshang moren", "image_title_voice");
                BindButton("AppreciatioPannel/MGGalleryButton", "yinyuejianshang moren", "image_title_music");
                BindButton("AppreciatioPannel/BackButton", "title_menu_back_normal", "image_title_back");
                Main.Log.LogInfo("[TITLE_BIND] object='" + _title.gameObject.name + "' buttons=" + _buttons.Count);
            }

            /// <summary>
            /// The path is relative to the title, and the button's parent becomes its panel. The
            /// normal sprite must match the expected name before a TitleButtonHandler is added.
            /// Disconnect destroys that component.
            /// </summary>
            void BindButton(string path, string spriteName, string key)
            {
                var child = _title.transform.Find(path);
                if (child == null) { DebugLogger.Error("title_button_missing", "Verified title button path is unavailable: " + path); return; }
                var button = child.GetComponent<Button>();
                var image = child.GetComponent<Image>();
                if (button == null || image == null || image.sprite == null || child.parent == null)
                { DebugLogger.Error("title_button_binding_invalid", "Title button lacks its Button, normal Image/Sprite, or panel: " + path); return; }
                if (image.sprite.name != spriteName)
                { DebugLogger.Error("title_image_unverified", "Title button normal sprite does not match inspected evidence: " + path + " / " + image.sprite.name); return; }
                var panel = child.parent.gameObject;
                if (panel.name == "AppreciatioPannel") _appreciationPanel = panel;
                var handler = child.gameObject.AddComponent<TitleButtonHandler>();
                handler.Configure(this, button, image, panel, key);
                _buttons.Add(handler);
            }

            /// <summary>
            /// The title must be connected, shown, active in the hierarchy and the manager's active
            /// modal UI. A settings page opened over it therefore blocks focus and speech.
            /// </summary>
            bool IsAvailable()
            {
                return _connected && _title != null && _owner._manager != null && _title.Visible &&
                    _title.gameObject.activeInHierarchy && _owner._manager.IsActiveModalUI(_title);
            }

            /// <summary>
            /// A null target matches no live button, so this returns null when nothing is selected.
            /// </summary>
            TitleButtonHandler FindAvailable(GameObject target)
            {
                foreach (var button in _buttons)
                    if (button != null && button.Button.gameObject == target && button.IsAvailable) return button;
                return null;
            }

            /// <summary>
            /// If the current selection is already an available bound button, it is kept and
            /// announced only on request. Otherwise the title's FocusObject is used, falling back
            /// to the first available button in binding order. The choice is stored back into
            /// FocusObject before it is selected.
            /// </summary>
            internal void Focus(string reason, bool announceCurrent)
            {
                if (!IsAvailable()) return;
                if (EventSystem.current == null)
                { DebugLogger.Error("title_event_system_missing", "The game's EventSystem is unavailable for title focus."); return; }
                var selected = FindAvailable(Naninovel.EventUtils.Selected);
                if (selected != null)
                {
                    if (announceCurrent) Announce(selected);
                    return;
                }
                var target = FindAvailable(_title.FocusObject);
                if (target == null)
                    foreach (var candidate in _buttons)
                        if (candidate != null && candidate.IsAvailable) { target = candidate; break; }
                if (target == null)
                { DebugLogger.Error("title_focus_target_missing", "Visible title has no bound active interactable button."); return; }
                _title.FocusObject = target.Button.gameObject;
                Main.Log.LogInfo("[TITLE_FOCUS] event=" + reason + " object='" + target.Button.gameObject.name + "'");
                Naninovel.EventUtils.Select(target.Button.gameObject);
            }

            /// <summary>
            /// Logs only when the enabled button belongs to a different panel than before, then
            /// focuses without announcing.
            /// </summary>
            internal void HandleEnabled(TitleButtonHandler button)
            {
                if (!IsAvailable()) return;
                if (_activePanel != button.Panel)
                {
                    _activePanel = button.Panel;
                    Main.Log.LogInfo("[TITLE_PANEL] event=ENABLED object='" + button.Panel.name + "' owner='" + _title.gameObject.name + "'");
                }
                Focus("BUTTON_ENABLED", false);
            }

            internal void Announce(TitleButtonHandler button)
            {
                if (!IsAvailable() || !button.IsAvailable) return;
                _title.FocusObject = button.Button.gameObject;
                if (!button.HasVerifiedImage)
                {
                    DebugLogger.Error("title_image_changed", "Title button normal sprite changed after binding: " + button.Button.gameObject.name);
                    return;
                }
                Main.Log.LogInfo("[TITLE_SELECT] object='" + button.Button.gameObject.name +
                    "' alternative='" + button.AlternativeKey + "'");
                var label = Loc.Get(button.AlternativeKey);
                if (button.Panel.name != "ButtonsPanel") ResetOpening();
                else if (!_primaryAnnounced)
                {
                    if (_version == null || !BacklogTextHandler.TryRead(_version, out var versionText)) return;
                    if (!_version.isActiveAndEnabled || string.IsNullOrWhiteSpace(versionText))
                    {
                        _waitingForVersion = true; return;
                    }
                    _waitingForVersion = false;
                    if (_copyrightSprite == null || _copyrightImage == null || _copyrightImage.sprite != _copyrightSprite)
                    {
                        DebugLogger.Error("title_copyright_changed", "Title copyright image no longer matches the inspected source.");
                        return;
                    }
                    _primaryAnnounced = true;
                    label = Loc.Get("title_open", label, Loc.Get("image_title_copyright"), versionText);
                }
                _announcementSequence++;
                ScreenReader.Say(label);
            }

            /// <summary>
            /// Marking the binding disconnected first makes IsAvailable fail for any callback that
            /// arrives during or after teardown.
            /// </summary>
            internal void Disconnect()
            {
                _connected = false;
                foreach (var button in _buttons)
                {
                    if (button == null) continue;
                    button.Disconnect();
                    Object.Destroy(button);
                }
                _buttons.Clear();
            }
        }
    }
}
