using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Five;

namespace Water
{
    /// <summary>
    /// Offers the answer for a rewarded video: once watched, the hint is shown and the level retried.
    /// </summary>
    public class PreviewAnswerController : SceneSingleton<PreviewAnswerController>
    {
        Action<bool> callback;

        public void SetCallback(Action<bool> callback)
        {
            this.callback = callback;
        }

        public void Watch()
        {
            AppController.Instance.ShowRewardedAd(() =>
            {
                Close(true);
                DrawController.Instance.Hint();
                GameController.Instance.Retry();
            }, "preview_answer");
        }

        public void Skip()
        {
            Close(false);
        }

        void Close(bool watched)
        {
            SceneManager.UnloadSceneAsync("PreviewAnswer");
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
