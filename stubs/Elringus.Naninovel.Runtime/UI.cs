// Stand-in for Naninovel's UI base types (ScriptableUIBehaviour, CustomUI, ManagedUI, TitleMenu, UIUtils): only what the plug-in calls plus host-side members.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Naninovel
{
    public class ScriptableUIBehaviour : MonoBehaviour
    {
        public enum FocusMode { Disabled, Visibility, FocusFirstInteractable, MouseAndKeyboard }

        static long shownCounter;
        int visibilityVersion;
        internal long ShownOrder { get; private set; }

        public event Action<bool> OnVisibilityChanged;
        public bool Visible { get; private set; }
        public GameObject FocusObject { get; set; }
        public FocusMode FocusModeType { get; set; }

        /// <summary>
        /// Here visibility is only a flag plus the change handlers. Naninovel's
        /// ScriptableUIBehaviour also sets the UI's canvas group alpha, interactability and raycast
        /// blocking; this stub changes none of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisibility(bool visible)
        {
            visibilityVersion++;
            ApplyVisibility(visible);
        }

        // Completes on a later frame, once the fade time has passed; a newer visibility call drops this one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask ChangeVisibility(bool visible, float? duration = null, AsyncToken asyncToken = default)
        {
            var version = ++visibilityVersion;
            return UniTask.Delay(duration ?? 0).ContinueWith(() =>
            {
                if (version == visibilityVersion && this != null) ApplyVisibility(visible);
            });
        }

        void ApplyVisibility(bool visible)
        {
            if (visible && !Visible) ShownOrder = ++shownCounter;
            Visible = visible;
            HandleVisibilityChanged(visible);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void HandleVisibilityChanged(bool visible)
        {
            if (visible && FocusModeType == FocusMode.Visibility && FocusObject != null) EventUtils.Select(FocusObject);
            OnVisibilityChanged?.Invoke(visible);
        }
    }

    public static class UIUtils
    {
        // Top and bottom of the item measured downward from the content's top; false when the item is not under content.
        static bool TryGetSpan(ScrollRect scroll, RectTransform item, out float top, out float bottom)
        {
            top = bottom = 0;
            if (scroll == null || scroll.content == null || item == null) return false;
            for (Transform t = item; t != scroll.content; t = t.parent)
            {
                if (t == null) return false;
                top -= ((RectTransform)t).anchoredPosition.y;
            }
            bottom = top + item.sizeDelta.y;
            return true;
        }

        static float ViewHeight(ScrollRect scroll) => (scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform).sizeDelta.y;

        // True when the item lies wholly inside the scroll view's viewport.
        public static bool Contains(ScrollRect scroll, RectTransform item)
        {
            if (!TryGetSpan(scroll, item, out var top, out var bottom)) return false;
            var offset = scroll.content.anchoredPosition.y;
            return top >= offset && bottom <= offset + ViewHeight(scroll);
        }

        // Moves the content the least distance that brings the item into the viewport.
        public static void ScrollTo(ScrollRect scroll, RectTransform item)
        {
            if (!TryGetSpan(scroll, item, out var top, out var bottom)) return;
            var content = scroll.content;
            float offset = content.anchoredPosition.y, view = ViewHeight(scroll);
            if (top < offset) offset = top;
            else if (bottom > offset + view) offset = bottom - view;
            offset = Math.Clamp(offset, 0, Math.Max(0, content.sizeDelta.y - view));
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, offset);
        }
    }
}

namespace Naninovel.UI
{
    public interface IManagedUI
    {
        bool Visible { get; }
        void SetVisibility(bool visible);
    }

    public interface ISettingsUI : IManagedUI { }

    // The UI manager's record of one registered UI.
    public class ManagedUI
    {
        public IManagedUI UIComponent { get; }

        /// <summary>
        /// This stub keeps only the UI component and drops the name and gameObject arguments.
        /// Naninovel's ManagedUI also exposes the UI's name and game object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ManagedUI(string name, GameObject gameObject, IManagedUI uiComponent)
        {
            UIComponent = uiComponent;
        }
    }

    public class CustomUI : ScriptableUIBehaviour, IManagedUI
    {
        internal static readonly List<CustomUI> EnabledUIs = new();

        // When set, a visible UI blocks every input sampler except AllowedSamplers.
        public bool BlockInputWhenVisible { get; set; }
        public string[] AllowedSamplers { get; set; } = Array.Empty<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnable() { if (!EnabledUIs.Contains(this)) EnabledUIs.Add(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnDisable()
        {
            EnabledUIs.Remove(this);
            if (BlockInputWhenVisible && Engine.TryGetService<IInputManager>(out var input)) input.RemoveBlockingUI(this);
        }

        internal void NotifyInputModeChanged(InputMode mode) => HandleInputModeChanged(mode);

        // Switching to keyboard gives a visible UI its focus object when nothing is selected.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void HandleInputModeChanged(InputMode mode)
        {
            if (mode == InputMode.MouseAndKeyboard && Visible && FocusModeType != FocusMode.Disabled && FocusObject != null && EventUtils.Selected == null)
                EventUtils.Select(FocusObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void HandleVisibilityChanged(bool visible)
        {
            if (BlockInputWhenVisible && Engine.TryGetService<IInputManager>(out var input))
            {
                if (visible) input.AddBlockingUI(this, AllowedSamplers);
                else input.RemoveBlockingUI(this);
            }
            base.HandleVisibilityChanged(visible);
        }
    }

    public class TitleMenu : CustomUI
    {
        public sealed class SelectableData
        {
            public Selectable Selectable { get; set; }
            public Navigation Navigation { get; set; }
        }

        List<SelectableData> selectables;

        // Each selectable under the menu with the navigation it had when first captured (Start or first read).
        public IReadOnlyList<SelectableData> Selectables => selectables ??= Capture();

        void Start() => selectables ??= Capture();

        List<SelectableData> Capture()
        {
            var result = new List<SelectableData>();
            void Walk(Transform node)
            {
                foreach (var selectable in node.GetComponents<Selectable>()) result.Add(new SelectableData { Selectable = selectable, Navigation = selectable.navigation });
                for (var i = 0; i < node.childCount; i++) Walk(node.GetChild(i));
            }
            Walk(transform);
            return result;
        }
    }

    public class EngineInitializationUI : ScriptableUIBehaviour { }
}
