/*
 * Acts as the app-wide hub for player progress, currency, purchase grants, subscription status, ad
 * pacing, free-prize rotation and scene navigation. Persistent values live in SecurePrefs under
 * the keys declared here, and tunables come from RemoteVars, whose defaults are registered in
 * OnSecurePrefsInitialized. Validated purchases arrive in OnReceiptValidated, which grants coins,
 * hints or cosmetics and then saves progress. Subscription status flows from a server fetch in
 * UpdateSubscriptionCoroutine into UpdateSubscriptionReward, which reads store receipts, queues
 * daily rewards and switches ads; Update and the pause handler keep it fresh. Level stars, chapter
 * unlocking and tracker payloads all derive from pref keys built by GetLevelPrefsKey.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DG.Tweening;
using Facebook.Unity;
using Five;
using Hcg;
using UnityEngine;
using UnityEngine.EventSystems;
using Water;
using Water.Flows;
using Water.Flows.Views;
using Water.Items;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;

namespace Water
{
    /// <summary>
    /// The single instance is reached through AppController.Instance. Most state lives in
    /// SecurePrefs rather than in fields, so the fields here are mainly session caches of
    /// subscription status and pacing timers.
    /// </summary>
    public class AppController : Singleton<AppController>
    {
        public struct SubscriptionReward
        {
            public long coins;
            public long hints;
        }

        /// <summary>
        /// Filled from the server response by JsonUtility, which matches by field name, so d and r
        /// must keep these names to be read. d is compared with the stored redeem day to queue a
        /// daily reward, and r is turned into seconds until the next redeem.
        /// </summary>
        public struct SubscriptionInfoData
        {
            public long d;
            public long r;
        }

        /// <summary>
        /// Fetch state for subscription info. Update is the first member, so it is also the default
        /// value: until a fetch completes, the Update loop takes neither its Ready branch nor its
        /// Error branch, and nothing is retried.
        /// </summary>
        public enum SubscriptionInfoState
        {
            Update,
            Error,
            Ready,
        }

        /// <summary>
        /// Stored by integer value in the comma-separated cycle string, with Gacha at 0 through
        /// CosmeticPen at 4. Reordering the members changes how saved cycles are read back, and any
        /// unparseable entry reads back as Gacha.
        /// </summary>
        public enum FreePrizeType
        {
            Gacha,
            GachaBall,
            CosmeticWater,
            CosmeticGlass,
            CosmeticPen,
        }

        /// <summary>
        /// These paths are relative to a Resources folder and joined with Path.Combine. Levels sit
        /// under Levels/&lt;class&gt;/, with a count asset and assets named level_&lt;n&gt;.
        /// </summary>
        public const string ResourcesLevelsPath = "Levels/";
        public const string ResourcesViewsPath = "Views/";
        public const string ResourcesItemsPath = "Items/";
        public const string ResourcesItemsChallengesPath = "Items/Challenges/";
        public const string ResourcesCosmeticsGlassPath = "Cosmetics/Glasses/";
        public const string ResourcesCosmeticsFacePath = "Cosmetics/Faces/";
        public const string ResourcesCosmeticsPencilPath = "Cosmetics/Pencils/";
        /// <summary>
        /// This path is concatenated directly rather than combined, so the trailing slash is
        /// required.
        /// </summary>
        public const string ThumbnailPath = "Levels/main/Thumbs/";

        /// <summary>
        /// SecurePrefs bool keys that mark a bundle's one-time grant as done. OnReceiptValidated
        /// checks them before granting, and HasBoughtAllBundles reads all four.
        /// </summary>
        public const string IAPBundle1Bought = "iap_bundle_1";
        public const string IAPBundleStarterBought = "iap_bundle_starter";
        public const string IAPBundleSuperBought = "iap_bundle_super";
        public const string IAPBundleSnowBought = "iap_bundle_snow";

        /// <summary>
        /// Custom previews are saved as &lt;prefix&gt;&lt;level&gt;.png in the persistent data
        /// folder, for example thumbs_12.png for level 12.
        /// </summary>
        public const string DefaultThumbnailPrefix = "thumbs_";

        public const string PlayerClassPrefsKey = "player_class";
        public const string RatePrefsKey = "rate";
        public const string RateCounterPrefsKey = "rate_counter";
        /// <summary>
        /// Incremented once per OnSecurePrefsInitialized call and read back through SessionOrder.
        /// </summary>
        public const string SessionOrderPrefsKey = "session_order";
        public const string PromoOrderPrefsKey = "promo_order";

        /// <summary>
        /// The single cloud entry that holds the whole serialised SecurePrefs.
        /// </summary>
        public const string CloudDataPrefsKey = "data";

        public const string FreePrizeTutorialPrefsKey = "free_prize_tutorial";
        /// <summary>
        /// The cycle key holds the shuffled prize order as comma-separated ints, and the index key
        /// holds the next position to hand out.
        /// </summary>
        public const string FreePrizeCyclePrefsKey = "free_prize_cycle";
        public const string FreePrizeCycleIndexPrefsKey = "free_prize_cycle_index";

        public const string TutorialStarsPrefsKey = "tutorial_stars";
        public const string TutorialChallengesPrefsKey = "tutorial_challenges";

        public const string LanguagePrefsKey = "language";

        /// <summary>
        /// RewardCoins and RewardHints hold a pending daily grant until it is redeemed, and
        /// RedeemDay holds the last server day value that queued one. Subscribed and Trial are only
        /// ever set to true in this class.
        /// </summary>
        public const string SubscriptionCurrentIdPrefsKey = "happy_subscription_current_id";
        public const string SubscriptionAvailablePrefsKey = "happy_subscription_available";
        public const string SubscriptionRedeemDayPrefsKey = "happy_subscription_redeem_day";
        public const string SubscriptionRewardCoinsPrefsKey = "happy_subscription_reward_coins";
        public const string SubscriptionRewardHintsPrefsKey = "happy_subscription_reward_hints";
        public const string SubscriptionIsSubscribingPrefsKey = "happy_subscription_is_subscribing";
        public const string SubscriptionVersionSubscribedPrefsKey = "happy_subscription_version_subscribed";
        public const string SubscriptionSubscribedPrefsKey = "happy_subscription_subscribed";
        public const string SubscriptionTrialPrefsKey = "happy_subscription_trial";

        public const string BundlePopupShown = "bundle_popup_shown";

        /// <summary>
        /// Chapter n covers levels (n-1)*10+1 through n*10 and opens once total stars reach
        /// (n-1)*24. For example, chapter 3 covers levels 21 to 30 and needs 48 stars.
        /// </summary>
        public const int LevelsPerChapter = 10;
        public const int StarsNeededEachChapter = 24;

        /// <summary>
        /// Counter keys in SecurePrefs. AddCoins, AddHints and the UI methods increment them, and
        /// the user-properties hook in Start reports each one as a string.
        /// </summary>
        public const string TkCoinSpend = "tracker_coin_spend";
        public const string TkCoinFromIAP = "tracker_coin_from_iap";
        public const string TkCoinFromSpin = "tracker_coin_from_spin";
        public const string TkCoinFromVideoStore = "tracker_coin_from_video_store";
        public const string TkHintUsage = "tracker_hint_usage";
        public const string TkHintFromIAP = "tracker_hint_from_iap";
        public const string TkHintFromSpin = "tracker_hint_from_spin";
        public const string TkClickNoAds = "tracker_click_no_ads";
        public const string TkOpenStore = "tracker_open_store";
        public const string TkSpinWheelIcon = "tracker_spinwheel_icon";
        public const string TkSpinWheelPush = "tracker_spinwheel_push";
        public const string TkSpinWheelWatch = "tracker_spinwheel_watch";
        public const string TkSpinWheelAgainPush = "tracker_spinwheel_again_push";
        public const string TkSpinWheelAgainWatch = "tracker_spinwheel_again_watch";
        public const string TkGachaIcon = "tracker_gacha_icon";
        public const string TkGachaPush = "tracker_gacha_push";
        public const string TkGachaWatch = "tracker_gacha_watch";
        public const string TkGachaAgainPush = "tracker_gacha_again_push";
        public const string TkGachaAgainWatch = "tracker_gacha_again_watch";
        public const string TkCollectStarIcon = "tracker_collect_star_icon";
        public const string TkCollectStarPush = "tracker_collect_star_push";
        public const string TkCollectStarWatch = "tracker_collect_star_watch";
        public const string TkWaterPrizeIcon = "tracker_water_prize_icon";
        public const string TkWaterPrizePush = "tracker_water_prize_push";
        public const string TkWaterPrizeWatch = "tracker_water_prize_watch";
        public const string TkGlassPrizeIcon = "tracker_glass_prize_icon";
        public const string TkGlassPrizePush = "tracker_glass_prize_push";
        public const string TkGlassPrizeWatch = "tracker_glass_prize_watch";
        public const string TkPencilPrizeIcon = "tracker_pencil_prize_icon";
        public const string TkPencilPrizePush = "tracker_pencil_prize_push";
        public const string TkPencilPrizeWatch = "tracker_pencil_prize_watch";
        public const string TkStoreVideoIcon = "tracker_store_video_icon";
        public const string TkStoreVideoPush = "tracker_store_video_push";
        public const string TkStoreVideoWatch = "tracker_store_video_watch";
        public const string TkHomePush = "tracker_home_push";
        public const string TkCollectionPush = "tracker_collection_push";
        public const string TkSkipLevelPush = "tracker_skip_level_push";
        public const string TkSkipLevelWatch = "tracker_skip_level_watch";
        public const string TkHintPush = "tracker_hint_push";
        public const string TkHintWatch = "tracker_hint_watch";

        /// <summary>
        /// Holds 12 Gacha, 3 GachaBall and one of each cosmetic, 18 entries in all.
        /// RenewFreePrizeCycle shuffles a copy, so every full pass through a stored cycle hands out
        /// exactly this mix.
        /// </summary>
        public static FreePrizeType[] freePrizeCycleTemplate = new FreePrizeType[]
        {
            FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha,
            FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.Gacha,
            FreePrizeType.Gacha, FreePrizeType.Gacha, FreePrizeType.GachaBall, FreePrizeType.GachaBall,
            FreePrizeType.GachaBall, FreePrizeType.CosmeticWater, FreePrizeType.CosmeticGlass, FreePrizeType.CosmeticPen
        };

        /// <summary>
        /// Requested in UpdateSubscriptionCoroutine; the response body must be JSON that matches
        /// SubscriptionInfoData.
        /// </summary>
        public const string IAPSubscriptionServerURL = "https://subscription-server.example";
        /// <summary>
        /// These product ids are suffixes. IapId adds the application identifier in front before
        /// they reach the store, and OnReceiptValidated strips it off again.
        /// </summary>
        public const string IAPSubscriptionWeekly = "subscription.happy.weekly";
        public const string IAPSubscriptionMonthly = "subscription.happy.monthly";
        public const string IAPSubscriptionYearly = "subscription.happy.yearly";

        /// <summary>
        /// The themed bundles from Dracula to Snowman are matched with Contains in
        /// OnReceiptValidated and unlock a matching water, glass and pencil. Starter, Super and
        /// Snow are matched by exact id.
        /// </summary>
        public const string IAPBundleStarter = "bundle.starter";
        public const string IAPBundleSuper = "bundle.super";
        public const string IAPBundleDracula = "bundle.dracula";
        public const string IAPBundleFrankenstein = "bundle.frankenstein";
        public const string IAPBundlePumpkin = "bundle.pumpkin";
        public const string IAPBundleGingerbread = "bundle.gingerbread";
        public const string IAPBundleGrinch = "bundle.grinch";
        public const string IAPBundleRudolph = "bundle.rudolph";
        public const string IAPBundleSanta = "bundle.santa";
        public const string IAPBundleSnowman = "bundle.snowman";
        public const string IAPBundleSnow = "bundle.snow";

        /// <summary>
        /// Cached once in Awake from the main count asset; LevelCount and ChapterCount read this
        /// copy.
        /// </summary>
        int levelCount;

        /// <summary>
        /// Normally 0. It is set to 1 when the player class is first assigned while the player is
        /// already past level 1, and GetCurrentFreePrizeType then steps it from 1 to 2 to 0. It is
        /// not persisted, so the special prizes only apply in the session where the class was
        /// assigned.
        /// </summary>
        int isOldUser;
        string subscriptionId;
        /// <summary>
        /// Restored from SecurePrefs at init and recomputed by UpdateSubscriptionReward. It also
        /// backs the remove-ads check handed to HcgController.
        /// </summary>
        bool isSubscribing;
        System.TimeSpan subscriptionRemainingTime;
        System.DateTime subscriptionExpiredDate;
        SubscriptionInfoState subscriptionInfoState;
        /// <summary>
        /// Non-null while a fetch is running. UpdateSubscription returns early in that case, so
        /// only one fetch is in flight at a time.
        /// </summary>
        Coroutine updateSubscriptionCoroutine;
        /// <summary>
        /// UTC ticks of the last successful fetch, which drive the 30-second refresh window and the
        /// redeem countdown, and of the last retry after an error. Both start at 0, so the first
        /// check of either one passes.
        /// </summary>
        long updateSubscriptionLastUpdated;
        long updateSubscriptionLastRetried;
        SubscriptionInfoData subscriptionInfoData;

        /// <summary>
        /// Played on every call to OnButtonExClicked.
        /// </summary>
        public AudioClip soundClick;

        public Five.Localization localization;

        /// <summary>
        /// Time.time of the last completed rewarded ad. Starting at -60 keeps ShowInterstitialAd
        /// from being blocked at launch with the default 60 s delay: at time 0 the gap is 60, which
        /// is not below 60.
        /// </summary>
        float lastRewardedAdWatched = -60f;

        /// <summary>
        /// Builds the store product id. For example, "coins.1" becomes the application identifier
        /// followed by ".coins.1".
        /// </summary>
        public static string IapId(string id)
        {
            return Application.identifier + "." + id;
        }

        protected override void Awake()
        {
            base.Awake();

            // Runs in Awake so that LevelCount is ready before Start. GetLevelCount throws if the
            // main count asset is missing or its text is not an integer.
            levelCount = GetLevelCount("main");
        }

        void Start()
        {
            // Only one touch is processed at a time.
            Input.multiTouchEnabled = false;

            // Every validated purchase flows into OnReceiptValidated.
            IAPManager.Instance.onReceiptValidated += OnReceiptValidated;

            // Mirrors level unlocks to the Facebook SDK. CompleteLevel logs "unlockLevel.<n>", and
            // the text after the first dot is sent as fb_level; for example, "unlockLevel.12"
            // sends "12".
            Tracker.onEventLogged += (eventId, payload) =>
            {
                if (eventId.StartsWith("unlockLevel"))
                {
                    string[] strings = eventId.Split('.');
                    if (strings.Length >= 2)
                    {
                        string levelStr = strings[1];
                        FB.LogAppEvent(AppEventName.AchievedLevel, 0f, new Dictionary<string, object>() { { "fb_level", levelStr } });
                        Debug.Log("AppEventName.AchievedLevel " + levelStr);
                    }
                }
            };

            // Refreshes the tracked user properties from live prefs each time the tracker raises
            // this event. Every counter is stored as a long and sent as a string.
            Tracker.onUserPropertiesUpdated += (userProperties) =>
            {
                userProperties["user.level"] = CurrentLevel.ToString();
                userProperties["user.coinCurrent"] = Coins.ToString();
                userProperties["user.coinSpend"] = SecurePrefs.GetLong(TkCoinSpend).ToString();
                userProperties["user.coinFromIAP"] = SecurePrefs.GetLong(TkCoinFromIAP).ToString();
                userProperties["user.coinFromSpin"] = SecurePrefs.GetLong(TkCoinFromSpin).ToString();
                userProperties["user.coinFromVideoStore"] = SecurePrefs.GetLong(TkCoinFromVideoStore).ToString();
                userProperties["user.hint"] = Hints.ToString();
                userProperties["user.hintUsage"] = SecurePrefs.GetLong(TkHintUsage).ToString();
                userProperties["user.hintFromIAP"] = SecurePrefs.GetLong(TkHintFromIAP).ToString();
                userProperties["user.hintFromSpin"] = SecurePrefs.GetLong(TkHintFromSpin).ToString();
                userProperties["user.totalStar"] = CurrentStars.ToString();

                userProperties["user.clickNoAds"] = SecurePrefs.GetLong(TkClickNoAds).ToString();
                userProperties["user.ui.openStore"] = SecurePrefs.GetLong(TkOpenStore).ToString();
                userProperties["user.segmentClass"] = SecurePrefs.GetString(PlayerClassPrefsKey);

                userProperties["user.ui.spinwheelsVideo.icon"] = SecurePrefs.GetLong(TkSpinWheelIcon).ToString();
                userProperties["user.ui.spinwheelsVideo.pushIcon"] = SecurePrefs.GetLong(TkSpinWheelPush).ToString();
                userProperties["user.ui.spinwheelsVideo.watchVideo"] = SecurePrefs.GetLong(TkSpinWheelWatch).ToString();
                userProperties["user.ui.spinwheelsAgainVideo.pushIcon"] = SecurePrefs.GetLong(TkSpinWheelAgainPush).ToString();
                userProperties["user.ui.spinwheelsAgainVideo.watchVideo"] = SecurePrefs.GetLong(TkSpinWheelAgainWatch).ToString();
                userProperties["user.ui.gachaVideo.icon"] = SecurePrefs.GetLong(TkGachaIcon).ToString();
                userProperties["user.ui.gachaVideo.pushIcon"] = SecurePrefs.GetLong(TkGachaPush).ToString();
                userProperties["user.ui.gachaVideo.watchVideo"] = SecurePrefs.GetLong(TkGachaWatch).ToString();
                userProperties["user.ui.gachaAgainVideo.pushIcon"] = SecurePrefs.GetLong(TkGachaAgainPush).ToString();
                userProperties["user.ui.gachaAgainVideo.watchVideo"] = SecurePrefs.GetLong(TkGachaAgainWatch).ToString();
                userProperties["user.ui.collectStarVideo.icon"] = SecurePrefs.GetLong(TkCollectStarIcon).ToString();
                userProperties["user.ui.collectStarVideo.pushIcon"] = SecurePrefs.GetLong(TkCollectStarPush).ToString();
                userProperties["user.ui.collectStarVideo.watchVideo"] = SecurePrefs.GetLong(TkCollectStarWatch).ToString();
                userProperties["user.ui.pencilPrizeVideo.icon"] = SecurePrefs.GetLong(TkPencilPrizeIcon).ToString();
                userProperties["user.ui.pencilPrizeVideo.pushIcon"] = SecurePrefs.GetLong(TkPencilPrizePush).ToString();
                userProperties["user.ui.pencilPrizeVideo.watchVideo"] = SecurePrefs.GetLong(TkPencilPrizeWatch).ToString();
                userProperties["user.ui.waterPrizeVideo.icon"] = SecurePrefs.GetLong(TkWaterPrizeIcon).ToString();
                userProperties["user.ui.waterPrizeVideo.pushIcon"] = SecurePrefs.GetLong(TkWaterPrizePush).ToString();
                userProperties["user.ui.waterPrizeVideo.watchVideo"] = SecurePrefs.GetLong(TkWaterPrizeWatch).ToString();
                userProperties["user.ui.glassPrizeVideo.icon"] = SecurePrefs.GetLong(TkGlassPrizeIcon).ToString();
                userProperties["user.ui.glassPrizeVideo.pushIcon"] = SecurePrefs.GetLong(TkGlassPrizePush).ToString();
                userProperties["user.ui.glassPrizeVideo.watchVideo"] = SecurePrefs.GetLong(TkGlassPrizeWatch).ToString();
                userProperties["user.ui.storeVideo.icon"] = SecurePrefs.GetLong(TkStoreVideoIcon).ToString();
                userProperties["user.ui.storeVideo.pushIcon"] = SecurePrefs.GetLong(TkStoreVideoPush).ToString();
                userProperties["user.ui.storeVideo.watchVideo"] = SecurePrefs.GetLong(TkStoreVideoWatch).ToString();
                userProperties["user.ui.homePage"] = SecurePrefs.GetLong(TkHomePush).ToString();
                userProperties["user.ui.collectionIcon"] = SecurePrefs.GetLong(TkCollectionPush).ToString();

                // Set to "1" once the star total reaches three per level. For example, 300 levels
                // need 900 stars.
                userProperties["user.maxStar"] = (CurrentStars >= LevelCount * 3) ? "1" : "0";

                userProperties["user.ui.skipLevel.pushIcon"] = SecurePrefs.GetLong(TkSkipLevelPush).ToString();
                userProperties["user.ui.skipLevel.watchVideo"] = SecurePrefs.GetLong(TkSkipLevelWatch).ToString();

                userProperties["user.ui.hint.pushIcon"] = SecurePrefs.GetLong(TkHintPush).ToString();
                userProperties["user.ui.hint.watchVideo"] = SecurePrefs.GetLong(TkHintWatch).ToString();
            };

            // Every basic payload carries the current level and the star total.
            Tracker.onPayloadBasicCreated += (payload) =>
            {
                payload["level"] = CurrentLevel;
                payload["currentTotalStar"] = CurrentStars;
            };

            // Adds what an IAP grants to its tracker payload, using the same remote values
            // OnReceiptValidated uses for coin packs and bundle.1. Any other product id reports 0
            // coins and 0 hints.
            Tracker.onPayloadIAPCreated += (payload) =>
            {
                object iapIdObject;
                if (payload.TryGetValue("iapID", out iapIdObject))
                {
                    string iapId = (string)iapIdObject;
                    iapId = iapId.Replace(Application.identifier + ".", string.Empty);

                    int iapCoin = 0;
                    int iapHint = 0;

                    if (iapId.StartsWith("coins."))
                    {
                        iapCoin = RemoteVars.Get<int>("iap", iapId);
                    }
                    else if (iapId == "bundle.1")
                    {
                        iapCoin = RemoteVars.Get<int>("iap", iapId + ".coins");
                        iapHint = RemoteVars.Get<int>("iap", iapId + ".hints");
                    }

                    payload["iapCoin"] = iapCoin;
                    payload["iapHint"] = iapHint;
                }
            };

            // Re-reads the interstitial mode whenever remote values change. A value of 0 selects
            // the counter method and any other value selects the timer, so the registered default
            // of 1 means timer until the remote config says otherwise.
            HcgController.Instance.onRemoteVarsUpdated.AddListener(() =>
            {
                int ads_interstitialMode = RemoteVars.Get<int>("ads", "interstitial_mode");
                if (ads_interstitialMode == 0)
                {
                    HcgController.Instance.interstitialMethod = HcgController.InterstitialMethod.Counter;
                }
                else
                {
                    HcgController.Instance.interstitialMethod = HcgController.InterstitialMethod.Timer;
                }
            });
        }

        void Update()
        {
            // Escape opens the quit prompt only when a single scene is loaded, so overlays loaded
            // additively leave Escape unhandled here.
            if (Input.GetKeyUp(KeyCode.Escape) && SceneManager.sceneCount == 1)
            {
                MNPopup popup = new MNPopup(Localization.GetText("quit"), Localization.GetText("quit_confirm"));
                popup.AddAction(Localization.GetText("no").ToUpper(), () => { });
                popup.AddAction(Localization.GetText("yes").ToUpper(), () =>
                {
                    // Progress is saved first because Application.Quit ends the app.
                    HcgController.Instance.SaveProgress();
                    Application.Quit();
                });
                popup.Show();
            }

            // Forces a full garbage collection on every 30th rendered frame.
            if (Time.frameCount % 30 == 0)
            {
                System.GC.Collect();
            }

            // In the Ready state, a refetch starts once the redeem countdown drops below zero, and
            // that fetch resets the countdown base. In the Error state, retries run at most once a
            // minute. While a fetch is running (the Update state), neither branch runs.
            if (CurrentSubscriptionInfoState == SubscriptionInfoState.Ready)
            {
                if (SubscriptionNextRedeemDuration.Ticks < 0)
                {
                    UpdateSubscription(true);
                }
            }
            else if (CurrentSubscriptionInfoState == SubscriptionInfoState.Error)
            {
                // A minute between retries while the last fetch failed.
                if (System.DateTime.UtcNow.Ticks - updateSubscriptionLastRetried > System.TimeSpan.TicksPerMinute)
                {
                    UpdateSubscription(true);
                    updateSubscriptionLastRetried = System.DateTime.UtcNow.Ticks;
                }
            }
        }

        void OnApplicationPause(bool pause)
        {
            // On pause, the subscription is refreshed, fetching only if the data is stale. For an
            // active subscriber whose next redeem comes before expiry, a local notification is
            // scheduled for that moment, timed from local DateTime.Now plus the remaining
            // duration.
            if (pause)
            {
                if (UTNotifications.Manager.Instance.Initialized)
                {
                    UpdateSubscription(false);

                    if (isSubscribing && SubscriptionNextRedeemDate < subscriptionExpiredDate)
                    {
                        UTNotifications.Manager.Instance.ScheduleNotification(
                            System.DateTime.Now.AddTicks(SubscriptionNextRedeemDuration.Ticks), Application.productName, "Claim your VIP daily bonus now!", 0);
                    }
                }
            }
            else
            {
                // On resume, pending notifications are cleared. A fetch is forced only for a
                // current subscriber; for anyone else it runs only if the 30-second window has
                // passed or the last fetch failed.
                if (UTNotifications.Manager.Instance.Initialized)
                {
                    UTNotifications.Manager.Instance.CancelAllNotifications();
                    UTNotifications.Manager.Instance.HideAllNotifications();

                    UpdateSubscription(isSubscribing);
                }
            }
        }

        /// <summary>
        /// Runs once SecurePrefs can be read. It registers the products, seeds default prefs and
        /// remote values, restores the subscription state and picks the language.
        /// </summary>
        public void OnSecurePrefsInitialized()
        {
            // define iap list
            HcgController.Instance.iapItems = new HcgController.IAPItem[] {
                new HcgController.IAPItem() { id = IapId("coins.1"), type = HcgController.IAPType.Consumable },
                new HcgController.IAPItem() { id = IapId("coins.2"), type = HcgController.IAPType.Consumable },
                new HcgController.IAPItem() { id = IapId("coins.3"), type = HcgController.IAPType.Consumable },
                new HcgController.IAPItem() { id = IapId("coins.4"), type = HcgController.IAPType.Consumable },
                new HcgController.IAPItem() { id = IapId("bundle.1"), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPSubscriptionWeekly), type = HcgController.IAPType.Subscription },
                new HcgController.IAPItem() { id = IapId(IAPSubscriptionMonthly), type = HcgController.IAPType.Subscription },
                new HcgController.IAPItem() { id = IapId(IAPSubscriptionYearly), type = HcgController.IAPType.Subscription },
                new HcgController.IAPItem() { id = IapId(IAPBundleStarter), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleSuper), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleDracula), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleFrankenstein), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundlePumpkin), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleGingerbread), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleGrinch), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleRudolph), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleSanta), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleSnowman), type = HcgController.IAPType.NonConsumable },
                new HcgController.IAPItem() { id = IapId(IAPBundleSnow), type = HcgController.IAPType.NonConsumable },
            };

            // Remove-ads status follows the cached subscription flag, which is restored from prefs
            // below so it holds even before the first server fetch.
            HcgController.Instance.customHasRemoveAds = delegate () { return isSubscribing; };

            // initialize default values of secure prefs
            if (!SecurePrefs.HasKey("coins")) { SecurePrefs.AddLong("coins", 0L); }

            // On a launch where the class key is missing, one of five classes is picked uniformly;
            // Random.Range's int maximum is exclusive, so r is 0 to 4. A player already past level
            // 1 at that point gets the returning-player free-prize sequence.
            if (!SecurePrefs.HasKey(PlayerClassPrefsKey))
            {
                int r = Random.Range(0, 5);
                string playerClass = "class_a";
                switch (r)
                {
                    case 0:
                        playerClass = "class_a";
                        break;
                    case 1:
                        playerClass = "class_b";
                        break;
                    case 2:
                        playerClass = "class_c";
                        break;
                    case 3:
                        playerClass = "class_d";
                        break;
                    case 4:
                        playerClass = "class_e";
                        break;
                }
                SecurePrefs.SetString(PlayerClassPrefsKey, playerClass);

                if (CurrentLevel > 1)
                {
                    isOldUser = 1;
                }
            }

            // Counts sessions: each init adds 1 to the stored order.
            SecurePrefs.AddLong(SessionOrderPrefsKey, 1L);

            // The subscription id and flag come from the previous run until
            // UpdateSubscriptionReward recomputes them.
            subscriptionId = SecurePrefs.GetString(SubscriptionCurrentIdPrefsKey);
            isSubscribing = SecurePrefs.GetBool(SubscriptionIsSubscribingPrefsKey);

            // initialize default values of remote vars
            RemoteVars.Add<int>("ads", "interstitial_mode", 1);
            RemoteVars.Add<int>("ads", "rewarded_video", 100);
            RemoteVars.Add<int>("ads", "free_prize_mode", 0);
            RemoteVars.Add<int>("ads", "free_prize_duration", 86400);
            RemoteVars.Add<int>("ads", "free_prize_water_min_price", 0);
            RemoteVars.Add<int>("ads", "free_prize_glass_min_price", 2000);
            RemoteVars.Add<int>("ads", "free_prize_pencil_min_price", 1000);
            RemoteVars.Add<int>("ads", "complete_stars", 1);
            RemoteVars.Add<int>("ads", "double_up", 0);
            RemoteVars.Add<int>("free_prize", "min_star", 3);
            RemoteVars.Add<int>("free_prize", "prize_type", 0);
            RemoteVars.Add<int>("hint", "mode", 0);
            RemoteVars.Add<int>("hint", "price", 100);
            RemoteVars.Add<int>("hint", "hand", 8);
            RemoteVars.Add<int>("iap", "coins.1", 900);
            RemoteVars.Add<int>("iap", "coins.2", 5000);
            RemoteVars.Add<int>("iap", "coins.3", 11000);
            RemoteVars.Add<int>("iap", "coins.4", 24000);
            RemoteVars.Add<int>("iap", "bundle.1.coins", 3000);
            RemoteVars.Add<int>("iap", "bundle.1.hints", 10);
            RemoteVars.Add<int>(RatePrefsKey, "level", 33);
            RemoteVars.Add<int>(RatePrefsKey, "iter", 20);
            RemoteVars.Add<int>("ui", "challenge_enabled", 1);
            RemoteVars.Add<int>("ui", "challenge_min_level", 31);
            RemoteVars.Add<int>("shop", "button_watch_order", 1);
            RemoteVars.Add<int>("skip", "mode", 0);
            // The interstitial minimum level defaults to one chapter's length, which is 10.
            RemoteVars.Add<int>("interstitial", "min_level", LevelsPerChapter);
            RemoteVars.Add<float>("interstitial", "rewarded_delay", 60f);
            // "_a" is the base level variant: LoadLevel and GetLevelPreview treat it, or an empty
            // value, as no postfix.
            RemoteVars.Add<string>("game", "level_postfix", "_a");
            RemoteVars.Add<float>("game", "sim_max_duration", 5f);
            RemoteVars.Add<float>("game", "sim_min_reset_duration", 3f);
            RemoteVars.Add<int>("game", "dont_drop_hint", 100);
            RemoteVars.Add<int>("game", "dont_drop_reward", 5);
            RemoteVars.Add<int>("game", "dont_drop_reward_video", 15);
            RemoteVars.Add<int>("game", "flip_revive", 100);
            RemoteVars.Add<int>("game", "precise_revive", 100);
            RemoteVars.Add<string>("tutorial_hint", "levels", "1,11,21,71,91");
            RemoteVars.Add<int>("tutorial_free_prize", "prize_index", 2);
            RemoteVars.Add<int>("happy_subscription", "enabled", 1);
            RemoteVars.Add<int>("happy_subscription", "daily_coins", 150);
            RemoteVars.Add<int>("happy_subscription", "daily_hints", 2);
            RemoteVars.Add<float>("happy_subscription", "coins_multiplier", 1.3f);
            RemoteVars.Add<int>("dracula", "start", 0);
            RemoteVars.Add<int>("dracula", "finish", 0);
            RemoteVars.Add<int>("frankenstein", "start", 0);
            RemoteVars.Add<int>("frankenstein", "finish", 0);
            RemoteVars.Add<int>("pumpkin", "start", 0);
            RemoteVars.Add<int>("pumpkin", "finish", 0);
            RemoteVars.Add<int>("gingerbread", "start", 0);
            RemoteVars.Add<int>("gingerbread", "finish", 0);
            RemoteVars.Add<int>("grinch", "start", 0);
            RemoteVars.Add<int>("grinch", "finish", 0);
            RemoteVars.Add<int>("rudolph", "start", 0);
            RemoteVars.Add<int>("rudolph", "finish", 0);
            RemoteVars.Add<int>("santa", "start", 0);
            RemoteVars.Add<int>("santa", "finish", 0);
            RemoteVars.Add<int>("snowman", "start", 0);
            RemoteVars.Add<int>("snowman", "finish", 0);
            RemoteVars.Add<int>("promo", "min_session", 3);
            RemoteVars.Add<int>("promo", "min_level", 10);
            RemoteVars.Add<int>("promo", "interval", 180);

            // Cosmetics and notifications are initialised after all the defaults above are
            // registered.
            Cosmetics.Init();

            UTNotifications.Manager.Instance.Initialize(false, 0, true);

            // A saved language takes priority. Otherwise the system language maps to one of six
            // codes, with English for anything else, and the result is saved so later launches
            // skip the mapping.
            if (SecurePrefs.HasKey(LanguagePrefsKey))
            {
                Localization.ChangeLanguage(SecurePrefs.GetString(LanguagePrefsKey));
            }
            else
            {
                if (Application.systemLanguage == SystemLanguage.English)
                    Localization.ChangeLanguage("EN");
                else if (Application.systemLanguage == SystemLanguage.French)
                    Localization.ChangeLanguage("FR");
                else if (Application.systemLanguage == SystemLanguage.German)
                    Localization.ChangeLanguage("DE");
                else if (Application.systemLanguage == SystemLanguage.Korean)
                    Localization.ChangeLanguage("KO");
                else if (Application.systemLanguage == SystemLanguage.Japanese)
                    Localization.ChangeLanguage("JA");
                else if (Application.systemLanguage == SystemLanguage.ChineseSimplified)
                    Localization.ChangeLanguage("ZH");
                else
                    Localization.ChangeLanguage("EN");

                SecurePrefs.SetString(LanguagePrefsKey, Localization.GetCurrentLanguageName());
            }
        }

        /// <summary>
        /// Refreshes the subscription once the store is ready. On a fresh launch the last-updated
        /// time is 0, so this starts a fetch unless one is already running.
        /// </summary>
        public void OnInAppPurchaseInitialized(bool success)
        {
            if (success)
            {
                UpdateSubscription(false);
            }
        }

        /// <summary>
        /// Starts a fetch when forced, when the last success was more than 30 s ago (300,000,000
        /// ticks at 10,000,000 ticks per second), or after an error. Otherwise it re-evaluates
        /// rewards from the cached server data. Any call made while a fetch is running is dropped,
        /// even a forced one.
        /// </summary>
        public void UpdateSubscription(bool force)
        {
            if (updateSubscriptionCoroutine != null) return;

            if (force || (System.DateTime.UtcNow.Ticks - updateSubscriptionLastUpdated > 300000000L || subscriptionInfoState == SubscriptionInfoState.Error))
            {
                updateSubscriptionCoroutine = StartCoroutine(UpdateSubscriptionCoroutine());
            }
            else
            {
                UpdateSubscriptionReward();
            }
        }

        IEnumerator UpdateSubscriptionCoroutine()
        {
            // The state moves to Update for the duration of the fetch, which pauses the retry and
            // redeem checks in Update.
            subscriptionInfoState = SubscriptionInfoState.Update;

            // The request is disposed when the coroutine ends, including on timeout or error.
            using var www = new WWW(IAPSubscriptionServerURL);

            // Waits at most about 10 s of real time. Unscaled delta time keeps the timeout
            // advancing while the game is paused through timeScale.
            float time = 0f;
            bool timeout = false;
            while (!www.isDone)
            {
                if (time > 10f)
                {
                    timeout = true;
                    break;
                }

                time += Time.unscaledDeltaTime;
                yield return null;
            }

            // Cleared before the result is checked, so a later UpdateSubscription can start a new
            // fetch whatever the outcome.
            updateSubscriptionCoroutine = null;

            // A failure or timeout leaves the cached data untouched, and Update retries once a
            // minute from here.
            if (www.error != null || timeout)
            {
                subscriptionInfoState = SubscriptionInfoState.Error;
                yield break;
            }

            subscriptionInfoData = JsonUtility.FromJson<SubscriptionInfoData>(www.text);
            subscriptionInfoState = SubscriptionInfoState.Ready;

            // Stamped after parsing; this base drives both the 30-second refresh window and
            // SubscriptionNextRedeemDuration.
            updateSubscriptionLastUpdated = System.DateTime.UtcNow.Ticks;

            // Any successful fetch marks subscriptions as available, which is one input to
            // IsSubscriptionEnabled.
            SecurePrefs.SetBool(SubscriptionAvailablePrefsKey, true);

            UpdateSubscriptionReward();
        }
        
        /// <summary>
        /// Combines store receipts with the cached server data to decide whether the player is
        /// subscribing, queue the daily reward and switch ads. It does nothing unless the store is
        /// initialised and the server data is Ready.
        /// </summary>
        void UpdateSubscriptionReward()
        {
            if (IAPManager.Instance.IsInitialized && subscriptionInfoState == SubscriptionInfoState.Ready)
            {
                IAPManager.Instance.RefreshSubscriptionInfo();

                // Starts from "not subscribing". Each plan checked below that is active overrides
                // the previous one, so yearly wins over monthly, and monthly wins over weekly.
                subscriptionId = string.Empty;

                Debug.Log("UpdateSubscriptionReward()");

                isSubscribing = false;

                SubscriptionInfo curSubscriptionInfo = null;

                var weeklyInfo = IAPManager.Instance.GetSubscriptionInfo(IapId(IAPSubscriptionWeekly));
                if (weeklyInfo != null && weeklyInfo.isSubscribed().Equals(Result.True))
                {
                    isSubscribing = true;
                    curSubscriptionInfo = weeklyInfo;
                }

                var monthlyInfo = IAPManager.Instance.GetSubscriptionInfo(IapId(IAPSubscriptionMonthly));
                if (monthlyInfo != null && monthlyInfo.isSubscribed().Equals(Result.True))
                {
                    isSubscribing = true;
                    curSubscriptionInfo = monthlyInfo;
                }

                var yearlyInfo = IAPManager.Instance.GetSubscriptionInfo(IapId(IAPSubscriptionYearly));
                if (yearlyInfo != null && yearlyInfo.isSubscribed().Equals(Result.True))
                {
                    isSubscribing = true;
                    curSubscriptionInfo = yearlyInfo;
                }

                if (isSubscribing)
                {
                    subscriptionId = curSubscriptionInfo.getProductId();
                    subscriptionExpiredDate = curSubscriptionInfo.getExpireDate();
                    subscriptionRemainingTime = curSubscriptionInfo.getRemainingTime();

                    SecurePrefs.SetBool(SubscriptionSubscribedPrefsKey, true);

                    if (!SecurePrefs.HasKey(SubscriptionVersionSubscribedPrefsKey))
                    {
                        SecurePrefs.SetString(SubscriptionVersionSubscribedPrefsKey, Application.version);
                    }

                    if (curSubscriptionInfo.isFreeTrial().Equals(Result.True) || curSubscriptionInfo.isIntroductoryPricePeriod().Equals(Result.True))
                    {
                        SecurePrefs.SetBool(SubscriptionTrialPrefsKey, true);
                    }

                    // A daily grant is queued when the server's d exceeds the last stored day. The
                    // pending amounts are set rather than added, so an unclaimed grant is replaced
                    // by the new one. For example, with 0 stored and d = 5, coins and hints are
                    // queued and 5 is stored; a second call with d = 5 queues nothing.
                    long subRedeemDay = SecurePrefs.GetLong(SubscriptionRedeemDayPrefsKey);
                    if (subRedeemDay < subscriptionInfoData.d)
                    {
                        SecurePrefs.SetInt(SubscriptionRewardCoinsPrefsKey, RemoteVars.Get<int>("happy_subscription", "daily_coins"));
                        SecurePrefs.SetInt(SubscriptionRewardHintsPrefsKey, RemoteVars.Get<int>("happy_subscription", "daily_hints"));
                        
                        SecurePrefs.SetLong(SubscriptionRedeemDayPrefsKey, subscriptionInfoData.d);
                    }

                    // Clears the flag once the expiry date reported by the store has passed.
                    if (System.DateTime.UtcNow >= subscriptionExpiredDate)
                    {
                        isSubscribing = false;
                    }
                }

                // The id is saved even when empty, so the prefs show that no plan is active.
                if (subscriptionId != null)
                {
                    SecurePrefs.SetString(SubscriptionCurrentIdPrefsKey, subscriptionId);
                }

                // Active subscribers get the banner hidden and remove-ads applied; everyone else
                // has ads refreshed.
                if (isSubscribing)
                {
                    HcgController.Instance.HideBannerAd();
                    HcgController.Instance.ApplyRemoveAdsEffect();
                }
                else
                {
                    HcgController.Instance.RefreshAllAds();
                }
                
                // Persisted so that the next launch restores this flag at init.
                SecurePrefs.SetBool(SubscriptionIsSubscribingPrefsKey, isSubscribing);
                
                Hcg.UI.ButtonRemoveAds.UpdateUI();
            }
            else
            {
                Debug.Log("IAP Manager is not initialized yet, skipping UpdateSubscription()...");
            }
        }

        /// <summary>
        /// Pending coins queued by UpdateSubscriptionReward.
        /// </summary>
        public int GetUnredeemedSubscriptionRewardCoins()
        {
            return SecurePrefs.GetInt(SubscriptionRewardCoinsPrefsKey);
        }

        /// <summary>
        /// Adds the pending coins through AddCoins with the reason "subscription", which raises no
        /// source counter. It then deletes the key so the same grant is not read again.
        /// </summary>
        public int RedeemSubscriptionRewardCoins()
        {
            int coins = GetUnredeemedSubscriptionRewardCoins();
            AddCoins(coins, "subscription");
            SecurePrefs.DeleteKey(SubscriptionRewardCoinsPrefsKey);
            return coins;
        }

        public int GetUnredeemedSubscriptionRewardHints()
        {
            return SecurePrefs.GetInt(SubscriptionRewardHintsPrefsKey);
        }

        /// <summary>
        /// Hints are redeemed the same way as coins.
        /// </summary>
        public int RedeemSubscriptionRewardHints()
        {
            int hints = GetUnredeemedSubscriptionRewardHints();
            AddHints(hints, "subscription");
            SecurePrefs.DeleteKey(SubscriptionRewardHintsPrefsKey);
            return hints;
        }

        /// <summary>
        /// Handles a validated purchase by its id with the application-identifier prefix removed.
        /// Coin packs grant on every validation; flagged bundles grant once and set their flag
        /// after granting; themed bundles unlock cosmetics on every validation; subscriptions force
        /// a fetch.
        /// </summary>
        void OnReceiptValidated(string id)
        {
            int coins = 0;

            id = id.Replace(Application.identifier + ".", string.Empty);
            if (id.StartsWith("coins."))
            {
                // The pack size comes from remote values; for example, coins.2 grants 5000 by
                // default. The fly-in effect starts at the pointer position and runs only if a
                // coin panel exists.
                coins = RemoteVars.Get<int>("iap", id);
                AddCoins(coins, "iap");

                PanelCoins panelCoins = PanelCoins.Instance;
                if (panelCoins != null)
                {
                    CurrencyEffectController.Instance.SpawnCoins(coins, Input.mousePosition, panelCoins);
                }
            }
            else if (id == "bundle.1")
            {
                // The bought flag makes the coins and hints a one-time grant. Remove-ads is
                // applied on every validation, so a restore re-applies it without granting again.
                if (!SecurePrefs.GetBool(IAPBundle1Bought))
                {
                    coins = RemoteVars.Get<int>("iap", id + ".coins");
                    int hints = RemoteVars.Get<int>("iap", id + ".hints");
                    AddCoins(coins, "iap");
                    AddHints(hints, "iap");
                    HcgController.Instance.SaveProgress();

                    PanelCoins panelCoins = PanelCoins.Instance;
                    if (panelCoins != null)
                    {
                        CurrencyEffectController.Instance.SpawnCoins(coins, Input.mousePosition, panelCoins);
                    }

                    PanelHints panelHints = PanelHints.Instance;
                    if (panelHints != null)
                    {
                        CurrencyEffectController.Instance.SpawnHints(hints, Input.mousePosition, panelHints);
                    }

                    SecurePrefs.SetBool(IAPBundle1Bought, true);
                }
                HcgController.Instance.ApplyRemoveAds();
            }
            else if (id.StartsWith("subscription."))
            {
                UpdateSubscription(true);
            }
            else if (id == IAPBundleStarter)
            {
                // Starter grants a fixed 1000 coins and 5 hints plus a glass, which it also
                // equips. It refreshes the main scene's objects and promo when that scene is
                // loaded. This branch does not call ApplyRemoveAds.
                if (!SecurePrefs.GetBool(IAPBundleStarterBought))
                {
                    coins = 1000;
                    int hints = 5;
                    AddCoins(coins, "iap");
                    AddHints(hints, "iap");

                    Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-bird01");
                    Cosmetics.UseItem(Cosmetics.Type.Glass, "glass-bird01");

                    HcgController.Instance.SaveProgress();

                    PanelCoins panelCoins = PanelCoins.Instance;
                    if (panelCoins != null)
                    {
                        CurrencyEffectController.Instance.SpawnCoins(coins, Input.mousePosition, panelCoins);
                    }

                    PanelHints panelHints = PanelHints.Instance;
                    if (panelHints != null)
                    {
                        CurrencyEffectController.Instance.SpawnHints(hints, Input.mousePosition, panelHints);
                    }

                    SecurePrefs.SetBool(IAPBundleStarterBought, true);

                    if (SceneSingleton<MainController>.Instance != null)
                    {
                        SceneSingleton<MainController>.Instance.UpdateObjects();
                        SceneSingleton<MainController>.Instance.UpdatePromoVisibility();
                    }
                }
            }
            else if (id == IAPBundleSuper)
            {
                // Super grants 12,500 coins, 15 hints and two glasses, and equips the second
                // glass.
                if (!SecurePrefs.GetBool(IAPBundleSuperBought))
                {
                    coins = 12500;
                    int hints = 15;
                    AddCoins(coins, "iap");
                    AddHints(hints, "iap");

                    Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-giraffe01");
                    Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-person06");
                    Cosmetics.UseItem(Cosmetics.Type.Glass, "glass-person06");

                    HcgController.Instance.SaveProgress();

                    PanelCoins panelCoins = PanelCoins.Instance;
                    if (panelCoins != null)
                    {
                        CurrencyEffectController.Instance.SpawnCoins(coins, Input.mousePosition, panelCoins);
                    }

                    PanelHints panelHints = PanelHints.Instance;
                    if (panelHints != null)
                    {
                        CurrencyEffectController.Instance.SpawnHints(hints, Input.mousePosition, panelHints);
                    }

                    SecurePrefs.SetBool(IAPBundleSuperBought, true);

                    if (SceneSingleton<MainController>.Instance != null)
                    {
                        SceneSingleton<MainController>.Instance.UpdateObjects();
                        SceneSingleton<MainController>.Instance.UpdatePromoVisibility();
                    }
                }

                HcgController.Instance.ApplyRemoveAds();
            }
            else if (id.Contains(IAPBundleDracula))
            {
                ProcessCosmeticBundle("dracula");
            }
            else if (id.Contains(IAPBundleFrankenstein))
            {
                ProcessCosmeticBundle("frankenstein");
            }
            else if (id.Contains(IAPBundlePumpkin))
            {
                ProcessCosmeticBundle("pumpkin");
            }
            else if (id.Contains(IAPBundleGingerbread))
            {
                ProcessCosmeticBundle("gingerbread");
            }
            else if (id.Contains(IAPBundleGrinch))
            {
                ProcessCosmeticBundle("grinch");
            }
            else if (id.Contains(IAPBundleRudolph))
            {
                ProcessCosmeticBundle("rudolph");
            }
            else if (id.Contains(IAPBundleSanta))
            {
                ProcessCosmeticBundle("santa");
            }
            else if (id.Contains(IAPBundleSnowman))
            {
                ProcessCosmeticBundle("snowman");
            }
            else if (id == IAPBundleSnow)
            {
                // Snow grants coins and a glass but no hints, and relies on the SaveProgress call
                // at the end of the method to save.
                if (!SecurePrefs.GetBool(IAPBundleSnowBought))
                {
                    coins = 1000;
                    AddCoins(coins, "iap");

                    Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-bear01");
                    Cosmetics.UseItem(Cosmetics.Type.Glass, "glass-bear01");

                    PanelCoins panelCoins = PanelCoins.Instance;
                    if (panelCoins != null)
                    {
                        CurrencyEffectController.Instance.SpawnCoins(coins, Input.mousePosition, panelCoins);
                    }

                    SecurePrefs.SetBool(IAPBundleSnowBought, true);

                    if (SceneSingleton<MainController>.Instance != null)
                    {
                        SceneSingleton<MainController>.Instance.UpdateObjects();
                        SceneSingleton<MainController>.Instance.UpdatePromoVisibility();
                    }
                }

                HcgController.Instance.ApplyRemoveAds();
            }

            // Saves after every branch, including ids that match none of them.
            HcgController.Instance.SaveProgress();
        }

        /// <summary>
        /// Unlocks and equips the themed items named "water-&lt;id&gt;", "glass-&lt;id&gt;" and
        /// "pencil-&lt;id&gt;", for example "glass-pumpkin". There is no bought flag, so repeated
        /// validations repeat the unlock and equip.
        /// </summary>
        void ProcessCosmeticBundle(string shortId)
        {
            Cosmetics.UnlockItem(Cosmetics.Type.Water, "water-" + shortId);
            Cosmetics.UseItem(Cosmetics.Type.Water, "water-" + shortId);

            Cosmetics.UnlockItem(Cosmetics.Type.Glass, "glass-" + shortId);
            Cosmetics.UseItem(Cosmetics.Type.Glass, "glass-" + shortId);

            Cosmetics.UnlockItem(Cosmetics.Type.Pencil, "pencil-" + shortId);
            Cosmetics.UseItem(Cosmetics.Type.Pencil, "pencil-" + shortId);

            if (SceneSingleton<MainController>.Instance != null)
            {
                SceneSingleton<MainController>.Instance.UpdateObjects();
                SceneSingleton<MainController>.Instance.UpdatePromoVisibility();
            }
        }

        /// <summary>
        /// Plays a quick shrink punch (15% of the current scale over 0.2 s) unless the transform is
        /// already tweening, so rapid taps do not stack punches. The click sound plays every time.
        /// </summary>
        public void OnButtonExClicked(Transform transform)
        {
            if (!DOTween.IsTweening(transform, true))
            {
                transform.DOPunchScale(transform.localScale * -0.15f, 0.2f, 1, 1f);
            }

            Singleton<AudioManager>.Instance.Play(soundClick);
        }

        public void ChooseLevel(long level)
        {
            ChooseLevel("main", level);
        }

        /// <summary>
        /// Stores the chosen level as the class's current level; for main, that key is
        /// "legacy_level".
        /// </summary>
        public void ChooseLevel(string levelClass, long level)
        {
            SecurePrefs.SetLong(GetLevelPrefsKey(levelClass), level);
        }

        /// <summary>
        /// A level is open when its chapter is open and the level is at most one past the highest
        /// starred level in that chapter. For example, for level 15 in chapter 2 (levels 11 to 20)
        /// with stars on 11, 12 and 13, the highest is 13, so 14 is open and 15 is not.
        /// </summary>
        public bool IsLevelUnlocked(long level)
        {
            int chapter = GetLevelChapter(level);

            if (!IsChapterUnlocked(chapter))
            {
                return false;
            }

            // A chapter's first level (1, 11, 21 and so on) is always open.
            if (level % LevelsPerChapter == 1)
            {
                return true;
            }

            int chapterStart = (chapter - 1) * LevelsPerChapter + 1;
            int chapterEnd = chapter * LevelsPerChapter;

            // If the chapter's first level has no stars, the base drops to one below it, so only
            // that first level stays open. For example, with nothing starred in chapter 2, level
            // 12 is compared against 10 and is locked.
            int levelPrev = chapterStart;

            if (GetLevelStars(levelPrev) == 0)
            {
                levelPrev--;
            }

            for (int i = chapterStart; i <= chapterEnd; ++i)
            {
                if (GetLevelStars(i) > 0)
                {
                    levelPrev = Mathf.Max(i, levelPrev);
                }
            }

            if (level > levelPrev + 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares total main stars against (chapter-1)*24. Chapter 1 needs 0, so it is always
        /// open.
        /// </summary>
        public bool IsChapterUnlocked(int chapter)
        {
            return CurrentStars >= GetStarsNeededInChapter(chapter);
        }

        /// <summary>
        /// Checks for a saved preview file, for example thumbs_12.png under the persistent data
        /// path.
        /// </summary>
        public bool HasCustomLevelPreview(long level, string filePrefix = DefaultThumbnailPrefix)
        {
            return File.Exists(Path.Combine(HcgController.Instance.PersistentDataPath, filePrefix + level + ".png"));
        }

        /// <summary>
        /// A value of 0 means unset. The key is then raised to 1 and the value AddLong returns is
        /// used, so a new player starts on level 1.
        /// </summary>
        public long GetLevelCurrent(string levelClass)
        {
            long level = SecurePrefs.GetLong(GetLevelPrefsKey(levelClass));
            if (level == 0)
            {
                level = SecurePrefs.AddLong(GetLevelPrefsKey(levelClass), 1);
            }
            return level;
        }

        /// <summary>
        /// Reads Levels/&lt;class&gt;/count as an integer; a missing asset or non-numeric text
        /// throws.
        /// </summary>
        public int GetLevelCount(string levelClass)
        {
            TextAsset countAsset = Resources.Load<TextAsset>(Path.Combine(Path.Combine(ResourcesLevelsPath, levelClass), "count"));
            return int.Parse(countAsset.text);
        }

        /// <summary>
        /// Prefers the remote variant, for example postfix "_b" loads level_7_b for level 7, and
        /// falls back to plain level_7 when that variant is missing. "_a" or an empty postfix loads
        /// the plain asset directly. Returns null if neither asset exists.
        /// </summary>
        public TextAsset LoadLevel(string levelClass, long level)
        {
            string levelPostfix = RemoteVars.Get<string>("game", "level_postfix");
            if (string.IsNullOrEmpty(levelPostfix) || levelPostfix == "_a")
            {
                levelPostfix = string.Empty;
            }

            TextAsset levelAsset = Resources.Load<TextAsset>(Path.Combine(Path.Combine(ResourcesLevelsPath, levelClass), "level_" + level + levelPostfix));
            if (levelAsset == null)
            {
                levelAsset = Resources.Load<TextAsset>(Path.Combine(Path.Combine(ResourcesLevelsPath, levelClass), "level_" + level));
            }

            return levelAsset;
        }

        /// <summary>
        /// Maps a level class to its gameplay flow; any other class returns null.
        /// </summary>
        public BaseFlow LoadFlow(string levelClass)
        {
            switch (levelClass)
            {
                case "main": return new MainFlow();
                case "dont_drop": return new DontDropFlow();
                case "precise": return new PreciseFlow();
                case "turn_on": return new TurnOnFlow();
                case "flip": return new FlipFlow();
            }

            return null;
        }

        /// <summary>
        /// Loads the view prefab named after the class from Views/.
        /// </summary>
        public BaseFlowView LoadView(string levelClass)
        {
            return Resources.Load<BaseFlowView>(Path.Combine(ResourcesViewsPath, levelClass));
        }

        /// <summary>
        /// A saved preview file takes priority. Its bytes are decoded into a new texture, and
        /// LoadImage replaces the 4x4 starting size with the image's own size. Otherwise the
        /// bundled thumbnail is chosen with the same postfix fallback as LoadLevel.
        /// </summary>
        public Texture2D GetLevelPreview(long level, string filePrefix = DefaultThumbnailPrefix)
        {
            string customLevelPreviewPath = Path.Combine(HcgController.Instance.PersistentDataPath, filePrefix + level + ".png");

            if (File.Exists(customLevelPreviewPath))
            {
                byte[] bytes = File.ReadAllBytes(customLevelPreviewPath);
                Texture2D texture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
                texture.LoadImage(bytes);
                return texture;
            }
            else
            {
                string levelPostfix = RemoteVars.Get<string>("game", "level_postfix");
                if (string.IsNullOrEmpty(levelPostfix) || levelPostfix == "_a")
                {
                    levelPostfix = string.Empty;
                }

                Texture2D thumbnail = Resources.Load<Texture2D>(ThumbnailPath + "level_" + level + levelPostfix);
                if (thumbnail == null)
                {
                    thumbnail = Resources.Load<Texture2D>(ThumbnailPath + "level_" + level);
                }
                return thumbnail;
            }
        }

        /// <summary>
        /// Writes the texture as PNG to the same path the two methods above read, replacing any
        /// earlier file.
        /// </summary>
        public void SaveLevelPreview(long level, Texture2D texture, string filePrefix = DefaultThumbnailPrefix)
        {
            string customLevelPreviewPath = Path.Combine(HcgController.Instance.PersistentDataPath, filePrefix + level + ".png");
            File.WriteAllBytes(customLevelPreviewPath, texture.EncodeToPNG());
        }

        public int GetLevelStars(long level)
        {
            return GetLevelStars("main", level);
        }

        /// <summary>
        /// Stars for each level live under the class key plus the level number, for example
        /// "legacy_level_12" for main level 12.
        /// </summary>
        public int GetLevelStars(string levelClass, long level)
        {
            return SecurePrefs.GetInt(GetLevelPrefsKey(levelClass, level.ToString()));
        }

        /// <summary>
        /// Chapter numbers round up: level 10 is in chapter 1 and level 11 in chapter 2, while
        /// level 0 gives 0.
        /// </summary>
        public int GetLevelChapter(long level)
        {
            return Mathf.CeilToInt(level / (float)LevelsPerChapter);
        }

        public void CompleteLevel(long level, int stars, float totalActivePlaytime)
        {
            CompleteLevel("main", level, stars, totalActivePlaytime);
        }

        /// <summary>
        /// Stars only ever rise: the best result is kept, and for main the running total grows by
        /// the gain. For example, raising 1 star to 3 adds 2 to "star".
        /// </summary>
        public void CompleteLevel(string levelClass, long level, int stars, float totalActivePlaytime)
        {
            int prevStars = GetLevelStars(levelClass, level);
            if (stars > prevStars)
            {
                if (levelClass == "main")
                {
                    SecurePrefs.AddLong("star", Mathf.Max(0, stars - prevStars));
                }

                SecurePrefs.SetInt(GetLevelPrefsKey(levelClass, level.ToString()), stars);
            }

            if (levelClass == "main")
            {
                // The unlock events fire whenever the level held no stars before this call. Their
                // "unlockLevel.<n>" id is what the hook in Start forwards to the Facebook SDK.
                if (prevStars == 0)
                {
                    Tracker.Instance.Log("unlockLevel." + level, Tracker.PayloadBasic());

                    Tracker.Instance.Log("player.unlockLevel", PayloadUnlockLevel(level + 1), Tracker.PayloadBasic());
                }

                if (stars > 0)
                {
                    Tracker.Instance.Log("player.successLevel", Tracker.PayloadBasic(), PayloadLevel(stars, totalActivePlaytime));
                }
            }
            else
            {
                // A challenge counts as completed once any level at or past its count is finished,
                // whatever the stars.
                if (level >= GetLevelCount(levelClass))
                {
                    // Reach final level of challenge
                    SetChallengeCompleted(levelClass, true);
                }
            }
        }

        /// <summary>
        /// Stored under "level_&lt;class&gt;_completed".
        /// </summary>
        public void SetChallengeCompleted(string levelClass, bool completed)
        {
            SecurePrefs.SetBool(GetLevelPrefsKey(levelClass, "completed"), completed);
        }

        public bool IsChallengeCompleted(string levelClass)
        {
            return SecurePrefs.GetBool(GetLevelPrefsKey(levelClass, "completed"));
        }

        /// <summary>
        /// Logs a play event for the current challenge class, with the GameController's current
        /// level.
        /// </summary>
        public void LogPlayChallengeEvent()
        {
            Tracker.Instance.Log("player.playChallenges." + GameController.Instance.CurrentGameClass, Tracker.PayloadBasic(), PayloadChallengeLevel(GameController.Instance.CurrentLevel));
        }

        /// <summary>
        /// Builds pref keys: main uses "legacy_level" and other classes "level_&lt;class&gt;",
        /// followed by "_&lt;subKey&gt;" when a subkey is given. For example, ("flip", "completed")
        /// gives "level_flip_completed", and ("main", "3_playtime") gives
        /// "legacy_level_3_playtime". Without a subkey, the key stores the class's current level.
        /// </summary>
        string GetLevelPrefsKey(string levelClass, string subKey = null)
        {
            StringBuilder builder = new StringBuilder();
            switch (levelClass)
            {
                case "main":
                    builder.Append("legacy_level");
                    break;
                default:
                    builder.Append("level_" + levelClass);
                    break;
            }

            if (!string.IsNullOrEmpty(subKey))
            {
                builder.Append("_");
                builder.Append(subKey);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Chapter 1 needs 0 stars and chapter 4 needs 72.
        /// </summary>
        public int GetStarsNeededInChapter(int chapter)
        {
            return (chapter - 1) * StarsNeededEachChapter;
        }

        /// <summary>
        /// Playtime arrives in seconds and is reported in minutes; for example, 90 s becomes 1.5
        /// before Tracker.Decimal.
        /// </summary>
        public static Dictionary<string, object> PayloadLevel(int totalStar, double playtimeToSuccess)
        {
            return new Dictionary<string, object>()
            {
                { "totalStar", totalStar },
                { "playtimeToSuccess", Tracker.Decimal(playtimeToSuccess / 60d) }
            };
        }

        /// <summary>
        /// The order value comes from Tracker.AddOrder at the moment the payload is built, as in
        /// the other order-bearing payloads below.
        /// </summary>
        public static Dictionary<string, object> PayloadRetryLevel()
        {
            return new Dictionary<string, object>()
            {
                { "retryOrder", Tracker.AddOrder("retryOrder") }
            };
        }

        public static Dictionary<string, object> PayloadFail(long levelFail)
        {
            return new Dictionary<string, object>()
            {
                { "levelFail", levelFail },
                { "failOrder", Tracker.AddOrder("failOrder") }
            };
        }

        public static Dictionary<string, object> PayloadHint(int hintAmountSpendCoin)
        {
            return new Dictionary<string, object>()
            {
                { "hintAmountSpendCoin", hintAmountSpendCoin },
                { "hintOrder", Tracker.AddOrder("hintOrder") },
            };
        }

        public static Dictionary<string, object> PayloadChallengeLevel(long levelChallenge)
        {
            return new Dictionary<string, object>()
            {
                { "levelChallenge", levelChallenge }
            };
        }

        public static Dictionary<string, object> PayloadCosmetic(string name, string type, int price)
        {
            return new Dictionary<string, object>()
            {
                { "cosmeticName", name },
                { "cosmeticType", type },
                { "cosmeticSpendCoin", price },
                { "cosmeticOrder", Tracker.AddOrder("cosmeticOrder") }
            };
        }

        public static Dictionary<string, object> PayloadUnlockLevel(long levelUnlock)
        {
            return new Dictionary<string, object>()
            {
                { "levelUnlock", levelUnlock }
            };
        }

        public static Dictionary<string, object> PayloadGetCoin(long coin, string source)
        {
            return new Dictionary<string, object>()
            {
                { "getCoinSource", source},
                { "coinGet", coin }
            };
        }

        /// <summary>
        /// Reports the amount spent as a positive number whatever sign is passed in; for example,
        /// -200 becomes 200.
        /// </summary>
        public static Dictionary<string, object> PayloadSpendCoin(long coin, string source)
        {
            if (coin < 0)
            {
                coin = -coin;
            }

            return new Dictionary<string, object>()
            {
                { "spendCoinSource", source },
                { "coinSpend", coin }
            };
        }

        /// <summary>
        /// Values over 60 s are formatted as HH:MM:SS with whole days dropped; for example, 3725
        /// gives 01:02:05 and 90000 gives 01:00:00. Values of 60 or less give plain seconds, such
        /// as 45s.
        /// </summary>
        public static string SecondsToTimer(long seconds)
        {
            StringBuilder builder = new StringBuilder();
            if (seconds > 60)
            {
                long hours = seconds % 86400 / 3600;
                long minutes = seconds % 3600 / 60;
                long secs = seconds % 60;

                if (hours < 10)
                {
                    builder.Append("0");
                }
                builder.Append(hours);
                builder.Append(":");

                if (minutes < 10)
                {
                    builder.Append("0");
                }
                builder.Append(minutes);
                builder.Append(":");

                if (secs < 10)
                {
                    builder.Append("0");
                }
                builder.Append(secs);
            }
            else
            {
                builder.Append(seconds);
                builder.Append("s");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sessions counted by OnSecurePrefsInitialized.
        /// </summary>
        public long SessionOrder
        {
            get
            {
                return SecurePrefs.GetLong(SessionOrderPrefsKey);
            }
        }

        public int LevelCount
        {
            get
            {
                return levelCount;
            }
        }

        /// <summary>
        /// Rounds up, so a partial last chapter still counts; for example, 305 levels give 31
        /// chapters.
        /// </summary>
        public int ChapterCount
        {
            get
            {
                return Mathf.CeilToInt(levelCount / (float)LevelsPerChapter);
            }
        }

        /// <summary>
        /// Reading this on a fresh install writes level 1 as a side effect, through
        /// GetLevelCurrent.
        /// </summary>
        public long CurrentLevel
        {
            get
            {
                return GetLevelCurrent("main");
            }
        }

        /// <summary>
        /// Total main stars, raised only by CompleteLevel.
        /// </summary>
        public long CurrentStars
        {
            get
            {
                return SecurePrefs.GetLong("star");
            }
        }

        public long Coins
        {
            get
            {
                return SecurePrefs.GetLong("coins");
            }
        }

        public long Hints
        {
            get
            {
                return SecurePrefs.GetLong("hints");
            }
        }

        public bool HasBoughtBundle1
        {
            get
            {
                return SecurePrefs.GetBool(IAPBundle1Bought);
            }
        }

        public bool HasBoughtBundleStarter
        {
            get
            {
                return SecurePrefs.GetBool(IAPBundleStarterBought);
            }
        }

        public bool HasBoughtBundleSuper
        {
            get
            {
                return SecurePrefs.GetBool(IAPBundleSuperBought);
            }
        }

        public bool HasBoughtBundleSnow
        {
            get
            {
                return SecurePrefs.GetBool(IAPBundleSnowBought);
            }
        }

        /// <summary>
        /// True only when all four flagged bundles are bought; the themed cosmetic bundles are not
        /// counted. OpenShop uses this to skip the bundle tab.
        /// </summary>
        public bool HasBoughtAllBundles
        {
            get
            {
                return HasBoughtBundle1 && HasBoughtBundleStarter && HasBoughtBundleSuper && HasBoughtBundleSnow;
            }
        }

        /// <summary>
        /// Never returns null.
        /// </summary>
        public string SubscriptionId
        {
            get
            {
                if (subscriptionId == null)
                {
                    subscriptionId = string.Empty;
                }

                return subscriptionId;
            }
        }

        public bool IsSubscribing
        {
            get
            {
                return isSubscribing;
            }
        }

        /// <summary>
        /// The UTC moment of the next daily redeem. It lies in the past once the countdown below is
        /// negative.
        /// </summary>
        public System.DateTime SubscriptionNextRedeemDate
        {
            get
            {
                return System.DateTime.UtcNow.Add(SubscriptionNextRedeemDuration);
            }
        }

        public System.TimeSpan SubscriptionNextRedeemDuration
        {
            get
            {
                // Server field r is read as seconds and reduced by the time since the last
                // successful fetch. For example, r = 3600 with 600 s elapsed gives 3000 s; the
                // result goes negative once the redeem moment has passed.
                return new System.TimeSpan(subscriptionInfoData.r * System.TimeSpan.TicksPerSecond - (System.DateTime.UtcNow.Ticks - updateSubscriptionLastUpdated));
            }
        }

        /// <summary>
        /// Set only when a subscribing receipt is found; otherwise it keeps its last value.
        /// </summary>
        public System.TimeSpan SubscriptionRemainingTime
        {
            get
            {
                return subscriptionRemainingTime;
            }
        }

        public SubscriptionInfoState CurrentSubscriptionInfoState
        {
            get
            {
                return subscriptionInfoState;
            }
        }

        public bool HasSubscribedTrial
        {
            get
            {
                return SecurePrefs.GetBool(SubscriptionTrialPrefsKey);
            }
        }

        /// <summary>
        /// Subscribers get the remote multiplier, 1.3 by default; everyone else gets 1.
        /// </summary>
        public float CoinMultiplier
        {
            get
            {
                if (!isSubscribing)
                {
                    return 1f;
                }
                return RemoteVars.Get<float>("happy_subscription", "coins_multiplier");
            }
        }

        /// <summary>
        /// Operator precedence groups this as (enabled and available) or subscribed, so a player
        /// who has ever subscribed keeps access even if the remote switch is turned off.
        /// </summary>
        public bool IsSubscriptionEnabled
        {
            get
            {
                return RemoteVars.Get<int>("happy_subscription", "enabled") == 1 && SecurePrefs.GetBool(SubscriptionAvailablePrefsKey) || SecurePrefs.GetBool(SubscriptionSubscribedPrefsKey);
            }
        }

        public bool IsChallengeEnabled
        {
            get
            {
                return RemoteVars.Get<int>("ui", "challenge_enabled") == 1;
            }
        }

        /// <summary>
        /// Applies a signed change to the balance and records the reason. A negative amount adds to
        /// the spend counter, while the iap, spin and watch_video source counters add the amount as
        /// given. A positive amount logs getCoin and a negative one logs spendCoin, but only when
        /// the tracker exists; 0 logs nothing. Returns the balance value that AddLong returns.
        /// </summary>
        public long AddCoins(long coins, string reason)
        {
            if (coins < 0)
            {
                SecurePrefs.AddLong(TkCoinSpend, -coins);
            }

            if (reason == "iap")
            {
                SecurePrefs.AddLong(TkCoinFromIAP, coins);
            }
            else if (reason == "spin")
            {
                SecurePrefs.AddLong(TkCoinFromSpin, coins);
            }
            else if (reason == "watch_video")
            {
                SecurePrefs.AddLong(TkCoinFromVideoStore, coins);
            }

            if (Tracker.IsInstantiated)
            {
                if (coins > 0)
                {
                    Tracker.Instance.Log("player.getCoin", Tracker.PayloadBasic(), PayloadGetCoin(coins, reason));
                }
                else if (coins < 0)
                {
                    Tracker.Instance.Log("player.spendCoin", Tracker.PayloadBasic(), PayloadSpendCoin(-coins, reason));
                }
            }

            return SecurePrefs.AddLong("coins", coins);
        }

        /// <summary>
        /// Keeps the same bookkeeping as AddCoins for hints: negative amounts count as usage, and
        /// iap or spin add to their source counters. No tracker event is logged.
        /// </summary>
        public long AddHints(long hints, string reason)
        {
            if (hints < 0)
            {
                SecurePrefs.AddLong(TkHintUsage, -hints);
            }

            if (reason == "iap")
            {
                SecurePrefs.AddLong(TkHintFromIAP, hints);
            }
            else if (reason == "spin")
            {
                SecurePrefs.AddLong(TkHintFromSpin, hints);
            }
            return SecurePrefs.AddLong("hints", hints);
        }

        /// <summary>
        /// Playtime accumulates per class and level under "&lt;class
        /// key&gt;_&lt;level&gt;_playtime", for example "level_flip_3_playtime".
        /// </summary>
        public float IncrementLevelPlaytime(string levelClass, long level, float time)
        {
            return SecurePrefs.AddFloat(GetLevelPrefsKey(levelClass, level + "_playtime"), time);
        }

        public void ResetLevelPlaytime(string levelClass, long level)
        {
            SecurePrefs.SetFloat(GetLevelPrefsKey(levelClass, level + "_playtime"), 0f);
        }

        /// <summary>
        /// Input is blocked during the fade and restored just before the shop loads additively. If
        /// the shop would open on tab 0 while all flagged bundles are owned, it opens on tab 1
        /// instead. The open counter is raised straight away, before the fade ends.
        /// </summary>
        public void OpenShop()
        {
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();

                if (ShopController.currentTabIndex == 0 && HasBoughtAllBundles)
                {
                    ShopController.currentTabIndex = 1;
                }

                SceneManager.LoadScene("Shop", LoadSceneMode.Additive);
            });

            SecurePrefs.AddLong(TkOpenStore, 1L);
        }

        public void OpenCosmetic()
        {
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                SceneManager.LoadScene("Cosmetic", LoadSceneMode.Additive);
            });
        }

        /// <summary>
        /// The promo controller reads these static fields after its scene loads, so they are set
        /// before the load starts.
        /// </summary>
        public void OpenCosmeticPromo(CosmeticItem item, string id, string iapId)
        {
            CosmeticPromoController.cosmeticItem = item;
            CosmeticPromoController.id = id;
            CosmeticPromoController.iapId = iapId;
            SceneManager.LoadScene("CosmeticPromo", LoadSceneMode.Additive);
        }

        public void ShowNotEnoughCoins(System.Action callback)
        {
            StartCoroutine(ShowNotEnoughCoinsCoroutine(callback));
        }

        /// <summary>
        /// LoadScene finishes on a later frame, so this waits until the scene reports loaded before
        /// using the controller instance.
        /// </summary>
        IEnumerator ShowNotEnoughCoinsCoroutine(System.Action callback)
        {
            SceneManager.LoadScene("NotEnoughCoins", LoadSceneMode.Additive);
            while (!SceneManager.GetSceneByName("NotEnoughCoins").isLoaded)
            {
                yield return null;
            }

            NotEnoughCoinsController.Instance.SetCallback(callback);
        }

        /// <summary>
        /// Unloads any loaded copy first, so each call shows a fresh gacha scene.
        /// </summary>
        public void NewGacha()
        {
            if (SceneManager.GetSceneByName("Gacha").isLoaded)
            {
                SceneManager.UnloadSceneAsync("Gacha");
            }
            SceneManager.LoadScene("Gacha", LoadSceneMode.Additive);
        }

        public void NewGachaBall()
        {
            if (SceneManager.GetSceneByName("GachaBall").isLoaded)
            {
                SceneManager.UnloadSceneAsync("GachaBall");
            }
            SceneManager.LoadScene("GachaBall", LoadSceneMode.Additive);
        }

        /// <summary>
        /// The first two handlers record the prompt as answered and report true. The third records
        /// false and reports false. The last reports false without touching the stored flag.
        /// </summary>
        public void ShowRateUs(System.Action<bool> callback = null)
        {
            HcgController.Instance.ShowRateUs("com.norvovex.lineandwater",
                Localization.GetText("rate_us_title"),
                Localization.GetText("rate_us_content"),
                Localization.GetText("rate_us_rate_now"),
                Localization.GetText("rate_us_decline"),
                Localization.GetText("rate_us_remind"),
                () =>
                {
                    SecurePrefs.SetBool(RatePrefsKey, true);
                    if (callback != null)
                        callback(true);
                }, () =>
                {
                    SecurePrefs.SetBool(RatePrefsKey, true);
                    if (callback != null)
                        callback(true);
                }, () =>
                {
                    SecurePrefs.SetBool(RatePrefsKey, false);
                    if (callback != null)
                        callback(false);
                }, () =>
                {
                    if (callback != null)
                        callback(false);
                });
        }

        public void OpenSettings()
        {
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                SceneManager.LoadScene("Settings", LoadSceneMode.Additive);
            });
        }

        /// <summary>
        /// Skips the interstitial while fewer than rewarded_delay seconds have passed since a
        /// rewarded ad finished. For example, with a 60 s delay, an ad finished at time 100 blocks
        /// interstitials until time 160.
        /// </summary>
        public void ShowInterstitialAd()
        {
            if (!(Time.time - lastRewardedAdWatched < RemoteVars.Get<float>("interstitial", "rewarded_delay")))
            {
                HcgController.Instance.ShowInterstitialAd();
            }
        }

        /// <summary>
        /// Counts taps made while no rewarded ad is ready, but still forwards the request. On
        /// completion the time is stamped before the callback runs, so anything the callback
        /// triggers already sees the new interstitial pause.
        /// </summary>
        public void ShowRewardedAd(System.Action callback, string source)
        {
            if (!HcgController.Instance.IsRewardedAdAvailable)
            {
                SecurePrefs.AddLong(TkClickNoAds, 1L);
            }

            HcgController.Instance.ShowRewardedAd(() =>
            {
                lastRewardedAdWatched = Time.time;
                callback();
            }, source);
        }

        /// <summary>
        /// Loads only after the player confirms. The current consent choices are read first and
        /// written back after deserialising, so a cloud save cannot change them, and the Main scene
        /// is then reloaded to pick up the restored prefs. A failure while deserialising shows an
        /// error popup instead.
        /// </summary>
        public void LoadFromCloud()
        {
            if (!SecurePrefs.IsInitialized)
            {
                return;
            }

            byte[] bytes = CloudPrefs.GetBytes(CloudDataPrefsKey);
            if (bytes != null && bytes.Length > 0)
            {
                MNPopup popup = new MNPopup(Localization.GetText("Load"), Localization.GetText("cloud_load_success"));
                popup.AddAction(Localization.GetText("ok"), () =>
                {
                    try
                    {
                        bool analyticsConsent = HcgController.Instance.AnalyticsConsent;
                        bool adsConsent = HcgController.Instance.AdsConsent;

                        SecurePrefs.Deserialize(bytes);

                        // restore user consent info (not to be overridden by cloud save)
                        SecurePrefs.SetBool("gdpr_analytics", analyticsConsent);
                        SecurePrefs.SetBool("gdpr_ads", adsConsent);

                        PanelFade.Show(() =>
                        {
                            SceneManager.LoadScene("Main", LoadSceneMode.Single);
                        });
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError("Error parsing save file: " + e.Message);
                        MNPopup error = new MNPopup(Localization.GetText("error"), Localization.GetText("unknown_error"));
                        error.AddAction(Localization.GetText("ok"), () => { });
                        error.Show();
                    }
                });
                popup.Show();
            }
            else
            {
                MNPopup popup = new MNPopup(Localization.GetText("Load"), Localization.GetText("cloud_load_no_data"));
                popup.AddAction(Localization.GetText("ok"), () => { });
                popup.Show();
            }
        }

        /// <summary>
        /// Serialises all secure prefs into one cloud entry and shows a popup with the result of
        /// the sync.
        /// </summary>
        public void SaveToCloud()
        {
            if (!SecurePrefs.IsInitialized)
            {
                return;
            }

            CloudPrefs.SetBytes(CloudDataPrefsKey, SecurePrefs.Serialize());

            if (CloudPrefs.Synchronize())
            {
                MNPopup popup = new MNPopup(Localization.GetText("save"), Localization.GetText("cloud_save_success"));
                popup.AddAction(Localization.GetText("ok"), () => { });
                popup.Show();
            }
            else
            {
                MNPopup popup = new MNPopup(Localization.GetText("error"), Localization.GetText("cloud_save_error"));
                popup.AddAction(Localization.GetText("ok"), () => { });
                popup.Show();
            }
        }

        /// <summary>
        /// Shuffles a copy of the template by swapping each position with a random position from
        /// the whole list. It then saves the result and returns it as comma-separated ints, such as
        /// "0,2,0,4,...".
        /// </summary>
        string RenewFreePrizeCycle()
        {
            List<FreePrizeType> freePrizeCycle = new List<FreePrizeType>(freePrizeCycleTemplate);
            for (int i = 0; i < freePrizeCycle.Count; ++i)
            {
                int randomIndex = Random.Range(0, freePrizeCycle.Count);
                FreePrizeType freePrizeType = freePrizeCycle[i];
                freePrizeCycle[i] = freePrizeCycle[randomIndex];
                freePrizeCycle[randomIndex] = freePrizeType;
            }

            string[] ss = new string[freePrizeCycle.Count];
            for (int i = 0; i < freePrizeCycle.Count; ++i)
            {
                ss[i] = ((int)freePrizeCycle[i]).ToString();
            }

            string s = string.Join(",", ss);
            SecurePrefs.SetString(FreePrizeCyclePrefsKey, s);

            return s;
        }

        /// <summary>
        /// Picks the next free prize. In a returning player's session, the first call gives a
        /// random cosmetic and the second a GachaBall. Remote mode 1 picks uniformly among all five
        /// types. Otherwise the stored cycle is read, or created if missing, and the saved index
        /// hands out its next entry.
        /// </summary>
        public FreePrizeType GetCurrentFreePrizeType()
        {
            if (isOldUser == 1)
            {
                isOldUser = 2;
                FreePrizeType[] types = { FreePrizeType.CosmeticWater, FreePrizeType.CosmeticGlass, FreePrizeType.CosmeticPen };
                return types[Random.Range(0, types.Length)];
            }
            else if (isOldUser == 2)
            {
                isOldUser = 0;
                return FreePrizeType.GachaBall;
            }

            if (RemoteVars.Get<int>("ads", "free_prize_mode") == 1)
            {
                FreePrizeType[] types = { FreePrizeType.Gacha, FreePrizeType.GachaBall, FreePrizeType.CosmeticWater, FreePrizeType.CosmeticGlass, FreePrizeType.CosmeticPen };
                return types[Random.Range(0, types.Length)];
            }

            string s = SecurePrefs.GetString(FreePrizeCyclePrefsKey);
            if (string.IsNullOrEmpty(s))
            {
                s = RenewFreePrizeCycle();
            }

            string[] entries = s.Split(',');
            List<FreePrizeType> freePrizeCycle = new List<FreePrizeType>(entries.Length);
            for (int i = 0; i < entries.Length; ++i)
            {
                int entry = 0;
                if (!int.TryParse(entries[i], out entry))
                {
                    entry = 0;
                }
                freePrizeCycle.Add((FreePrizeType)entry);
            }

            // Past the end, the index restarts at 0 over the same stored order, because a new
            // shuffle happens only when no cycle is stored. This also covers a stored cycle that
            // became shorter.
            int cycle = SecurePrefs.GetInt(FreePrizeCycleIndexPrefsKey);
            if (cycle >= freePrizeCycle.Count)
            {
                cycle = 0;
            }

            FreePrizeType result = freePrizeCycle[cycle];
            ++cycle;
            SecurePrefs.SetInt(FreePrizeCycleIndexPrefsKey, cycle);

            return result;
        }

        /// <summary>
        /// Pushes the equipped water colour to the water camera and to the shared ice colour.
        /// </summary>
        public void ApplyWaterColor()
        {
            Color color = Cosmetics.GetUsedWater().color;
            SceneSingleton<WaterCamera>.Instance.SetColor(color);
            Ice.color = color;
        }

        /// <summary>
        /// Clears the spawned water and ice objects.
        /// </summary>
        public void ClearSpawnedObjects()
        {
            Pipe.ClearWaters();
            FreezeItem.ClearIces();
        }
    }
}
