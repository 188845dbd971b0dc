/*
 * Covers cosmetics: buying and equipping water tiles in the cosmetic screen, time-limited unlocks
 * and their expiry, cloud save and load, and the sound toggle in settings. Tiles are reached
 * through PlayerLoop.All and judged by the panel each one shows (equipped, unlocked, locked or
 * timer). Expiry follows the wall clock, so the limited tests either rewrite the stored start time
 * or really sleep.
 */
using System;
using System.IO;
using System.Linq;
using Five;
using Hcg;
using UnityEngine;
using Water;
using Xunit;

public class CosmeticTests : GameTest
{
    /// <summary>
    /// Single throws unless exactly one tile has the id.
    /// </summary>
    CosmeticWaterItem Tile(string id) => PlayerLoop.All<CosmeticWaterItem>().Single(t => t.id == id);

    [Fact]
    public void TileBuysAndEquipsItsWaterAndTheNextLevelUsesItsColour()
    {
        Boot();
        AppController.Instance.AddCoins(1500, "test");
        Do("tap AppController.OpenCosmetic", "wait 1");
        Assert.Equal(23, PlayerLoop.All<CosmeticWaterItem>().Count());
        Assert.True(Tile("water-01").panelEquipped.activeSelf);

        // water-02 costs 1000 of the 1500 coins, leaving 500. Buying also equips it, so water-01
        // drops back to unlocked.
        Do("tap CosmeticWaterItem[water-02].OnClick");
        Assert.Equal(500, AppController.Instance.Coins);
        Assert.True(Tile("water-02").panelEquipped.activeSelf);
        Assert.True(Tile("water-01").panelUnlocked.activeSelf);
        Assert.True(Tile("water-03").panelLocked.activeSelf);
        Assert.Contains("[Tracker] player.unlockCosmetic", Log);
        Assert.Contains("[Sound] soundUnlock", Log);

        // 500 coins cannot buy water-03, so the shop opens and the tile stays locked.
        Do("tap CosmeticWaterItem[water-03].OnClick", "wait 1");
        Assert.True(Loaded("Shop"));
        Assert.Equal(500, AppController.Instance.Coins);
        Assert.True(Tile("water-03").panelLocked.activeSelf);

        Do("key Escape", "wait 1", "tap MainController.Play", "wait 1");
        // The next level paints both the water material and Ice with the equipped water's colour.
        Assert.Equal(Cosmetics.GetWater("water-02").color, WaterCamera.Instance.waterMaterial.color);
        Assert.Equal(Cosmetics.GetWater("water-02").color, Ice.color);
    }

    [Fact]
    public void LimitedUnlockOwnsTheItemUntilItEndsThenTheDefaultIsUsed()
    {
        Boot();
        Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-02", 600);
        Cosmetics.UseItem(Cosmetics.Type.Glass, "glass-02");
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Glass, "glass-02"));
        Assert.Equal("glass-02", Cosmetics.GetUsedGlass().id);

        // Whole seconds from DateTime ticks, the unit this test writes to the limited start key.
        long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
        // After 599 of 600 seconds the item is still owned, and at exactly 600 it has expired, so
        // expiry comes when elapsed time reaches the duration.
        SecurePrefs.SetLong(Cosmetics.CosmeticLimitedStartKey(Cosmetics.Type.Glass, "glass-02"), now - 599);
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Glass, "glass-02"));
        SecurePrefs.SetLong(Cosmetics.CosmeticLimitedStartKey(Cosmetics.Type.Glass, "glass-02"), now - 600);
        Assert.False(Cosmetics.HasItem(Cosmetics.Type.Glass, "glass-02"));
        Assert.Equal(0, Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Glass, "glass-02"));
        // Once the item has expired, the used glass falls back to glass-01, and that default is
        // also written to the used key.
        Assert.Equal("glass-01", Cosmetics.GetUsedGlass().id);
        Assert.Equal("glass-01", SecurePrefs.GetString(Cosmetics.CosmeticUsedKey(Cosmetics.Type.Glass)));
    }

    [Fact]
    public void LimitedTileCountsDownThenRefreshesLocked()
    {
        Boot();
        Cosmetics.UnlockItem(Cosmetics.Type.Water, "water-04", 2);
        Do("tap AppController.OpenCosmetic", "wait 1");
        var tile = Tile("water-04");
        Assert.True(tile.panelTimer.activeSelf);
        Assert.True(tile.panelUnlocked.activeSelf);

        // A real sleep, because the two-second unlock runs on the clock and not on game time. The
        // short wait that follows lets the tile switch from timer to locked.
        System.Threading.Thread.Sleep(2100);
        Do("wait 0.1");
        Assert.False(tile.panelTimer.activeSelf);
        Assert.True(tile.panelLocked.activeSelf);
    }

    [Fact]
    public void CloudSaveRestoresTheSavedProgressButKeepsConsent()
    {
        // A path inside a new folder, so the first load finds no saved game.
        string cloud = Path.Combine(NewFolder(), "cloud");
        Boot(cloud: cloud);
        Do("tap AppController.LoadFromCloud");
        Assert.Contains("[Popup] Load: There is no saved game in the cloud.", Log);
        Do("popup OK");

        AppController.Instance.AddCoins(300, "test");
        Do("tap AppController.SaveToCloud");
        Assert.Contains("[Popup] Save: Your game was saved to the cloud.", Log);
        Do("popup OK");
        AppController.Instance.AddCoins(700, "test");
        // Coins and ad consent both change after saving. The load must bring back 300 coins but
        // keep consent true.
        SecurePrefs.SetBool("gdpr_ads", true);

        Do("tap AppController.LoadFromCloud", "popup OK", "wait 1");
        Assert.Equal(300, AppController.Instance.Coins);
        Assert.True(HcgController.Instance.AdsConsent);
        Assert.Equal("300", PanelCoins.Instance.text.text);
        // After loading, the home panel is shown and there is still only one AppController.
        Assert.True(MainController.Instance.panelHome.gameObject.activeSelf);
        Assert.Single(PlayerLoop.All<AppController>());
    }

    [Fact]
    public void CloudSaveWithoutACloudFolderShowsTheError()
    {
        // Without a cloud folder, saving fails with the error popup.
        Boot();
        Do("tap AppController.SaveToCloud");
        Assert.Contains("[Popup] Error: Your game could not be saved to the cloud.", Log);
    }

    [Fact]
    public void SettingsToggleSwitchesItsKnobsAndMutesSounds()
    {
        Boot();
        Do("tap AppController.OpenSettings", "wait 1");
        var toggle = Find<SettingsController>().toggleSound;
        Assert.True(toggle.knobOn.gameObject.activeSelf);
        // The fade panel stays transparent while settings are open and after they close.
        Assert.Equal(0f, PanelFade.Instance.canvasGroup.alpha);

        Do("tap ToggleSetting.OnClick");
        Assert.False(toggle.knobOn.gameObject.activeSelf);
        Assert.True(toggle.knobOff.gameObject.activeSelf);
        Assert.True(HcgController.Instance.IsSFXMuted);
        // With effects muted, clicking a button plays no sound.
        Do("tap AppController.OnButtonExClicked knobOff");
        Assert.DoesNotContain("[Sound] soundClick", Log);

        Do("key Escape");
        Assert.False(Loaded("Settings"));
        Assert.Equal(0f, PanelFade.Instance.canvasGroup.alpha);
        // The mute must survive a quit and a second boot on the same data.
        Do("quit");
        Boot(data);
        Do("tap AppController.OpenSettings", "wait 1");
        Assert.True(Find<SettingsController>().toggleSound.knobOff.gameObject.activeSelf);
    }
}
