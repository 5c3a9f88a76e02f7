/*
 * Sits on a title menu button and passes its selection and enable events to the menu binding given
 * in Configure. Configure stores the button, image, panel, key and the sprite shown at that
 * moment. HasVerifiedImage compares the current sprite by reference with that stored sprite.
 * Disconnect drops the binding so later events forward nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlvaVel;

public sealed class TitleButtonHandler : MonoBehaviour, ISelectHandler
{
    private TitleMenuHandler.MenuBinding? _binding;
    private Button? _button;
    private Image? _image;
    private Sprite? _sourceSprite;
    private GameObject? _panel;
    private string? _alternativeKey;
    internal Button? Button => _button;
    internal GameObject? Panel => _panel;
    internal string? AlternativeKey => _alternativeKey;
    internal bool IsAvailable => _button != null && _button.isActiveAndEnabled && _button.IsInteractable();
    internal bool HasVerifiedImage => _image != null && _image.sprite == _sourceSprite;

    internal void Configure(TitleMenuHandler.MenuBinding binding, Button button, Image image, GameObject panel, string key)
    {
        _binding = binding;
        _button = button;
        _image = image;
        _sourceSprite = image.sprite;
        _panel = panel;
        _alternativeKey = key;
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Does nothing until Configure has run or after Disconnect.
        _binding?.Announce(this);
    }

    private void OnEnable()
    {
        _binding?.HandleEnabled(this);
    }

    internal void Disconnect()
    {
        _binding = null;
    }
}
