// Stand-in for the studio framework's root object and analytics (Hcg; Albeza is the same framework under another name).
// It starts the stores in order, locks input, and stands in for ads, the rate-us dialog and the analytics service by printing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Five;
using UnityEngine;
using UnityEngine.Events;

namespace Hcg
{
    public class HcgController : Singleton<HcgController>
    {
        public enum IAPType { Consumable, NonConsumable, Subscription }

        public enum InterstitialMethod { Counter, Timer }

        public class IAPItem
        {
            public string id;
            public IAPType type;
        }

        bool inputEnabled = true;

        public IAPItem[] iapItems = new IAPItem[0];
        public Func<bool> customHasRemoveAds;
        public UnityEvent onRemoteVarsUpdated = new UnityEvent();
        public InterstitialMethod interstitialMethod;

        public static bool IsReady { get; private set; }

        public bool IsInputEnabled => inputEnabled;
        public bool IsSFXMuted => SecurePrefs.GetBool("sfx_muted");
        public bool IsRewardedAdAvailable => true;
        public bool AnalyticsConsent => SecurePrefs.GetBool("gdpr_analytics");
        public bool AdsConsent => SecurePrefs.GetBool("gdpr_ads");
        public string PersistentDataPath => Application.persistentDataPath;
        public bool HasRemoveAds => SecurePrefs.GetBool("remove_ads") || (customHasRemoveAds != null && customHasRemoveAds());

        /// <summary>Waits a frame so that every object has started, then prefs, the store and remote vars, in that order.</summary>
        IEnumerator Start()
        {
            yield return null;
            SecurePrefs.Initialize(PersistentDataPath);
            Debug.Log("[Hcg] secure prefs initialized from " + PersistentDataPath);
            PlayerLoop.SendToAll("OnSecurePrefsInitialized");
            IAPManager.Instance.Initialize(iapItems.Length);
            PlayerLoop.SendToAll("OnInAppPurchaseInitialized", true);
            RemoteVars.Fetch();
            Debug.Log("[Hcg] remote vars fetched");
            onRemoteVarsUpdated.Invoke();
            IsReady = true;
        }

        public void DisableInput() => inputEnabled = false;
        public void EnableInput() => inputEnabled = true;
        public void SetSFXMuted(bool muted) => SecurePrefs.SetBool("sfx_muted", muted);

        public void SaveProgress()
        {
            SecurePrefs.Save();
            Debug.Log("[Hcg] progress saved");
        }

        public void TriggerTaptic(float intensity) => Debug.Log("[Taptic] " + intensity);

        public void RefreshAllAds()
        {
            if (!HasRemoveAds) Debug.Log("[Ads] banner shown");
        }

        public void HideBannerAd() => Debug.Log("[Ads] banner hidden");

        public void ApplyRemoveAds()
        {
            SecurePrefs.SetBool("remove_ads", true);
            ApplyRemoveAdsEffect();
        }

        public void ApplyRemoveAdsEffect()
        {
            HideBannerAd();
            UI.ButtonRemoveAds.UpdateUI();
        }

        public void ShowInterstitialAd()
        {
            Debug.Log(HasRemoveAds ? "[Ads] no interstitial: ads removed" : "[Ads] interstitial shown (" + interstitialMethod + ")");
        }

        public void ShowRewardedAd(Action callback, string source)
        {
            Debug.Log("[Ads] rewarded video watched: " + source);
            callback();
        }

        /// <summary>The native dialog: its buttons are rate now, ok (already rated), decline and remind later.</summary>
        public void ShowRateUs(string storeId, string title, string message, string rateNow, string decline, string remind,
            Action onRate, Action onRated, Action onDecline, Action onRemind)
        {
            var popup = new MNPopup(title, message);
            popup.AddAction(rateNow, () =>
            {
                Application.OpenURL("market://details?id=" + storeId);
                onRate();
            });
            popup.AddAction(Localization.GetText("ok"), onRated);
            popup.AddAction(decline, onDecline);
            popup.AddAction(remind, onRemind);
            popup.Show();
        }

        void OnApplicationPause(bool pause)
        {
            if (pause && SecurePrefs.IsInitialized) SecurePrefs.Save();
        }

        void OnApplicationQuit()
        {
            if (SecurePrefs.IsInitialized) SecurePrefs.Save();
        }

        static HcgController()
        {
            PlayerLoop.onReset += () => IsReady = false;
        }
    }

    public class Tracker : Singleton<Tracker>
    {
        public static event Action<string, Dictionary<string, object>> onEventLogged;
        public static event Action<Dictionary<string, string>> onUserPropertiesUpdated;
        public static event Action<Dictionary<string, object>> onPayloadBasicCreated;
        public static event Action<Dictionary<string, object>> onPayloadIAPCreated;

        public static bool IsReady => HcgController.IsReady;

        public void Log(string eventId, params Dictionary<string, object>[] payloads)
        {
            var payload = new Dictionary<string, object>();
            foreach (var part in payloads)
                foreach (var pair in part) payload[pair.Key] = pair.Value;
            Debug.Log("[Tracker] " + eventId + " {" + string.Join(", ", payload.Select(p => p.Key + "=" + p.Value)) + "}");
            onEventLogged?.Invoke(eventId, payload);
        }

        public static Dictionary<string, object> PayloadBasic()
        {
            var payload = new Dictionary<string, object>();
            onPayloadBasicCreated?.Invoke(payload);
            return payload;
        }

        public static Dictionary<string, object> PayloadIAP(string iapId)
        {
            var payload = new Dictionary<string, object> { { "iapID", iapId } };
            onPayloadIAPCreated?.Invoke(payload);
            return payload;
        }

        public static double Decimal(double value) => Math.Round(value, 2);

        public static long AddOrder(string key) => SecurePrefs.AddLong(key, 1L);

        public void UpdateUserProperties()
        {
            var properties = new Dictionary<string, string>();
            onUserPropertiesUpdated?.Invoke(properties);
            Debug.Log("[Tracker] user properties: " + properties.Count);
        }

        static Tracker()
        {
            PlayerLoop.onReset += () =>
            {
                onEventLogged = null;
                onUserPropertiesUpdated = null;
                onPayloadBasicCreated = null;
                onPayloadIAPCreated = null;
            };
        }
    }
}

namespace Hcg.UI
{
    /// <summary>A remove-ads button; hidden once ads are removed.</summary>
    public class ButtonRemoveAds : MonoBehaviour
    {
        public static void UpdateUI()
        {
            foreach (var button in PlayerLoop.All<ButtonRemoveAds>().ToArray())
                button.gameObject.SetActive(!HcgController.Instance.HasRemoveAds);
        }
    }
}

namespace Albeza
{
    /// <summary>The framework's root under its other name: the same class and the same object.</summary>
    public class AlbezaController : Hcg.HcgController { }

    public class Tracker : Hcg.Tracker { }
}
