// The host's part, shared by the example and the tests: loads the plug-in as BepInEx does, runs the
// engine stand-in with the game's services and configurations, and builds page objects as a scene would.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class Host
{
    public readonly UIManager UI = new();
    public readonly InputManager Input = new();
    public readonly CameraManager Camera = new();
    public readonly ScriptPlayer Script = new();
    public readonly CharacterManager Characters = new();
    public readonly LocalizationManager Localization;
    public readonly LL_UniversalConfiguration Languages = new() { Chinese = "zh-CN", Chinese_TW = "zh-TW", English = "en", Japanese = "ja" };
    public readonly InputConfiguration InputConfig = new();
    public readonly LL.Naninovel.Services.LL_GameInfoService GameInfo = new() { Version = "1.0.3" };
    public BaseUnityPlugin Plugin { get; private set; }

    private Host(string locale) { Localization = new LocalizationManager(locale); }

    // Loads the plug-in (Awake, OnEnable, then Start on the first frame) and initializes the engine.
    public static Host Start(string locale = "en")
    {
        var host = new Host(locale);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        host.Plugin = Chainloader.LoadPlugin(typeof(AlvaVel.Main).Assembly);
        Player.RunFrame();
        foreach (var name in new[] { "Continue", "ShowBacklog", "Cancel", "Skip", "AutoPlay" }) host.InputConfig.Bindings.Add(new InputBinding(name));
        host.InputConfig.InputActions.AddAction("UI/Navigate", new InputAction("Navigate", InputActionType.Button, "<Keyboard>/downArrow"));
        host.Input.SetSampling("Continue", true);
        Engine.Initialize(new object[] { host.UI, host.Input, host.Camera, host.Script, host.Characters, host.Localization, host.GameInfo },
            new object[] { host.Languages, host.InputConfig });
        Player.RunFrame();
        return host;
    }

    // Quits as the game does (OnApplicationQuit, then every object destroyed) and destroys the engine.
    public void Stop()
    {
        Player.Quit();
        Engine.Destroy();
    }

    // A page object; the test or example builds its children, then registers it.
    public static T Page<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    // Registers a built page with the UI manager, as the engine does when it loads the page.
    public T Register<T>(T page, bool modal = true) where T : ScriptableUIBehaviour
    {
        UI.AddUI(page, modal);
        return page;
    }

    // The object at a slash path under the parent, made on the way as needed.
    public static GameObject Child(Component parent, string path)
    {
        var current = parent.transform;
        foreach (var name in path.Split('/'))
        {
            var next = current.Find(name);
            if (next == null) { next = new GameObject(name).transform; next.SetParent(current); }
            current = next;
        }
        return current.gameObject;
    }

    public static T Add<T>(Component parent, string path) where T : Component => Child(parent, path).AddComponent<T>();

    public static TMP_Text Text(Component parent, string path, string text)
    {
        var label = Add<TextMeshProUGUI>(parent, path);
        label.text = text;
        return label;
    }

    public static Image Picture(Component parent, string path, string sprite)
    {
        var image = Add<Image>(parent, path);
        image.sprite = new Sprite { name = sprite };
        return image;
    }
}
