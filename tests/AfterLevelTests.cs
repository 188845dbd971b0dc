/*
 * Drives the game through the GameTest harness and checks what happens around a finished level:
 * the prize wheel with its double-up and spin-again, paid and free hints, level skip, tutorials,
 * star rewards, the rate prompt and interstitial timing. Each test calls Boot, optionally with
 * remote variables built by RemoteVars, then scripts taps, waits, keys, popup answers and strokes
 * through Do. Assertions read live singletons such as AppController.Instance, counters and flags
 * in SecurePrefs, loaded scene names and lines of the shared Log. Waits are in seconds, so spins
 * and transitions must end inside them for the later assertions to hold.
 */
using System.Linq;
using Five;
using Hcg;
using UnityEngine;
using Water;
using Water.Flows.Views;
using Xunit;

public class AfterLevelTests : GameTest
{
    /// <summary>
    /// Expression-bodied, so every read calls Find again and gets the view in the scene loaded now,
    /// not one destroyed by a reload.
    /// </summary>
    MainFlowView View => Find<MainFlowView>();

    [Fact]
    public void FirstLevelOffersTheTutorialWheelWhichPaysItsForcedPrizeAndSpinsAgainForAVideo()
    {
        Boot();
        PlayLevel();
        Assert.True(View.buttonGacha.gameObject.activeSelf);
        Assert.True(View.tutorialGacha.gameObject.activeSelf);

        // The tutorial button opens the wheel, and the ten-second wait covers the whole spin
        // before its prize is read.
        Do("tap MainFlowView.GachaTutorial", "wait 1", "tap GachaController.Spin", "wait 10");
        // The forced tutorial prize must leave the balance at exactly 50 coins.
        Assert.Equal(50, AppController.Instance.Coins);
        // Checks the on-screen counter as well, so a prize that reaches the stored balance but not
        // the panel still fails.
        Assert.Equal("50", PanelCoins.Instance.text.text);
        var wheel = Find<GachaController>();
        Assert.True(wheel.buttonSpinAgain.gameObject.activeSelf);

        Do("tap GachaController.SpinAgain", "wait 0.1");
        Assert.Contains("[Ads] rewarded video watched: spin_again", Log);
        // The old wheel reads as null while the Gacha scene is still loaded, so the spin-again
        // video reloaded the wheel rather than closing it.
        Assert.True(wheel == null);
        Assert.True(Loaded("Gacha"));
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkSpinWheelAgainWatch));
    }

    [Fact]
    public void WheelPaysTheSlotUnderThePointerFromBothTables()
    {
        // Prize tables indexed [table][slot], one entry for each of the seven slots, and the first
        // index is the value given to the free_prize/prize_type remote variable.
        int[][] coins = { new[] { 0, 150, 50, 0, 250, 100, 25 }, new[] { 0, 90, 50, 30, 20, 100, 5 } };
        int[][] hints = { new[] { 1, 0, 0, 3, 0, 0, 0 }, new[] { 1, 0, 0, 0, 0, 0, 0 } };
        for (int table = 0; table < 2; table++)
        {
            // Each table gets its own Boot, which the Dispose at the end of the loop body closes
            // before the next one.
            Boot(remoteVars: RemoteVars(("free_prize/prize_type", table)));
            // Marks the free prize tutorial as done, so the spins are not the tutorial's forced
            // prize and can land on any slot.
            SecurePrefs.SetBool(AppController.FreePrizeTutorialPrefsKey, true);
            for (int spin = 0; spin < 6; spin++)
            {
                long coinsBefore = AppController.Instance.Coins, hintsBefore = AppController.Instance.Hints;
                AppController.Instance.NewGacha();
                Do("wait 0.1");
                var gacha = Find<GachaController>();
                Assert.Equal("wheel-prize-type-" + table, gacha.wheel.GetComponent<UnityEngine.UI.Image>().sprite.name);
                Do("tap GachaController.Spin", "wait 8");

                // Clockwise turn in [0, 360): the turn is read as 360 - z, and the modulo maps z =
                // 0 to 0 rather than 360.
                float turned = (360f - gacha.wheel.eulerAngles.z) % 360f;
                // Each slot spans 360/7, about 51.43 degrees, and slots are counted back from 6: a
                // 60-degree turn gives floor 1 and slot 5, worth 100 coins in both tables. A turn
                // under 51.43 gives slot 6, and a turn near 360 gives slot 0.
                int slot = 7 - Mathf.FloorToInt(turned / (360f / 7)) - 1;
                // Comparing with the balances read before this spin keeps the earlier spins'
                // prizes out of the check.
                Assert.Equal(coins[table][slot], AppController.Instance.Coins - coinsBefore);
                Assert.Equal(hints[table][slot], AppController.Instance.Hints - hintsBefore);
            }
            Do("wait 2", "key Escape", "wait 0.1");
            Assert.False(Loaded("Gacha"));
            Dispose();
        }
    }

    [Fact]
    public void DoubleUpPaysThePrizeOnceMoreThenOffersANewSpin()
    {
        // Prize index 5 yields the 100 coins asserted below, the same amount as slot 5 in both
        // tables of the wheel test.
        Boot(remoteVars: RemoteVars(("ads/double_up", 1), ("tutorial_free_prize/prize_index", 5)));
        AppController.Instance.NewGacha();
        // Escape pressed right after Spin must not close the turning wheel, and the scene is still
        // loaded after the wait.
        Do("wait 0.1", "tap GachaController.Spin", "key Escape", "wait 10");
        Assert.True(Loaded("Gacha"));
        Assert.Equal(100, AppController.Instance.Coins);
        var gacha = Find<GachaController>();
        Assert.True(gacha.buttonDoubleUp.gameObject.activeSelf);

        // With double-up on, the first SpinAgain tap pays the 100 again (100 to 200) and swaps the
        // double-up button for the spin-again one.
        Do("tap GachaController.SpinAgain", "wait 1");
        Assert.Equal(200, AppController.Instance.Coins);
        Assert.False(gacha.buttonDoubleUp.gameObject.activeSelf);
        Assert.True(gacha.buttonSpinAgain.gameObject.activeSelf);

        // The second tap gives a fresh spin: coins stay at 200 and the old wheel is gone.
        Do("tap GachaController.SpinAgain", "wait 0.1");
        Assert.Equal(200, AppController.Instance.Coins);
        Assert.True(gacha == null);
    }

    [Fact]
    public void HintIsFreeOnEarlyLevelsThenTakesAHintCoinsAVideoOrOpensTheShop()
    {
        Boot();
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.ShowHint");
        Assert.True(DrawController.Instance.IsHintShown);
        Do("tap MainFlowView.ShowHint");
        Assert.Contains("[Popup] Hint: The hint for this level is already shown.", Log);
        Do("popup OK", "tap MainFlowView.Home", "wait 1");

        AppController.Instance.ChooseLevel(6);
        // With one hint and 150 coins, the first paid hint uses up the hint and leaves the coins
        // alone.
        AppController.Instance.AddHints(1, "test");
        AppController.Instance.AddCoins(150, "test");
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.ShowHint");
        Assert.Equal(0, AppController.Instance.Hints);
        Assert.Equal(150, AppController.Instance.Coins);

        // ClearHints hides the shown hint, so the next tap is charged again.
        DrawController.Instance.ClearHints();
        Do("tap MainFlowView.ShowHint");
        // With no hints left, the hint costs 100 coins: 150 goes to 50.
        Assert.Equal(50, AppController.Instance.Coins);
        Assert.True(DrawController.Instance.IsHintShown);

        DrawController.Instance.ClearHints();
        // 50 coins are too few, so the tap opens the shop and shows no hint.
        Do("tap MainFlowView.ShowHint", "wait 1");
        Assert.True(Loaded("Shop"));
        Assert.False(DrawController.Instance.IsHintShown);

        Do("key Escape", "wait 1");
        // Object is UnityEngine.Object here, because System is not imported. Without the level
        // metadata the hint has no data and must end in the error popup, and the short wait lets
        // the destroy take effect.
        Object.Destroy(LevelController.Instance.Metadata.gameObject);
        Do("wait 0.1", "tap MainFlowView.ShowHint");
        Assert.Contains("[Popup] Error: Something went wrong", Log);
    }

    [Fact]
    public void HintByVideoInHintModeOneAndSkipInSkipModeTwo()
    {
        // With hint/mode 1, level 6 pays for the hint with a video, counted in TkHintWatch,
        // instead of hints or coins.
        Boot(remoteVars: RemoteVars(("hint/mode", 1)));
        AppController.Instance.ChooseLevel(6);
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.ShowHint");
        Assert.True(DrawController.Instance.IsHintShown);
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkHintWatch));
        Assert.True(View.buttonHintVideo.gameObject.activeSelf);
        Assert.Equal("HINT", View.buttonHint.GetComponentInChildren<HintSkipText>().text.text);

        // A second Boot with skip/mode 2 turns the hint button into a skip button with its own
        // label and icon.
        Boot(remoteVars: RemoteVars(("skip/mode", 2)));
        Do("tap MainController.Play", "wait 1");
        Assert.Equal("SKIP", View.buttonHint.GetComponentInChildren<HintSkipText>().text.text);
        Assert.Equal("skip", View.buttonHint.GetComponent<HintSkipIcon>().image.sprite.name);
        // The skip finishes level 1 with three stars and moves on to level 2.
        Do("tap MainFlowView.ShowHint", "wait 1");
        Assert.Equal(3, AppController.Instance.GetLevelStars(1));
        Assert.Equal(2, GameController.Instance.CurrentLevel);
    }

    [Fact]
    public void TutorialHandAppearsAfterTwoRetriesAndAShownHintReturnsAfterARetry()
    {
        Boot();
        // Without this flag, level 2 would open the stars tutorial, which holds back drawing (see
        // the stars tutorial test).
        SecurePrefs.SetBool(AppController.TutorialStarsPrefsKey, true);
        AppController.Instance.ChooseLevel(2);
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.Retry", "wait 1");
        Assert.False(View.tutorialHandHint.gameObject.activeSelf);
        Do("tap MainFlowView.Retry", "wait 1");
        Assert.True(View.tutorialHandHint.gameObject.activeSelf);

        // A hint shown before Retry is shown again in the reloaded level, and the hand stays
        // hidden.
        Do("tap MainFlowView.ShowHint", "tap MainFlowView.Retry", "wait 1");
        Assert.True(DrawController.Instance.IsHintShown);
        Assert.False(View.tutorialHandHint.gameObject.activeSelf);
    }

    [Fact]
    public void SkipLevelGivesThreeStarsAndTheNextLevelForAVideo()
    {
        Boot();
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.SkipLevel", "wait 1");
        Assert.Equal(3, AppController.Instance.GetLevelStars(1));
        Assert.Equal(2, GameController.Instance.CurrentLevel);
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkSkipLevelWatch));
    }

    [Fact]
    public void LevelTwoShowsTheStarsTutorialAndDrawingWaitsForIt()
    {
        Boot();
        AppController.Instance.ChooseLevel(2);
        Do("tap MainController.Play", "wait 1");
        Assert.True(Loaded("TutorialStars"));
        // While the stars tutorial is open, a stroke must not start the simulation.
        Do("draw 300,1000 400,1000");
        Assert.False(LevelController.Instance.IsSimulated);

        // Once Escape has closed the tutorial, the same stroke does start it.
        Do("key Escape", "wait 0.1", "draw 300,1000 400,1000");
        Assert.True(LevelController.Instance.IsSimulated);
    }

    [Fact]
    public void NextLevelShowsTheChallengesTutorialOnceAndItsSkipGoesOn()
    {
        // The challenges tutorial starts from level 2, so it appears when moving on from level 1,
        // and the level stays 1 until it is skipped.
        Boot(remoteVars: RemoteVars(("ui/challenge_min_level", 2)));
        SecurePrefs.SetBool(AppController.TutorialStarsPrefsKey, true);
        PlayLevel();
        Do("tap MainFlowView.NextLevel", "wait 1");
        Assert.True(Loaded("TutorialChallenges"));
        Assert.Equal(1, GameController.Instance.CurrentLevel);

        Do("tap TutorialChallengesController.Skip", "wait 1");
        Assert.False(Loaded("TutorialChallenges"));
        Assert.Equal(2, GameController.Instance.CurrentLevel);
    }

    [Fact]
    public void TwoStarsOfferTheThirdStarForAVideo()
    {
        Boot();
        SecurePrefs.SetBool(AppController.FreePrizeTutorialPrefsKey, true);
        // This play ends level 1 with two stars, as asserted next, and the stars popup opens.
        PlayLevel(2);
        Assert.Equal(2, AppController.Instance.GetLevelStars(1));
        Assert.True(Loaded("CompleteStars"));

        // The video grants the third star, both in the saved stars and on the result screen, where
        // all three stars are at full alpha.
        Do("tap CompleteStarsController.Watch", "wait 3");
        Assert.Equal(3, AppController.Instance.GetLevelStars(1));
        Assert.Equal(3, View.stars.Count(s => s.alpha == 1f));
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkCollectStarWatch));
    }

    [Fact]
    public void TwoStarsInAnswerModeShowTheAnswerAndRetryForAVideo()
    {
        // complete_stars 2 replaces the star offer with a preview of the answer.
        Boot(remoteVars: RemoteVars(("ads/complete_stars", 2)));
        AppController.Instance.ChooseLevel(3);
        PlayLevel(2);
        Assert.True(Loaded("PreviewAnswer"));

        // Watching replays level 3 from the start, not completed, with its hint shown.
        Do("tap PreviewAnswerController.Watch", "wait 1");
        Assert.False(Loaded("PreviewAnswer"));
        Assert.Equal(3, GameController.Instance.CurrentLevel);
        Assert.False(GameController.Instance.IsCompleted);
        Assert.True(DrawController.Instance.IsHintShown);
    }

    [Fact]
    public void RateUsReplacesTheFreePrizeAndItsAnswersSetTheRatePreference()
    {
        // rate/level 1 offers rating after level 1 in place of the free prize button.
        Boot(remoteVars: RemoteVars(("rate/level", 1)));
        SecurePrefs.SetBool(AppController.FreePrizeTutorialPrefsKey, true);
        PlayLevel();
        Assert.True(View.buttonRateUs.gameObject.activeSelf);
        Assert.False(View.buttonGacha.gameObject.activeSelf);

        // Home first raises the rate popup. Rate now stores the preference, opens the store page
        // and leaves the Game scene loaded.
        Do("tap MainFlowView.Home", "popup Rate now");
        Assert.True(SecurePrefs.GetBool(AppController.RatePrefsKey));
        Assert.Contains("market://details?id=com.norvovex.lineandwater", Application.openedURLs);
        Assert.True(Loaded("Game"));

        var answers = new System.Collections.Generic.List<bool>();
        // The preference is true from the step above, so reading false after "No, thanks" shows
        // that a decline writes false. Every answer also reaches the callback, which collects it
        // in answers.
        foreach (var (label, stored) in new[] { ("No, thanks", false), ("Remind me later", false), ("OK", true) })
        {
            AppController.Instance.ShowRateUs(answers.Add);
            Do("popup " + label);
            Assert.Equal(stored, SecurePrefs.GetBool(AppController.RatePrefsKey));
        }
        Assert.Equal(new[] { false, false, true }, answers);
    }

    [Fact]
    public void InterstitialIsSuppressedForTheDelayAfterARewardedVideo()
    {
        // interstitial/min_level 1 allows interstitials from level 1, and both tutorials are
        // marked done so neither gets in the way.
        Boot(remoteVars: RemoteVars(("interstitial/min_level", 1)));
        SecurePrefs.SetBool(AppController.FreePrizeTutorialPrefsKey, true);
        SecurePrefs.SetBool(AppController.TutorialStarsPrefsKey, true);
        PlayLevel();
        Do("tap MainFlowView.NextLevel", "wait 1");
        Assert.Contains("[Ads] interstitial shown", Log);

        // The skip video starts the suppression delay, so moving on to level 3 brings no second
        // interstitial, and Assert.Single counts the matching log lines.
        Do("tap MainFlowView.SkipLevel", "wait 1");
        Assert.Single(Log.Split('\n'), l => l.StartsWith("[Ads] interstitial shown"));
        Assert.Equal(3, GameController.Instance.CurrentLevel);
    }
}
