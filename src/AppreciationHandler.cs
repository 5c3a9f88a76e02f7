/*
 * Installs Harmony hooks on the game's gallery panels, grid slots, CG viewer and music player and
 * routes their events to one AppreciationPageHandler per recognized panel. Attach installs every
 * patch inside one try block; a single failure logs the error and unpatches everything, so
 * _installed stays false and no page is ever registered. Once the engine finishes initializing,
 * Initialize fetches the UI, input and camera services, registers the managed UIs that already
 * exist, and connects, refreshes and focuses each page. Later panels arrive through the ManagedUI
 * constructor postfix or lazily through Find. The static hook methods reach the attached instance
 * through _current, which Detach clears after unpatching.
 */
namespace AlvaVel
{
    using HarmonyLib;
    using LL.Behaviors;
    using LL.Naninovel.UI;
    using LL.PublicModel;
    using Naninovel;
    using Naninovel.UI;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    internal sealed class AppreciationHandler
    {
        /// <summary>
        /// UnpatchSelf in RemoveHooks removes only the patches made with this instance's id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.appreciation");
        /// <summary>
        /// Holds only panels that passed Register's type-and-name check; each panel maps to exactly
        /// one page.
        /// </summary>
        private readonly Dictionary<CustomUI, AppreciationPageHandler> _pages = new Dictionary<CustomUI, AppreciationPageHandler>();
        /// <summary>
        /// The interactable setter hook fires for every Selectable; this map limits it to controls
        /// wrapped by a page.
        /// </summary>
        private readonly Dictionary<Selectable, AppreciationControlHandler> _controls = new Dictionary<Selectable, AppreciationControlHandler>();
        /// <summary>
        /// Reflection cache keyed by runtime type full name plus member name, filled by Read.
        /// </summary>
        private readonly Dictionary<string, MemberInfo> _members = new Dictionary<string, MemberInfo>();
        /// <summary>
        /// Static because Harmony hook methods are static; set by Attach and cleared by Detach.
        /// </summary>
        private static AppreciationHandler _current;
        private IUIManager _ui; private IInputManager _input; private ICameraManager _camera;
        private bool _attached, _installed;
        /// <summary>
        /// Becomes false again after Clear, which drops the three services when the engine is
        /// destroyed.
        /// </summary>
        internal bool Initialized { get { return _attached && _ui != null && _input != null && _camera != null; } }
        internal IInputSampler Cancel { get { return _input.GetSampler("Cancel"); } }

        internal void Attach()
        {
            // A repeated Attach is a no-op until Detach resets the flag.
            if (_attached) return; _attached = true; _current = this;
            try
            {
                // The constructor is looked up by its exact parameter types; a null result is
                // turned into an exception so the catch below removes any patches already made.
                ConstructorInfo registration = AccessTools.Constructor(typeof(ManagedUI), new[] { typeof(string), typeof(GameObject), typeof(IManagedUI) }, false);
                if (registration == null) throw new MissingMethodException("ManagedUI registration");
                _harmony.Patch(registration, postfix: Hook("RegistrationPostfix"));
                // Explicit parameter types pick one overload; ChangeVisibility also needs the
                // nullable float and the token to match.
                Patch(typeof(ScriptableUIBehaviour), "SetVisibility", null, "VisibilityPostfix", typeof(bool));
                Patch(typeof(ScriptableUIBehaviour), "ChangeVisibility", null, "VisibilityTaskPostfix", typeof(bool), typeof(float?), typeof(AsyncToken));
                Patch(typeof(CustomUI), "HandleInputModeChanged", null, "ChangedPostfix", typeof(global::Naninovel.InputMode));
                Patch(typeof(LL_CGGalleryPanel), "Initialize", null, "TaskPostfix");
                Patch(typeof(LL_MusicGalleryPanel), "Initialize", null, "TaskPostfix");
                Patch(typeof(LL_FavoriteMessagePannel), "Initialize", null, "TaskPostfix");
                Patch(typeof(LL_CGGalleryGrid), "BindSlot", "BindSlotPrefix", "ChangedPostfix");
                Patch(typeof(LL_MusicGalleryGrid), "BindSlot", "BindSlotPrefix", "ChangedPostfix");
                Patch(typeof(LL_FavoriteMessageGrid), "BindSlot", "BindSlotPrefix", "ChangedPostfix");
                Patch(typeof(CGGalleryGridSlot), "Bind", "RowMutationPrefix", null);
                Patch(typeof(CGGalleryGridSlot), "LoadCGTextures", "RowTaskPrefix", "RowTaskPostfix");
                Patch(typeof(LL_MusicGalleryGridSlot), "Bind", "RowMutationPrefix", null);
                Patch(typeof(LL_MusicGalleryGridSlot), "LoadMusicClip", "RowTaskPrefix", "MusicLoadPostfix");
                Patch(typeof(LL_MusicGalleryGridSlot), "UpdateDisplay", null, "RowDisplayPostfix");
                Patch(typeof(CGGalleryGridSlot), "OnButtonClick", "RowClickPrefix", null);
                Patch(typeof(LL_MusicGalleryGridSlot), "OnButtonClick", "RowClickPrefix", null);
                Patch(typeof(LL_FavoriteMessageGridSlot), "OnButtonClick", "RowClickPrefix", null);
                Patch(typeof(LL_FavoriteMessageGridSlot), "HandleDeleteButtonClicked", "RowClickPrefix", null);
                Patch(typeof(LL_FavoriteMessageGridSlot), "Initialize", "FavoritePrefix", null);
                Patch(typeof(LL_FavoriteMessageGridSlot), "UpdateDisplay", null, "RowDisplayPostfix");
                Patch(typeof(LL_FavoriteMessageGridSlot), "ClearDisplay", null, "RowClearPostfix");
                Patch(typeof(LL_CGGalleryPanel), "CreateMovieSlot", null, "ChangedPostfix");
                Patch(typeof(LL_CGGalleryPanel), "RefreshMovieSlots", null, "TaskPostfix");
                Patch(typeof(LL_CGGalleryPanel), "ShowMovieGrid", null, "TaskPostfix");
                Patch(typeof(LL_CGGalleryPanel), "PlayMovie", null, "TaskPostfix");
                Patch(typeof(LL_OtherGalleryPanel), "Refresh", null, "TaskPostfix");
                Patch(typeof(LL_OtherGalleryPanel), "SetMenu", null, "ChangedPostfix");
                Patch(typeof(LL_OtherGalleryPanel), "SelectTab", null, "ChangedPostfix");
                Patch(typeof(LL_OtherGalleryBGSlot), "Bind", null, "ChangedPostfix");
                Patch(typeof(LL_OtherGalleryCharSlot), "Bind", null, "ChangedPostfix");
                Patch(typeof(LL_MusicGalleryPanel), "HandleCancelInput", null, "MusicCancelPostfix");
                Patch(typeof(CGViewerPanel), "EnqueueTextures", null, "ViewerQueuePostfix");
                Patch(typeof(CGViewerPanel), "ShowNextTexture", null, "ViewerNextPostfix");
                Patch(typeof(CGViewerPanel), "HandleVisibilityChanged", null, "ViewerVisibilityPostfix");
                // Every listed player method gets the same refresh-and-focus postfix.
                foreach (string method in new[] { "PlayMusic", "Pause", "Stop", "Continue", "Next", "Previous", "EndMusic" }) Patch(typeof(LL_SimpleMusicPlayer), method, null, "ChangedPostfix");
                var interactable = AccessTools.PropertySetter(typeof(Selectable), "interactable");
                if (interactable == null) throw new MissingMethodException("Selectable.interactable setter");
                // This patches the interactable setter of every Selectable in the game, not only
                // gallery controls.
                _harmony.Patch(interactable, postfix: Hook("InteractivityPostfix"));
                // Set only after every patch succeeded; Initialize and Register both refuse to
                // work without it.
                _installed = true; Main.Log.LogInfo("Appreciation native lifecycle/data/navigation hooks installed.");
            }
            catch (Exception exception) { DebugLogger.Error("appreciation_hook_failed", "Verified appreciation patch installation failed: " + exception); RemoveHooks(); }
            // Subscribed even when installation failed; Initialize then returns immediately.
            Engine.OnInitializationFinished += Initialize;
            Engine.OnDestroyed += Clear;
            // The initialization event has already fired in this case, so Initialize is called
            // directly.
            if (Engine.Initialized) Initialize();
        }

        /// <summary>
        /// Resolves a private static hook on this class by name.
        /// </summary>
        private static HarmonyMethod Hook(string method) { return new HarmonyMethod(typeof(AppreciationHandler), method, null); }
        private void Patch(Type type, string name, string prefix, string postfix, params Type[] parameters)
        {
            // An empty parameter list passes null, so the method is matched by name alone among
            // those declared directly on the type.
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters.Length == 0 ? null : parameters);
            // Thrown inside Attach's try block, so one missing method cancels the whole
            // installation.
            if (method == null) throw new MissingMethodException(type.FullName, name);
            _harmony.Patch(method, prefix == null ? null : Hook(prefix), postfix == null ? null : Hook(postfix));
        }

        private void Initialize()
        {
            if (!_installed) return;
            // All three services are required; if any is missing, the error is logged and
            // Initialized stays false.
            if (!Engine.TryGetService(out _ui) || !Engine.TryGetService(out _input) || !Engine.TryGetService(out _camera)) { DebugLogger.Error("appreciation_service_missing", "Native appreciation UI/input/camera services unavailable."); return; }
            List<IManagedUI> existing = new List<IManagedUI>(); _ui.GetManagedUIs(existing);
            foreach (IManagedUI ui in existing) Register(ui);
            // Pages registered before the services existed were bound but not connected, so they
            // are connected here.
            foreach (AppreciationPageHandler page in _pages.Values) { page.Connect(); page.Refresh(); page.Focus(true); }
        }

        private void Register(IManagedUI ui)
        {
            // Ignores non-CustomUI interfaces and panels that already have a page.
            if (!_installed || !(ui is CustomUI panel) || _pages.ContainsKey(panel)) return;
            string title;
            // Type and GameObject name must both match; for example, an LL_CGGalleryPanel on an
            // object with another name gets no page.
            if (panel is LL_CGGalleryPanel && panel.gameObject.name == "LL_CGGalleryUI") title = "image_title_gallery";
            else if (panel is LL_MusicGalleryPanel && panel.gameObject.name == "LL_MusicGalleryUI") title = "image_title_music";
            else if (panel is LL_FavoriteMessagePannel && panel.gameObject.name == "LL_FavoriteMessagesUI") title = "image_title_voice";
            else if (panel is LL_OtherGalleryPanel && panel.gameObject.name == "LL_OtherGalleryUI") title = "image_gallery_other";
            else return;
            // Bind always runs at once, while Connect waits for Initialize when the services are
            // not ready yet.
            AppreciationPageHandler page = new AppreciationPageHandler(this, panel, title); _pages.Add(panel, page); page.Bind(); if (Initialized) page.Connect();
        }

        internal AppreciationPageHandler Find(Component component)
        {
            if (component == null) return null;
            // A component that is itself a CustomUI is used directly; otherwise the nearest
            // CustomUI ancestor is taken, including inactive ones.
            CustomUI panel = component as CustomUI ?? component.GetComponentInParent<CustomUI>(true);
            if (panel == null) return null;
            // Registering here catches panels whose construction the hook did not see;
            // unrecognized panels still yield null.
            Register(panel);
            AppreciationPageHandler page; return _pages.TryGetValue(panel, out page) ? page : null;
        }

        internal bool CanRead(AppreciationPageHandler page)
        {
            // Readable only when the panel is visible, active and enabled, UI rendering and input
            // processing are on, and the console is hidden. If any modal is open, the panel must
            // itself be the active modal.
            if (!Initialized || !page.Panel.Visible || !page.Panel.isActiveAndEnabled || !_camera.RenderUI || !_input.ProcessInput || ConsoleGUI.Visible || (_ui.AnyModal && !_ui.IsActiveModalUI(page.Panel))) return false;
            // A selected legacy or TMP input field blocks reading; having nothing selected does
            // not.
            GameObject selected = EventUtils.Selected; return selected == null || (selected.GetComponent<InputField>() == null && selected.GetComponent<TMP_InputField>() == null);
        }
        /// <summary>
        /// Dictionary.Add throws if the Selectable is already tracked, so each control can have
        /// only one wrapper at a time.
        /// </summary>
        internal void Track(AppreciationControlHandler control) { _controls.Add(control.Control, control); }
        internal void Forget(AppreciationControlHandler control) { _controls.Remove(control.Control); }

        internal bool Read<T>(object source, string name, out T value)
        {
            // Every failure path leaves value at default and returns false.
            value = default(T);
            if (source == null) { DebugLogger.Error("appreciation_source_missing", "Native member owner unavailable: " + name); return false; }
            try
            {
                // Keying by runtime type caches subclasses separately from their base types.
                Type type = source.GetType(); string key = type.FullName + "." + name; MemberInfo member;
                if (!_members.TryGetValue(key, out member))
                {
                    // A field wins over a property of the same name.
                    member = AccessTools.Field(type, name) ?? (MemberInfo)AccessTools.Property(type, name);
                    if (member == null) throw new MissingMemberException(type.FullName, name);
                    _members.Add(key, member);
                }
                object raw = member is FieldInfo ? (member as FieldInfo).GetValue(source) : (member as PropertyInfo).GetValue(source);
                // A null member value counts as failure, so true always comes with a non-null
                // value.
                if (raw == null) { DebugLogger.Error("appreciation_member_null", "Required original member is null: " + key); return false; }
                // A failed cast lands in the catch below and returns false.
                value = (T)raw; return true;
            }
            catch (Exception exception) { DebugLogger.Error("appreciation_read_failed", "Native appreciation member read failed: " + name + " / " + exception); return false; }
        }
        private static void RegistrationPostfix(IManagedUI uiComponent) { _current.Register(uiComponent); }
        private static void ChangedPostfix(Component __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) { page.Refresh(); page.Focus(false); } }
        /// <summary>
        /// The returned task is replaced by a continuation, so the refresh runs after the original
        /// work finishes. It is skipped if the page was disconnected in the meantime.
        /// </summary>
        private static void TaskPostfix(Component __instance, ref UniTask __result) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) __result = __result.ContinueWith(() => { if (page.Connected) { page.Refresh(); page.Focus(false); } }); }
        /// <summary>
        /// Unlike most hooks this skips Find, so only panels that are already registered react.
        /// </summary>
        private static void VisibilityPostfix(ScriptableUIBehaviour __instance, bool visible) { CustomUI panel = __instance as CustomUI; AppreciationPageHandler page; if (panel != null && _current._pages.TryGetValue(panel, out page)) page.Visibility(visible); }
        private static void VisibilityTaskPostfix(ScriptableUIBehaviour __instance, bool visible, ref UniTask __result)
        {
            CustomUI panel = __instance as CustomUI; AppreciationPageHandler page; if (panel == null || !_current._pages.TryGetValue(panel, out page)) return;
            // The revision taken at the start is handed back on completion, which pairs each
            // completion with its own start.
            long revision = page.BeginVisibility(visible);
            // After a hide finishes on a connected page, TitleMenuHandler is told which panel went
            // away.
            __result = __result.ContinueWith(() => { page.VisibilityCompleted(visible, revision); if (!visible && page.Connected) TitleMenuHandler.AppreciationChildHiddenCompleted(panel); });
        }
        /// <summary>
        /// Runs before the grid binds the slot, passing the slot and its item index to the page.
        /// </summary>
        private static void BindSlotPrefix(Component __instance, Component slot, int itemIndex) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.Row(slot, itemIndex); }
        /// <summary>
        /// Slot-side hooks know no item index and pass -1.
        /// </summary>
        private static void RowMutationPrefix(Component __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.Row(__instance, -1).Begin(); }
        /// <summary>
        /// Harmony hands __state from the prefix to the postfix of the same call, which carries the
        /// row and revision across the async load.
        /// </summary>
        private struct RowTaskState { internal AppreciationRowHandler Row; internal long Revision; }
        private static void RowTaskPrefix(Component __instance, out RowTaskState __state)
        {
            AppreciationPageHandler page = _current.Find(__instance);
            AppreciationRowHandler row = page == null ? null : page.Row(__instance, -1);
            // With no row the revision is 0 and the postfix adds no continuation.
            __state = new RowTaskState { Row = row, Revision = row == null ? 0 : row.Begin() };
        }
        private static void RowTaskPostfix(ref UniTask __result, RowTaskState __state) { if (__state.Row != null) __result = __result.ContinueWith(() => __state.Row.Complete(__state.Revision)); }
        /// <summary>
        /// Music loads finish with MarkLoaded instead of Complete, using the same revision
        /// handshake.
        /// </summary>
        private static void MusicLoadPostfix(ref UniTask __result, RowTaskState __state) { if (__state.Row != null) __result = __result.ContinueWith(() => __state.Row.MarkLoaded(__state.Revision)); }
        /// <summary>
        /// Returning false makes Harmony skip the original click handler, so clicks are dropped
        /// while the row is not Ready. Slots outside recognized pages click normally.
        /// </summary>
        private static bool RowClickPrefix(Component __instance) { AppreciationPageHandler page = _current.Find(__instance); return page == null || page.Row(__instance, -1).Ready; }
        /// <summary>
        /// Records the message and source index the slot is about to be initialized with.
        /// </summary>
        private static void FavoritePrefix(LL_FavoriteMessageGridSlot __instance, LL_FavoriteMessage favoriteMessage, int sourceIndex) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.Row(__instance, -1).ExpectFavorite(favoriteMessage, sourceIndex); }
        private static void RowDisplayPostfix(Component __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.Row(__instance, -1).DisplayReady(); }
        /// <summary>
        /// Clearing a favorite slot restarts its row, just as Bind does.
        /// </summary>
        private static void RowClearPostfix(Component __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.Row(__instance, -1).Begin(); }
        /// <summary>
        /// Untracked Selectables fall through silently; tracked ones report a non-value change.
        /// </summary>
        private static void InteractivityPostfix(Selectable __instance) { AppreciationControlHandler control; if (_current._controls.TryGetValue(__instance, out control)) control.Changed(false); }
        private static void MusicCancelPostfix(LL_MusicGalleryPanel __instance) { AppreciationPageHandler page; if (_current._pages.TryGetValue(__instance, out page)) page.Cancel(); }
        private static void ViewerQueuePostfix(CGViewerPanel __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.ViewerQueue(__instance); }
        private static void ViewerNextPostfix(CGViewerPanel __instance) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.ViewerNext(); }
        private static void ViewerVisibilityPostfix(CGViewerPanel __instance, bool visible) { AppreciationPageHandler page = _current.Find(__instance); if (page != null) page.ViewerVisibility(visible); }
        /// <summary>
        /// Disconnects every page before emptying the maps and dropping the services, so
        /// Initialized is false until the next Initialize.
        /// </summary>
        private void Clear() { foreach (AppreciationPageHandler page in _pages.Values) page.Disconnect(); _pages.Clear(); _controls.Clear(); _ui = null; _input = null; _camera = null; }
        private void RemoveHooks()
        {
            // _installed is reset only if unpatching succeeds.
            try { _harmony.UnpatchSelf(); _installed = false; }
            catch (Exception exception) { DebugLogger.Error("appreciation_unpatch_failed", "Appreciation hook cleanup failed: " + exception); }
        }
        internal void Detach()
        {
            // Engine events are unsubscribed first so Initialize cannot run on a cleared handler;
            // then the handler clears, unpatches and drops the static reference.
            if (!_attached) return; _attached = false; Engine.OnInitializationFinished -= Initialize; Engine.OnDestroyed -= Clear; Clear(); RemoveHooks(); _current = null;
        }
    }
}
