/*
 * Records tracking counters when the offer starts, when Watch is pressed and when the rewarded ad
 * completes, then closes with a true result once the reward is granted.
 */
using Five;

namespace Water
{
    /// <summary>
    /// Offers the third star for a rewarded video.
    /// </summary>
    public class CompleteStarsController : RewardedOfferController<CompleteStarsController>
    {
        void Start()
        {
            SecurePrefs.AddLong(AppController.TkCollectStarIcon, 1);
        }

        public void Watch()
        {
            SecurePrefs.AddLong(AppController.TkCollectStarPush, 1);
            AppController.Instance.ShowRewardedAd(() =>
            {
                SecurePrefs.AddLong(AppController.TkCollectStarWatch, 1);
                Close(true);
            }, "complete_stars");
        }
    }
}
