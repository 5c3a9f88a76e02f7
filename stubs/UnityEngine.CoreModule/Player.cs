// Stand-in for Unity's player loop (frames, time, coroutines, messages); Player itself is host-side only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float realtimeSinceStartup => (float)Player.clock;
}

public sealed class WaitForSecondsRealtime
{
    public WaitForSecondsRealtime(float time) => waitTime = time;
    public float waitTime { get; set; }
}

public sealed class Coroutine
{
    readonly Stack<IEnumerator> m_stack = new();
    internal readonly MonoBehaviour owner;
    internal bool done;
    double m_resumeAt;
    Coroutine m_waitFor;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; m_stack.Push(routine); }
    internal bool Ready => !done && Player.clock >= m_resumeAt && (m_waitFor == null || m_waitFor.done);

    // Runs the routine up to its next yield: null (or anything else) waits a frame, WaitForSecondsRealtime waits
    // real time, an IEnumerator runs nested, a Coroutine is waited for.
    internal void Step()
    {
        m_waitFor = null;
        while (!done)
        {
            if (m_stack.Count == 0) { done = true; return; }
            var e = m_stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception x) { Player.LogException(x); done = true; return; }
            if (!more) { m_stack.Pop(); continue; }
            switch (e.Current)
            {
                case IEnumerator nested: m_stack.Push(nested); continue;
                case WaitForSecondsRealtime w: m_resumeAt = Player.clock + w.waitTime; return;
                case Coroutine c: m_waitFor = c; return;
                default: return;
            }
        }
    }
}

// Host-side: the host drives Unity's loop with these.
public static class Player
{
    internal static double clock;
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<Behaviour> pendingStart = new();
    internal static readonly List<Coroutine> coroutines = new();
    static List<Action> s_scheduled = new();

    // Every error Unity would have logged (exceptions from messages, events, coroutines, scheduled actions).
    public static List<string> Errors { get; } = new();

    // One frame: frameCount++, Start for new behaviours, scheduled actions, coroutines, TMP mesh rebuilds.
    public static void RunFrame()
    {
        Time.frameCount++;
        foreach (var b in pendingStart.ToArray())
        {
            if (b.destroyed) pendingStart.Remove(b);
            else if (b.isActiveAndEnabled && !b.started) { b.started = true; pendingStart.Remove(b); Send(b, "Start"); }
        }
        var actions = s_scheduled; s_scheduled = new();
        foreach (var a in actions)
            try { a(); } catch (Exception x) { LogException(x); }
        foreach (var c in coroutines.ToArray())
            if (c.Ready) c.Step();
        coroutines.RemoveAll(c => c.done);
        foreach (var t in objects.ToArray().SelectMany(o => o.components.OfType<TMPro.TMP_Text>()))
            if (t.havePropertiesChanged && t.isActiveAndEnabled) t.ForceMeshUpdate();
    }

    // Runs the action during the next RunFrame.
    public static void Schedule(Action action) => s_scheduled.Add(action ?? throw new ArgumentNullException(nameof(action)));

    // Lets real time pass in 1/60 s steps, one frame per step.
    public static void Wait(float seconds)
    {
        double end = clock + seconds;
        while (clock < end - 1e-9) { clock = Math.Min(end, clock + 1.0 / 60); RunFrame(); }
    }

    // OnApplicationQuit to every live behaviour, then every live GameObject is destroyed; pending actions are dropped.
    public static void Quit()
    {
        foreach (var b in objects.ToArray().SelectMany(o => o.components.OfType<Behaviour>()))
            if (!b.destroyed) Send(b, "OnApplicationQuit");
        foreach (var o in objects.ToArray())
            if (o.transform.parent == null) Object.Destroy(o);
        foreach (var o in objects.ToArray()) Object.Destroy(o);
        s_scheduled.Clear(); pendingStart.Clear(); coroutines.Clear();
    }

    internal static void StopCoroutines(Behaviour owner) { foreach (var c in coroutines) if ((object)c.owner == owner) c.done = true; }

    static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();
    // A message goes to the most-derived parameterless method of that name, private ones included.
    internal static void Send(Object target, string message)
    {
        var type = target.GetType();
        if (!s_messages.TryGetValue((type, message), out var method))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && method == null; t = t.BaseType) method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            s_messages[(type, message)] = method;
        }
        if (method == null) return;
        try { method.Invoke(target, null); }
        catch (TargetInvocationException x) { LogException(x.InnerException ?? x); }
    }

    internal static void LogException(Exception x) => LogError(x.ToString());
    internal static void LogError(string message) { Errors.Add(message); Console.Error.WriteLine("[Unity] " + message); }
}
