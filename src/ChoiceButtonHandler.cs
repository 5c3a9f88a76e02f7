/*
 * Attaches to a native choice button and reports to a ChoicePageHandler. Configure links the
 * button, its TMP label and the owner, and saves the button's navigation. Selection, moves, text
 * generation and enable or disable changes are then forwarded to the owner for refreshing,
 * announcing and logging. Disconnect detaches the owner and restores the saved navigation.
 */
using Naninovel;
using Naninovel.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AlvaVel;

public sealed class ChoiceButtonHandler : MonoBehaviour, ISelectHandler
{
    private ChoicePageHandler? _owner;
    private TMP_Text? _label;
    private Navigation _originalNavigation;

    internal Button? Button { get; private set; }
    internal ChoiceHandlerButton? Choice { get; private set; }
    internal bool IsAvailable => _owner != null && Choice != null
        && Choice.Visible && Button != null && Button.isActiveAndEnabled
        && Button.IsInteractable();
    /// <summary>
    /// Text counts as ready only when TMP has no pending property changes and the parsed text is
    /// not blank.
    /// </summary>
    internal bool IsTextReady => _label != null && !_label.havePropertiesChanged
        && !string.IsNullOrWhiteSpace(_label.GetParsedText());

    /// <summary>
    /// When the label is missing, the owner is cleared so that every callback does nothing, and
    /// false is returned.
    /// </summary>
    internal bool Configure(ChoicePageHandler owner, ChoiceHandlerButton choice)
    {
        _owner = owner;
        Choice = choice;
        Button = choice.GetComponent<Button>();
        var labeled = Button as LabeledButton;
        if (labeled is null || labeled.Label == null)
        {
            DebugLogger.Error("choice_label_missing", 
                "Original choice button lacks its verified LabeledButton/TMP label.");
            _owner = null;
            return false;
        }
        _label = labeled.Label;
        _originalNavigation = Button!.navigation;
        return true;
    }

    internal string ReadText() => _label!.GetParsedText();

    public void OnSelect(BaseEventData eventData)
    {
        if (_owner == null) return;
        // Refreshes before announcing so that the page state matches the new selection.
        _owner.Refresh("SELECT", false);
        _owner.Announce(this);
    }

    internal void HandleTextGenerated(Object source)
    {
        // Only the text generation of this button's own label counts.
        if (_owner != null && source == _label) _owner.HandleTextReady(this);
    }

    internal void BeforeMove(AxisEventData data)
    {
        if (_owner == null) return;
        _owner.Refresh("NATIVE_MOVE", false);
        _owner.LogNavigation($"MOVE_{data.moveDir}", Button);
    }

    internal void AfterMove(AxisEventData data)
    {
        _owner?.LogNavigation($"AFTER_{data.moveDir}", Button);
    }

    private void OnEnable() => _owner?.Refresh("BUTTON_ENABLED", false);
    private void OnDisable() => _owner?.Refresh("BUTTON_DISABLED", false);

    internal void Disconnect()
    {
        _owner = null;
        if (Button != null) Button.navigation = _originalNavigation;
    }
}
