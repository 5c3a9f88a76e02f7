/*
 * Keeps a reading cursor over one phone panel's message states and speaks the selected message
 * through the screen reader. Bindings map each state to its bubble's text or sticker component;
 * PhoneHandler fills them as bubbles appear, and they are dropped on clear. Browse moves the
 * cursor, and ReadCurrent builds the spoken line from the author name plus either the parsed text
 * or a localized sticker description. When the TMP text still has unprocessed changes, the read
 * waits until TextGenerated reports that this component was regenerated.
 */
using System.Collections.Generic;
using LL.Naninovel.UI;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlvaVel {
    internal sealed class PhonePageHandler {
        /// <summary>
        /// Holds one bubble's component: text for a text message or an image for a sticker, with
        /// the other left null.
        /// </summary>
        private sealed class MessageBinding { internal TMP_Text Text; internal Image Sticker; }
        private readonly PhoneHandler _owner;
        private readonly List<LL_PhoneChatPanel.MessageState> _messages;
        private readonly Dictionary<LL_PhoneChatPanel.MessageState, MessageBinding> _bindings = new Dictionary<LL_PhoneChatPanel.MessageState, MessageBinding>();
        private TMP_Text _pendingText;
        /// <summary>
        /// -1 means no message is selected, so the next browse starts from an end of the list.
        /// </summary>
        private int _cursor = -1;
        /// <summary>
        /// Last visibility seen, so that only a real change resets the cursor.
        /// </summary>
        private bool _visible;

        internal LL_PhoneChatPanel Panel { get; }
        internal List<LL_PhoneChatPanel.MessageState> Messages { get { return _messages; } }
        internal Transform Content { get; }

        internal PhonePageHandler(PhoneHandler owner, LL_PhoneChatPanel panel, List<LL_PhoneChatPanel.MessageState> messages, Transform content) {
            _owner = owner; Panel = panel; _messages = messages; Content = content; _visible = panel.Visible;
            panel.OnVisibilityChanged += VisibilityChanged;
        }

        internal void Bind(LL_PhoneChatPanel.MessageState state, TMP_Text text, Image sticker) {
            if (state == null || ((text == null) && (sticker == null))) { DebugLogger.Error("phone_message_binding_invalid", "Original phone state or message component is missing."); return; }
            // Assigning through the indexer lets a rebind of the same state replace its old
            // components.
            _bindings[state] = new MessageBinding { Text = text, Sticker = sticker };
            Main.Log.LogInfo("[PHONE_MESSAGE] event=BIND count=" + _messages.Count + " kind=" + (sticker == null ? "text" : "sticker"));
        }

        internal void Clear() { _bindings.Clear(); ResetCursor(); Main.Log.LogInfo("[PHONE_MESSAGE] event=CLEAR count=" + _messages.Count); }
        private void VisibilityChanged(bool visible) { if (visible != _visible) ResetCursor(); _visible = visible; }
        internal void ResetCursor() { _cursor = -1; _pendingText = null; }

        internal void Browse(int direction) {
            _pendingText = null;
            if (_messages.Count == 0) { ScreenReader.Say(Loc.Get("phone_empty")); return; }
            // With no selection, W (-1) starts at the newest message and S (+1) at the oldest;
            // otherwise the cursor moves by one. With 5 messages, a first W gives index 4 and the
            // next W gives 3.
            int next = _cursor < 0 ? (direction < 0 ? _messages.Count - 1 : 0) : _cursor + direction;
            // Stepping out of range announces the first or last message and leaves the cursor
            // where it is, so presses at an end never wrap. At cursor 0, W gives -1 and speaks
            // phone_first.
            if (next < 0 || next >= _messages.Count) { ScreenReader.Say(Loc.Get(next < 0 ? "phone_first" : "phone_last")); return; }
            _cursor = next; ReadCurrent();
        }

        private void ReadCurrent() {
            var state = _messages[_cursor];
            if (state == null || !_bindings.TryGetValue(state, out var binding)) { DebugLogger.Error("phone_message_unbound", "Current original message has no verified bubble binding."); return; }
            string body;
            if (!string.IsNullOrEmpty(state.Sticker)) {
                // A sticker is read only when the displayed sprite's name equals the state's
                // Sticker and that name has a known description key; in every other case nothing
                // is spoken.
                if (binding.Sticker == null || binding.Sticker.sprite == null || binding.Sticker.sprite.name != state.Sticker || !TryGetStickerKey(state.Sticker, out string key)) {
                    DebugLogger.Error("phone_sticker_unverified", "Displayed phone sticker does not match an inspected image alternative.");
                    return;
                }
                body = Loc.Get(key);
            } else {
                if (binding.Text == null) { DebugLogger.Error("phone_text_missing", "Original phone message TMP component is missing."); return; }
                // havePropertiesChanged means the text has not been regenerated yet, so the parsed
                // text could be out of date. The component is remembered and read later from
                // TextGenerated.
                if (binding.Text.havePropertiesChanged) { _pendingText = binding.Text; Main.Log.LogInfo("[PHONE_BROWSE] event=TEXT_PENDING index=" + (_cursor + 1)); return; }
                body = binding.Text.GetParsedText();
                if (string.IsNullOrWhiteSpace(body)) { DebugLogger.Error("phone_text_empty", "Ready original phone message has no parsed text."); return; }
            }
            if (!_owner.TryGetAuthorName(state.Actor, out string author)) return;
            // Without an author name, only the body is spoken.
            ScreenReader.Say(string.IsNullOrWhiteSpace(author) ? Loc.Get("story_text", body) : Loc.Get("story_named_text", author, body));
            Main.Log.LogInfo("[PHONE_BROWSE] event=READ index=" + (_cursor + 1) + " count=" + _messages.Count);
        }

        internal void TextGenerated(UnityEngine.Object text) {
            // Only the pending component, once it is regenerated, triggers the read. CanBrowse and
            // the cursor bounds are checked again because the page or the list may have changed in
            // the meantime.
            if (_pendingText == null || text != _pendingText || _pendingText.havePropertiesChanged) return;
            _pendingText = null;
            if (_owner.CanBrowse(this) && _cursor >= 0 && _cursor < _messages.Count) ReadCurrent();
        }

        /// <summary>
        /// Maps known sticker sprite names to localization keys; any other name returns false with
        /// a null key.
        /// </summary>
        private static bool TryGetStickerKey(string name, out string key) {
            switch (name) {
                case "dongle_loading": key = "image_phone_question"; return true;
                case "dongle_angry": key = "image_phone_angry"; return true;
                case "zhaodong_ku": key = "image_phone_tears"; return true;
                case "jiangxiaoyin_thank": key = "image_phone_thank"; return true;
                case "jiangxiaoyin_sorry": key = "image_phone_sorry"; return true;
                case "liujiayin_ok": key = "image_phone_ok"; return true;
                default: key = null; return false;
            }
        }

        /// <summary>
        /// Stops the panel's visibility event from reaching this handler and drops all bindings and
        /// the cursor.
        /// </summary>
        internal void Disconnect() { Panel.OnVisibilityChanged -= VisibilityChanged; _bindings.Clear(); ResetCursor(); }
    }
}
