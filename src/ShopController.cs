/*
 * Drives the shop scene. On load it picks the opening tab, fills the reward and VIP perk texts
 * from remote variables, and wires the three VIP items to purchase calls. Each frame it hides
 * bundle buttons already bought and records once when a watch-video button first lies within the
 * screen's height; Escape goes to Back, which unloads the scene behind a fade. Watching a rewarded
 * ad credits coins and shows a popup. A subscription attempt, or opening tab 2, refreshes the VIP
 * items: all are marked unsubscribed with their prices, then the active plan is marked subscribed
 * with its remaining days.
 */
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using DG.Tweening.Plugins;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using TMPro;

namespace Water
{
    public class ShopController : MonoBehaviour
    {
        /// <summary>
        /// Tab to open the next time a shop is created. It is read once in Awake and then reset to
        /// 0, so a request applies to one opening only.
        /// </summary>
        public static int currentTabIndex = 0;

        /// <summary>
        /// Set once a watch-video button has been found on screen, so the store-video-icon counter
        /// rises at most once per shop instance.
        /// </summary>
        bool isButtonWatchVideoVisible;

        public RectTransform panelCoins;
        public RectTransform[] buttonWatchVideo;
        public TextMeshProUGUI[] watchVideoRewardText;

        public Button buttonBundle1;
        public Button buttonBundleStarter;
        public Button buttonBundleSuper;
        public Button buttonBundleSnow;

        public TabGroup tabGroup;

        [Header("VIP")]
        public TextMeshProUGUI perkRewardCoinsText;
        public TextMeshProUGUI perkRewardHintsText;
        public TextMeshProUGUI perkBonusCoinsText;
        public ShopVIPItem vipWeekly;
        public ShopVIPItem vipMonthly;
        public ShopVIPItem vipYearly;
        public RectTransform panelTrial;
        public RectTransform panelAgreementiOS;
        public TextMeshProUGUI trialText;

        void Awake()
        {
            // Start hides the tab group when subscriptions are off, so a requested tab is dropped
            // in favor of tab 0. This check only happens once HcgController reports ready.
            if (Hcg.HcgController.IsReady)
            {
                if (!Five.Singleton<AppController>.Instance.IsSubscriptionEnabled)
                {
                    currentTabIndex = 0;
                }
            }

            // Done in Awake so the value is in place before TabGroup.Start opens activeTab.
            tabGroup.activeTab = currentTabIndex;
            currentTabIndex = 0;
        }

        void Start()
        {
            PanelFade.Hide(null);
            // Without subscriptions the whole tab bar is hidden, leaving the coin panel, whose top
            // offset is changed to match.
            if (!Five.Singleton<AppController>.Instance.IsSubscriptionEnabled)
            {
                tabGroup.gameObject.SetActive(false);
                panelCoins.offsetMax = new Vector2(0, -350);
            }

            // Every watch-video label shows the same remote rewarded_video amount, substituted for
            // placeholder "0" and upper-cased. This is the base amount, without the coin
            // multiplier that ShowRewardCoinsPopup applies.
            for (var i = 0; i < watchVideoRewardText.Length; i++)
                watchVideoRewardText[i].text = Five.Localization.GetText("plus_coins", new Dictionary<string, string> { { "0", Five.RemoteVars.Get<int>("ads", "rewarded_video").ToString() } }).ToUpper();

            vipWeekly.onClick.AddListener(SubscribeWeekly);
            vipMonthly.onClick.AddListener(SubscribeMonthly);
            vipYearly.onClick.AddListener(SubscribeYearly);

            perkRewardCoinsText.text = Five.RemoteVars.Get<int>("happy_subscription", "daily_coins").ToString();
            perkRewardHintsText.text = Five.RemoteVars.Get<int>("happy_subscription", "daily_hints").ToString();
            // The multiplier is shown as a bonus percentage: 1.25 gives (1.25 - 1) * 100 = 25,
            // shown as "25%".
            perkBonusCoinsText.text = Mathf.RoundToInt((Five.RemoteVars.Get<float>("happy_subscription", "coins_multiplier") - 1) * 100) + "%";

            panelTrial.gameObject.SetActive(false);

            // Calls Update once directly, so bundle hiding and the visibility check also run
            // during Start.
            Update();
        }

        public void Back()
        {
            // PanelFade.Show is given a callback that hides the fade again and unloads the Shop
            // scene.
            PanelFade.Show(() =>
            {
                PanelFade.Hide();
                SceneManager.UnloadSceneAsync("Shop");
            });
        }

        void Update()
        {
            // Polled every frame, so a bundle bought while the shop is open disappears on the next
            // frame. The activeSelf check skips buttons already hidden.
            if (buttonBundle1.gameObject.activeSelf && Five.Singleton<AppController>.Instance.HasBoughtBundle1)
            {
                buttonBundle1.gameObject.SetActive(false);
            }

            if (buttonBundleStarter.gameObject.activeSelf && Five.Singleton<AppController>.Instance.HasBoughtBundleStarter)
            {
                buttonBundleStarter.gameObject.SetActive(false);
            }

            if (buttonBundleSuper.gameObject.activeSelf && Five.Singleton<AppController>.Instance.HasBoughtBundleSuper)
            {
                buttonBundleSuper.gameObject.SetActive(false);
            }


            if (buttonBundleSnow.gameObject.activeSelf && Five.Singleton<AppController>.Instance.HasBoughtBundleSnow)
            {
                buttonBundleSnow.gameObject.SetActive(false);
            }

            if (!isButtonWatchVideoVisible)
            {
                // One corner array is reused for every button. A button counts as visible unless
                // its whole vertical span lies below 0 or above Screen.height, so a partly shown
                // button counts: minY -20 and maxY 80 is visible.
                var worldCorners = new Vector3[4];
                for (var i = 0; i < buttonWatchVideo.Length; i++)
                {
                    buttonWatchVideo[i].GetWorldCorners(worldCorners);

                    var maxY = Mathf.Max(worldCorners[0].y, worldCorners[1].y, worldCorners[2].y, worldCorners[3].y);
                    var minY = Mathf.Min(worldCorners[0].y, worldCorners[1].y, worldCorners[2].y, worldCorners[3].y);
                    if (maxY < 0 || minY > Screen.height)
                    {
                        continue;
                    }

                    // Only the first visible button matters; the flag stops this check on later
                    // frames.
                    isButtonWatchVideoVisible = true;
                    Five.SecurePrefs.AddLong("tracker_store_video_icon", 1);
                    break;
                }
            }

            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Back();
            }
        }

        public void WatchVideo()
        {
            // The tap is counted here, before ShowRewardedAd runs. The watch itself is counted
            // separately in ShowRewardCoinsPopup.
            Five.SecurePrefs.AddLong("tracker_store_video_push", 1);
            Five.Singleton<AppController>.Instance.ShowRewardedAd(ShowRewardCoinsPopup, "store");
        }

        static void ShowRewardCoinsPopup()
        {
            // The base reward times the player's coin multiplier, rounded: 50 with a multiplier of
            // 1.5 gives 75.
            var reward = Mathf.RoundToInt(Five.RemoteVars.Get<int>("ads", "rewarded_video") * Five.Singleton<AppController>.Instance.CoinMultiplier);
            Five.Singleton<AppController>.Instance.AddCoins(reward, "watch_video");
            // Coins are credited before the popup appears. The Ok action only plays the coin
            // effect from the pointer position.
            PanelCoins.Instance.valueToBeAdded = reward;

            var popup = new MNPopup(Five.Localization.GetText("reward"), Five.Localization.GetText("reward_watch_video", new Dictionary<string, string> { { "0", reward.ToString() } }));
            popup.AddAction(Five.Localization.GetText("Ok"), () =>
            {
                Five.Singleton<CurrencyEffectController>.Instance.SpawnCoins(reward, Input.mousePosition, PanelCoins.Instance);
            });
            popup.Show();
            Five.SecurePrefs.AddLong("tracker_store_video_watch", 1);
            Five.Singleton<Hcg.HcgController>.Instance.SaveProgress();
        }

        public void Subscribe(string id)
        {
            // UpdateSubscriptionUI runs for every purchase result, so prices and the active plan
            // are redrawn whatever the outcome. The thank-you popup appears only on Success.
            Five.IAPManager.Instance.Purchase(id, result =>
            {
                UpdateSubscriptionUI();
                if (result == Five.IAPManager.PurchaseResult.Success)
                {
                    var popup = new MNPopup(Five.Localization.GetText("vip"), Five.Localization.GetText("thank_you_iap"));
                    popup.AddAction(Five.Localization.GetText("ok"), () => { });
                    popup.Show();
                }
            });
        }

        public void SubscribeWeekly()
        {
            Subscribe(AppController.IapId("subscription.happy.weekly"));
        }

        public void SubscribeMonthly()
        {
            Subscribe(AppController.IapId("subscription.happy.monthly"));
        }

        public void SubscribeYearly()
        {
            Subscribe(AppController.IapId("subscription.happy.yearly"));
        }

        /// <summary>
        /// Order matters here. All three items are first reset to their price, then only the item
        /// whose id equals SubscriptionId is switched to show the remaining days. With no matching
        /// id, all three stay priced.
        /// </summary>
        void UpdateSubscriptionUI()
        {
            // prices
            vipWeekly.MarkUnsubscribed(Five.IAPManager.Instance.GetProductCompletePrice(AppController.IapId("subscription.happy.weekly")));
            vipMonthly.MarkUnsubscribed(Five.IAPManager.Instance.GetProductCompletePrice(AppController.IapId("subscription.happy.monthly")));
            vipYearly.MarkUnsubscribed(Five.IAPManager.Instance.GetProductCompletePrice(AppController.IapId("subscription.happy.yearly")));

            // Integer division rounds down to whole days; 36 hours shows "1 Days".
            var duration = Five.Singleton<AppController>.Instance.SubscriptionRemainingTime.Ticks / System.TimeSpan.TicksPerDay + " Days";

            if (Five.Singleton<AppController>.Instance.SubscriptionId == AppController.IapId("subscription.happy.weekly"))
                vipWeekly.MarkSubscribed(duration);
            if (Five.Singleton<AppController>.Instance.SubscriptionId == AppController.IapId("subscription.happy.monthly"))
                vipMonthly.MarkSubscribed(duration);
            if (Five.Singleton<AppController>.Instance.SubscriptionId == AppController.IapId("subscription.happy.yearly"))
                vipYearly.MarkSubscribed(duration);

            // The trial text is filled with the weekly plan's price.
            trialText.text = Five.Localization.GetText("vip_trial_text", new Dictionary<string, string> { { "0", Five.IAPManager.Instance.GetProductCompletePrice(AppController.IapId("subscription.happy.weekly")) } });
        }

        public void OnTabChanged(int index)
        {
            // Tab 2 gets a fresh subscription status from AppController before the VIP items are
            // redrawn. Other tabs change nothing here.
            if (index == 2)
            {
                Five.Singleton<AppController>.Instance.UpdateSubscription(false);
                UpdateSubscriptionUI();
            }
        }

        public void OpenTOS()
        {
            Application.OpenURL("https://publisher.example/terms/");
        }

        public void OpenPrivacyPolicy()
        {
            Application.OpenURL("https://publisher.example/privacy/");
        }
    }
}
