// Stand-in for the Naninovel engine core (Engine, services, configurations, UniTask, input): only what the plug-in calls plus host-side members.
using System;
using System.Collections.Generic;
using System.Linq;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Naninovel
{
    public static class Engine
    {
        static readonly List<object> services = new(), configurations = new();
        public static event Action OnInitializationStarted, OnInitializationFinished, OnDestroyed;
        public static bool Initialized { get; private set; }

        // Host-side: hands the engine its services and configurations.
        public static void Initialize(IEnumerable<object> services, IEnumerable<object> configurations)
        {
            OnInitializationStarted?.Invoke();
            Engine.services.Clear(); Engine.services.AddRange(services ?? Enumerable.Empty<object>());
            Engine.configurations.Clear(); Engine.configurations.AddRange(configurations ?? Enumerable.Empty<object>());
            Initialized = true;
            OnInitializationFinished?.Invoke();
        }

        // Host-side: drops every service and configuration.
        public static void Destroy()
        {
            // The services are only dropped from the list, unlike Naninovel, which also calls
            // DestroyService on each one.
            services.Clear(); configurations.Clear();
            Initialized = false;
            OnDestroyed?.Invoke();
        }

        public static bool TryGetService<T>(out T service)
        {
            foreach (var candidate in services) if (candidate is T found) { service = found; return true; }
            service = default;
            return false;
        }

        public static T GetConfiguration<T>() where T : class
        {
            foreach (var candidate in configurations) if (candidate is T found) return found;
            return null;
        }
    }

    public static class EventUtils
    {
        public static GameObject Selected => EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        public static void Select(GameObject gameObject) { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public static class ConsoleGUI
    {
        public static bool Visible { get; set; }
    }

    // A task that completes once, now or on a later frame; continuations run when it completes.
    public sealed class UniTask
    {
        List<Action> continuations = new();
        public bool IsCompleted { get; private set; }

        public static UniTask NextFrame() { var task = new UniTask(); Player.Schedule(task.Complete); return task; }

        // Checks the condition once per frame, starting with the next one.
        public static UniTask WaitUntil(Func<bool> condition)
        {
            var task = new UniTask();
            void Poll() { if (condition()) task.Complete(); else Player.Schedule(Poll); }
            Player.Schedule(Poll);
            return task;
        }

        /// <summary>
        /// The delay is given in seconds and counts unscaled real time, whereas UniTask's Delay
        /// takes milliseconds and by default follows scaled time.
        /// </summary>
        public static UniTask Delay(float seconds)
        {
            var until = Time.realtimeSinceStartup + seconds;
            return WaitUntil(() => Time.realtimeSinceStartup >= until);
        }

        public void Complete()
        {
            if (IsCompleted) return;
            IsCompleted = true;
            var pending = continuations; continuations = null;
            foreach (var action in pending) action();
        }

        public void OnCompleted(Action continuation)
        {
            if (IsCompleted) continuation();
            else continuations.Add(continuation);
        }
    }

    public static class UniTaskExtensions
    {
        // The returned task completes after the continuation has run.
        public static UniTask ContinueWith(this UniTask task, Action continuation)
        {
            var next = new UniTask();
            task.OnCompleted(() => { try { continuation(); } finally { next.Complete(); } });
            return next;
        }
    }

    public readonly struct AsyncToken { }

    public enum InputMode { MouseAndKeyboard, Gamepad }

    public interface IUIManager
    {
        bool AnyModal { get; }
        void GetManagedUIs(List<IManagedUI> result);
        bool IsActiveModalUI(IManagedUI ui);
        T GetUI<T>();
    }

    public interface IInputSampler
    {
        event Action OnEnd;
    }

    public interface IInputManager
    {
        bool ProcessInput { get; }
        InputMode InputMode { get; }
        bool IsSampling(string name);
        IInputSampler GetSampler(string name);
        void AddBlockingUI(IManagedUI ui, params string[] allowedSamplers);
        void RemoveBlockingUI(IManagedUI ui);
    }

    public interface ICameraManager { bool RenderUI { get; } }

    public interface ICharacterManager { string GetAuthorName(string characterId); }

    public interface IScriptPlayer
    {
        event Action<bool> OnAutoPlay, OnSkip;
        bool AutoPlayActive { get; }
        bool SkipActive { get; }
    }

    public class LocaleChangedArgs
    {
        public LocaleChangedArgs(string currentLocale) { CurrentLocale = currentLocale; }
        public string CurrentLocale { get; }
    }

    public interface ILocalizationManager
    {
        event Action<LocaleChangedArgs> OnLocaleChanged;
        string SelectedLocale { get; }
    }

    public class InputBinding
    {
        public InputBinding(string name) => Name = name;
        public string Name { get; }
    }

    public class InputConfiguration
    {
        public InputActionAsset InputActions { get; } = new InputActionAsset();
        public List<InputBinding> Bindings { get; } = new();
    }

    public class UIManager : IUIManager
    {
        readonly List<ManagedUI> managed = new();
        readonly HashSet<IManagedUI> modals = new();

        // Host-side: registers a UI the way the engine does, through the ManagedUI constructor.
        public ManagedUI AddUI(ScriptableUIBehaviour ui, bool modal = false)
        {
            var entry = new ManagedUI(ui.gameObject.name, ui.gameObject, (IManagedUI)ui);
            managed.Add(entry);
            if (modal) modals.Add(entry.UIComponent);
            return entry;
        }

        static bool Alive(IManagedUI ui) => ui is not UnityEngine.Object o || o != null;
        IEnumerable<ScriptableUIBehaviour> VisibleModals => modals.Where(m => Alive(m) && m.Visible).OfType<ScriptableUIBehaviour>();

        public bool AnyModal => VisibleModals.Any();
        public void GetManagedUIs(List<IManagedUI> result) { foreach (var entry in managed) if (Alive(entry.UIComponent)) result.Add(entry.UIComponent); }
        public bool IsActiveModalUI(IManagedUI ui) => VisibleModals.OrderByDescending(m => m.ShownOrder).FirstOrDefault() is { } top && ReferenceEquals(top, ui);

        public T GetUI<T>()
        {
            foreach (var entry in managed) if (Alive(entry.UIComponent) && entry.UIComponent is T found) return found;
            return default;
        }
    }

    public class InputSampler : IInputSampler
    {
        readonly InputManager manager;
        internal InputSampler(InputManager manager, string name) { this.manager = manager; Name = name; }
        public string Name { get; }
        public event Action OnEnd;
        // Host-side: the player releases the bound key; ignored while input is off or the sampler is blocked.
        public void End() { if (manager.ProcessInput && !manager.IsBlocked(Name)) OnEnd?.Invoke(); }
    }

    public class InputManager : IInputManager
    {
        readonly HashSet<string> sampling = new();
        readonly Dictionary<string, InputSampler> samplers = new();
        readonly List<(IManagedUI ui, string[] allowed)> blockers = new();
        InputMode inputMode = InputMode.MouseAndKeyboard;

        public bool ProcessInput { get; set; } = true;

        // Changing the mode reaches HandleInputModeChanged of each enabled CustomUI.
        public InputMode InputMode
        {
            get => inputMode;
            set
            {
                if (inputMode == value) return;
                inputMode = value;
                foreach (var ui in CustomUI.EnabledUIs.ToArray()) if (ui != null && ui.isActiveAndEnabled) ui.NotifyInputModeChanged(value);
            }
        }

        // Host-side: turns the named sampler's sampling on or off (e.g. "Continue" while a line waits).
        public void SetSampling(string name, bool active) { if (active) sampling.Add(name); else sampling.Remove(name); }
        public bool IsSampling(string name) => ProcessInput && sampling.Contains(name) && !IsBlocked(name);

        // A visible blocking UI blocks every sampler it does not allow.
        internal bool IsBlocked(string name) =>
            blockers.Any(b => (b.ui is not UnityEngine.Object o || o != null) && b.ui.Visible && Array.IndexOf(b.allowed, name) < 0);

        public InputSampler GetSampler(string name)
        {
            if (!samplers.TryGetValue(name, out var sampler)) samplers.Add(name, sampler = new InputSampler(this, name));
            return sampler;
        }
        IInputSampler IInputManager.GetSampler(string name) => GetSampler(name);

        public void AddBlockingUI(IManagedUI ui, params string[] allowedSamplers)
        {
            RemoveBlockingUI(ui);
            blockers.Add((ui, allowedSamplers ?? Array.Empty<string>()));
        }
        public void RemoveBlockingUI(IManagedUI ui) => blockers.RemoveAll(b => ReferenceEquals(b.ui, ui));
    }

    public class CameraManager : ICameraManager
    {
        public bool RenderUI { get; set; } = true;
    }

    public class CharacterManager : ICharacterManager
    {
        readonly Dictionary<string, string> authorNames = new();
        // Host-side: the display name shown for a character id.
        public void SetAuthorName(string characterId, string name) => authorNames[characterId] = name;
        public string GetAuthorName(string characterId) => characterId != null && authorNames.TryGetValue(characterId, out var name) ? name : null;
    }

    public class ScriptPlayer : IScriptPlayer
    {
        bool autoPlay, skip;
        public event Action<bool> OnAutoPlay, OnSkip;
        public bool AutoPlayActive { get => autoPlay; set { if (autoPlay == value) return; autoPlay = value; OnAutoPlay?.Invoke(value); } }
        public bool SkipActive { get => skip; set { if (skip == value) return; skip = value; OnSkip?.Invoke(value); } }
    }

    public class LocalizationManager : ILocalizationManager
    {
        string locale;
        public LocalizationManager(string selectedLocale = "en") => locale = selectedLocale;
        public event Action<LocaleChangedArgs> OnLocaleChanged;
        public string SelectedLocale
        {
            get => locale;
            set { if (locale == value) return; locale = value; OnLocaleChanged?.Invoke(new LocaleChangedArgs(value)); }
        }
    }

    // Game state of one save slot: state objects by type.
    public class GameStateMap
    {
        readonly Dictionary<Type, object> states = new();
        public DateTime SaveDateTime { get; set; } = DateTime.Now;
        public T GetState<T>() where T : class => states.TryGetValue(typeof(T), out var state) ? state as T : null;
        public void SetState<T>(T state) where T : class => states[typeof(T)] = state;
    }
}

namespace Naninovel.Commands
{
    // Base of a script command; a command runs once when the script player reaches it.
    public abstract class Command { }
}
