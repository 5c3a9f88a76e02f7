// Stand-in for the game's settings page (menu, shortcut panel, reset, favourite-voice button): called members plus host-side wiring.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.UI;

// Shows and hides the settings page's keyboard-shortcut overlay.
public class ShortcutPanelController : MonoBehaviour
{
    private GameObject ShortcutPanel;
    // Host-side: the overlay object (the inspector reference in the game).
    public GameObject Panel { set => ShortcutPanel = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowShortcutPanel() { if (ShortcutPanel != null) ShortcutPanel.SetActive(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideShortcutPanel() { if (ShortcutPanel != null) ShortcutPanel.SetActive(false); }
}

namespace LL.Naninovel.UIs
{
    // The game's settings page; the host registers it as a modal UI.
    public class LL_GameSettingsMenu : CustomUI, ISettingsUI { }

    // Puts every slider and toggle under its object back to its default value.
    public class LL_SettingReseter : MonoBehaviour
    {
        readonly Dictionary<Slider, float> sliderDefaults = new();
        readonly Dictionary<Toggle, bool> toggleDefaults = new();

        void Start() { if (sliderDefaults.Count == 0 && toggleDefaults.Count == 0) CaptureDefaults(); }

        // Host-side (also run by Start): takes the current values as the defaults.
        public void CaptureDefaults()
        {
            sliderDefaults.Clear(); toggleDefaults.Clear();
            void Walk(Transform node)
            {
                foreach (var slider in node.GetComponents<Slider>()) sliderDefaults[slider] = slider.value;
                foreach (var toggle in node.GetComponents<Toggle>()) toggleDefaults[toggle] = toggle.isOn;
                for (var i = 0; i < node.childCount; i++) Walk(node.GetChild(i));
            }
            Walk(transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetAll()
        {
            foreach (var (slider, value) in sliderDefaults) if (slider != null) slider.value = value;
            foreach (var (toggle, value) in toggleDefaults) if (toggle != null) toggle.isOn = value;
        }
    }
}

namespace LL.Behaviors
{
    // The settings page's button opening the favourite voices; shown only while some voice is marked favourite.
    public class LL_OpenFavoriteVoiceButton : MonoBehaviour
    {
        bool hasFavorites = true;
        // Host-side: whether any favourite voice exists; a change refreshes the button's visibility.
        public bool HasFavorites { set { hasFavorites = value; RefreshVisibility(); } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshVisibility() => gameObject.SetActive(hasFavorites);
    }
}
