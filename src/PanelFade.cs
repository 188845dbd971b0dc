using System;
using UnityEngine;
using DG.Tweening;
using Five;

namespace Water
{
    /// <summary>
    /// The black screen between screens: Show fades it in, Hide fades it out, each calling back when done.
    /// </summary>
    public class PanelFade : SceneSingleton<PanelFade>
    {
        const float Duration = 0.25f;

        int fades;

        public CanvasGroup canvasGroup;
        public bool isFading;

        public static void Show(Action callback)
        {
            Instance.Fade(1f, callback);
        }

        public static void Hide(Action callback = null)
        {
            Instance.Fade(0f, callback);
        }

        void Fade(float alpha, Action callback)
        {
            fades++;
            isFading = true;
            canvasGroup.DOFade(alpha, Duration).OnComplete(() =>
            {
                fades--;
                isFading = fades > 0;
                if (callback != null)
                {
                    callback();
                }
            });
        }
    }
}
