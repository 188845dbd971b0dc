using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Five;

namespace Water
{
    /// <summary>
    /// A screen offering something for a rewarded video; it closes its own scene, and the callback says whether the
    /// video was watched. Escape skips it.
    /// </summary>
    public class RewardedOfferController<T> : SceneSingleton<T> where T : MonoBehaviour
    {
        Action<bool> callback;

        public void SetCallback(Action<bool> callback)
        {
            this.callback = callback;
        }

        public void Skip()
        {
            Close(false);
        }

        protected void Close(bool watched)
        {
            SceneManager.UnloadSceneAsync(gameObject.scene.name);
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
