/*
 * Shows the VIP reward screen. Start fills the perk texts from remote variables, shows the icon
 * for the current plan, appends how many days of rewards are waiting and shows the days until
 * renewal. It unloads the scene at once if the player isn't subscribing. Each frame Update
 * switches each claim label between a claim prompt and a countdown to the next redeem, and Escape
 * unloads the scene. The claim buttons redeem through AppController and either fly the items to
 * their counters or say nothing is ready; returning from pause reruns Start to refresh everything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using DG.Tweening;
using TMPro;

namespace Water
{
    public class SubscriptionController : Five.SceneSingleton<SubscriptionController>
    {
        public RectTransform content;
        public RectTransform panelWeeklyIcon;
        public RectTransform panelMonthlyIcon;
        public RectTransform panelAnnualIcon;
        public TextMeshProUGUI renewalText;
        public TextMeshProUGUI rewardCoinsText;
        public TextMeshProUGUI rewardHintsText;
        public TextMeshProUGUI rewardBonusCoinsText;
        public TextMeshProUGUI claimCoinsText;
        public Image claimCoinsIcon;
        public TextMeshProUGUI claimHintsText;
        public Image claimHintsIcon;
        public TextMeshProUGUI textRenewalDuration;

        void Start()
        {
            // A small pop on opening, which plays again whenever Start is rerun after a pause.
            content.transform.DOPunchScale(Vector3.one * 0.15f, 0.2f).SetEase(Ease.OutBack);

            // All plan icons and claim icons start hidden; the checks below and Update turn on the
            // right ones.
            panelWeeklyIcon.gameObject.SetActive(false);
            panelMonthlyIcon.gameObject.SetActive(false);
            panelAnnualIcon.gameObject.SetActive(false);
            claimCoinsIcon.gameObject.SetActive(false);
            claimHintsIcon.gameObject.SetActive(false);

            rewardCoinsText.text = Five.RemoteVars.Get<int>("happy_subscription", "daily_coins").ToString();
            rewardHintsText.text = Five.RemoteVars.Get<int>("happy_subscription", "daily_hints").ToString();
            rewardBonusCoinsText.text = Mathf.RoundToInt((Five.RemoteVars.Get<float>("happy_subscription", "coins_multiplier") - 1) * 100) + "%";

            // Matched by substring of the subscription id. An id containing "yearly" turns on
            // panelAnnualIcon.
            if (Five.Singleton<AppController>.Instance.SubscriptionId.Contains("weekly"))
                panelWeeklyIcon.gameObject.SetActive(true);
            if (Five.Singleton<AppController>.Instance.SubscriptionId.Contains("monthly"))
                panelMonthlyIcon.gameObject.SetActive(true);
            if (Five.Singleton<AppController>.Instance.SubscriptionId.Contains("yearly"))
                panelAnnualIcon.gameObject.SetActive(true);

            var redeemableCoins = Five.Singleton<AppController>.Instance.GetUnredeemedSubscriptionRewardCoins();
            // Integer division gives whole days of waiting rewards. With daily_coins 100, 300
            // unredeemed coins gives 3, shown as "100x3"; 150 gives 1 and adds no suffix, since
            // only values above 1 are appended.
            var redeemableMultiplier = redeemableCoins / Five.RemoteVars.Get<int>("happy_subscription", "daily_coins");
            if (redeemableMultiplier > 1)
                rewardCoinsText.text += "x" + redeemableMultiplier;

            var redeemableHints = Five.Singleton<AppController>.Instance.GetUnredeemedSubscriptionRewardHints();
            redeemableMultiplier = redeemableHints / Five.RemoteVars.Get<int>("happy_subscription", "daily_hints");
            if (redeemableMultiplier > 1)
                rewardHintsText.text += "x" + redeemableMultiplier;

            // Days left are shown only once the store is initialized; until then a loading text is
            // shown. The division truncates to whole days.
            if (Five.IAPManager.Instance.IsInitialized)
            {
                var days = Five.Singleton<AppController>.Instance.SubscriptionRemainingTime.Ticks / System.TimeSpan.TicksPerDay;
                renewalText.text = Five.Localization.GetText("vip_renewal", new Dictionary<string, string> { { "0", days.ToString() } }).ToUpper();
            }
            else
                renewalText.text = Five.Localization.GetText("vip_loading").ToUpper();

            // When no subscription is active, the screen closes as soon as it opens.
            if (!Five.Singleton<AppController>.Instance.IsSubscribing)
                Skip();
        }

        public void Skip()
        {
            SceneManager.UnloadSceneAsync("Subscription");
        }

        /// <summary>
        /// RedeemSubscriptionRewardCoins returns the number redeemed. A positive count flies the
        /// coins from the claim label to the coin panel; zero shows a not-ready popup instead.
        /// </summary>
        public void ClaimCoins()
        {
            var coins = Five.Singleton<AppController>.Instance.RedeemSubscriptionRewardCoins();
            if (coins > 0)
            {
                Five.Singleton<CurrencyEffectController>.Instance.SpawnCoins(coins, claimCoinsText.transform.position, PanelCoins.Instance);
            }
            else
            {
                var popup = new MNPopup(Five.Localization.GetText("vip"), Five.Localization.GetText("vip_not_ready"));
                popup.AddAction(Five.Localization.GetText("ok"), () => { });
                popup.Show();
            }
        }

        /// <summary>
        /// Works like ClaimCoins for hints, flying them to the hints panel.
        /// </summary>
        public void ClaimHints()
        {
            var hints = Five.Singleton<AppController>.Instance.RedeemSubscriptionRewardHints();
            if (hints > 0)
            {
                Five.Singleton<CurrencyEffectController>.Instance.SpawnHints(hints, claimHintsText.transform.position, PanelHints.Instance);
            }
            else
            {
                var popup = new MNPopup(Five.Localization.GetText("vip"), Five.Localization.GetText("vip_not_ready"));
                popup.AddAction(Five.Localization.GetText("ok"), () => { });
                popup.Show();
            }
        }

        void Update()
        {
            var redeemableCoins = Five.Singleton<AppController>.Instance.GetUnredeemedSubscriptionRewardCoins();
            var redeemableHints = Five.Singleton<AppController>.Instance.GetUnredeemedSubscriptionRewardHints();

            var remainingTimeText = string.Empty;
            // The countdown is built only when at least one reward has nothing to claim. Both
            // labels share the same SubscriptionNextRedeemDuration.
            if (redeemableCoins == 0 || redeemableHints == 0)
            {
                var text = new System.Text.StringBuilder();
                // Whole seconds, clamped to 0 so an overdue redeem shows 00:00:00 instead of a
                // negative time.
                var t = System.Convert.ToInt64(Mathf.Max(0, Five.Singleton<AppController>.Instance.SubscriptionNextRedeemDuration.Ticks / System.TimeSpan.TicksPerSecond));
                // Split into hh:mm:ss with zero padding: 3725 seconds gives 1, 2 and 5, shown as
                // 01:02:05. Hours are not capped, so 100 hours shows as 100.
                var hours = t / 3600;
                var minutes = (t % 3600) / 60;
                var seconds = t % 60;
                if (hours < 10)
                    text.Append("0");
                text.Append(hours);
                text.Append(":");
                if (minutes < 10)
                    text.Append("0");
                text.Append(minutes);
                text.Append(":");
                if (seconds < 10)
                    text.Append("0");
                text.Append(seconds);

                remainingTimeText = text.ToString();
            }

            // A positive balance shows the claim word and the icon; otherwise the label shows the
            // countdown with no icon.
            if (redeemableCoins > 0)
            {
                claimCoinsText.text = Five.Localization.GetText("claim").ToUpper();
                claimCoinsIcon.gameObject.SetActive(true);
            }
            else
            {
                claimCoinsText.text = remainingTimeText;
                claimCoinsIcon.gameObject.SetActive(false);
            }

            if (redeemableHints > 0)
            {
                claimHintsText.text = Five.Localization.GetText("claim").ToUpper();
                claimHintsIcon.gameObject.SetActive(true);
            }
            else
            {
                claimHintsText.text = remainingTimeText;
                claimHintsIcon.gameObject.SetActive(false);
            }

            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Skip();
            }
        }

        /// <summary>
        /// On resume Start runs again, so rewards and days that changed while paused are shown.
        /// Start resets rewardCoinsText from remote values before appending, so suffixes don't pile
        /// up. It can also unload the scene if the player is no longer subscribing.
        /// </summary>
        void OnApplicationPause(bool pause)
        {
            if (!pause)
                Start();
        }
    }
}
