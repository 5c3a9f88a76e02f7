/*
 * Drives the plug-in through a Session and checks, by what it speaks and what it writes to the
 * BepInEx log, two things: that the message language follows the game's selected locale, and that
 * a saved DebugLogging setting turns detail logging on and a runtime change turns it off. Both
 * tests touch state that outlives the session. The first destroys and reinitializes the engine,
 * and the second writes a config file that its finally block deletes.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Naninovel;
using Xunit;

public class LocaleTests
{
    [Fact]
    public void MessagesFollowTheGameLanguageAcrossChangesAndReinitialization()
    {
        // The using declaration disposes the session when the method ends, which stops the host
        // and removes the log listener.
        using var s = new Session();
        var languages = s.Host.Localization;
        languages.SelectedLocale = s.Host.Languages.Japanese;
        Assert.True(s.Logged("Plugin message locale selected from game configuration: ja"));
        // An unsupported identifier is reported in the language still in effect, so this message
        // is Japanese and ends with the unknown identifier.
        languages.SelectedLocale = "yy";
        Assert.Equal("現在の言語の mod メッセージは未対応です：yy。", s.Last);

        // An empty identifier is an error, spoken in the language still selected.
        languages.SelectedLocale = "";
        Assert.True(s.Logged("[ERROR] locale_missing: Game locale is empty."));
        Assert.Equal("アクセシビリティエラー：locale_missing。詳細はログに記録されています。", s.Last);

        // After the engine is destroyed and initialized again, one change is spoken once.
        languages.SelectedLocale = s.Host.Languages.English;
        // One destroy followed by two initializations checks that a single locale change is still
        // announced only once. A doubled response would put two entries in the array compared
        // below.
        Engine.Destroy();
        Reinitialize(s.Host);
        Reinitialize(s.Host);
        // The mark is the count of spoken lines so far, so SpokenSince returns only what the next
        // change speaks.
        var mark = s.Spoken.Length;
        languages.SelectedLocale = "zz";
        Assert.Equal(new[] { "Plugin messages do not support the current locale: zz." }, s.SpokenSince(mark));
    }

    [Fact]
    public void SavedDebugLoggingStartsDetailAndARuntimeChangeStopsIt()
    {
        // The file is written before the Session is created, so the saved value is what the
        // plug-in finds when the host starts.
        var path = Path.Combine(Paths.ConfigPath, "com.dormevio.accessibility.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(path, new[] { "[Diagnostics]", "DebugLogging = true" });
        try
        {
            using var s = new Session();
            Assert.True(s.Logged("Debug logging enabled."));
            s.Host.Localization.SelectedLocale = "xx";
            Assert.True(s.Logged("[DEBUG] ScreenReader output: Plugin messages do not support the current locale: xx."));

            // Binding the same section and key returns the entry already loaded from the file.
            // Setting it goes through the runtime change path, and the default passed here has no
            // effect because a saved value exists.
            var entry = s.Host.Plugin.Config.Bind("Diagnostics", "DebugLogging", true, "");
            entry.Value = false;
            Assert.True(s.Logged("Debug logging disabled."));
            s.Host.Localization.SelectedLocale = "yy";
            Assert.Equal("Plugin messages do not support the current locale: yy.", s.Last);
            Assert.False(s.Logged("[DEBUG] ScreenReader output: Plugin messages do not support the current locale: yy."));
            // The new value is written back to the file, and the boolean is saved as False.
            Assert.Contains("DebugLogging = False", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Passes the host's services and configurations in the same two groups, so the engine comes
    /// back with the objects the plug-in was started against.
    /// </summary>
    private static void Reinitialize(Host h) =>
        Engine.Initialize(new object[] { h.UI, h.Input, h.Camera, h.Script, h.Characters, h.Localization, h.GameInfo }, new object[] { h.Languages, h.InputConfig });
}
