/*
 * A component on a confirmation button that reports selection and enable/disable changes to its
 * ConfirmationPageHandler. Configure saves the button's original navigation, and Disconnect
 * detaches the page and puts that navigation back. After Disconnect the Unity callbacks do
 * nothing, because _page is null.
 */
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

// Observes one exact original confirmation button and its explicit native navigation.
public sealed class ConfirmationControlHandler : MonoBehaviour, ISelectHandler
{
    internal Button Button { get; private set; }
    internal string AlternativeKey { get; private set; }
    /// <summary>
    /// Available only while the handler is attached to a page and the button is active, enabled and
    /// interactable.
    /// </summary>
    internal bool IsAvailable { get { return _page != null && Button != null && Button.isActiveAndEnabled && Button.IsInteractable(); } }

    internal void Configure(ConfirmationPageHandler page, Button button, string alternativeKey)
    {
        _page = page;
        Button = button;
        AlternativeKey = alternativeKey;
        _originalNavigation = button.navigation;
    }

    internal void SetNavigation(Navigation navigation)
    {
        // Writing only on a difference avoids reassigning an identical navigation.
        if (!Button.navigation.Equals(navigation)) Button.navigation = navigation;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (_page != null) _page.Selected(this);
    }

    private void OnEnable()
    {
        if (_page != null) _page.RefreshNavigation("CONTROL_ENABLED");
    }

    private void OnDisable()
    {
        if (_page != null) _page.RefreshNavigation("CONTROL_DISABLED");
    }

    internal void Disconnect()
    {
        _page = null;
        if (Button != null) Button.navigation = _originalNavigation;
    }

    private ConfirmationPageHandler _page;
    private Navigation _originalNavigation;
}
