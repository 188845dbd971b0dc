/*
 * Runs subscription tests against a local SubscriptionServer whose clock each test can move,
 * covering daily reward claims, coin multipliers, expiry, reminder notifications and fetch
 * retries. The constructor starts the server on a free loopback port and keeps its address, which
 * tests pass to Boot; Dispose stops it before the base cleanup. Pause and resume steps make the
 * game fetch subscription info again, so changes to serverNow or to payments take effect after
 * that round trip. Fetch attempts are counted from the web log.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Five;
using Hcg;
using UTNotifications;
using Water;
using Xunit;

public class SubscriptionTests : GameTest
{
    /// <summary>
    /// The server reads this field through a lambda on every request, so moving it forward moves
    /// the server's day.
    /// </summary>
    DateTime serverNow = DateTime.UtcNow;
    SubscriptionServer server;
    string address;

    public SubscriptionTests()
    {
        // Binding to port 0 gets a free port from the OS. The probe is stopped so the server can
        // bind that port right after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new SubscriptionServer(port, () => serverNow);
        server.Start();
        address = "http://127.0.0.1:" + port;
    }

    public override void Dispose()
    {
        server.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Counts logged GET lines to the subscription URL, one for each fetch attempt.
    /// </summary>
    int Fetches => Log.Split('\n').Count(l => l.StartsWith("[WWW] GET " + AppController.IAPSubscriptionServerURL));

    void Subscribe()
    {
        IAPManager.Instance.Pay(AppController.IapId(AppController.IAPSubscriptionWeekly), DateTime.UtcNow);
        // Pays the weekly plan, opens the shop's VIP tab, buys the plan and confirms the popup.
        Do("tap AppController.OpenShop", "wait 1", "tap TabGroup.OpenTab 2", "tap ShopVIPItem[vipWeekly].OnClick", "popup OK", "wait 0.5");
    }

    [Fact]
    public void SubscriberClaimsTheDailyRewardOncePerServerDay()
    {
        Boot(subscriptionServer: address);
        Subscribe();
        Assert.True(AppController.Instance.IsSubscribing);
        Assert.True(HcgController.Instance.HasRemoveAds);

        Do("key Escape", "wait 1", "tap MainController.OpenSubscription", "wait 0.1");
        var screen = Find<SubscriptionController>();
        Assert.True(screen.panelWeeklyIcon.gameObject.activeSelf);
        Assert.Equal("CLAIM", screen.claimCoinsText.text);
        // One claim each gives 150 coins and 2 hints. A second coin claim on the same day shows
        // the not-ready popup, and the button then shows an hh:mm:ss countdown.
        Do("tap SubscriptionController.ClaimCoins", "tap SubscriptionController.ClaimHints", "wait 1");
        Assert.Equal(150, AppController.Instance.Coins);
        Assert.Equal(2, AppController.Instance.Hints);
        Do("tap SubscriptionController.ClaimCoins");
        Assert.Contains("[Popup] VIP: Your next reward is not ready yet.", Log);
        Assert.Equal(150, AppController.Instance.Coins);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", screen.claimCoinsText.text);

        // Before the server day changes, a refetch reports nothing left to redeem; one day later
        // the 150 coins and 2 hints are open again.
        Do("popup OK", "pause", "resume", "wait 0.5");
        Assert.Equal(0, AppController.Instance.GetUnredeemedSubscriptionRewardCoins());
        serverNow = serverNow.AddDays(1);
        Do("pause", "resume", "wait 0.5");
        Assert.Equal(150, AppController.Instance.GetUnredeemedSubscriptionRewardCoins());
        Assert.Equal(2, AppController.Instance.GetUnredeemedSubscriptionRewardHints());
    }

    [Fact]
    public void SubscriptionMultipliesWheelAndVideoCoinsAndMarksOnlyItsPlan()
    {
        Boot(subscriptionServer: address);
        IAPManager.Instance.SetPrice(AppController.IapId(AppController.IAPSubscriptionMonthly), "$9.99");
        // Pay is called here with a third argument of true, and HasSubscribedTrial is asserted
        // after subscribing.
        IAPManager.Instance.Pay(AppController.IapId(AppController.IAPSubscriptionWeekly), DateTime.UtcNow, true);
        Subscribe();
        Assert.True(AppController.Instance.HasSubscribedTrial);
        Do("tap TabGroup.OpenTab 2");
        var shop = Find<ShopController>();
        Assert.True(shop.vipWeekly.check.gameObject.activeSelf);
        Assert.False(shop.vipMonthly.check.gameObject.activeSelf);
        Assert.False(shop.vipYearly.check.gameObject.activeSelf);
        // Only the weekly plan shows its check and a remaining time of 6 days. The monthly price
        // shows the value set with SetPrice.
        Assert.Equal("6 Days", shop.vipWeekly.timerText.text);
        Assert.Equal("$9.99", shop.vipMonthly.priceText.text);

        Do("tap ShopController.WatchVideo", "popup Ok");
        // The same video gives 100 coins in the shop tests, so 130 here reflects the subscription
        // multiplier; the wheel spin then adds 65.
        Assert.Equal(130, AppController.Instance.Coins);
        Do("key Escape", "wait 1");
        AppController.Instance.NewGacha();
        Do("wait 0.1", "tap GachaController.Spin", "wait 8");
        Assert.Equal(130 + 65, AppController.Instance.Coins);
    }

    [Fact]
    public void ExpiredPlanGrantsNothingAndKeepsTheAds()
    {
        Boot(subscriptionServer: address);
        // A weekly plan paid 8 days ago has expired by the time of the fetch, so no ID, rewards,
        // remove-ads or multiplier remain.
        IAPManager.Instance.Pay(AppController.IapId(AppController.IAPSubscriptionWeekly), DateTime.UtcNow.AddDays(-8));
        Do("pause", "resume", "wait 0.5");

        Assert.False(AppController.Instance.IsSubscribing);
        Assert.Equal(string.Empty, AppController.Instance.SubscriptionId);
        Assert.Equal(0, AppController.Instance.GetUnredeemedSubscriptionRewardCoins());
        Assert.False(HcgController.Instance.HasRemoveAds);
        Assert.Equal(1f, AppController.Instance.CoinMultiplier);
    }

    [Fact]
    public void PauseSchedulesAReminderOnlyForASubscriberAndResumeCancelsIt()
    {
        Boot(subscriptionServer: address);
        Do("pause");
        // With no subscription, pausing schedules no notification.
        Assert.Empty(Manager.Instance.scheduled);

        Subscribe();
        Do("pause");
        // For a subscriber, pause schedules exactly one reminder, and resume clears it.
        Assert.Single(Manager.Instance.scheduled);
        Assert.Contains("Claim your VIP daily bonus now!", Manager.Instance.scheduled[0]);
        Do("resume");
        Assert.Empty(Manager.Instance.scheduled);
    }

    [Fact]
    public void WithoutAServerTheStateIsErrorAndTheFetchIsRetriedAMinuteLater()
    {
        Boot();
        // With no server address the fetch fails, the state is Error, and no new fetch happens
        // within two seconds.
        Assert.Equal(AppController.SubscriptionInfoState.Error, AppController.Instance.CurrentSubscriptionInfoState);
        int fetches = Fetches;
        Do("wait 2");
        Assert.Equal(fetches, Fetches);

        // The private retry timestamp is moved 61 seconds back, so the next update passes the
        // one-minute gap and fetches once more.
        var retried = typeof(AppController).GetField("updateSubscriptionLastRetried", BindingFlags.NonPublic | BindingFlags.Instance);
        retried.SetValue(AppController.Instance, DateTime.UtcNow.AddSeconds(-61).Ticks);
        Do("wait 0.5");
        Assert.Equal(fetches + 1, Fetches);
        Assert.Equal(AppController.SubscriptionInfoState.Error, AppController.Instance.CurrentSubscriptionInfoState);

        // While the state is Error, the subscription screen does not open.
        Do("tap MainController.OpenSubscription", "wait 0.1");
        Assert.False(Loaded("Subscription"));
    }
}
