/*
 * Patches native save/load menu, grid, slot, visibility, interactivity, move and selection methods
 * with Harmony, and routes each hooked call through the static _current instance to the page, slot
 * or control handler mapped to that native object. Attach installs the hooks, and Initialize then
 * runs once the engine has finished initializing. It fetches the UI, camera and input services and
 * registers the menus that already exist. Three dictionaries map native menus, grids and slots to
 * their handlers; Register and slot creation fill them, and ClearBindings empties them when the
 * engine is destroyed. Detach unsubscribes, clears the mappings and unpatches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LL.SaveLoad;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

internal sealed class SaveLoadHandler
{
    /// <summary>
    /// Harmony patch methods are static, so they reach the live instance through this field; Attach
    /// sets it and Detach clears it.
    /// </summary>
    private static SaveLoadHandler _current;
    private readonly Harmony _harmony = new("com.dormevio.accessibility.save_load");
    /// <summary>
    /// Keyed by native object; patch methods look up the handler here and ignore objects that were
    /// never registered.
    /// </summary>
    private readonly Dictionary<LL_SaveLoadMenu, SaveLoadPageHandler> _pages = [];
    private readonly Dictionary<GameStateSlotsGrid, SaveLoadPageHandler> _grids = [];
    private readonly Dictionary<LL_GameStateSlot, SaveLoadSlotHandler> _slots = [];
    private IUIManager _ui;
    private ICameraManager _camera;
    private IInputManager _input;
    /// <summary>
    /// Reflected getter for the menu's current grid, invoked later by TryGetActiveGrid.
    /// </summary>
    private MethodInfo _activeGrid;
    private bool _attached;
    private bool _installed;
    private bool _initialized;

    internal void Attach()
    {
        if (_attached)
        {
            return;
        }

        _attached = true;
        // The static instance is assigned before hooks are installed because patches can fire as
        // soon as they are applied.
        _current = this;
        InstallHooks();
        Engine.OnInitializationFinished += Initialize;
        Engine.OnDestroyed += ClearBindings;
        // Covers attaching after the engine is already up, when OnInitializationFinished will not
        // fire again; the _initialized guard stops a second run.
        if (Engine.Initialized)
        {
            Initialize();
        }
    }

    private void InstallHooks()
    {
        try
        {
            var registration = AccessTools.Constructor(
                typeof(ManagedUI),
                [typeof(string), typeof(GameObject), typeof(IManagedUI)]);
            var initialize = AccessTools.DeclaredMethod(typeof(LL_SaveLoadMenu), "Initialize");
            var createSlot = AccessTools.DeclaredMethod(typeof(LL_GameStateSlotsGrid), "InitializeSlot");
            var bindGrid = AccessTools.DeclaredMethod(typeof(GameStateSlotsGrid), "BindSlot", [typeof(GameStateSlot), typeof(int)]);
            var bindSlot = AccessTools.DeclaredMethod(typeof(LL_GameStateSlot), "Bind");
            var date = AccessTools.DeclaredMethod(typeof(LL_GameStateSlot), "SetDateText");
            var gridPage = AccessTools.DeclaredMethod(typeof(ScriptableGrid<GameStateSlot>), "SelectPage");
            var pagePresentation = AccessTools.DeclaredMethod(typeof(LL_SaveLoadPageList), "SelectPage");
            var modePresentation = AccessTools.DeclaredMethod(typeof(LL_SaveLoadMenu), "SetPresentationMode");
            var setVisibility = AccessTools.DeclaredMethod(
                typeof(ScriptableUIBehaviour),
                "SetVisibility",
                [typeof(bool)]);
            var changeVisibility = AccessTools.DeclaredMethod(
                typeof(ScriptableUIBehaviour),
                "ChangeVisibility",
                [typeof(bool), typeof(float?), typeof(AsyncToken)]);
            var disabled = AccessTools.DeclaredMethod(typeof(CustomUI), "OnDisable");
            var interactable = AccessTools.PropertySetter(typeof(Selectable), "interactable");
            var move = AccessTools.DeclaredMethod(typeof(Selectable), "OnMove");
            var select = AccessTools.DeclaredMethod(
                typeof(EventSystem),
                "SetSelectedGameObject",
                [typeof(GameObject), typeof(BaseEventData)]);
            _activeGrid = AccessTools.DeclaredMethod(typeof(LL_SaveLoadMenu), "GetActiveGrid");
            // All lookups are checked before anything is patched, so a single missing member
            // leaves every method unpatched.
            if (registration == null || initialize == null || createSlot == null ||
                bindGrid == null || bindSlot == null || date == null || gridPage == null ||
                pagePresentation == null || modePresentation == null ||
                setVisibility == null || changeVisibility == null ||
                disabled == null || interactable == null || move == null || select == null ||
                _activeGrid == null)
            {
                DebugLogger.Error(
                    "save_load_api_missing",
                    "A verified native save menu/grid/slot/lifecycle API is unavailable; hooks not installed.");
                return;
            }

            _harmony.Patch(registration, postfix: Hook(nameof(RegistrationPostfix)));
            // Harmony binds patch parameters by name: __instance is the patched object, __result
            // the return value, __state carries data from prefix to postfix, and other parameters
            // must match the original's parameter names.
            _harmony.Patch(
                initialize,
                prefix: Hook(nameof(InitializePrefix)),
                postfix: Hook(nameof(InitializePostfix)));
            _harmony.Patch(createSlot, postfix: Hook(nameof(SlotCreatedPostfix)));
            _harmony.Patch(bindGrid, prefix: Hook(nameof(LoadPrefix)));
            _harmony.Patch(bindSlot, prefix: Hook(nameof(BindPrefix)), postfix: Hook(nameof(BindPostfix)));
            _harmony.Patch(date, postfix: Hook(nameof(DatePostfix)));
            _harmony.Patch(gridPage, prefix: Hook(nameof(GridPagePrefix)));
            _harmony.Patch(pagePresentation, postfix: Hook(nameof(PagePostfix)));
            _harmony.Patch(modePresentation, postfix: Hook(nameof(ModePostfix)));
            _harmony.Patch(setVisibility, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(VisibilityPostfix)));
            _harmony.Patch(changeVisibility, prefix: Hook(nameof(VisibilityPrefix)), postfix: Hook(nameof(ChangeVisibilityPostfix)));
            _harmony.Patch(disabled, postfix: Hook(nameof(DisabledPostfix)));
            _harmony.Patch(interactable, postfix: Hook(nameof(InteractivityPostfix)));
            _harmony.Patch(move, prefix: Hook(nameof(MovePrefix)));
            _harmony.Patch(select, postfix: Hook(nameof(SelectionPostfix)));
            _installed = true;
            Main.Log.LogInfo("Save/load hooks installed: fifteen original lifecycle/grid/slot/selection hooks; no keys registered.");
        }
        catch (Exception ex)
        {
            DebugLogger.Error("save_load_hook_failed", "Original save menu API patch failed: " + ex);
            // A failure part way through patching unpatches whatever was already applied, leaving
            // _installed false.
            RemoveHooks();
        }
    }

    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(SaveLoadHandler), name);
    }

    private void Initialize()
    {
        // Without installed hooks, nothing would keep the mappings up to date, so initialization
        // is skipped.
        if (!_installed || _initialized)
        {
            return;
        }

        if (!Engine.TryGetService(out _ui) || !Engine.TryGetService(out _camera) || !Engine.TryGetService(out _input))
        {
            DebugLogger.Error("save_load_service_missing", "Save accessibility requires native UI, camera and input services.");
            return;
        }

        // Menus created before the hooks existed never passed through the registration hook, so
        // the UI manager's current list is walked here.
        _initialized = true;
        var existing = new List<IManagedUI>();
        _ui.GetManagedUIs(existing);
        foreach (var native in existing)
        {
            Register(native);
        }

        foreach (var page in _pages.Values)
        {
            // Every registered page is snapshotted and initialized, including ones registered
            // earlier by hooks.
            page.Snapshot();
            page.InitializeVisible();
        }
    }

    private void Register(IManagedUI native)
    {
        // Only a LL_SaveLoadMenu whose GameObject is named "LL_SaveUI" is handled, and only once
        // per menu.
        if (!_installed || native is not LL_SaveLoadMenu menu ||
            menu.gameObject.name != "LL_SaveUI" || _pages.ContainsKey(menu))
        {
            return;
        }

        var page = new SaveLoadPageHandler(this, menu);
        _pages.Add(menu, page);
        // Binding runs before the grids are mapped, so the page's Grids are read after Bind.
        page.Bind();
        foreach (var grid in page.Grids)
        {
            _grids.Add(grid, page);
        }
    }

    internal void CacheSlot(LL_GameStateSlot native, SaveLoadSlotHandler row)
    {
        if (row != null)
        {
            // A null row is ignored, so slots the page did not bind stay unmapped and their hooks
            // do nothing.
            _slots[native] = row;
        }
    }

    internal bool CanRead(IManagedUI page)
    {
        // Returns false unless everything is initialized, UI is rendered, input is processed, the
        // console is hidden, and either no modal UI is open or the given page is the active modal.
        // For example, a confirmation dialog open over a different page makes this false.
        if (!_attached || !_initialized || _ui == null || _camera == null || !_camera.RenderUI ||
            _input == null || !_input.ProcessInput || ConsoleGUI.Visible ||
            (_ui.AnyModal && !_ui.IsActiveModalUI(page)))
        {
            return false;
        }

        // A selected InputField or TMP_InputField also blocks reading, while having nothing
        // selected allows it.
        var selected = EventUtils.Selected;
        return selected == null ||
               (selected.GetComponent<InputField>() == null && selected.GetComponent<TMP_InputField>() == null);
    }

    internal bool TryGetActiveGrid(LL_SaveLoadMenu panel, out GameStateSlotsGrid grid)
    {
        grid = null;
        try
        {
            // Exceptions thrown by the reflected call are caught and logged, and the method then
            // returns false with grid left null.
            grid = (GameStateSlotsGrid)_activeGrid.Invoke(panel, null);
        }
        catch (Exception ex)
        {
            DebugLogger.Error("save_load_active_grid_failed", "Original current-grid lookup failed: " + ex);
            return false;
        }

        if (grid == null)
        {
            DebugLogger.Error("save_load_active_grid_missing", "Original menu returned no current grid.");
            return false;
        }

        return true;
    }

    private static void RegistrationPostfix(IManagedUI uiComponent)
    {
        _current.Register(uiComponent);
    }

    /// <summary>
    /// Registering in the prefix means the menu is mapped before its own Initialize runs, so hooks
    /// fired during initialization find it.
    /// </summary>
    private static void InitializePrefix(LL_SaveLoadMenu __instance)
    {
        _current.Register(__instance);
    }

    private static void InitializePostfix(LL_SaveLoadMenu __instance, ref UniTask __result)
    {
        if (_current._pages.TryGetValue(__instance, out var page))
        {
            // Snapshot is chained to the task that Initialize returns, so it runs only once the
            // asynchronous initialization completes.
            __result = __result.ContinueWith(page.Snapshot);
        }
    }

    private static void SlotCreatedPostfix(LL_GameStateSlotsGrid __instance, GameStateSlot slot)
    {
        // Slots created by grids that belong to no registered page are ignored.
        if (_current._grids.TryGetValue(__instance, out var page))
        {
            if (slot is not LL_GameStateSlot native)
            {
                DebugLogger.Error("save_load_slot_type_changed", "Original grid created an unverified slot type.");
                return;
            }

            _current.CacheSlot(native, page.BindSlot(__instance, native));
        }
    }

    /// <summary>
    /// Runs before the grid binds the slot, giving the row its item index before BindPrefix and
    /// BindPostfix bracket the slot's own Bind.
    /// </summary>
    private static void LoadPrefix(GameStateSlotsGrid __instance, GameStateSlot slot, int itemIndex)
    {
        if (slot is LL_GameStateSlot native && _current._slots.TryGetValue(native, out var row))
        {
            row.BeginLoad(itemIndex);
        }
    }

    private static void BindPrefix(LL_GameStateSlot __instance)
    {
        if (_current._slots.TryGetValue(__instance, out var row))
        {
            row.BeginBind();
        }
    }

    private static void BindPostfix(LL_GameStateSlot __instance)
    {
        if (_current._slots.TryGetValue(__instance, out var row))
        {
            row.Bound();
        }
    }

    private static void DatePostfix(LL_GameStateSlot __instance, string value)
    {
        if (_current._slots.TryGetValue(__instance, out var row))
        {
            row.DateChanged(value);
        }
    }

    private static void GridPagePrefix(ScriptableGrid<GameStateSlot> __instance, int pageNumber)
    {
        // As a prefix it sees the page number still in effect; selecting the page that is already
        // shown starts no grid change.
        if (__instance is GameStateSlotsGrid grid && grid.CurrentPage != pageNumber &&
            _current._grids.TryGetValue(grid, out var page))
        {
            page.BeginGridChange(grid);
        }
    }

    private static void PagePostfix(LL_SaveLoadPageList __instance)
    {
        // The search includes inactive parents, so the menu is found even while it is hidden.
        var panel = __instance.GetComponentInParent<LL_SaveLoadMenu>(true);
        if (panel != null && _current._pages.TryGetValue(panel, out var page))
        {
            page.PageChanged();
        }
    }

    private static void ModePostfix(LL_SaveLoadMenu __instance)
    {
        if (_current._pages.TryGetValue(__instance, out var page))
        {
            page.PageChanged();
        }
    }

    private static void VisibilityPrefix(
        ScriptableUIBehaviour __instance,
        bool visible,
        out VisibilityState __state)
    {
        // The default state has a null Page, which tells the postfix that the object is not a
        // registered menu.
        __state = default;
        if (__instance is LL_SaveLoadMenu panel && _current._pages.TryGetValue(panel, out var page))
        {
            // The revision that BeginVisibility returns travels in __state and is handed back to
            // CompleteVisibility, pairing each completion with its start.
            __state = new VisibilityState { Page = page, Revision = page.BeginVisibility(visible) };
        }
    }

    private static void VisibilityPostfix(
        ScriptableUIBehaviour __instance,
        bool visible,
        VisibilityState __state)
    {
        if (__state.Page != null)
        {
            // SetVisibility is synchronous, so the page is completed straight away.
            __state.Page.CompleteVisibility(visible, __state.Revision);
        }
        else
        {
            // Non-menu objects may be controls; RefreshChild updates availability when a
            // SaveLoadControlHandler is present.
            RefreshChild(__instance);
        }
    }

    private static void ChangeVisibilityPostfix(
        ScriptableUIBehaviour __instance,
        bool visible,
        VisibilityState __state,
        ref UniTask __result)
    {
        if (__state.Page != null)
        {
            // ChangeVisibility returns a task, so completion is chained to it, and callers
            // awaiting the result also wait for CompleteVisibility.
            __result = __result.ContinueWith(() =>
                __state.Page.CompleteVisibility(visible, __state.Revision));
        }
        else if (__instance.GetComponent<SaveLoadControlHandler>() != null)
        {
            var control = __instance.GetComponent<SaveLoadControlHandler>();
            __result = __result.ContinueWith(control.AvailabilityChanged);
        }
    }

    private static void RefreshChild(ScriptableUIBehaviour native)
    {
        var control = native.GetComponent<SaveLoadControlHandler>();
        if (control != null)
        {
            control.AvailabilityChanged();
        }
    }

    private static void DisabledPostfix(CustomUI __instance)
    {
        if (__instance is LL_SaveLoadMenu panel && _current._pages.TryGetValue(panel, out var page))
        {
            page.Disable();
        }
    }

    private static void InteractivityPostfix(Selectable __instance)
    {
        var control = __instance.GetComponent<SaveLoadControlHandler>();
        if (control != null)
        {
            control.AvailabilityChanged();
        }
    }

    private static void MovePrefix(Selectable __instance)
    {
        var control = __instance.GetComponent<SaveLoadControlHandler>();
        if (control != null)
        {
            control.AvailabilityChanged();
        }
    }

    private static void SelectionPostfix(EventSystem __instance)
    {
        // EventSystem rejects a selection request made while another one is running; skipping here
        // lets only the outer call report the final selection.
        if (__instance.alreadySelecting)
        {
            return;
        }

        var selected = __instance.currentSelectedGameObject;
        var control = selected == null ? null : selected.GetComponent<SaveLoadControlHandler>();
        if (control != null)
        {
            control.SelectionCompleted();
        }
    }

    private void ClearBindings()
    {
        // Pages are disconnected before the maps are cleared, so each handler can undo its changes
        // to native objects.
        foreach (var page in _pages.Values)
        {
            page.Disconnect();
        }

        _pages.Clear();
        _grids.Clear();
        _slots.Clear();
        _ui = null;
        _camera = null;
        _input = null;
        // Resetting this lets the next OnInitializationFinished rebuild the mappings for a new
        // engine instance.
        _initialized = false;
    }

    private void RemoveHooks()
    {
        try
        {
            // Removes every patch made under this Harmony instance's id; _installed stays true if
            // unpatching throws.
            _harmony.UnpatchSelf();
            _installed = false;
        }
        catch (Exception ex)
        {
            DebugLogger.Error("save_load_unpatch_failed", "Original save menu API cleanup failed: " + ex);
        }
    }

    internal void Detach()
    {
        if (!_attached)
        {
            return;
        }

        // Unsubscribing first keeps engine events from rebuilding the mappings while they are torn
        // down.
        Engine.OnInitializationFinished -= Initialize;
        Engine.OnDestroyed -= ClearBindings;
        ClearBindings();
        RemoveHooks();
        _current = null;
        _attached = false;
    }

    /// <summary>
    /// Harmony __state carried from VisibilityPrefix to either visibility postfix.
    /// </summary>
    internal struct VisibilityState
    {
        internal SaveLoadPageHandler Page;
        internal long Revision;
    }
}
