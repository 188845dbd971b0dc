/*
 * Checks what booting sets up and how the app handles input right after it: defaults and counters
 * written on a new install, a tutorial's delayed skip button, the quit dialog and the punch
 * animation on buttons. Calling quit and then Boot(data) boots again on the same data folder,
 * which is how values kept between sessions are tested.
 */
using System.IO;
using System.Linq;
using Five;
using Hcg;
using UnityEngine;
using Water;
using Xunit;

public class BootTests : GameTest
{
    [Fact]
    public void NewInstallGetsItsDefaultsAndASecondBootCountsASession()
    {
        // The locale fr_FR.UTF-8 becomes the language code FR that is stored below.
        Boot(lang: "fr_FR.UTF-8");

        string playerClass = SecurePrefs.GetString(AppController.PlayerClassPrefsKey);
        // A new install draws one of five player classes, and the second boot must keep the same
        // one.
        Assert.Matches("^class_[a-e]$", playerClass);
        Assert.Equal(1, SecurePrefs.GetLong(AppController.SessionOrderPrefsKey));
        Assert.True(SecurePrefs.HasKey("coins"));
        Assert.Equal("FR", SecurePrefs.GetString(AppController.LanguagePrefsKey));
        Assert.Equal("water-01", Cosmetics.GetUsedWater().id);
        Assert.Equal("glass-01", Cosmetics.GetUsedGlass().id);
        Assert.Equal("pencil-01", Cosmetics.GetUsedPencil().id);
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Water, "water-01"));
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Glass, "glass-01"));
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Pencil, "pencil-01"));
        Assert.Equal("Level 1", Find<MainController>().levelText.text);
        Assert.Contains("[Hcg] remote vars fetched", Log);

        // A second session on the same saved data raises the session order from 1 to 2.
        Do("quit");
        Boot(data);

        Assert.Equal(playerClass, SecurePrefs.GetString(AppController.PlayerClassPrefsKey));
        Assert.Equal(2, SecurePrefs.GetLong(AppController.SessionOrderPrefsKey));
    }

    [Fact]
    public void TutorialShowsItsSkipButtonAfterTheDelayAndEscapeClosesIt()
    {
        Boot();
        UnityEngine.SceneManagement.SceneManager.LoadScene("TutorialStars", UnityEngine.SceneManagement.LoadSceneMode.Additive);
        Do("wait 0.1");

        var tutorial = Find<TutorialController>();
        // Input stays off until the skip button appears after its delay, somewhere between 0.1 and
        // 0.6 seconds in.
        Assert.False(HcgController.Instance.IsInputEnabled);
        Assert.False(tutorial.buttonSkip.gameObject.activeSelf);

        Do("wait 0.5");
        Assert.True(tutorial.buttonSkip.gameObject.activeSelf);
        Assert.True(HcgController.Instance.IsInputEnabled);
        Do("wait 0.3");
        // By 0.9 seconds the button's scale animation has ended at full size.
        Assert.Equal(1f, tutorial.buttonSkip.localScale.x, 3);

        Do("key Escape", "wait 0.1");
        Assert.False(Loaded("TutorialStars"));

        UnityEngine.SceneManagement.SceneManager.LoadScene("TutorialStars", UnityEngine.SceneManagement.LoadSceneMode.Additive);
        // Escape pressed before the skip button shows still closes the tutorial and turns input
        // back on.
        Do("wait 0.1", "key Escape");
        Assert.False(Loaded("TutorialStars"));
        Assert.True(HcgController.Instance.IsInputEnabled);
    }

    [Fact]
    public void QuitDialogKeepsRunningOnNoAndSavesOnYes()
    {
        Boot();
        Do("key Escape", "popup NO", "wait 0.1");
        Assert.False(PlayerLoop.QuitRequested);
        // NO keeps the game running and writes nothing, and prefs.json appears only once YES
        // quits.
        Assert.False(File.Exists(Path.Combine(data, "prefs.json")));

        Do("key Escape", "popup YES");
        Assert.True(PlayerLoop.QuitRequested);
        Assert.True(File.Exists(Path.Combine(data, "prefs.json")));
    }

    [Fact]
    public void ButtonPunchesOnceWhileItTweensAndClicksEachTime()
    {
        Boot();
        var levelText = MainController.Instance.levelText.transform;
        Do("tap AppController.OnButtonExClicked levelText");
        Assert.True(DG.Tweening.DOTween.IsTweening(levelText));
        Do("wait 0.1");
        Assert.NotEqual(1f, levelText.localScale.x);
        // A second tap while the punch runs does not restart it: 0.25 seconds after the first tap
        // the scale is back at 1 and no tween is left. Each tap still plays a click.
        Do("tap AppController.OnButtonExClicked levelText", "wait 0.15");
        Assert.Equal(1f, levelText.localScale.x, 3);
        Assert.False(DG.Tweening.DOTween.IsTweening(levelText));
        Assert.Equal(2, Log.Split('\n').Count(l => l == "[Sound] soundClick"));
    }
}
