/*
 * Maps the W and S keys to the previous and next phone message through two standalone Input System
 * actions that forward to PhoneHandler.Browse with -1 or +1.
 */
using UnityEngine.InputSystem;

namespace AlvaVel {
    internal sealed class PhoneInputHandler {
        private readonly InputAction _previous, _next;
        private readonly PhoneHandler _owner;
        internal PhoneInputHandler(PhoneHandler owner) {
            _owner = owner;
            _previous = new InputAction("AccessibilityPhonePrevious", InputActionType.Button, "<Keyboard>/w");
            _next = new InputAction("AccessibilityPhoneNext", InputActionType.Button, "<Keyboard>/s");
            _previous.performed += Previous; _next.performed += Next;
            // The actions are enabled at construction, so the keys work until Disconnect.
            _previous.Enable(); _next.Enable();
        }
        private void Previous(InputAction.CallbackContext context) { _owner.Browse(-1); }
        private void Next(InputAction.CallbackContext context) { _owner.Browse(1); }
        /// <summary>
        /// Disables the actions before unsubscribing and disposing them, so no callback fires on a
        /// disposed action.
        /// </summary>
        internal void Disconnect() { _previous.Disable(); _next.Disable(); _previous.performed -= Previous; _next.performed -= Next; _previous.Dispose(); _next.Dispose(); }
    }
}
