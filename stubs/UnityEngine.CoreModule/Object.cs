// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, Transform, ...): only the members the plug-in and host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Objects are kept as a tree of GameObjects, each holding its components, and every live
/// GameObject is also listed on Player; behaviours receive Awake, OnEnable, OnDisable and OnDestroy
/// as their hierarchy's activity changes. Object.Destroy finishes inside the call, unlike Unity,
/// which delays actual destruction until after the current update loop.
/// </summary>
public class Object
{
    static int s_lastId;
    readonly int m_id = --s_lastId;
    string m_name = "";
    internal bool dying, destroyed;

    public virtual string name { get => m_name; set => m_name = value ?? ""; }
    public int GetInstanceID() => m_id;

    static bool IsDead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => IsDead(a) ? IsDead(b) : !IsDead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => m_id;
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    // Destroys at once: OnDisable, then OnDestroy (a GameObject takes its children with it).
    public static void Destroy(Object obj)
    {
        if (obj == null || obj.dying) return;
        obj.dying = true;
        obj.DestroyNow();
    }
    internal virtual void DestroyNow() => destroyed = true;
}

public class ScriptableObject : Object { }

public sealed class Sprite : Object { }

public class Texture2D : Object { }

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x:F2}, {y:F2})";
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public Scene scene { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && !dying && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

    public GameObject(string name)
    {
        this.name = name;
        scene = SceneManager.GetActiveScene();
        // Every GameObject gets a RectTransform here, unlike Unity, where new GameObject(name)
        // gets a plain Transform.
        transform = new RectTransform { go = this };
        components.Add(transform);
        Player.objects.Add(this);
    }

    public void SetActive(bool value)
    {
        if (destroyed || activeSelf == value) return;
        activeSelf = value;
        Refresh();
    }

    // Brings every behaviour in this subtree in line with its activity (Awake, OnEnable, OnDisable).
    internal void Refresh()
    {
        foreach (var c in components.ToArray()) if (c is Behaviour b) b.UpdateState();
        foreach (var child in transform.children.ToArray()) child.gameObject.Refresh();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
        if (typeof(Transform).IsAssignableFrom(type)) throw new ArgumentException("A GameObject has exactly one Transform");
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        components.Add(c);
        if (c is Behaviour b) b.UpdateState();
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components) if (!c.destroyed && c is T t) return t;
        return default;
    }
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        if (GetComponent<T>() is { } found) return found;
        foreach (var child in transform.children)
            if (child.gameObject.GetComponentInChildren<T>(includeInactive) is { } deeper) return deeper;
        return default;
    }

    internal override void DestroyNow()
    {
        MarkDying(this);
        Refresh();
        Kill(this);
        transform.parent?.children.Remove(transform);
        transform.m_parent = null;
    }
    static void MarkDying(GameObject g) { g.dying = true; foreach (var c in g.transform.children) MarkDying(c.gameObject); }
    static void Kill(GameObject g)
    {
        foreach (var c in g.components.ToArray()) c.Finish();
        foreach (var child in g.transform.children.ToArray()) Kill(child.gameObject);
        g.destroyed = true;
        Player.objects.Remove(g);
    }
}

public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }

    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (this is Transform) { dying = false; Player.LogError("Destroying a Transform is not allowed; destroy its GameObject"); return; }
        if (this is Behaviour b) b.UpdateState();
        Finish();
        go.components.Remove(this);
    }
    // Last step of destruction: OnDestroy for an awoken behaviour, then fake null.
    internal void Finish()
    {
        dying = true;
        if (this is Behaviour { awoken: true } b) { Player.StopCoroutines(b); Player.Send(b, "OnDestroy"); }
        destroyed = true;
    }
}

public class Behaviour : Component
{
    internal bool awoken, live, started;

    /// <summary>
    /// This Behaviour has no enabled property, so only activity in the hierarchy and destruction
    /// decide this value, unlike Unity's, which also requires enabled.
    /// </summary>
    public bool isActiveAndEnabled => live;

    // Awake on first activity; OnEnable/OnDisable whenever "enabled and active in hierarchy" flips.
    internal void UpdateState()
    {
        if (destroyed) return;
        if (!awoken && !dying && go.activeInHierarchy) { awoken = true; Player.Send(this, "Awake"); }
        bool want = !dying && !destroyed && go.activeInHierarchy;
        if (want == live) return;
        live = want;
        if (want) { if (!started) Player.pendingStart.Add(this); Player.Send(this, "OnEnable"); }
        else
        {
            if (!go.activeInHierarchy) Player.StopCoroutines(this);
            Player.Send(this, "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (!go.activeInHierarchy) { Player.LogError($"Coroutine couldn't be started because '{name}' is inactive"); return null; }
        var c = new Coroutine(this, routine);
        Player.coroutines.Add(c);
        c.Step();
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
}

public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> children = new();

    public Transform parent => m_parent;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.children.IndexOf(this);

    public void SetParent(Transform parent)
    {
        if (parent == m_parent) return;
        for (var p = parent; p != null; p = p.m_parent)
            if (p == this) throw new InvalidOperationException("A transform cannot be parented under itself");
        m_parent?.children.Remove(this);
        m_parent = parent;
        parent?.children.Add(this);
        go.Refresh();
    }

    // Path of child names separated by '/', inactive children included.
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
}

// Geometry convention (top-anchored layout): a child's anchoredPosition.y is its top edge measured downward from its
// parent's top as a negative number; content.anchoredPosition.y is the scroll offset (>= 0 scrolls down).
public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
}

public sealed class CanvasGroup : Behaviour
{
    public bool interactable { get; set; } = true;
}
