using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Five;

namespace Water
{
    /// <summary>
    /// Tells the player the coins are short; the callback runs when the screen closes.
    /// </summary>
    public class NotEnoughCoinsController : SceneSingleton<NotEnoughCoinsController>
    {
        Action callback;

        public void SetCallback(Action callback)
        {
            this.callback = callback;
        }

        public void Close()
        {
            SceneManager.UnloadSceneAsync("NotEnoughCoins");
            if (callback != null)
            {
                callback();
                callback = null;
            }
        }

        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Close();
            }
        }
    }
}
