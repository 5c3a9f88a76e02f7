// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction).
using System.Collections.Generic;

namespace UnityEngine.Events;

/// <summary>
/// Only UnityEvent&lt;T0&gt; has RemoveListener here, while Unity's UnityEvent has one too.
/// </summary>
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

public class UnityEvent
{
    readonly List<UnityAction> m_calls = new();
    public void AddListener(UnityAction call) => m_calls.Add(call);
    public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
}

public class UnityEvent<T0>
{
    readonly List<UnityAction<T0>> m_calls = new();
    public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
    public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) c(arg0); }
}
