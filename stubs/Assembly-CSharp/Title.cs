// Stand-in for the game's startup and title pieces (language configuration, version label, intro sequence and its player).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LL.Naninovel.Services;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The game's locale identifiers for each language it ships; the host fills them in.
public class LL_UniversalConfiguration
{
    public string Chinese { get; set; }
    public string Chinese_TW { get; set; }
    public string English { get; set; }
    public string Japanese { get; set; }
}

namespace LL.Naninovel.Services
{
    // The game's build information; the host hands it to Engine.Initialize.
    public class LL_GameInfoService
    {
        public string Version { get; set; } = "";
    }
}

namespace LL.Naninovel.UI
{
    // Writes the game's version into the TMP text on its object (on Start, and whenever refreshed).
    public class LL_VersionLabel : MonoBehaviour
    {
        void Start() => Refresh();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            var label = GetComponent<TMP_Text>();
            if (label != null && Engine.TryGetService<LL_GameInfoService>(out var info)) label.text = info.Version;
        }
    }
}

// An intro sequence asset: its items are shown one step each, in order.
public class LLIntroSequence : ScriptableObject
{
    public enum ItemKind { Image }

    public class Item
    {
        public ItemKind Kind;
        public Sprite Sprite;
    }

    public List<Item> Items { get; } = new();
}

// Plays an intro sequence: one inactive object per item under a timeline root, showing one step at a time.
public class LLIntroSequencePlayer : MonoBehaviour
{
    private class TimelineItemState
    {
        public LLIntroSequence.Item Item;
        public GameObject Root;
        public Image Image;
    }

    List<TimelineItemState> states = new();
    GameObject timelineRoot;
    LLIntroSequence sequence;
    public int CurrentStep { get; private set; } = -1;

    // Host-side: builds the timeline of the sequence and shows its first step.
    public void Play(LLIntroSequence sequence)
    {
        Stop();
        this.sequence = sequence;
        timelineRoot = CreateTimelineRoot();
        CreateTimelineItemStates(sequence, timelineRoot.transform);
        Next();
    }

    // Host-side: goes on to the next step; after the last one the timeline is removed and false returned.
    public bool Next()
    {
        if (sequence == null) return false;
        var previous = CurrentStep++;
        TransitionToStep(sequence, previous, CurrentStep);
        if (CurrentStep < states.Count) return true;
        Stop();
        return false;
    }

    // Host-side: ends the sequence at once.
    public void Stop()
    {
        if (timelineRoot != null) Destroy(timelineRoot);
        timelineRoot = null; sequence = null; states = new(); CurrentStep = -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateTimelineRoot()
    {
        var root = new GameObject("IntroTimeline");
        root.transform.SetParent(transform);
        return root;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable CreateTimelineItemStates(LLIntroSequence sequence, Transform parent)
    {
        states = new();
        foreach (var item in sequence.Items)
        {
            var root = new GameObject("Item" + (states.Count + 1));
            root.SetActive(false);
            root.transform.SetParent(parent);
            var image = item.Kind == LLIntroSequence.ItemKind.Image ? root.AddComponent<Image>() : null;
            if (image != null) image.sprite = item.Sprite;
            states.Add(new TimelineItemState { Item = item, Root = root, Image = image });
        }
        return states;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransitionToStep(LLIntroSequence sequence, int previousStep, int currentStep)
    {
        if (sequence != this.sequence) return;
        if (previousStep >= 0 && previousStep < states.Count && states[previousStep].Root != null) states[previousStep].Root.SetActive(false);
        if (currentStep >= 0 && currentStep < states.Count && states[currentStep].Root != null) states[currentStep].Root.SetActive(true);
    }
}
