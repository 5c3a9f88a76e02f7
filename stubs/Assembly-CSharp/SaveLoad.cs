// Stand-in for the game's save/load menu (menu, page list, page toggles, slot grids, slots, saved printer state).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using LL.SaveLoad;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A page toggle of the menu's page list: keeps its Background sprite in step with its state and selects its page when turned on.
// The host adds the Toggle first, then this component, and sets PageInfo, onSprite, offSprite and background.
public class LL_SaveLoadToggleBehavior : MonoBehaviour
{
    public LL_SaveLoadPageInfo PageInfo;
    public Sprite onSprite, offSprite;
    public Image background;
    public Toggle Toggle { get; private set; }
    public bool IsOn => Toggle != null && Toggle.isOn;

    void Awake()
    {
        Toggle = GetComponent<Toggle>();
        if (Toggle != null) Toggle.onValueChanged.AddListener(Changed);
    }

    void Changed(bool on)
    {
        var list = GetComponentInParent<LL_SaveLoadPageList>(true);
        var selected = list != null && list.SelectedPageInfo == PageInfo;
        if (!on && selected) Toggle.SetIsOnWithoutNotify(true);
        if (background != null) background.sprite = IsOn ? onSprite : offSprite;
        if (on && !selected && list != null) list.SelectPage(PageInfo);
    }
}

namespace LL.SaveLoad
{
    public enum LL_SaveLoadPageType { QuickSave, AutoSave, Normal }

    public readonly record struct LL_SaveLoadPageInfo(LL_SaveLoadPageType PageType, int PageIndex);

    public enum LL_SaveLoadMode { Save, Load }

    // The game's own part of a saved game (host-side data of a save).
    public class LL_TextPrinterCustomGameState
    {
        public string VersionName;
        public bool IsLocked;
    }

    public class LL_SaveLoadMenu : CustomUI
    {
        public LL_SaveLoadPageList pageList;
        public LL_GameStateSlotsGrid loadGrid, quickLoadGrid, autoSaveGrid, saveGrid;
        public Button returnButton;
        // Host-side: the state a save made now would write.
        public Func<GameStateMap> CurrentState;
        public LL_SaveLoadMode PresentationMode { get; private set; } = LL_SaveLoadMode.Load;
        public bool IsLoadMode => PresentationMode == LL_SaveLoadMode.Load;
        bool wired;

        IEnumerable<(LL_GameStateSlotsGrid grid, LL_SaveLoadPageType type)> Grids =>
            new[] { (loadGrid, LL_SaveLoadPageType.Normal), (quickLoadGrid, LL_SaveLoadPageType.QuickSave), (autoSaveGrid, LL_SaveLoadPageType.AutoSave), (saveGrid, LL_SaveLoadPageType.Normal) }
            .Where(g => g.Item1 != null);

        // Reads the saves on the next frame, then makes each grid's slots (one page per page toggle of its type) and shows the selected page.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask Initialize()
        {
            if (!wired && returnButton != null) returnButton.onClick.AddListener(() => ChangeVisibility(false));
            wired = true;
            return UniTask.NextFrame().ContinueWith(() =>
            {
                foreach (var (grid, type) in Grids) grid.Initialize(grid.ItemsPerPage * Math.Max(1, pageList.GetAimToggles(type).Length));
                pageList.SelectPage(pageList.SelectedPageInfo);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPresentationMode(LL_SaveLoadMode mode)
        {
            PresentationMode = mode;
            ShowPage();
        }

        GameStateSlotsGrid GetActiveGrid() => pageList.SelectedPageInfo.PageType switch
        {
            LL_SaveLoadPageType.QuickSave => quickLoadGrid,
            LL_SaveLoadPageType.AutoSave => autoSaveGrid,
            _ => IsLoadMode ? loadGrid : saveGrid
        };

        // Shows only the grid of the selected page type and mode, turned to the selected page.
        internal void ShowPage()
        {
            var active = GetActiveGrid();
            foreach (var (grid, _) in Grids) grid.gameObject.SetActive(grid == active);
            if (active != null) active.SelectPage(pageList.SelectedPageInfo.PageIndex + 1);
        }

        // A slot was pressed: load its save, or save into it (normal save pages only, never over a locked save).
        internal void UseSlot(LL_GameStateSlotsGrid grid, LL_GameStateSlot slot)
        {
            if (IsLoadMode)
            {
                if (slot.Empty) return;
                ChangeVisibility(false);
            }
            else if (grid == saveGrid && !slot.IsLocked && CurrentState != null)
            {
                grid.States[slot.SlotNumber] = CurrentState();
                grid.SelectPage(grid.CurrentPage);
            }
        }

        internal void DeleteSlot(LL_GameStateSlotsGrid grid, LL_GameStateSlot slot)
        {
            if (slot.Empty || slot.IsLocked) return;
            grid.States.Remove(slot.SlotNumber);
            grid.SelectPage(grid.CurrentPage);
        }
    }

    // The row of page toggles (quick, auto and the numbered pages); the host lists its toggles.
    public class LL_SaveLoadPageList : MonoBehaviour
    {
        public List<LL_SaveLoadToggleBehavior> toggles = new();
        public LL_SaveLoadPageInfo SelectedPageInfo { get; private set; } = new(LL_SaveLoadPageType.Normal, 0);

        public LL_SaveLoadToggleBehavior[] GetAimToggles(LL_SaveLoadPageType type) =>
            toggles.Where(t => t != null && t.PageInfo.PageType == type).OrderBy(t => t.PageInfo.PageIndex).ToArray();

        // Turns the page's toggle on and the others off, and shows the page in the menu.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectPage(LL_SaveLoadPageInfo pageInfo)
        {
            SelectedPageInfo = pageInfo;
            foreach (var toggle in toggles) if (toggle != null && toggle.Toggle != null) toggle.Toggle.isOn = toggle.PageInfo == pageInfo;
            GetComponentInParent<LL_SaveLoadMenu>(true)?.ShowPage();
        }
    }

    // The host builds each slot (Button, CanvasGroup, Background, DateText, VersionText, DeleteSlotButton) through SlotFactory.
    public class LL_GameStateSlotsGrid : GameStateSlotsGrid
    {
        public Func<int, LL_GameStateSlot> SlotFactory;

        protected override GameStateSlot CreateSlot(int index)
        {
            if (SlotFactory == null) return base.CreateSlot(index);
            var slot = SlotFactory(index);
            slot.transform.SetParent(transform);
            return slot;
        }

        // Takes the new slot into the grid and routes its button and delete button to the menu.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void InitializeSlot(GameStateSlot slot)
        {
            base.InitializeSlot(slot);
            if (slot is not LL_GameStateSlot own) return;
            var button = own.GetComponent<Button>();
            if (button != null) button.onClick.AddListener(() => GetComponentInParent<LL_SaveLoadMenu>(true)?.UseSlot(this, own));
            if (own.deleteButton != null) own.deleteButton.onClick.AddListener(() => GetComponentInParent<LL_SaveLoadMenu>(true)?.DeleteSlot(this, own));
        }
    }

    public class LL_GameStateSlot : GameStateSlot
    {
        public TMP_Text dateText, versionText;
        public Button deleteButton;
        public bool IsLocked { get; private set; }

        // Shows the save's date and version; an empty or locked save cannot be deleted.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Bind(int slotNumber, GameStateMap state)
        {
            base.Bind(slotNumber, state);
            var custom = state?.GetState<LL_TextPrinterCustomGameState>();
            IsLocked = custom != null && custom.IsLocked;
            SetDateText(state == null ? "" : state.SaveDateTime.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture));
            if (versionText != null) versionText.text = custom?.VersionName ?? "";
            if (deleteButton != null) deleteButton.interactable = state != null && !IsLocked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDateText(string value)
        {
            if (dateText != null) dateText.text = value;
        }
    }
}
