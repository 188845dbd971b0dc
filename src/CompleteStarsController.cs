using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Five;

namespace Water
{
    /// <summary>
    /// Offers the third star for a rewarded video; the callback says whether it was watched.
    /// </summary>
    public class CompleteStarsController : SceneSingleton<CompleteStarsController>
    {
        Action<bool> callback;

        public void SetCallback(Action<bool> callback)
        {
            this.callback = callback;
        }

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

        public void Skip()
        {
            Close(false);
        }

        void Close(bool watched)
        {
            SceneManager.UnloadSceneAsync("CompleteStars");
            if (callback != null)
            {
                callback(watched);
                callback = null;
            }
        }

        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Skip();
            }
        }
    }
}
