/*
 * Tests the diagnostic log lines and the spoken alternative for the intro's caution image. Intro
 * builds an LLIntroSequence named StartupIntro with one image item per sprite name;
 * LLIntroSequencePlayer plays it under the test clock. The first test follows a page, a scene load
 * and intro steps through the log and checks that their sequence numbers share one counter. The
 * other two check that the caution is not spoken when its image goes away or is replaced before
 * two seconds.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class DiagnosticsTests
{
    /// <summary>
    /// The exact text expected when the "Caution" sprite has been on screen long enough.
    /// </summary>
    private const string Caution = "Notice. This work is entirely fictional. The people, places, and organizations appearing in it are fictional and unrelated to any real-world entities.";

    [Fact]
    public void CautionImageIsSpokenAndPageSceneAndIntroChangesAreLogged()
    {
        using var s = new Session();
        // Starting a session already logs an INITIAL scene event, marked valid=False.
        Assert.True(s.Logged("event=INITIAL valid=False"));

        var player = Host.Page<LLIntroSequencePlayer>("IntroPlayer");
        var intro = Intro("Logo", "Caution");
        player.Play(intro);
        Assert.True(s.Logged("event=INTRO_ROOT name='' registration=unmanaged object='IntroTimeline'"));
        Assert.True(s.Logged("Image alternative bound to intro sprite 'Caution'."));
        Assert.True(s.Logged("event=STEP_REQUEST name='StartupIntro' previousStep=-1 currentStep=0"));
        var mark = s.Spoken.Length;
        // The logo step stays silent for 2.5 s. After Next, the caution is still silent at 1.9 s
        // and has been spoken by 2.1 s, so the cut-off lies between those times.
        Player.Wait(2.5f);
        Assert.Empty(s.SpokenSince(mark));
        player.Next();
        Assert.True(s.Logged("event=STEP_REQUEST name='StartupIntro' previousStep=0 currentStep=1"));
        Player.Wait(1.9f);
        Assert.Empty(s.SpokenSince(mark));
        Player.Wait(0.2f);
        Assert.Equal(new[] { Caution }, s.SpokenSince(mark));
        // Three more seconds add nothing, so the caution is spoken once only.
        Player.Wait(3f);
        Assert.Single(s.SpokenSince(mark));
        player.Stop();

        var canvas = new GameObject("Canvas");
        var page = Host.Add<CustomUI>(canvas.transform, "LL_ExtraUI");
        s.Host.Register(page, false);
        page.SetVisibility(true);
        page.SetVisibility(false);
        // Registering, showing and hiding the page each log a line with its name, registration
        // state and object; the hide line also gives the full hierarchy path.
        foreach (var reason in new[] { "REGISTER", "SHOW", "HIDE" })
            Assert.True(s.Logged($"event={reason} name='LL_ExtraUI' registration=registered object='LL_ExtraUI'"), reason);
        Assert.True(s.Logged("path='Canvas/LL_ExtraUI' visible=False"));

        SceneManager.LoadScene("Title");
        Assert.True(s.Logged("[SCENE]") && s.Logged("event=LOADED_Single valid=True name='Title' path='Assets/Scenes/Title.unity'"));
        Assert.True(s.Logged("event=ACTIVE_CHANGED valid=True name='Title'"));

        // One sequence runs across PAGE, SCENE and INTRO lines.
        var seq = s.Log.Select(l => Regex.Match(l, @"\[(PAGE|SCENE|INTRO)\] seq=(\d+)")).Where(m => m.Success).Select(m => long.Parse(m.Groups[2].Value)).ToArray();
        Assert.Equal(Enumerable.Range(1, seq.Length).Select(i => (long)i), seq);
    }

    [Fact]
    public void HidingTheCautionBeforeTwoSecondsSpeaksNothing()
    {
        using var s = new Session();
        var player = Host.Page<LLIntroSequencePlayer>("IntroPlayer");
        player.Play(Intro("Caution", "Logo"));
        var mark = s.Spoken.Length;
        Player.Wait(1.5f);
        // Next at 1.5 s ends the caution before the cut-off; the image is logged as enabled but
        // never as announced.
        player.Next();
        Player.Wait(3f);
        Assert.Empty(s.SpokenSince(mark));
        Assert.True(s.Logged("[IMAGE] event=ENABLED sprite='Caution'"));
        Assert.False(s.Logged("[IMAGE] event=ANNOUNCED"));
    }

    [Fact]
    public void ReplacingTheCautionSpriteBeforeTwoSecondsSpeaksNoCaution()
    {
        using var s = new Session();
        var player = Host.Page<LLIntroSequencePlayer>("IntroPlayer");
        player.Play(Intro("Caution"));
        var mark = s.Spoken.Length;
        Player.Wait(1f);
        // A different Sprite object with the same name goes onto the shown item. This logs
        // image_alternative_mismatch, and the caution text is not spoken.
        player.transform.Find("IntroTimeline/Item1").GetComponent<UnityEngine.UI.Image>().sprite = new Sprite { name = "Caution" };
        Player.Wait(2f);
        Assert.DoesNotContain(Caution, s.SpokenSince(mark));
        Assert.True(s.Logged("[ERROR] image_alternative_mismatch"));
    }

    private static LLIntroSequence Intro(params string[] sprites)
    {
        var intro = new LLIntroSequence { name = "StartupIntro" };
        foreach (var sprite in sprites) intro.Items.Add(new LLIntroSequence.Item { Kind = LLIntroSequence.ItemKind.Image, Sprite = new Sprite { name = sprite } });
        return intro;
    }
}
