// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, event data, ExecuteEvents); Move(MoveDirection) is host-side.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems;

public enum MoveDirection { Left, Up, Right, Down, None }

public interface IEventSystemHandler { }
public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

public class BaseEventData
{
    public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
    public EventSystem eventSystem { get; }
}

public class PointerEventData : BaseEventData
{
    public enum InputButton { Left }
    public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    public InputButton button { get; set; }
}

public class AxisEventData : BaseEventData
{
    public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    public MoveDirection moveDir { get; set; } = MoveDirection.None;
}

public static class ExecuteEvents
{
    public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

    public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
    public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
    public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove((AxisEventData)e);

    // Sends the event to every component of the target implementing T (behaviours only while active and enabled);
    // true when at least one handler was found. A throwing handler is logged and the others still run.
    public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
    {
        if (target == null) return false;
        var handlers = new List<T>();
        foreach (var c in target.components)
            if (c is T h && !c.destroyed && (c is not Behaviour b || b.isActiveAndEnabled)) handlers.Add(h);
        foreach (var h in handlers)
            try { functor(h, eventData); } catch (Exception x) { Player.LogException(x); }
        return handlers.Count > 0;
    }
}

public class EventSystem : MonoBehaviour
{
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    public bool alreadySelecting { get; private set; }
    public bool sendNavigationEvents { get; set; } = true;

    protected virtual void OnEnable() => current = this;
    protected virtual void OnDisable() { if (current == this) current = null; }

    // Patched by the plug-in: keep it an ordinary method with these parameter names.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
    {
        if (alreadySelecting) { Player.LogError($"Attempting to select {selected} while already selecting an object."); return; }
        alreadySelecting = true;
        try
        {
            if (selected == currentSelectedGameObject) return;
            currentSelectedGameObject = selected == null ? null : selected;
            ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
        }
        finally { alreadySelecting = false; }
    }
    public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

    // Host-side: a navigation key as the input module sends it, OnMove to the selected object's handlers.
    public void Move(MoveDirection dir)
    {
        if (!sendNavigationEvents || currentSelectedGameObject == null) return;
        ExecuteEvents.Execute(currentSelectedGameObject, new AxisEventData(this) { moveDir = dir }, ExecuteEvents.moveHandler);
    }
}
