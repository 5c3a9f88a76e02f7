/*
 * Lets a screen-reader user step through the game's phone chat messages on demand, without
 * speaking any of them automatically. Attach patches four game methods with Harmony and resolves
 * private fields by reflection. Once the engine is initialized, Initialize fetches the UI, input,
 * camera and character services, registers the UIs that already exist, and starts W/S key
 * handling. Each phone panel named LL_PhoneChatUI gets a PhonePageHandler that holds the list
 * object read from the panel, and each spawned bubble is paired with its message state so its text
 * or sticker can be read later. Browse requests go to the first page whose panel, the dialogue
 * printer and the input state allow browsing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LL.Naninovel.Printers;
using LL.Naninovel.UI;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlvaVel {
    // Handles only user-requested browsing of original resident phone chat state.
    internal sealed class PhoneHandler {
        /// <summary>
        /// Instance that the static Harmony postfixes forward to; Attach sets it and Detach clears
        /// it, so the postfixes rely on it being set while patches exist.
        /// </summary>
        private static PhoneHandler _current;
        /// <summary>
        /// Private fields of the game's phone panel and bubble types, resolved in InstallHooks; if
        /// any one is null, no patch is installed.
        /// </summary>
        private FieldInfo _messages, _content, _messageText, _stickerImage;
        private IUIManager _ui;
        private IInputManager _input;
        private ICameraManager _camera;
        private ICharacterManager _characters;
        /// <summary>
        /// Dialogue printer panel; browsing is allowed only while it is visible and active.
        /// </summary>
        private LL_RevealableTextPrinterPanel _story;
        private PhoneInputHandler _keys;
        /// <summary>
        /// UnpatchSelf removes only the patches made under this Harmony id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.phone");
        /// <summary>
        /// One page handler per phone panel; the key check in Register stops a panel from getting a
        /// second handler.
        /// </summary>
        private readonly Dictionary<LL_PhoneChatPanel, PhonePageHandler> _pages = new Dictionary<LL_PhoneChatPanel, PhonePageHandler>();
        /// <summary>
        /// Choice panels seen at registration; any visible, active one blocks browsing.
        /// </summary>
        private readonly HashSet<ChoiceHandlerPanel> _choices = new HashSet<ChoiceHandlerPanel>();
        private bool _attached;
        /// <summary>
        /// Set only after all four patches succeed; Initialize does nothing while it is false.
        /// </summary>
        private bool _hooksInstalled;

        /// <summary>
        /// The _attached guard stops repeated calls from patching twice or subscribing to the
        /// engine events twice. When the engine is already initialized, Initialize runs directly
        /// instead of waiting for the event.
        /// </summary>
        internal void Attach() {
            if (_attached) return;
            _current = this; _attached = true;
            InstallHooks();
            Engine.OnInitializationFinished += Initialize;
            Engine.OnDestroyed += ClearBindings;
            if (Engine.Initialized) Initialize();
        }

        private void InstallHooks() {
            try {
                // Patching the ManagedUI constructor that takes a name, a GameObject and an
                // IManagedUI sends each UI the engine registers to Register.
                var registration = AccessTools.Constructor(typeof(ManagedUI), new[] { typeof(string), typeof(GameObject), typeof(IManagedUI) });
                var spawn = AccessTools.DeclaredMethod(typeof(LL_PhoneChatPanel), "SpawnBubble");
                var clear = AccessTools.DeclaredMethod(typeof(LL_PhoneChatPanel), "ClearMessages");
                var disabled = AccessTools.DeclaredMethod(typeof(CustomUI), "OnDisable");
                _messages = typeof(LL_PhoneChatPanel).GetField("messages", BindingFlags.Instance | BindingFlags.NonPublic);
                _content = typeof(LL_PhoneChatPanel).GetField("content", BindingFlags.Instance | BindingFlags.NonPublic);
                _messageText = typeof(LL_PhoneChatBubble).GetField("messageText", BindingFlags.Instance | BindingFlags.NonPublic);
                _stickerImage = typeof(LL_PhoneChatBubble).GetField("stickerImage", BindingFlags.Instance | BindingFlags.NonPublic);
                // All eight lookups must succeed. A partial install would leave bubbles unbound or
                // fields unreadable, so the handler stays without hooks instead.
                if (registration == null || spawn == null || clear == null || disabled == null || _messages == null || _content == null || _messageText == null || _stickerImage == null) {
                    DebugLogger.Error("phone_api_missing", "A verified phone message API is unavailable; phone hooks were not installed.");
                    return;
                }
                // Postfixes run after the game's method, so by the time SpawnPostfix runs,
                // SpawnBubble has already added both the state and the child object.
                _harmony.Patch(registration, postfix: new HarmonyMethod(typeof(PhoneHandler), nameof(RegistrationPostfix)));
                _harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(PhoneHandler), nameof(SpawnPostfix)));
                _harmony.Patch(clear, postfix: new HarmonyMethod(typeof(PhoneHandler), nameof(ClearPostfix)));
                _harmony.Patch(disabled, postfix: new HarmonyMethod(typeof(PhoneHandler), nameof(DisabledPostfix)));
                _hooksInstalled = true;
                Main.Log.LogInfo("Phone hooks installed: original registration, bubble construction, clear and disable; no automatic phone speech.");
            } catch (Exception error) { DebugLogger.Error("phone_hook_failed", "Phone API patch installation failed: " + error); RemoveHooks(); }
        }

        private void Initialize() {
            // The _keys check limits setup to once per engine session; ClearBindings sets _keys
            // back to null so a later initialization can run it again.
            if (!_hooksInstalled || _keys != null) return;
            // Every service is required; if one is missing, nothing is registered and no keys are
            // hooked.
            if (!Engine.TryGetService(out _ui) || !Engine.TryGetService(out _input) || !Engine.TryGetService(out _camera) || !Engine.TryGetService(out _characters)) {
                DebugLogger.Error("phone_service_missing", "Phone browsing requires original UI, input, camera and character services.");
                return;
            }
            // UIs created before the constructor patch existed never reached the postfix, so the
            // current set is walked once here.
            var existing = new List<IManagedUI>();
            _ui.GetManagedUIs(existing);
            foreach (var page in existing) Register(page);
            // Lets a page finish a read that was deferred while its text component was still
            // regenerating.
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(TextGenerated);
            // Created last, so key presses only act once the services and pages exist.
            _keys = new PhoneInputHandler(this);
            Main.Log.LogInfo("[PHONE_INPUT] W/S callbacks enabled; manual phone browsing only, native UI/Navigate unchanged.");
        }

        /// <summary>
        /// Reads a private field as T. It returns false and logs when reflection throws or when the
        /// value is null or not a T, and value is null on failure.
        /// </summary>
        private bool TryReadField<T>(FieldInfo field, object owner, out T value) where T: class {
            value = null;
            try { value = field.GetValue(owner) as T; }
            catch (Exception error) { DebugLogger.Error("phone_field_failed", "Original phone field reflection failed: " + field.Name + ": " + error); return false; }
            if (value != null) return true;
            DebugLogger.Error("phone_field_missing", "Original phone field is missing or has an unexpected type: " + field.Name);
            return false;
        }

        private void Register(IManagedUI page) {
            // Only the printer object named LL_DialoguePrinter counts as the story printer; a
            // later one with that name replaces the earlier one.
            if (page is LL_RevealableTextPrinterPanel story && story.gameObject.name == "LL_DialoguePrinter") _story = story;
            if (page is ChoiceHandlerPanel choice) _choices.Add(choice);
            // Only panels on the LL_PhoneChatUI object get a handler. Panels already known are
            // skipped, so the startup scan and the constructor postfix never create two handlers
            // for one panel.
            if (!(page is LL_PhoneChatPanel panel) || panel.gameObject.name != "LL_PhoneChatUI" || _pages.ContainsKey(panel)) return;
            if (!TryReadField(_messages, panel, out List<LL_PhoneChatPanel.MessageState> messages) || !TryReadField(_content, panel, out Transform content)) return;
            var handler = new PhonePageHandler(this, panel, messages, content);
            _pages.Add(panel, handler);
            // Bubbles already on screen are paired with states by index, which assumes the content
            // children follow the state order. With 3 states and 3 children, state 0 pairs with
            // child 0 and state 2 with child 2. On a count mismatch nothing is bound, rather than
            // risk attaching a message to the wrong bubble.
            if (messages.Count > 0) {
                if (content.childCount != messages.Count) DebugLogger.Error("phone_snapshot_mismatch", "Existing original phone states and native bubble count differ.");
                else for (int i = 0; i < messages.Count; i++) BindBubble(handler, messages[i], content.GetChild(i));
            }
            Main.Log.LogInfo("[PHONE_BIND] object='" + panel.gameObject.name + "' count=" + messages.Count);
        }

        /// <summary>
        /// A non-empty Sticker name selects the bubble's image; otherwise its TMP text is used. The
        /// other slot is passed as null, and PhonePageHandler.Bind rejects the case where both are
        /// null.
        /// </summary>
        private void BindBubble(PhonePageHandler page, LL_PhoneChatPanel.MessageState state, Transform root) {
            var bubble = root.GetComponent<LL_PhoneChatBubble>();
            if (state == null || bubble == null) { DebugLogger.Error("phone_bubble_missing", "Original phone state or newly spawned bubble component is missing."); return; }
            if (!string.IsNullOrEmpty(state.Sticker)) {
                if (TryReadField(_stickerImage, bubble, out Image sticker)) page.Bind(state, null, sticker);
            } else if (TryReadField(_messageText, bubble, out TMP_Text text)) page.Bind(state, text, null);
        }

        private void Spawned(LL_PhoneChatPanel panel) {
            // A panel that spawns a bubble before it was registered is registered now, and
            // Register binds every existing bubble, the new one included, by index.
            if (!_pages.ContainsKey(panel)) { Register(panel); return; }
            var handler = _pages[panel]; var messages = handler.Messages; var content = handler.Content;
            if (content == null) { DebugLogger.Error("phone_content_missing", "Original cached phone content was destroyed."); return; }
            if (messages.Count == 0 || content.childCount == 0) { DebugLogger.Error("phone_spawn_empty", "Native SpawnBubble completed without an original state or child."); return; }
            // The new bubble is taken to be the last state and the last content child, because the
            // postfix runs right after SpawnBubble.
            BindBubble(handler, messages[messages.Count - 1], content.GetChild(content.childCount - 1));
        }

        /// <summary>
        /// Browsing needs all of the following: the phone panel and the story printer shown and
        /// active, no modal UI, UI rendering on, the console hidden, input processed with Continue
        /// sampled, and no visible choice panel. A selected text input field also blocks it, so W
        /// and S typed there are not treated as browse keys.
        /// </summary>
        internal bool CanBrowse(PhonePageHandler page) {
            if (page.Panel == null || !page.Panel.Visible || !page.Panel.isActiveAndEnabled || _story == null || !_story.Visible || !_story.isActiveAndEnabled) return false;
            if (_ui == null || _ui.AnyModal || _camera == null || !_camera.RenderUI || ConsoleGUI.Visible) return false;
            if (_input == null || !_input.ProcessInput || !_input.IsSampling("Continue")) return false;
            foreach (var choice in _choices) if (choice != null && choice.Visible && choice.isActiveAndEnabled) return false;
            var selected = EventUtils.Selected;
            return selected == null || (selected.GetComponent<InputField>() == null && selected.GetComponent<TMP_InputField>() == null);
        }

        internal void Browse(int direction) {
            // Only the first page that passes CanBrowse moves its cursor, so one key press never
            // reads two panels.
            foreach (var page in _pages.Values) if (CanBrowse(page)) { page.Browse(direction); return; }
        }

        /// <summary>
        /// Returns false and leaves name null when the character service is gone or the lookup
        /// throws; ReadCurrent then speaks nothing.
        /// </summary>
        internal bool TryGetAuthorName(string actor, out string name) {
            name = null;
            if (_characters == null) { DebugLogger.Error("phone_characters_missing", "Original character service is unavailable during phone browsing."); return false; }
            try { name = _characters.GetAuthorName(actor); return true; }
            catch (Exception error) { DebugLogger.Error("phone_author_failed", "Original character name lookup failed: " + error); return false; }
        }

        /// <summary>
        /// Sends every TMP text change to all pages; each page ignores any object other than its
        /// own pending text.
        /// </summary>
        private void TextGenerated(UnityEngine.Object text) { foreach (var page in _pages.Values) page.TextGenerated(text); }

        /// <summary>
        /// Harmony fills uiComponent from the constructor argument of the same name.
        /// </summary>
        private static void RegistrationPostfix(IManagedUI uiComponent) { _current.Register(uiComponent); }
        private static void SpawnPostfix(LL_PhoneChatPanel __instance) { _current.Spawned(__instance); }
        /// <summary>
        /// A cleared chat drops all bindings and the cursor, because the old states no longer match
        /// any bubble.
        /// </summary>
        private static void ClearPostfix(LL_PhoneChatPanel __instance) { if (_current._pages.TryGetValue(__instance, out var page)) page.Clear(); }
        /// <summary>
        /// OnDisable is patched on the shared CustomUI base, so the phone panel type is checked
        /// here. Disabling a phone panel makes the next browse start again from an end of the list.
        /// </summary>
        private static void DisabledPostfix(CustomUI __instance) { if (__instance is LL_PhoneChatPanel panel && _current._pages.TryGetValue(panel, out var page)) page.ResetCursor(); }

        /// <summary>
        /// Runs when the engine is destroyed and on Detach. It drops services, pages and keys so
        /// the next engine session goes through Initialize again, while the Harmony hooks stay
        /// installed.
        /// </summary>
        private void ClearBindings() {
            _keys?.Disconnect(); _keys = null;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(TextGenerated);
            foreach (var page in _pages.Values) page.Disconnect();
            _pages.Clear(); _choices.Clear(); _story = null; _ui = null; _input = null; _camera = null; _characters = null;
        }

        private void RemoveHooks() {
            // _hooksInstalled is reset only when unpatching succeeds.
            try { _harmony.UnpatchSelf(); _hooksInstalled = false; }
            catch (Exception error) { DebugLogger.Error("phone_unpatch_failed", "Phone API patch cleanup failed: " + error); }
        }
        /// <summary>
        /// Unsubscribes the engine events first, so neither Initialize nor ClearBindings can run
        /// again for this instance, and then removes the patches.
        /// </summary>
        internal void Detach() { if (!_attached) return; Engine.OnInitializationFinished -= Initialize; Engine.OnDestroyed -= ClearBindings; ClearBindings(); RemoveHooks(); _current = null; _attached = false; }
    }
}
