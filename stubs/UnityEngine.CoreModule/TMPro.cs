// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TMP_InputField, TMPro_EventManager): text parsing and change events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public struct TMP_CharacterInfo
{
    public char character;
}

public class TMP_TextInfo
{
    public int lineCount;
    public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
}

public sealed class FastAction<A>
{
    readonly List<Action<A>> m_calls = new();
    public void Add(Action<A> rhs) => m_calls.Add(rhs);
    public void Remove(Action<A> rhs) => m_calls.Remove(rhs);
    public void Call(A param)
    {
        foreach (var c in m_calls.ToArray())
            try { c(param); } catch (Exception x) { Player.LogException(x); }
    }
}

public static class TMPro_EventManager
{
    public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new();
}

public abstract class TMP_Text : MonoBehaviour
{
    static readonly Regex s_tag = new(@"<(/?[A-Za-z#][^<>]*)>", RegexOptions.Compiled);
    string m_text = "";
    string m_parsedText = "";
    int m_totalCharacterCount;
    bool m_building;
    Vector2 m_preferred;

    public string text { get => m_text; set { value ??= ""; if (value == m_text) return; m_text = value; havePropertiesChanged = true; } }
    public bool havePropertiesChanged { get; set; }
    /// <summary>
    /// Font size is fixed at 36 here with no setter, unlike TextMesh Pro, where fontSize can be
    /// set.
    /// </summary>
    public float fontSize { get; } = 36;
    public TMP_TextInfo textInfo { get; } = new();

    public string GetParsedText() => m_parsedText;

    // Parses the text (rich-text tags stripped, <br> as a line break) into textInfo, then raises TEXT_CHANGED_EVENT.
    public void ForceMeshUpdate()
    {
        if (m_building) return;
        m_building = true;
        try
        {
            var parsed = s_tag.Replace(m_text, m => m.Groups[1].Value.Equals("br", StringComparison.OrdinalIgnoreCase) ? "\n" : "");
            var info = textInfo;
            if (info.characterInfo.Length < parsed.Length) info.characterInfo = new TMP_CharacterInfo[Math.Max(parsed.Length, info.characterInfo.Length * 2)];
            for (int i = 0; i < parsed.Length; i++)
                info.characterInfo[i] = new TMP_CharacterInfo { character = parsed[i] };
            var lines = parsed.Split('\n');
            m_totalCharacterCount = parsed.Length;
            info.lineCount = parsed.Length == 0 ? 0 : lines.Length;
            m_parsedText = parsed;
            // Monospace estimate: half an em per character, one em per line.
            m_preferred = new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, info.lineCount * fontSize);
            havePropertiesChanged = false;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }
        finally { m_building = false; }
    }

    public Vector2 GetPreferredValues()
    {
        if (havePropertiesChanged) ForceMeshUpdate();
        return m_preferred;
    }
}

public class TextMeshProUGUI : TMP_Text { }

/// <summary>
/// This input field has no members at all, unlike TextMesh Pro's, which has text, events and caret
/// handling.
/// </summary>
public class TMP_InputField : Selectable { }
