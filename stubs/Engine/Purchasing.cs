// Stand-in for Unity IAP's subscription types (UnityEngine.Purchasing), filled by the billing stand-in.
using System;

namespace UnityEngine.Purchasing
{
    public enum Result { True, False }

    public class SubscriptionInfo
    {
        readonly string productId;
        readonly DateTime expireDate;
        readonly bool freeTrial;

        public SubscriptionInfo(string productId, DateTime expireDate, bool freeTrial)
        {
            this.productId = productId;
            this.expireDate = expireDate;
            this.freeTrial = freeTrial;
        }

        public string getProductId() => productId;
        public DateTime getExpireDate() => expireDate;
        public TimeSpan getRemainingTime() => expireDate - DateTime.UtcNow;
        public Result isSubscribed() => DateTime.UtcNow < expireDate ? Result.True : Result.False;
        public Result isFreeTrial() => freeTrial ? Result.True : Result.False;
        /// <summary>
        /// Always Result.False in this stub, unlike Unity IAP, which reads the introductory price
        /// period from the receipt.
        /// </summary>
        public Result isIntroductoryPricePeriod() => Result.False;
    }
}
