/*
 * BepInEx plugin entry point that wires the accessibility handlers into the game's lifecycle and
 * keeps spoken messages in the game's language. Awake first publishes the logger, validates the
 * message table, starts the screen reader and announces loading. It then binds the debug setting,
 * creates and attaches each handler, and subscribes to the Naninovel engine events. Once the
 * engine finishes initializing, the localization service is fetched, and its current and later
 * locales pass through ApplyLocale into Loc. OnApplicationQuit and OnDestroy unwind this: they
 * detach handlers, cancel image announcements and finally shut the screen reader down.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Naninovel;

namespace AlvaVel
{
    /// <summary>
    /// BepInEx reads the identifier, display name and version from this attribute to load the
    /// plugin.
    /// </summary>
    [BepInPlugin("com.dormevio.accessibility", "DormeVio Accessibility", "0.1.14")]
    public sealed class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that other classes, including Loc, can log through Main.Log. It is null until
        /// Awake assigns it, so Loc.SelectLocale must not run before then.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private PageDiagnosticsHandler _pageDiagnosticsHandler;
        private TitleMenuHandler _titleMenuHandler;
        private SettingsMenuHandler _settingsMenuHandler;
        private StoryHandler _storyHandler;
        private PhoneHandler _phoneHandler;
        private ConfirmationHandler _confirmationHandler;
        private BacklogHandler _backlogHandler;
        private SaveLoadHandler _saveLoadHandler;
        private AppreciationHandler _appreciationHandler;
        private ConfigEntry<bool> _debugLogging;
        private ILocalizationManager _localization;
        private RuntimeDiagnosticsHandler _runtimeDiagnosticsHandler;
        /// <summary>
        /// Set only in OnApplicationQuit and reported in every later lifecycle log line.
        /// </summary>
        private bool _quitting;
        /// <summary>
        /// Stays false if anything in Awake throws, which RecordLifecycle then shows for every
        /// later event.
        /// </summary>
        private bool _awakeCompleted;

        private void Awake()
        {
            // Assigned first because Loc and the handlers log through Main.Log.
            Log = Logger;
            // Must precede the first Loc.Get. A malformed message table throws here and aborts the
            // rest of Awake.
            Loc.Initialize();
            ScreenReader.Initialize();
            ScreenReader.Say(Loc.Get("mod_loaded"));
            Log.LogInfo("Accessibility plugin starting; page diagnostics are log-only.");
            _debugLogging = Config.Bind(
                "Diagnostics",
                "DebugLogging",
                false,
                "Enable optional debug detail. Page, lifecycle, and error logging always remain enabled. No debug hotkey is registered.");
            // Applies the stored value immediately. The SettingChanged subscription then
            // re-applies it whenever the configuration entry changes.
            DebugLogger.SetEnabled(_debugLogging.Value);
            _debugLogging.SettingChanged += HandleDebugLoggingChanged;
            _runtimeDiagnosticsHandler = new RuntimeDiagnosticsHandler();
            _runtimeDiagnosticsHandler.Attach();
            _pageDiagnosticsHandler = new PageDiagnosticsHandler();
            _pageDiagnosticsHandler.Attach();
            Log.LogInfo("[LIFECYCLE] page handler attached.");
            _titleMenuHandler = new TitleMenuHandler();
            _titleMenuHandler.Attach();
            _settingsMenuHandler = new SettingsMenuHandler();
            _settingsMenuHandler.Attach();
            _storyHandler = new StoryHandler();
            _storyHandler.Attach();
            _phoneHandler = new PhoneHandler();
            _phoneHandler.Attach();
            _confirmationHandler = new ConfirmationHandler();
            _confirmationHandler.Attach();
            _backlogHandler = new BacklogHandler();
            _backlogHandler.Attach();
            _saveLoadHandler = new SaveLoadHandler();
            _saveLoadHandler.Attach();
            _appreciationHandler = new AppreciationHandler();
            _appreciationHandler.Attach();
            Engine.OnInitializationFinished += HandleEngineInitialized;
            Engine.OnDestroyed += HandleEngineDestroyed;
            Engine.OnInitializationStarted += HandleEngineInitializationStarted;
            Log.LogInfo("[LIFECYCLE] engine subscriptions attached; initialized=" + Engine.Initialized);
            // Covers a plugin that loads after the engine has already finished initializing, so
            // the locale is still applied. HandleEngineInitialized detaches before subscribing, so
            // a later finished callback would not subscribe twice.
            if (Engine.Initialized)
            {
                HandleEngineInitialized();
            }
            _awakeCompleted = true;
            RecordLifecycle("AWAKE_COMPLETE");
        }

        private void OnEnable()
        {
            RecordLifecycle("ENABLED");
        }

        private void Start()
        {
            RecordLifecycle("START");
        }

        private void OnDisable()
        {
            RecordLifecycle("DISABLED");
        }

        private void OnApplicationQuit()
        {
            _quitting = true;
            ImageAnnouncementHandler.CancelAll();
            RecordLifecycle("APPLICATION_QUIT");
            // Only six handlers are detached here. The title, settings and both diagnostics
            // handlers wait for OnDestroy, which detaches all ten, so these six may see Detach
            // twice. The null checks cover an Awake that threw before a handler was created.
            if (_storyHandler != null)
            {
                _storyHandler.Detach();
            }
            if (_phoneHandler != null)
            {
                _phoneHandler.Detach();
            }
            if (_confirmationHandler != null)
            {
                _confirmationHandler.Detach();
            }
            if (_backlogHandler != null)
            {
                _backlogHandler.Detach();
            }
            if (_saveLoadHandler != null)
            {
                _saveLoadHandler.Detach();
            }
            if (_appreciationHandler != null)
            {
                _appreciationHandler.Detach();
            }
        }

        /// <summary>
        /// Writes one log line with the frame count, both flags, and the host object's name and
        /// scene, to trace the order of Unity callbacks.
        /// </summary>
        private void RecordLifecycle(string reason)
        {
            Log.LogInfo("[LIFECYCLE] event=" + reason +
                        " frame=" + UnityEngine.Time.frameCount +
                        " awakeCompleted=" + _awakeCompleted +
                        " quitting=" + _quitting +
                        " object='" + gameObject.name + "' scene='" + gameObject.scene.name + "'");
        }

        private void HandleEngineInitializationStarted()
        {
            Log.LogInfo("[LIFECYCLE] game engine initialization-started callback received.");
        }

        private void HandleDebugLoggingChanged(object sender, EventArgs args)
        {
            DebugLogger.SetEnabled(_debugLogging.Value);
        }

        private void HandleEngineInitialized()
        {
            Log.LogInfo("[LIFECYCLE] game engine initialization-finished callback received.");
            // Drops any earlier subscription first, so a repeated initialization leaves exactly
            // one handler on the service.
            DetachLocalization();
            // Without the service, the language stays as Loc last had it, which is Chinese after
            // startup.
            if (!Engine.TryGetService(out _localization))
            {
                DebugLogger.Error("localization_service_missing", "Game localization service is unavailable.");
                return;
            }
            _localization.OnLocaleChanged += HandleLocaleChanged;
            // Applies the locale selected at this moment, because the subscription above only
            // covers changes from now on.
            ApplyLocale(_localization.SelectedLocale);
            Log.LogInfo("Game engine initialization completed.");
        }

        private void HandleLocaleChanged(LocaleChangedArgs args)
        {
            ApplyLocale(args.CurrentLocale);
        }

        /// <summary>
        /// Static because it touches only the engine configuration and Loc. A missing configuration
        /// is logged, and the language is left unchanged.
        /// </summary>
        private static void ApplyLocale(string locale)
        {
            LL_UniversalConfiguration configuration = Engine.GetConfiguration<LL_UniversalConfiguration>();
            if (configuration == null)
            {
                DebugLogger.Error("language_configuration_missing", "Game language configuration is unavailable.");
                return;
            }
            Loc.SelectLocale(locale, configuration);
        }

        /// <summary>
        /// Releases the service reference when the engine goes away. The next
        /// initialization-finished callback fetches the service and subscribes again.
        /// </summary>
        private void HandleEngineDestroyed()
        {
            DetachLocalization();
        }

        /// <summary>
        /// After the first call _localization is null, so repeated calls from initialization,
        /// engine destruction and OnDestroy do nothing further.
        /// </summary>
        private void DetachLocalization()
        {
            if (_localization != null)
            {
                _localization.OnLocaleChanged -= HandleLocaleChanged;
                _localization = null;
            }
        }

        private void OnDestroy()
        {
            RecordLifecycle("DESTROYED");
            // The engine events are static, so they are removed first to keep callbacks from
            // reaching this destroyed component.
            Engine.OnInitializationStarted -= HandleEngineInitializationStarted;
            Engine.OnInitializationFinished -= HandleEngineInitialized;
            Engine.OnDestroyed -= HandleEngineDestroyed;
            DetachLocalization();
            if (_debugLogging != null)
            {
                _debugLogging.SettingChanged -= HandleDebugLoggingChanged;
            }
            if (_pageDiagnosticsHandler != null)
            {
                _pageDiagnosticsHandler.Detach();
            }
            if (_titleMenuHandler != null)
            {
                _titleMenuHandler.Detach();
            }
            if (_runtimeDiagnosticsHandler != null)
            {
                _runtimeDiagnosticsHandler.Detach();
            }
            if (_settingsMenuHandler != null)
            {
                _settingsMenuHandler.Detach();
            }
            if (_storyHandler != null)
            {
                _storyHandler.Detach();
            }
            if (_phoneHandler != null)
            {
                _phoneHandler.Detach();
            }
            if (_confirmationHandler != null)
            {
                _confirmationHandler.Detach();
            }
            if (_backlogHandler != null)
            {
                _backlogHandler.Detach();
            }
            if (_saveLoadHandler != null)
            {
                _saveLoadHandler.Detach();
            }
            if (_appreciationHandler != null)
            {
                _appreciationHandler.Detach();
            }
            // Cancels pending image announcements and shuts the screen reader down last, after
            // every handler that might still speak has been detached.
            ImageAnnouncementHandler.CancelAll();
            ScreenReader.Shutdown();
        }
    }
}
