// Stand-in for Unity's UnityEngine.UI (Selectable, Button, Toggle, Slider, Image, Navigation, ...): only the members the plug-in and host use.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct Navigation : IEquatable<Navigation>
{
    [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
    public Mode mode { get; set; }
    public Selectable selectOnUp { get; set; }
    public Selectable selectOnDown { get; set; }
    public Selectable selectOnLeft { get; set; }
    public Selectable selectOnRight { get; set; }
    public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    public bool Equals(Navigation other) => mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown
        && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
}

public class Selectable : MonoBehaviour, IMoveHandler
{
    bool m_interactable = true;
    public Navigation navigation { get; set; } = Navigation.defaultNavigation;

    // Patched by the plug-in (setter). Turning a selected control off clears the selection, as Unity does.
    public bool interactable
    {
        get => m_interactable;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            if (m_interactable == value) return;
            m_interactable = value;
            var es = EventSystem.current;
            if (!value && es != null && es.currentSelectedGameObject == gameObject && !es.alreadySelecting) es.SetSelectedGameObject(null);
        }
    }

    // False when not interactable or under a non-interactable CanvasGroup.
    public bool IsInteractable()
    {
        if (!m_interactable) return false;
        // Unity stops climbing at a CanvasGroup with ignoreParentGroups set; this stub checks
        // every group up to the root.
        for (var t = transform; t != null; t = t.parent)
            foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                if (!g.interactable) return false;
        return true;
    }

    public Selectable FindSelectableOnUp() => Find(n => n.selectOnUp, Navigation.Mode.Vertical, -1);
    public Selectable FindSelectableOnDown() => Find(n => n.selectOnDown, Navigation.Mode.Vertical, 1);
    public Selectable FindSelectableOnLeft() => Find(n => n.selectOnLeft, Navigation.Mode.Horizontal, -1);
    public Selectable FindSelectableOnRight() => Find(n => n.selectOnRight, Navigation.Mode.Horizontal, 1);

    // Explicit: the stored target. Automatic/Vertical/Horizontal: the nearest active, interactable sibling Selectable
    // (same parent, sibling order) whose navigation is not None.
    Selectable Find(Func<Navigation, Selectable> target, Navigation.Mode axis, int step)
    {
        var nav = navigation;
        if (nav.mode == Navigation.Mode.Explicit) return target(nav);
        if ((nav.mode & axis) == 0 || transform.parent is not { } parent) return null;
        // Unity picks automatic targets by on-screen position among all active selectables; this
        // stub only walks the siblings in order, so layout plays no part.
        for (int i = transform.GetSiblingIndex() + step; i >= 0 && i < parent.childCount; i += step)
            if (parent.GetChild(i).GetComponent<Selectable>() is { } s && s != null && s.isActiveAndEnabled && s.IsInteractable()
                && s.navigation.mode != Navigation.Mode.None) return s;
        return null;
    }

    // Patched by the plug-in: selects the target in moveDir through the current EventSystem.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnMove(AxisEventData eventData)
    {
        var target = eventData.moveDir switch
        {
            MoveDirection.Up => FindSelectableOnUp(),
            MoveDirection.Down => FindSelectableOnDown(),
            MoveDirection.Left => FindSelectableOnLeft(),
            MoveDirection.Right => FindSelectableOnRight(),
            _ => null
        };
        if (target != null && target.isActiveAndEnabled && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(target.gameObject, eventData);
    }
}

/// <summary>
/// This Button reacts to pointer clicks only; Unity's Button also handles submit events.
/// </summary>
public class Button : Selectable, IPointerClickHandler
{
    public UnityEvent onClick { get; } = new();
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) onClick.Invoke();
    }
}

public class Toggle : Selectable, IPointerClickHandler
{
    bool m_isOn;
    public UnityEvent<bool> onValueChanged { get; } = new();
    public bool isOn { get => m_isOn; set { if (m_isOn == value) return; m_isOn = value; onValueChanged.Invoke(value); } }
    public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) isOn = !isOn;
    }
}

public class Slider : Selectable
{
    /// <summary>
    /// The range stays 0 to 1 because this stub has no minValue or maxValue setters, unlike Unity's
    /// Slider.
    /// </summary>
    float m_value, m_min, m_max = 1;
    public UnityEvent<float> onValueChanged { get; } = new();
    public float value { get => m_value; set { float old = m_value; SetValueWithoutNotify(value); if (m_value != old) onValueChanged.Invoke(m_value); } }
    public float normalizedValue => m_max == m_min ? 0 : (m_value - m_min) / (m_max - m_min);
    public void SetValueWithoutNotify(float input) => m_value = Math.Clamp(input, Math.Min(m_min, m_max), Math.Max(m_min, m_max));
}

public class Scrollbar : Selectable { }

public class InputField : Selectable { }

public class ScrollRect : MonoBehaviour
{
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
}

public class Image : MonoBehaviour
{
    public Sprite sprite { get; set; }
}
