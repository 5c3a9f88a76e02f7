/*
 * Attaches handler components to a save/load menu's Return button, typed page toggles and slot
 * rows, rebuilds explicit Unity UI navigation among them, and speaks the selected control through
 * ScreenReader. Bind must succeed first, because it sets _bound, which BindSlot, Snapshot,
 * RefreshNavigation and DisplacePending require. Showing and hiding run in two phases:
 * BeginVisibility records the opener and bumps _revision, and CompleteVisibility acts only if that
 * revision is still current. Slot, page, selection and control events each call RefreshNavigation
 * before deciding whether to announce. Disconnect destroys the added components and restores the
 * panel's saved focus settings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Naninovel;
using Naninovel.UI;
using LL.SaveLoad;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

internal sealed class SaveLoadPageHandler
{
    internal LL_SaveLoadMenu Panel { get; }
    internal List<GameStateSlotsGrid> Grids { get; } = new();
    private readonly SaveLoadHandler _owner;
    /// <summary>
    /// Maps each native slot to a single row handler, so repeated snapshots reuse the same row
    /// instead of binding it again.
    /// </summary>
    private readonly Dictionary<LL_GameStateSlot, SaveLoadSlotHandler> _rows = new();
    /// <summary>
    /// Every handler made through BindControl; used to find the selected control, to clear
    /// navigation on each refresh, and to destroy components on Disconnect.
    /// </summary>
    private readonly List<SaveLoadControlHandler> _controls = new();
    private readonly List<SaveLoadControlHandler> _pages = new();
    /// <summary>
    /// Rebuilt on each RefreshNavigation: only rows of the active grid whose primary control is
    /// available, and only available page toggles.
    /// </summary>
    private readonly List<SaveLoadSlotHandler> _available = new();
    private readonly List<SaveLoadControlHandler> _availablePages = new();
    /// <summary>
    /// Captured at construction so Disconnect can put the panel's focus settings back.
    /// </summary>
    private readonly GameObject _originalFocus;
    private readonly ScriptableUIBehaviour.FocusMode _originalMode;
    private LL_SaveLoadPageList _pageList;
    private SaveLoadControlHandler _return;
    private Selectable _opener; private CustomUI _openerPage;
    /// <summary>
    /// _connected starts true and only Disconnect clears it; _ready is set by CompleteVisibility or
    /// InitializeVisible and cleared by BeginVisibility and Disable.
    /// </summary>
    private bool _bound; private bool _ready; private bool _connected = true;
    /// <summary>
    /// _needsOpen makes the next announcement carry the opening prefix, _refreshing blocks re-entry
    /// into RefreshNavigation, and _revision tags visibility requests.
    /// </summary>
    private bool _needsOpen; private bool _refreshing; private long _revision;

    internal SaveLoadPageHandler(SaveLoadHandler owner, LL_SaveLoadMenu panel)
    {
        _owner = owner; Panel = panel;
        _originalFocus = panel.FocusObject; _originalMode = panel.FocusModeType;
    }

    internal void Bind()
    {
        // Any failed lookup or check below returns before _bound is set, so the later entry points
        // stay inert.
        Transform pages = Panel.transform.Find("Content/PagePanel/Pages");
        Transform returnButton = Panel.transform.Find("Content/NavigationPanel/ReturnButton");
        if (pages == null || returnButton == null)
        { DebugLogger.Error("save_load_page_paths_missing", "Inspected native page list/Return paths are unavailable."); return; }
        _pageList = pages.GetComponent<LL_SaveLoadPageList>();
        Button returnControl = returnButton.GetComponent<Button>();
        Image returnImage = returnButton.GetComponent<Image>();
        // The Return button is accepted only when its image sprite has the expected name.
        if (_pageList == null || returnControl == null || returnImage == null || returnImage.sprite == null || returnImage.sprite.name != "fanhui moren")
        { DebugLogger.Error("save_load_page_components_invalid", "Native page list or verified Return image is unavailable."); return; }
        // Grids are added in this order; a missing grid stops binding with only the earlier grids
        // listed.
        foreach (string gridName in new[] { "LoadPanel", "QuickLoadPanel", "AutoSavePanel", "SavePanel" })
        {
            Transform grid = Panel.transform.Find("Content/Grids/" + gridName + "/GameStateSlotsGrid");
            if (grid == null || grid.GetComponent<LL_GameStateSlotsGrid>() == null)
            { DebugLogger.Error("save_load_grid_missing", "Inspected native grid is unavailable: " + gridName); return; }
            Grids.Add(grid.GetComponent<LL_GameStateSlotsGrid>());
        }
        // Return is bound first so _return exists before any navigation is built.
        _return = BindControl(returnControl, null, null, "return", returnImage);
        foreach (LL_SaveLoadPageType type in new[] { LL_SaveLoadPageType.QuickSave, LL_SaveLoadPageType.AutoSave, LL_SaveLoadPageType.Normal })
        {
            LL_SaveLoadToggleBehavior[] toggles = _pageList.GetAimToggles(type);
            if (toggles == null) { DebugLogger.Error("save_load_page_toggles_missing", "Verified original typed page controls are unavailable: " + type); return; }
            for (int i = 0; i < toggles.Length; i++)
            {
                LL_SaveLoadToggleBehavior native = toggles[i];
                Transform background = native == null ? null : native.transform.Find("Background");
                Image image = background == null ? null : background.GetComponent<Image>();
                // A toggle is accepted only if its page type matches, its PageIndex equals its
                // position in the array, and its background shows either its on or its off sprite.
                if (native == null || native.Toggle == null || native.PageInfo.PageType != type || native.PageInfo.PageIndex != i || image == null || native.onSprite == null || native.offSprite == null || (image.sprite != native.onSprite && image.sprite != native.offSprite)) { DebugLogger.Error("save_load_page_toggle_invalid", "Native page toggle data/image differs from the inspected typed list."); return; }
                _pages.Add(BindControl(native.Toggle, null, native, "page", image));
            }
        }
        // Until RefreshNavigation finds a first slot, the panel focuses Return when it becomes
        // visible.
        _bound = true; Panel.FocusObject = _return.Control.gameObject; Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Visibility;
        Main.Log.LogInfo($"[SAVE_LOAD_BIND] object='{Panel.gameObject.name}' grids={Grids.Count} pages={_pages.Count}");
    }

    internal SaveLoadControlHandler BindControl(Selectable control, SaveLoadSlotHandler slot, LL_SaveLoadToggleBehavior toggle, string kind, Image image)
    {
        SaveLoadControlHandler handler = control.gameObject.AddComponent<SaveLoadControlHandler>();
        handler.Configure(this, control, slot, toggle, kind, image); _controls.Add(handler); return handler;
    }

    internal SaveLoadSlotHandler BindSlot(GameStateSlotsGrid grid, LL_GameStateSlot native)
    {
        // Returns null when unbound or when the grid is not one of the bound grids.
        if (!_bound || !Grids.Contains(grid)) return null;
        // A slot seen before returns its existing row, so Bind runs once per native slot.
        if (_rows.TryGetValue(native, out SaveLoadSlotHandler value)) return value;
        SaveLoadSlotHandler row = new(this, grid, native); _rows.Add(native, row); row.Bind(); return row;
    }

    internal void Snapshot()
    {
        if (!_connected || !_bound) return;
        foreach (GameStateSlotsGrid grid in Grids)
        {
            if (grid.Slots == null) continue;
            for (int slot = 0; slot < grid.Slots.Count; slot++)
            {
                // Slots of any other type are logged and skipped, and their index is not reused.
                if (grid.Slots[slot] is not LL_GameStateSlot native) { DebugLogger.Error("save_load_slot_type_changed", "Original grid contains an unverified slot type."); continue; }
                // The position in the grid's slot list is passed to the row's Snapshot.
                SaveLoadSlotHandler row = BindSlot(grid, native); _owner.CacheSlot(native, row); row.Snapshot(slot);
            }
        }
        RefreshNavigation();
        // If the menu is waiting to announce its opening, focus runs once the rows are current.
        if (CanRead && _needsOpen) Focus();
    }

    /// <summary>
    /// Reading needs all of: still connected, bound, visibility completed, panel visible and
    /// enabled, and the owner allowing this panel.
    /// </summary>
    private bool CanRead => _connected && _bound && _ready && Panel != null && Panel.Visible && Panel.isActiveAndEnabled && _owner.CanRead(Panel);

    /// <summary>
    /// Picks the toggle matching the selected page, else the first available toggle, else Return if
    /// available, else null; for example, selected AutoSave page 0 with its toggle available gives
    /// that toggle.
    /// </summary>
    private SaveLoadControlHandler PageAnchor()
    {
        LL_SaveLoadPageInfo info = _pageList.SelectedPageInfo;
        foreach (SaveLoadControlHandler page in _availablePages)
            if (page.PageToggle.PageInfo.PageType == info.PageType && page.PageToggle.PageInfo.PageIndex == info.PageIndex) return page;
        if (_availablePages.Count > 0) return _availablePages[0];
        return _return.Available ? _return : null;
    }

    internal void RefreshNavigation()
    {
        if (!_connected || !_bound || _refreshing) return;
        _available.Clear(); _availablePages.Clear();
        // Without an active grid, both lists stay empty and existing navigation is left untouched.
        if (!_owner.TryGetActiveGrid(Panel, out GameStateSlotsGrid active)) return;
        if (!Grids.Contains(active)) { DebugLogger.Error("save_load_active_grid_unbound", "Original menu returned a grid outside its inspected bindings."); return; }
        // Set only after the early returns, so a failed lookup never leaves the guard stuck on.
        _refreshing = true;
        if (active.Slots != null)
            foreach (GameStateSlot slot in active.Slots)
                if (slot is LL_GameStateSlot native && _rows.TryGetValue(native, out SaveLoadSlotHandler row) && row.Primary != null && row.Primary.Available) _available.Add(row);
        foreach (SaveLoadControlHandler page in _pages) if (page.Available) _availablePages.Add(page);
        SaveLoadControlHandler pageAnchor = PageAnchor();
        // With rows, first and last are the top and bottom row primaries; with none, both fall
        // back to the page anchor.
        Selectable first = _available.Count > 0 ? _available[0].Primary.Control : pageAnchor == null ? null : pageAnchor.Control;
        Selectable last = _available.Count > 0 ? _available[_available.Count - 1].Primary.Control : pageAnchor == null ? null : pageAnchor.Control;
        // Every control is first reset to explicit navigation with no targets, so controls not
        // linked below become dead ends.
        foreach (SaveLoadControlHandler control in _controls) control.SetNavigation(new Navigation { mode = Navigation.Mode.Explicit });
        // Rows form a vertical chain: the top row goes up to Return (or last), and the bottom row
        // goes down to the page anchor (or first); with three rows, row 0 up is Return and row 2
        // down is the anchor.
        for (int row = 0; row < _available.Count; row++)
        {
            SaveLoadSlotHandler current = _available[row];
            Navigation rowNav = new()
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = row > 0 ? _available[row - 1].Primary.Control : _return.Available ? _return.Control : last,
                selectOnDown = row + 1 < _available.Count ? _available[row + 1].Primary.Control : pageAnchor == null ? first : pageAnchor.Control,
                selectOnLeft = current.Delete.Available ? current.Delete.Control : current.Primary.Control,
                selectOnRight = current.Delete.Available ? current.Delete.Control : current.Primary.Control
            };
            current.Primary.SetNavigation(rowNav);
            // Navigation is a struct, so changing it after SetNavigation leaves the primary's copy
            // intact; the delete control gets the same up and down but points left and right back
            // to the primary.
            rowNav.selectOnLeft = current.Primary.Control; rowNav.selectOnRight = current.Primary.Control;
            current.Delete.SetNavigation(rowNav);
        }
        // Page toggles wrap sideways; with three toggles, index 0 goes left to (0 + 3 - 1) % 3 = 2
        // and index 2 goes right to 0.
        for (int index = 0; index < _availablePages.Count; index++)
        {
            SaveLoadControlHandler page = _availablePages[index];
            page.SetNavigation(new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = last,
                selectOnDown = _return.Available ? _return.Control : first,
                selectOnLeft = _availablePages[(index + _availablePages.Count - 1) % _availablePages.Count].Control,
                selectOnRight = _availablePages[(index + 1) % _availablePages.Count].Control
            });
        }
        // Return goes up to the page anchor and down to the first row, closing the vertical loop.
        _return.SetNavigation(new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnUp = pageAnchor == null ? last : pageAnchor.Control,
            selectOnDown = first,
            selectOnLeft = _return.Control,
            selectOnRight = _return.Control
        });
        // The panel's focus object follows the first row, or Return when nothing is available.
        Panel.FocusObject = first == null ? _return.Control.gameObject : first.gameObject;
        Panel.FocusModeType = ScriptableUIBehaviour.FocusMode.Visibility;
        _refreshing = false;
    }

    internal void BeginGridChange(GameStateSlotsGrid grid)
    {
        // Invalidates only the rows that belong to the grid being changed.
        foreach (SaveLoadSlotHandler row in _rows.Values) if (row.Grid == grid) row.Invalidate();
    }

    internal void DisplacePending(SaveLoadSlotHandler row)
    {
        if (!_connected || !_bound) return;
        GameObject selected = EventUtils.Selected;
        // Acts only when the selection is on this row's primary or delete control.
        if (row.Primary == null || (selected != row.Primary.Control.gameObject && selected != row.Delete.Control.gameObject)) return;
        RefreshNavigation();
        SaveLoadControlHandler page = PageAnchor();
        // Moves selection off the row to the page anchor, so it does not rest on a control about
        // to change.
        if (page != null && page.Available && _owner.CanRead(Panel) && EventSystem.current != null) EventUtils.Select(page.Control.gameObject);
    }

    internal void SlotChanged(SaveLoadSlotHandler row)
    {
        RefreshNavigation();
        if (!CanRead) return;
        SaveLoadControlHandler selected = SelectedControl();
        // Speaks again only if the changed row owns the currently selected, available control.
        if (selected != null && selected.Slot == row && selected.Available) Announce(selected);
    }

    internal void PageChanged()
    {
        RefreshNavigation();
        if (!CanRead) return;
        Main.Log.LogInfo($"[SAVE_LOAD_PAGE] mode={Panel.PresentationMode} type={_pageList.SelectedPageInfo.PageType} index={_pageList.SelectedPageInfo.PageIndex}");
        SaveLoadControlHandler selected = SelectedControl();
        // If the page change left the selection on nothing or on an unavailable control, focus is
        // placed again.
        if (selected == null || !selected.Available) Focus();
    }

    internal void Selected(SaveLoadControlHandler control)
    {
        RefreshNavigation();
        if (CanRead && control.Available) Announce(control);
    }

    internal void ControlChanged(SaveLoadControlHandler control, bool valueChanged)
    {
        RefreshNavigation();
        // A selected control that became unavailable without a value change hands selection to its
        // row's primary, or otherwise to the page anchor.
        if (!valueChanged && CanRead && EventUtils.Selected == control.Control.gameObject && !control.Available)
        {
            SaveLoadControlHandler fallback = control.Slot != null && control.Slot.Primary.Available ? control.Slot.Primary : PageAnchor();
            if (fallback != null && fallback.Available && EventSystem.current != null) EventUtils.Select(fallback.Control.gameObject);
        }
        // A value change is announced only for the control that is still selected and available.
        if (valueChanged && CanRead && control.Available && EventUtils.Selected == control.Control.gameObject) Announce(control);
    }

    private SaveLoadControlHandler SelectedControl()
    {
        return _controls.Find(control => control.Control.gameObject == EventUtils.Selected);
    }

    private string PageLabel(LL_SaveLoadPageInfo info)
    {
        // Normal pages are spoken one-based, so PageIndex 0 reads as page 1; quick and auto pages
        // use fixed labels.
        return info.PageType == LL_SaveLoadPageType.Normal ? Loc.Get("save_load_page_number", info.PageIndex + 1) : Loc.Get(info.PageType == LL_SaveLoadPageType.QuickSave ? "image_save_load_quick_page" : "image_save_load_auto_page");
    }

    private void Announce(SaveLoadControlHandler control)
    {
        string message;
        if (control.Slot != null)
        {
            // When a row cannot be read, nothing is spoken and _needsOpen stays set for the next
            // announcement.
            if (!control.Slot.TryRead(out message)) return;
            if (control.Kind == "delete") { if (!control.ValidateImage()) return; message = Loc.Get("save_load_delete", message, Loc.Get("image_save_load_delete")); }
        }
        else
        {
            if (!control.ValidateImage()) return;
            message = control.PageToggle == null ? Loc.Get("settings_button", Loc.Get("image_title_back")) : Loc.Get("settings_toggle", PageLabel(control.PageToggle.PageInfo), Loc.Get(control.PageToggle.IsOn ? "settings_selected" : "settings_unselected"));
        }
        // The first announcement after opening is prefixed with load or save mode and the current
        // page label, then _needsOpen is cleared.
        if (_needsOpen) message = Loc.Get("save_load_open", Loc.Get(Panel.IsLoadMode ? "image_story_load" : "image_story_save"), PageLabel(_pageList.SelectedPageInfo), message);
        _needsOpen = false; ScreenReader.Say(message);
        Main.Log.LogInfo($"[SAVE_LOAD_SELECT] mode={Panel.PresentationMode} type={_pageList.SelectedPageInfo.PageType} page={_pageList.SelectedPageInfo.PageIndex + 1} kind={control.Kind} slot={(control.Slot == null ? 0 : control.Slot.Native.SlotNumber)}");
    }

    internal long BeginVisibility(bool visible)
    {
        // Only a hidden-to-visible change records the selected control and its CustomUI as the
        // opener to return to later.
        if (visible && !Panel.Visible) { GameObject selected = EventUtils.Selected; _opener = selected == null ? null : selected.GetComponent<Selectable>(); _openerPage = selected == null ? null : selected.GetComponentInParent<CustomUI>(true); _needsOpen = true; }
        // The returned revision must be handed back to CompleteVisibility; each call makes earlier
        // revisions stale.
        _ready = false; if (!visible) _needsOpen = false; return ++_revision;
    }
    internal void CompleteVisibility(bool visible, long revision)
    {
        // Stale or mismatched completions are dropped; for example, BeginVisibility(true)
        // returning 5, then BeginVisibility(false) returning 6, makes CompleteVisibility(true, 5)
        // do nothing.
        if (!_connected || revision != _revision || Panel == null || Panel.Visible != visible) return;
        _ready = visible; if (visible) Focus(); else ReturnFocus();
    }
    internal void InitializeVisible()
    {
        // Used for a panel already visible at binding time, so the opening announcement still
        // happens.
        if (!Panel.Visible) return; _ready = true; _needsOpen = true; Focus();
    }

    private void Focus()
    {
        RefreshNavigation();
        if (!CanRead) return;
        if (EventSystem.current == null) { DebugLogger.Error("save_load_event_system_missing", "Original EventSystem is unavailable during save menu focus."); return; }
        SaveLoadControlHandler anchor = _available.Count > 0 ? _available[0].Primary : PageAnchor();
        SaveLoadControlHandler selected = SelectedControl();
        if (anchor == null || !anchor.Available) return;
        // Selects the anchor when nothing valid is selected, or on opening when Return is selected
        // while rows exist; otherwise, on opening, the current selection is announced as it is.
        if (selected == null || !selected.Available || (_needsOpen && selected == _return && _available.Count > 0)) EventUtils.Select(anchor.Control.gameObject);
        else if (_needsOpen) Announce(selected);
    }

    private void ReturnFocus()
    {
        // Focus goes back only if the opener and its page are still visible, enabled, interactable
        // and readable.
        if (_opener == null || _openerPage == null || !_openerPage.Visible || !_opener.isActiveAndEnabled || !_opener.IsInteractable() || !_owner.CanRead(_openerPage)) return;
        if (EventSystem.current == null) { DebugLogger.Error("save_load_return_event_system_missing", "Original EventSystem is unavailable during save menu return."); return; }
        GameObject selected = EventUtils.Selected;
        // A selection outside this menu, other than the opener, is left alone.
        if (selected != null && selected != _opener.gameObject && selected.GetComponentInParent<LL_SaveLoadMenu>(true) != Panel) return;
        if (selected != _opener.gameObject) EventUtils.Select(_opener.gameObject);
    }

    internal void Disable()
    {
        // Bumping _revision makes any pending CompleteVisibility call stale.
        _ready = false; _needsOpen = false; _revision++;
    }

    internal void Disconnect()
    {
        _connected = false; Disable();
        foreach (SaveLoadSlotHandler row in _rows.Values) row.Disconnect();
        // The components added by BindControl are removed from their game objects.
        foreach (SaveLoadControlHandler control in _controls) { control.Disconnect(); UnityEngine.Object.Destroy(control); }
        if (Panel != null) { Panel.FocusObject = _originalFocus; Panel.FocusModeType = _originalMode; }
        // Grids is cleared too, so later calls find no bound grid.
        _rows.Clear(); _controls.Clear(); _pages.Clear(); _available.Clear(); _availablePages.Clear(); Grids.Clear();
    }
}
