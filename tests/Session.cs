using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's run of the plug-in: started as the example starts it, with what it spoke and logged.
public sealed class Session : IDisposable
{
    public readonly Host Host;
    public readonly List<string> Log = new();

    public Session(string locale = "en")
    {
        File.Delete("Tolk.log");
        ManualLogSource.LineWritten += Log.Add;
        Host = Host.Start(locale);
    }

    public string[] Spoken => File.Exists("Tolk.log") ? File.ReadAllLines("Tolk.log") : Array.Empty<string>();
    public string Last => Spoken.LastOrDefault();

    // What was spoken since the mark, e.g. var mark = s.Spoken.Length; ...; s.SpokenSince(mark).
    public string[] SpokenSince(int mark) => Spoken.Skip(mark).ToArray();
    public bool Logged(string part) => Log.Any(line => line.Contains(part));

    // A left click on the object, as the pointer module sends it.
    public static void Click(GameObject target) => ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);

    public void Dispose()
    {
        Host.Stop();
        ManualLogSource.LineWritten -= Log.Add;
    }
}
