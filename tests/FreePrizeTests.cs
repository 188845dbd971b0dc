/*
 * Checks how the free prize offered after a level is chosen and paid out. AppController keeps a
 * comma-separated cycle of prize type numbers and an index in SecurePrefs. In the default mode,
 * each GetCurrentFreePrizeType call returns the entry at the index and moves the index on,
 * wrapping at the end. A cosmetic prize is an item the player does not own, shown on the result
 * screen with its price, and its video lends the item for a day.
 */
using System.Linq;
using Five;
using Water;
using Water.Flows.Views;
using Xunit;

public class FreePrizeTests : GameTest
{
    MainFlowView View => Find<MainFlowView>();

    void PlayWithCycle(string cycle)
    {
        // Both tutorials are marked done so neither replaces the prize offer, and the cycle is
        // fixed before the level is played.
        SecurePrefs.SetBool(AppController.FreePrizeTutorialPrefsKey, true);
        SecurePrefs.SetBool(AppController.TutorialStarsPrefsKey, true);
        SecurePrefs.SetString(AppController.FreePrizeCyclePrefsKey, cycle);
        PlayLevel();
    }

    [Fact]
    public void CycleIsFollowedAndWrapsAndModeOnePicksAnyType()
    {
        Boot();
        // With 1,x,3 the calls give GachaBall, then Gacha for the unreadable x, then
        // CosmeticGlass, then wrap back to GachaBall.
        SecurePrefs.SetString(AppController.FreePrizeCyclePrefsKey, "1,x,3");
        var app = AppController.Instance;
        Assert.Equal(AppController.FreePrizeType.GachaBall, app.GetCurrentFreePrizeType());
        Assert.Equal(AppController.FreePrizeType.Gacha, app.GetCurrentFreePrizeType());
        Assert.Equal(AppController.FreePrizeType.CosmeticGlass, app.GetCurrentFreePrizeType());
        Assert.Equal(AppController.FreePrizeType.GachaBall, app.GetCurrentFreePrizeType());

        // With no cycle stored, the next call builds one of 18 entries (twelve 0s, three 1s, and
        // one each of 2, 3 and 4) and returns its entry at index 0.
        SecurePrefs.DeleteKey(AppController.FreePrizeCyclePrefsKey);
        SecurePrefs.SetInt(AppController.FreePrizeCycleIndexPrefsKey, 0);
        var first = app.GetCurrentFreePrizeType();
        string cycle = SecurePrefs.GetString(AppController.FreePrizeCyclePrefsKey);
        Assert.Equal(new[] { "0", "1", "2", "3", "4" }.Select(t => cycle.Split(',').Count(c => c == t)), new[] { 12, 3, 1, 1, 1 });
        Assert.Equal(first, (AppController.FreePrizeType)int.Parse(cycle.Split(',')[0]));

        Do("quit");
        // The single call above moved the index from 0 to 1 and saved it. With free_prize_mode 1,
        // twenty more calls leave it at 1.
        Boot(data, RemoteVars(("ads/free_prize_mode", 1)));
        Assert.Equal(1, SecurePrefs.GetInt(AppController.FreePrizeCycleIndexPrefsKey));
        for (int i = 0; i < 20; i++) AppController.Instance.GetCurrentFreePrizeType();
        Assert.Equal(1, SecurePrefs.GetInt(AppController.FreePrizeCycleIndexPrefsKey));
    }

    [Fact]
    public void AnOldUserGetsACosmeticThenABallThenTheCycle()
    {
        Boot();
        // With no player class and level 4 chosen, the reboot first gives a cosmetic (a type from
        // CosmeticWater up), then a ball, and only then the cycle's 0, the wheel.
        SecurePrefs.DeleteKey(AppController.PlayerClassPrefsKey);
        AppController.Instance.ChooseLevel(4);
        SecurePrefs.SetString(AppController.FreePrizeCyclePrefsKey, "0");
        Do("quit");
        Boot(data);

        var app = AppController.Instance;
        Assert.True(app.GetCurrentFreePrizeType() >= AppController.FreePrizeType.CosmeticWater);
        Assert.Equal(AppController.FreePrizeType.GachaBall, app.GetCurrentFreePrizeType());
        Assert.Equal(AppController.FreePrizeType.Gacha, app.GetCurrentFreePrizeType());
    }

    [Fact]
    public void WaterPrizeIsAnUnownedPricedUnlimitedWaterAndItsVideoLendsIt()
    {
        Boot();
        // Every water except water-05 is owned, so water-05 is the only candidate, and its button
        // shows that water's colour and a price of 1000.
        foreach (var water in Cosmetics.allWaters.Where(w => w.id != "water-05")) Cosmetics.UnlockItem(Cosmetics.Type.Water, water.id);
        PlayWithCycle("2");

        Assert.True(View.buttonFreeWater.gameObject.activeSelf);
        Assert.Equal(Cosmetics.GetWater("water-05").color, View.buttonFreeWaterImage.color);
        Assert.Equal("1000", View.buttonFreeWaterPriceText.text);

        Do("tap MainFlowView.FreeCosmetic");
        // The video lends water-05 and equips it. The remaining time is 86400 seconds, or 86399 if
        // a second ticks over.
        Assert.Contains("[Popup] Reward: You can use this water for 24 hours!", Log);
        Assert.False(View.buttonFreeWater.gameObject.activeSelf);
        Assert.Equal("water-05", Cosmetics.GetUsedWater().id);
        Assert.InRange(Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Water, "water-05"), 86399, 86400);
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkWaterPrizeWatch));
    }

    [Fact]
    public void GlassPrizeSkipsCheapAndLimitedGlasses()
    {
        Boot();
        // With glasses 02 to 06 owned, the offer must be glass_color-08, with its face and a price
        // of 2000.
        foreach (var id in new[] { "glass-02", "glass-03", "glass-04", "glass-05", "glass-06" }) Cosmetics.UnlockItem(Cosmetics.Type.Glass, id);
        PlayWithCycle("3");

        Assert.True(View.buttonFreeGlass.gameObject.activeSelf);
        Assert.Equal("2000", View.buttonFreeGlassPriceText.text);
        Assert.Equal("glass_color-08", View.buttonFreeGlassImage.sprite.name);
        Assert.Equal("emotions_unicorn-02", View.buttonFreeGlassFace.sprite.name);
    }

    [Fact]
    public void ARunningLimitedWaterTakesWaterOutOfTheCandidates()
    {
        Boot();
        // A water that is still lent keeps water out of the prize choice, so a glass or a pencil
        // is offered instead.
        Cosmetics.UnlockItem(Cosmetics.Type.Water, "water-03", 600);
        PlayWithCycle("2");

        Assert.False(View.buttonFreeWater.gameObject.activeSelf);
        Assert.True(View.buttonFreeGlass.gameObject.activeSelf || View.buttonFreePencil.gameObject.activeSelf);
    }

    [Fact]
    public void WheelAndBallButtonsPlayAVideoThenOpenTheirScreens()
    {
        Boot();
        // Cycle 0,1 offers the wheel after this level and the ball after the next one.
        PlayWithCycle("0,1");
        Assert.True(View.buttonGacha.gameObject.activeSelf);
        Do("tap MainFlowView.FreeGacha", "wait 0.1");
        Assert.True(Loaded("Gacha"));
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkSpinWheelWatch));

        Do("tap MainFlowView.NextLevel", "wait 1");
        // fromHome is false because NextLevel has already opened the Game scene.
        PlayLevel(fromHome: false);
        Assert.True(View.buttonGachaBall.gameObject.activeSelf);
        Do("tap MainFlowView.FreeGachaBall", "wait 0.1");
        Assert.True(Loaded("GachaBall"));
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkGachaWatch));
    }
}
