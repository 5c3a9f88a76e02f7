/*
 * Wraps one selectable control of a gallery page and forwards its events to that page. Configure
 * stores the page, the caption source, the order, the viewer flag and the row, and saves the
 * control's navigation so it can be restored later. While a page is set, selection, enable,
 * disable and toggle value changes are forwarded to it. Caption returns text only while the
 * control's image still shows the sprite expected for it. Disconnect detaches the page and
 * unsubscribes from the toggle. It also puts back the navigation that was saved in Configure.
 */
namespace AlvaVel
{
    using LL.Behaviors;
    using System;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public sealed class AppreciationControlHandler : MonoBehaviour, ISelectHandler
    {
        private AppreciationPageHandler _page;
        private Func<string> _caption;
        /// <summary>
        /// Navigation captured in Configure, written back by Disconnect.
        /// </summary>
        private Navigation _original;
        private Image _image;
        /// <summary>
        /// Baseline sprite for Caption when the control has no sprite toggle; stays null when no
        /// image was given.
        /// </summary>
        private Sprite _sprite;
        private LL_ChangeSpriteToggle _spriteToggle;
        private Toggle _toggle;
        private AppreciationRowHandler _row;

        internal Selectable Control { get; private set; }
        internal int Order { get; set; }
        internal bool Viewer { get; private set; }
        /// <summary>
        /// A control with no row only needs to exist, be active and be interactable; a control with
        /// a row also waits for that row's Ready flag.
        /// </summary>
        internal bool NativeAvailable { get { return Control != null && Control.isActiveAndEnabled && Control.IsInteractable() && (_row == null || _row.Ready); } }

        internal void Configure(AppreciationPageHandler page, Selectable control, Func<string> caption, int order, Image image, bool viewer, AppreciationRowHandler row)
        {
            _page = page;
            Control = control;
            _caption = caption;
            Order = order;
            Viewer = viewer;
            _row = row;
            _original = control.navigation;
            _image = image;
            // A null image makes Caption skip the sprite check entirely.
            _sprite = image == null ? null : image.sprite;
            _spriteToggle = control.GetComponent<LL_ChangeSpriteToggle>();
            _toggle = control as Toggle;
            if (_toggle != null) _toggle.onValueChanged.AddListener(ValueChanged);
        }

        internal string Caption()
        {
            if (_image != null)
            {
                // With a sprite toggle the expected sprite follows its state (onSprite when IsOn,
                // otherwise offSprite); without one it is the sprite captured at Configure.
                Sprite expected = _spriteToggle == null ? _sprite : _spriteToggle.IsOn ? _spriteToggle.onSprite : _spriteToggle.offSprite;
                if (_image.sprite != expected)
                {
                    DebugLogger.Error("gallery_image_changed", "Original gallery image changed: " + Control.gameObject.name);
                    // A mismatch logs an error and yields no caption at all.
                    return null;
                }
            }
            // Once Disconnect has cleared the page this returns null without calling the caption
            // source.
            return _page == null ? null : _caption();
        }

        internal void SetNavigation(Navigation navigation)
        {
            // Leaves the control untouched when it already has exactly this navigation.
            if (Control != null && !Control.navigation.Equals(navigation)) Control.navigation = navigation;
        }

        public void OnSelect(BaseEventData eventData) { if (_page != null) _page.Selected(this); }
        /// <summary>
        /// Only toggle value changes pass true; enable, disable and the interactivity hook in
        /// AppreciationHandler pass false.
        /// </summary>
        private void ValueChanged(bool value) { Changed(true); }
        private void OnEnable() { Changed(false); }
        private void OnDisable() { Changed(false); }
        /// <summary>
        /// Does nothing after Disconnect, so late Unity callbacks are dropped.
        /// </summary>
        internal void Changed(bool value) { if (_page != null) _page.Changed(this, value); }

        internal void Disconnect()
        {
            _page = null;
            if (_toggle != null) _toggle.onValueChanged.RemoveListener(ValueChanged);
            // Restores the navigation saved in Configure, undoing any SetNavigation calls.
            if (Control != null) Control.navigation = _original;
        }
    }
}
