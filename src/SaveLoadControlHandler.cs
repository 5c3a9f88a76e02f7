/*
 * Attached to a native save/load control, this component forwards the control's selection,
 * toggle-value, enable, disable and availability events to its SaveLoadPageHandler. Configure must
 * run first: until then _page is null and every callback does nothing. Disconnect puts the
 * component back into that inert state, removes the toggle listener and restores the navigation
 * captured by Configure.
 */
using LL.Behaviors;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

public sealed class SaveLoadControlHandler :
    MonoBehaviour,
    ISelectHandler
{
    private SaveLoadPageHandler _page;
    private Navigation _originalNavigation;
    private Toggle _toggle;
    private Image _image;
    private Sprite _sprite;

    internal Selectable Control { get; private set; }
    internal SaveLoadSlotHandler Slot { get; private set; }
    internal LL_SaveLoadToggleBehavior PageToggle { get; private set; }
    internal string Kind { get; private set; }
    /// <summary>
    /// True only when the component is configured and the control is active, enabled and
    /// interactable, and when it either has no slot or its slot reports Fresh. For example, a slot
    /// button whose Slot.Fresh is false is unavailable even while interactable.
    /// </summary>
    internal bool Available => _page != null && Control != null && Control.isActiveAndEnabled &&
                               Control.IsInteractable() && (Slot == null || Slot.Fresh);

    internal void Configure(
        SaveLoadPageHandler page,
        Selectable control,
        SaveLoadSlotHandler slot,
        LL_SaveLoadToggleBehavior pageToggle,
        string kind,
        Image image)
    {
        _page = page;
        Control = control;
        Slot = slot;
        PageToggle = pageToggle;
        Kind = kind;
        // Captured before any SetNavigation call so that Disconnect can put the control's own
        // navigation back.
        _originalNavigation = control.navigation;
        _image = image;
        // Baseline sprite for ValidateImage on controls that have no page toggle; null when no
        // image is given.
        _sprite = image == null ? null : image.sprite;
        // Null for any selectable that is not a Toggle, so only toggles get a value-change
        // listener here and in Disconnect.
        _toggle = control as Toggle;

        if (_toggle != null)
        {
            _toggle.onValueChanged.AddListener(ValueChanged);
        }
    }

    internal bool ValidateImage()
    {
        // With a page toggle, the expected sprite follows its state: onSprite when IsOn, otherwise
        // offSprite. Without one, the sprite recorded in Configure is expected. A missing image
        // always fails the check.
        var result = _image != null && (PageToggle != null
            ? _image.sprite == (PageToggle.IsOn ? PageToggle.onSprite : PageToggle.offSprite)
            : _image.sprite == _sprite);
        if (!result)
        {
            DebugLogger.Error("save_load_image_changed", "Native save control image differs from its inspected source: " + Kind);
        }

        return result;
    }

    internal void SetNavigation(Navigation navigation)
    {
        // Assigning only when the navigation differs avoids rewriting the control with an
        // identical value.
        if (Control != null && !Control.navigation.Equals(navigation))
        {
            Control.navigation = navigation;
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (_page != null)
        {
            _page.Selected(this);
        }
    }

    /// <summary>
    /// The new toggle value is not used; the page receives true here, whereas enable, disable and
    /// availability changes pass false.
    /// </summary>
    private void ValueChanged(bool value)
    {
        if (_page != null)
        {
            _page.ControlChanged(this, true);
        }
    }

    private void OnEnable()
    {
        if (_page != null)
        {
            _page.ControlChanged(this, false);
        }
    }

    private void OnDisable()
    {
        if (_page != null)
        {
            _page.ControlChanged(this, false);
        }
    }

    internal void AvailabilityChanged()
    {
        if (_page != null)
        {
            _page.ControlChanged(this, false);
        }
    }

    internal void SelectionCompleted()
    {
        // Only a slot that is no longer Fresh is handed to DisplacePending once the selection has
        // finished.
        if (_page != null && Slot != null && !Slot.Fresh)
        {
            _page.DisplacePending(Slot);
        }
    }

    internal void Disconnect()
    {
        // Clearing the page first turns every later callback into a no-op, even if Unity still
        // fires events.
        _page = null;
        if (_toggle != null)
        {
            _toggle.onValueChanged.RemoveListener(ValueChanged);
        }

        if (Control != null)
        {
            Control.navigation = _originalNavigation;
        }
    }
}
