/*
 * Attaches to one backlog Selectable and passes its selection, toggle value changes and enable or
 * disable events on to the owning BacklogPageHandler. Configure records the control's original
 * navigation, and Disconnect restores it after detaching from the page and removing the toggle
 * listener.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel
{
    public sealed class BacklogControlHandler : MonoBehaviour, ISelectHandler
    {
        private BacklogPageHandler _page;
        private Navigation _originalNavigation;
        private Toggle _toggle;

        internal Selectable Control { get; private set; }
        internal BacklogMessageHandler Message { get; private set; }
        internal string Kind { get; private set; }
        /// <summary>
        /// True only once configured and while the control is active, enabled and interactable.
        /// </summary>
        internal bool Available => _page != null && Control != null && Control.isActiveAndEnabled && Control.IsInteractable();

        internal void Configure(BacklogPageHandler page, Selectable control, BacklogMessageHandler message, string kind)
        {
            _page = page;
            Control = control;
            Message = message;
            Kind = kind;
            _originalNavigation = control.navigation;
            _toggle = control as Toggle;
            if (_toggle != null) _toggle.onValueChanged.AddListener(ValueChanged);
        }

        internal void SetNavigation(Navigation navigation)
        {
            // Assigns only when different, so repeated relinking leaves unchanged controls as they
            // are.
            if (Control != null && !Control.navigation.Equals(navigation)) Control.navigation = navigation;
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (_page != null) _page.Selected(this);
        }

        private void ValueChanged(bool value)
        {
            if (_page != null) _page.ValueChanged(this);
        }

        private void OnEnable()
        {
            // Enabling and disabling both ask the page to relink navigation, since Available
            // depends on them.
            if (_page != null) _page.RefreshNavigation();
        }

        private void OnDisable()
        {
            if (_page != null) _page.RefreshNavigation();
        }

        internal void AvailabilityChanged(bool wasSelected)
        {
            if (_page != null) _page.AvailabilityChanged(this, wasSelected);
        }

        internal void Disconnect()
        {
            // Clearing the page first makes every later callback return early.
            _page = null;
            if (_toggle != null) _toggle.onValueChanged.RemoveListener(ValueChanged);
            if (Control != null) Control.navigation = _originalNavigation;
        }
    }
}
