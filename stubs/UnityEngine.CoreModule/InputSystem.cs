// Stand-in for Unity's Input System (InputAction, InputActionAsset, Keyboard); Keyboard.Press and InputActionAsset.AddAction are host-side.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Button }

    public sealed class InputAction : IDisposable
    {
        public readonly struct CallbackContext { }

        internal static readonly List<InputAction> enabledActions = new();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        { this.binding = binding; }

        public string binding { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        public void Enable() { if (enabled) return; enabled = true; enabledActions.Add(this); }
        public void Disable() { enabled = false; enabledActions.Remove(this); }
        public void Dispose() { Disable(); performed = null; }

        internal void Perform()
        {
            try { performed?.Invoke(default); } catch (Exception x) { Player.LogException(x); }
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<(string path, InputAction action)> m_actions = new();

        // Host-side: registers an action under "Map/Action".
        public void AddAction(string path, InputAction action) => m_actions.Add((path, action));

        // "Map/Action" or a bare action name, case-insensitive; null when missing.
        public InputAction FindAction(string actionNameOrId)
        {
            foreach (var (path, action) in m_actions)
                if (string.Equals(path, actionNameOrId, StringComparison.OrdinalIgnoreCase)
                    || !actionNameOrId.Contains('/') && string.Equals(path[(path.IndexOf('/') + 1)..], actionNameOrId, StringComparison.OrdinalIgnoreCase))
                    return action;
            return null;
        }
    }

    public static class Keyboard
    {
        // Host-side: performs every enabled action bound to "<Keyboard>/" + key (e.g. "w", "leftBracket", "backslash").
        public static void Press(string key)
        {
            var binding = "<Keyboard>/" + key;
            foreach (var a in InputAction.enabledActions.Where(a => string.Equals(a.binding, binding, StringComparison.OrdinalIgnoreCase)).ToArray())
                if (a.enabled) a.Perform();
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The input module component; the host sends navigation through EventSystem.Move.
    public class InputSystemUIInputModule : MonoBehaviour { }
}
