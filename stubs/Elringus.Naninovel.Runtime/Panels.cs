// Stand-in for Naninovel's built-in UIs (printer, choice, confirmation, backlog, save-slot grid): only what the plug-in calls plus host-side members.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Naninovel
{
    // A text printer actor that shows its text on a printer panel.
    public class UITextPrinter
    {
        public UITextPrinter(UITextPrinterPanel printerPanel) => PrinterPanel = printerPanel;
        public UITextPrinterPanel PrinterPanel { get; }

        // Host-side: puts the text on the panel and reveals it.
        public UniTask Print(string text, float revealDelay = 0)
        {
            PrinterPanel.SetPrintedText(text);
            return Reveal(revealDelay, default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Reveal(float revealDelay, AsyncToken asyncToken) => PrinterPanel.RevealPrintedText(revealDelay, asyncToken);
    }

    public class BacklogMessageUI : MonoBehaviour
    {
        public string AuthorId { get; protected set; }
        public string Message { get; protected set; }
        public virtual void Initialize(string message, string authorId) { Message = message; AuthorId = authorId; }
    }
}

namespace Naninovel.UI
{
    public class UITextPrinterPanel : CustomUI
    {
        public string PrintedText { get; private set; } = "";

        public virtual void SetPrintedText(string text) => PrintedText = text ?? "";

        // Reveals one character per revealDelay seconds (at least one frame).
        public virtual UniTask RevealPrintedText(float revealDelay, AsyncToken asyncToken)
        {
            var until = Time.realtimeSinceStartup + revealDelay * PrintedText.Length;
            return UniTask.WaitUntil(() => Time.realtimeSinceStartup >= until);
        }
    }

    public class LabeledButton : Button
    {
        public TMP_Text Label { get; set; }
    }

    public class ChoiceHandlerButton : ScriptableUIBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(string summary, bool locked)
        {
            var button = GetComponent<Button>();
            if (button == null) return;
            if (button is LabeledButton { Label: { } label } && label != null) label.text = summary;
            button.interactable = !locked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleLockChanged(bool locked)
        {
            var button = GetComponent<Button>();
            if (button != null) button.interactable = !locked;
        }
    }

    public class ChoiceHandlerPanel : CustomUI
    {
        readonly List<ChoiceHandlerButton> choiceButtons = new();
        public IReadOnlyList<ChoiceHandlerButton> ChoiceButtons => choiceButtons;

        protected virtual Transform ButtonsContainer => transform;

        // Makes a button object under the container: a LabeledButton with a TMP label child, and the ChoiceHandlerButton.
        protected virtual ChoiceHandlerButton CreateChoiceButton()
        {
            var go = new GameObject("ChoiceButton" + (choiceButtons.Count + 1));
            go.transform.SetParent(ButtonsContainer);
            var button = go.AddComponent<LabeledButton>();
            var label = new GameObject("Label");
            label.transform.SetParent(go.transform);
            button.Label = label.AddComponent<TextMeshProUGUI>();
            return go.AddComponent<ChoiceHandlerButton>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChoiceHandlerButton AddChoiceButton(string summary)
        {
            var button = CreateChoiceButton();
            choiceButtons.Add(button);
            button.Initialize(summary, false);
            button.SetVisibility(true);
            return button;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveChoiceButton(ChoiceHandlerButton button)
        {
            if (!choiceButtons.Remove(button)) return;
            if (button != null) Destroy(button.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAllChoiceButtons()
        {
            foreach (var button in choiceButtons) if (button != null) Destroy(button.gameObject);
            choiceButtons.Clear();
        }

        // Takes the buttons out of the list and deactivates them now; destroys them on the next frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask RemoveAllChoiceButtonsDelayed()
        {
            var removed = choiceButtons.ToArray();
            choiceButtons.Clear();
            foreach (var button in removed) if (button != null) button.gameObject.SetActive(false);
            return UniTask.NextFrame().ContinueWith(() => { foreach (var button in removed) if (button != null) Destroy(button.gameObject); });
        }
    }

    public class ConfirmationPanel : CustomUI
    {
        const string dialoguePath = "Content/DialoguePanel/";
        public string Message { get; private set; }

        // Writes the text into Content/DialoguePanel/MessageText; a notice shows only the close button,
        // a question only the confirm and cancel buttons.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMessage(string message, bool notice = false)
        {
            Message = message;
            var text = transform.Find(dialoguePath + "MessageText");
            var label = text != null ? text.GetComponent<TMP_Text>() : null;
            if (label != null) label.text = message;
            SetButtonActive("CloseButton", notice);
            SetButtonActive("ConfirmButton", !notice);
            SetButtonActive("CancelButton", !notice);
        }

        void SetButtonActive(string name, bool active)
        {
            var button = transform.Find(dialoguePath + "ButtonsPanel/" + name);
            if (button != null) button.gameObject.SetActive(active);
        }
    }

    public class BacklogPanel : CustomUI
    {
        protected readonly LinkedList<BacklogMessageUI> messages = new();
        public int Capacity { get; } = 300;
        // Height a row gets when its own sizeDelta gives none.
        public float MessageHeight { get; } = 100;

        // Rows go under the scroll view's content when the panel has one.
        protected virtual Transform MessagesContainer
        {
            get { var scroll = GetComponentInChildren<ScrollRect>(true); return scroll != null && scroll.content != null ? scroll.content : transform; }
        }

        // Makes one row object under the container; a subclass builds its own row here.
        protected virtual BacklogMessageUI CreateMessage(Transform container)
        {
            var go = new GameObject("BacklogMessage" + (messages.Count + 1));
            go.transform.SetParent(container);
            return go.AddComponent<BacklogMessageUI>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BacklogMessageUI SpawnMessage(string message, string authorId)
        {
            var row = CreateMessage(MessagesContainer);
            var rect = (RectTransform)row.transform;
            if (rect.sizeDelta.y <= 0) rect.sizeDelta = new Vector2(rect.sizeDelta.x, MessageHeight);
            messages.AddLast(row);
            row.Initialize(message, authorId);
            while (messages.Count > Capacity)
            {
                var oldest = messages.First.Value;
                messages.RemoveFirst();
                if (oldest != null) Destroy(oldest.gameObject);
            }
            LayoutMessages();
            return row;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearMessages()
        {
            foreach (var row in messages) if (row != null) Destroy(row.gameObject);
            messages.Clear();
            LayoutMessages();
        }

        // Stacks the rows top-down in list order and sizes the container to hold them (as a vertical layout group does).
        void LayoutMessages()
        {
            float y = 0;
            foreach (var row in messages)
            {
                if (row == null) continue;
                var rect = (RectTransform)row.transform;
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
                y += rect.sizeDelta.y;
            }
            var container = (RectTransform)MessagesContainer;
            if (container != transform) container.sizeDelta = new Vector2(container.sizeDelta.x, y);
        }
    }

    public class GameStateSlot : MonoBehaviour
    {
        public int SlotNumber { get; protected set; }
        public GameStateMap State { get; protected set; }
        public bool Empty => State == null;
        public virtual void Bind(int slotNumber, GameStateMap state) { SlotNumber = slotNumber; State = state; }
    }

    // A paged grid: ItemsPerPage slots show the items of CurrentPage.
    public abstract class ScriptableGrid<TSlot> : ScriptableUIBehaviour where TSlot : Component
    {
        protected readonly List<TSlot> slots = new();
        public IReadOnlyList<TSlot> Slots => slots;
        public int ItemsPerPage { get; } = 6;
        public int ItemsCount { get; private set; }
        public int CurrentPage { get; private set; } = 1;
        public int PageCount => Math.Max(1, (ItemsCount + ItemsPerPage - 1) / ItemsPerPage);

        // Creates the missing slots through CreateSlot and InitializeSlot, then binds the current page.
        public void Initialize(int itemsCount)
        {
            ItemsCount = Math.Max(0, itemsCount);
            for (var i = slots.Count; i < ItemsPerPage; i++) InitializeSlot(CreateSlot(i));
            SelectPage(CurrentPage);
        }

        protected virtual TSlot CreateSlot(int index)
        {
            var go = new GameObject(typeof(TSlot).Name + (index + 1));
            go.transform.SetParent(transform);
            return go.AddComponent<TSlot>();
        }

        protected virtual void InitializeSlot(TSlot slot) => slots.Add(slot);

        // Slots past the last item are deactivated; the others are bound to their item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectPage(int pageNumber)
        {
            CurrentPage = Math.Clamp(pageNumber, 1, PageCount);
            for (var i = 0; i < slots.Count; i++)
            {
                var itemIndex = (CurrentPage - 1) * ItemsPerPage + i;
                slots[i].gameObject.SetActive(itemIndex < ItemsCount);
                if (itemIndex < ItemsCount) BindSlot(slots[i], itemIndex);
            }
        }

        protected abstract void BindSlot(TSlot slot, int itemIndex);
    }

    public class GameStateSlotsGrid : ScriptableGrid<GameStateSlot>
    {
        // Host-side: saved state by slot number (1-based); a missing number is an empty slot.
        public Dictionary<int, GameStateMap> States { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BindSlot(GameStateSlot slot, int itemIndex)
        {
            States.TryGetValue(itemIndex + 1, out var state);
            slot.Bind(itemIndex + 1, state);
        }
    }
}
