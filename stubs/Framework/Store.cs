// Stand-in for the studio framework's billing (Five.IAPManager). It answers unpaid: a purchase fails unless a test's own
// call has made the product paid, and then it succeeds and raises onReceiptValidated. Nothing else can pay.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Five
{
    public class IAPManager
    {
        public enum PurchaseResult { Success, Failed }

        public static IAPManager Instance { get; private set; } = new IAPManager();

        readonly Dictionary<string, DateTime> receipts = new Dictionary<string, DateTime>();
        readonly Dictionary<string, string> prices = new Dictionary<string, string>();
        readonly HashSet<string> trials = new HashSet<string>();

        public bool IsInitialized { get; private set; }

        public event Action<string> onReceiptValidated;

        internal void Initialize(int productCount)
        {
            IsInitialized = true;
            Debug.Log("[IAP] store initialized with " + productCount + " products");
        }

        public string GetProductCompletePrice(string id) => prices.TryGetValue(id, out var price) ? price : string.Empty;

        public void Purchase(string id, Action<PurchaseResult> callback)
        {
            if (!IsInitialized || !receipts.ContainsKey(id))
            {
                Debug.Log("[IAP] purchase of " + id + " failed: not paid");
                callback?.Invoke(PurchaseResult.Failed);
                return;
            }
            Debug.Log("[IAP] purchased " + id);
            Hcg.Tracker.Instance.Log("player.iap", Hcg.Tracker.PayloadBasic(), Hcg.Tracker.PayloadIAP(id));
            onReceiptValidated?.Invoke(id);
            callback?.Invoke(PurchaseResult.Success);
        }

        public void RefreshSubscriptionInfo() { }

        /// <summary>A paid subscription's receipt, expiring a week, month or year after it was paid; else null.</summary>
        public SubscriptionInfo GetSubscriptionInfo(string id)
        {
            if (!receipts.TryGetValue(id, out var paid) || !id.Contains("subscription")) return null;
            var expiry = id.Contains("yearly") ? paid.AddYears(1) : id.Contains("monthly") ? paid.AddMonths(1) : paid.AddDays(7);
            return new SubscriptionInfo(id, expiry, trials.Contains(id));
        }

        /// <summary>Tests only: the product counts as paid from the given time; a subscription may be a free trial.</summary>
        internal void Pay(string id, DateTime paidAt, bool freeTrial = false)
        {
            receipts[id] = paidAt;
            if (freeTrial) trials.Add(id);
        }

        /// <summary>Tests only: the price the store shows.</summary>
        internal void SetPrice(string id, string price) => prices[id] = price;

        static IAPManager()
        {
            PlayerLoop.onReset += () => Instance = new IAPManager();
        }
    }
}
