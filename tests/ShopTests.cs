/*
 * Exercises the shop and purchase flows: the rewarded video, coin packs, bundles, cosmetic
 * bundles, the agreement link, the not-enough-coins popup and the cosmetic promo. Each test boots
 * the game, marks a product as paid through IAPManager.Pay, and then buys it either by tapping its
 * shop item or by calling Purchase directly. Buying without a prior Pay is expected to fail and
 * grant nothing. Results are read from coin and hint balances, secure prefs, equipped cosmetics,
 * the log and which scenes are loaded.
 */
using System;
using System.Linq;
using Five;
using Hcg;
using Hcg.UI;
using UnityEngine;
using Water;
using Xunit;

public class ShopTests : GameTest
{
    /// <summary>
    /// Turns a short product name into the full store id used by both Pay and Purchase.
    /// </summary>
    static string Id(string shortId) => AppController.IapId(shortId);

    void OpenShop()
    {
        // The one-second wait lets the Shop scene finish loading before the test reads it.
        Do("tap AppController.OpenShop", "wait 1");
    }

    [Fact]
    public void ShopVideoCreditsCoinsThatReachThePanelWhenTheEffectArrives()
    {
        Boot();
        OpenShop();
        Assert.True(Loaded("Shop"));
        // Opening the store and showing its video icon each record a count of 1.
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkOpenStore));
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkStoreVideoIcon));

        Do("tap ShopController.WatchVideo");
        // The balance is credited as soon as the video is watched, but the coin panel keeps
        // showing 0 until the popup closes and the coin effect arrives.
        Assert.Equal(100, AppController.Instance.Coins);
        Assert.Contains("[Popup] Reward: You got 100 coins!", Log);
        Do("wait 1");
        Assert.Equal("0", PanelCoins.Instance.text.text);

        // After the popup closes, the panel is still 0 at 0.3 seconds and reads 100 by 0.8
        // seconds.
        Do("popup Ok", "wait 0.3");
        Assert.Equal("0", PanelCoins.Instance.text.text);
        Do("wait 0.5");
        Assert.Equal("100", PanelCoins.Instance.text.text);

        Do("key Escape", "wait 1");
        Assert.False(Loaded("Shop"));
    }

    [Fact]
    public void CoinPackGrantsItsCoinsOncePerPaidReceiptAndNothingUnpaid()
    {
        Boot();
        OpenShop();
        // The pack has not been paid yet, so the purchase fails with "not paid" and the balance
        // stays 0.
        Do("tap IAPItem[coins.2].OnClick");
        Assert.Equal(0, AppController.Instance.Coins);
        Assert.Contains("failed: not paid", Log);

        IAPManager.Instance.Pay(Id("coins.2"), DateTime.UtcNow);
        // Two taps on one paid receipt must still credit the pack only once. The coins total and
        // the IAP coin counter both end at 10000, while the tracker line logs iapCoin=5000.
        Do("tap IAPItem[coins.2].OnClick", "tap IAPItem[coins.2].OnClick");
        Assert.Equal(10000, AppController.Instance.Coins);
        Assert.Equal(10000, SecurePrefs.GetLong(AppController.TkCoinFromIAP));
        Assert.Contains("[Tracker] player.iap {level=1, currentTotalStar=0, iapID=" + Id("coins.2") + ", iapCoin=5000, iapHint=0}", Log);
    }

    [Fact]
    public void BundleOneGrantsCoinsAndHintsOnceAndRemovesAds()
    {
        Boot();
        OpenShop();
        IAPManager.Instance.Pay(Id("bundle.1"), DateTime.UtcNow);
        Do("tap IAPItem[bundle.1].OnClick", "wait 0.1");
        // A second direct Purchase on the receipt that is already used must leave the coin and
        // hint totals at their single-grant values.
        IAPManager.Instance.Purchase(Id("bundle.1"), null);

        Assert.Equal(3000, AppController.Instance.Coins);
        Assert.Equal(10, AppController.Instance.Hints);
        Assert.True(HcgController.Instance.HasRemoveAds);
        // Remove-ads hides the shop's bundle button and removes the separate remove-ads button.
        Assert.False(Find<ShopController>().buttonBundle1.gameObject.activeSelf);
        Assert.Null(Find<ButtonRemoveAds>());
    }

    [Fact]
    public void CosmeticBundleUnlocksAndEquipsItsWaterGlassAndPencil()
    {
        Boot();
        IAPManager.Instance.Pay(Id(AppController.IAPBundleDracula), DateTime.UtcNow);
        // The bundle is paid and bought without opening the shop; the checks then read the
        // equipped items and the main screen's water color and pencil sprite.
        IAPManager.Instance.Purchase(Id(AppController.IAPBundleDracula), null);

        Assert.Equal("water-dracula", Cosmetics.GetUsedWater().id);
        Assert.Equal("glass-dracula", Cosmetics.GetUsedGlass().id);
        Assert.Equal("pencil-dracula", Cosmetics.GetUsedPencil().id);
        Assert.Equal(Cosmetics.GetWater("water-dracula").color, MainController.Instance.waterImage.color);
        Assert.Equal("pencil-11", MainController.Instance.pencilImage.sprite.name);
    }

    [Fact]
    public void StarterBundleGivesItsGlassOnceAndAllBundlesOpenTheShopOnTheCoinsTab()
    {
        Boot();
        foreach (var bundle in new[] { "bundle.1", AppController.IAPBundleStarter, AppController.IAPBundleSuper, AppController.IAPBundleSnow })
        {
            IAPManager.Instance.Pay(Id(bundle), DateTime.UtcNow);
            IAPManager.Instance.Purchase(Id(bundle), null);
        }
        // This repeats the starter purchase, and the sum below shows it adds nothing.
        IAPManager.Instance.Purchase(Id(AppController.IAPBundleStarter), null);

        // 1000, 12500, 1000 and 3000 coins, and 5, 15 and 10 hints, add up to one grant per
        // bundle.
        Assert.Equal(1000 + 12500 + 1000 + 3000, AppController.Instance.Coins);
        Assert.Equal(5 + 15 + 10, AppController.Instance.Hints);
        Assert.Equal("glass-bear01", Cosmetics.GetUsedGlass().id);
        Assert.True(Cosmetics.HasItem(Cosmetics.Type.Glass, "glass-giraffe01"));
        Assert.True(AppController.Instance.HasBoughtAllBundles);

        OpenShop();
        // Once every bundle is owned the shop opens on tab 0. With a subscription available it
        // opens on tab 1, while the static currentTabIndex still reads 0.
        Assert.Equal(0, Find<ShopController>().tabGroup.activeTab);
        Do("key Escape", "wait 1");
        SecurePrefs.SetBool(AppController.SubscriptionAvailablePrefsKey, true);
        OpenShop();
        Assert.Equal(1, Find<ShopController>().tabGroup.activeTab);
        Assert.Equal(0, ShopController.currentTabIndex);
    }

    [Fact]
    public void LinkInTheAgreementTextOpensItsUrl()
    {
        Boot();
        OpenShop();
        Find<ShopController>().tabGroup.OpenTab(2);
        var link = Find<TextMeshProLink>();
        // Two taps are made along the link's row, 108 and 216 units right of a point 50 left of
        // its position. Only one URL is expected, so just one of the taps lands on a link.
        var corner = link.transform.position - new Vector3(50, 0);
        Do("tap TextMeshProLink.OnPointerClick " + (corner.x + 18 * 12) + "," + corner.y);
        Do("tap TextMeshProLink.OnPointerClick " + (corner.x + 18 * 6) + "," + corner.y);
        Assert.Equal(new[] { "https://publisher.example/privacy/" }, Application.openedURLs);
    }

    [Fact]
    public void NotEnoughCoinsCallsBackWhenItCloses()
    {
        Boot();
        bool called = false;
        // The callback must not run while the popup is open; it runs only after Escape closes it.
        AppController.Instance.ShowNotEnoughCoins(() => called = true);
        Do("wait 0.1");
        Assert.False(called);
        Do("key Escape", "wait 0.1");
        Assert.True(called);
        Assert.False(Loaded("NotEnoughCoins"));
    }

    [Fact]
    public void CosmeticPromoBuysItsBundleThroughTheStore()
    {
        Boot();
        string iapId = Id(AppController.IAPBundleSanta);
        AppController.Instance.OpenCosmeticPromo(Cosmetics.GetWater("water-santa"), "santa", iapId);
        Do("wait 0.1");
        Assert.Equal("Santa Pack", Find<CosmeticPromoController>().titleText.text);
        // An unpaid buy leaves the promo open. After Pay, the same tap closes it and equips the
        // bundle's water.
        Do("tap CosmeticPromoController.Buy", "wait 0.1");
        Assert.True(Loaded("CosmeticPromo"));

        IAPManager.Instance.Pay(iapId, DateTime.UtcNow);
        Do("tap CosmeticPromoController.Buy", "wait 0.1");
        Assert.False(Loaded("CosmeticPromo"));
        Assert.Equal("water-santa", Cosmetics.GetUsedWater().id);
    }
}
