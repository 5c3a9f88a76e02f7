// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager); LoadScene(string) is the host's way to change scenes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single }

public readonly struct Scene
{
    readonly int m_handle;
    readonly string m_name, m_path;
    readonly int m_index;
    internal Scene(int handle, string name, string path, int buildIndex) { m_handle = handle; m_name = name; m_path = path; m_index = buildIndex; }
    public string name => m_name ?? "";
    public string path => m_path ?? "";
    public int buildIndex => m_handle == 0 ? -1 : m_index;
    public bool IsValid() => m_handle != 0;
}

public static class SceneManager
{
    static Scene s_active;
    static readonly List<string> s_built = new();
    static int s_lastHandle;

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    public static event UnityAction<Scene, Scene> activeSceneChanged;

    // Until the host loads a scene, the active scene is an invalid one with an empty name.
    public static Scene GetActiveScene() => s_active;

    // Host-side: the named scene becomes active (build index = order of first load); raises sceneLoaded, then activeSceneChanged.
    public static void LoadScene(string sceneName)
    {
        if (!s_built.Contains(sceneName)) s_built.Add(sceneName);
        var previous = s_active;
        s_active = new Scene(++s_lastHandle, sceneName, "Assets/Scenes/" + sceneName + ".unity", s_built.IndexOf(sceneName));
        Raise(() => sceneLoaded?.Invoke(s_active, LoadSceneMode.Single));
        Raise(() => activeSceneChanged?.Invoke(previous, s_active));
    }
    static void Raise(Action a) { try { a(); } catch (Exception x) { Player.LogException(x); } }
}
