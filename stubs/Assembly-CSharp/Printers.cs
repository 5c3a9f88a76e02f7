// Stand-in for the game's printers and their logs (dialogue printer, backlog, phone chat, sprite toggle): called members plus host-side wiring.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LL.Behaviors;
using LL.Naninovel.Printers;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LL.Naninovel.Printers
{
    // The dialogue printer page; the printed text goes into its dialogue TMP text.
    public class LL_RevealableTextPrinterPanel : UITextPrinterPanel
    {
        // Host-side: the dialogue text object (the inspector reference in the game).
        public TMP_Text DialogueText { get; set; }

        public override void SetPrintedText(string text)
        {
            base.SetPrintedText(text);
            if (DialogueText != null) DialogueText.text = PrintedText;
        }

        // Opens the settings page from the printer's settings button.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerSettting()
        {
            if (Engine.TryGetService<IUIManager>(out var ui) && ui.GetUI<ISettingsUI>() is { } settings) settings.SetVisibility(true);
        }
    }

    // The backlog page; its rows are LL_BacklogMessageUI.
    public class LL_BacklogPanel : BacklogPanel
    {
        // Host-side: builds one row (its child objects and Setup) under the given container, as the row prefab does.
        public Func<Transform, LL_BacklogMessageUI> MessageFactory { get; set; }

        protected override BacklogMessageUI CreateMessage(Transform container)
        {
            if (MessageFactory != null) return MessageFactory(container);
            var go = new GameObject("LL_BacklogMessage" + (messages.Count + 1));
            go.transform.SetParent(container);
            return go.AddComponent<LL_BacklogMessageUI>();
        }
    }

    // One backlog row: the message text, the replay button and the favourite toggle.
    public class LL_BacklogMessageUI : BacklogMessageUI
    {
        private TMP_Text messageText;
        private Button playVoiceButton;
        private LL_ChangeSpriteToggle favoriteToggle;
        public Button PlayVoiceButton => playVoiceButton;

        // Host-side: the row's references (set in the prefab in the game).
        public void Setup(TMP_Text messageText, Button playVoiceButton, LL_ChangeSpriteToggle favoriteToggle)
        {
            this.messageText = messageText; this.playVoiceButton = playVoiceButton; this.favoriteToggle = favoriteToggle;
            if (messageText != null) messageText.text = Message ?? "";
        }

        public override void Initialize(string message, string authorId)
        {
            base.Initialize(message ?? "", authorId);
            if (messageText != null) messageText.text = Message;
        }

        // Adds text to the end of the row's message (a line printed in several parts).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Append(string text)
        {
            Message = (Message ?? "") + text;
            if (messageText != null) messageText.text = Message;
        }
    }

    // One bubble of the phone chat: a text or a sticker.
    public class LL_PhoneChatBubble : MonoBehaviour
    {
        private TMP_Text messageText;
        private Image stickerImage;

        // Builds the bubble's text and sticker objects and shows the one the message uses.
        internal void Show(LL.Naninovel.UI.LL_PhoneChatPanel.MessageState state, Sprite sticker)
        {
            var text = new GameObject("MessageText");
            text.transform.SetParent(transform);
            messageText = text.AddComponent<TextMeshProUGUI>();
            messageText.text = state.Text ?? "";
            var image = new GameObject("StickerImage");
            image.transform.SetParent(transform);
            stickerImage = image.AddComponent<Image>();
            stickerImage.sprite = sticker;
            text.SetActive(sticker == null);
            image.SetActive(sticker != null);
        }
    }
}

namespace LL.Naninovel.UI
{
    // The phone chat page: one state and one bubble under content per message.
    public class LL_PhoneChatPanel : CustomUI
    {
        public class MessageState
        {
            public string Actor, Text, Sticker;
        }

        private readonly List<MessageState> messages = new();
        private Transform content;
        // Host-side: the bubbles' parent (the inspector reference in the game).
        public Transform Content { get => content; set => content = value; }

        // Adds a message from actor: its text, or a sticker when one is given (the state keeps the sticker's name).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBubble(string actor, string text, Sprite sticker = null)
        {
            var state = new MessageState { Actor = actor, Text = text, Sticker = sticker == null ? null : sticker.name };
            messages.Add(state);
            var bubble = new GameObject("Bubble" + messages.Count);
            bubble.transform.SetParent(content);
            bubble.AddComponent<LL_PhoneChatBubble>().Show(state, sticker);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearMessages()
        {
            messages.Clear();
            if (content == null) return;
            for (var i = content.childCount - 1; i >= 0; i--) Destroy(content.GetChild(i).gameObject);
        }
    }
}

namespace LL.Behaviors
{
    // Shows onSprite or offSprite on its Image as its Toggle turns on or off.
    // The host adds the Toggle and Image first, then this component, and sets both sprites.
    public class LL_ChangeSpriteToggle : MonoBehaviour
    {
        public Sprite onSprite, offSprite;
        Image image;
        public Toggle Toggle { get; private set; }
        public bool IsOn => Toggle != null && Toggle.isOn;

        void Awake()
        {
            Toggle = GetComponent<Toggle>();
            image = GetComponent<Image>();
            if (Toggle != null) Toggle.onValueChanged.AddListener(Changed);
        }

        void Start() => Changed(IsOn);
        void OnDestroy() { if (Toggle != null) Toggle.onValueChanged.RemoveListener(Changed); }
        void Changed(bool on) { if (image != null) image.sprite = on ? onSprite : offSprite; }
    }
}
