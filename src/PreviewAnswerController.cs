namespace Water
{
    /// <summary>
    /// Offers the answer for a rewarded video: once watched, the hint is shown and the level retried.
    /// </summary>
    public class PreviewAnswerController : RewardedOfferController<PreviewAnswerController>
    {
        public void Watch()
        {
            AppController.Instance.ShowRewardedAd(() =>
            {
                Close(true);
                DrawController.Instance.Hint();
                GameController.Instance.Retry();
            }, "preview_answer");
        }
    }
}
