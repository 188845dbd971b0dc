/*
 * Shows a tutorial overlay. Input is disabled while the content pops in; after skipDelay seconds
 * the skip button grows into view and input is enabled again. Skip, also bound to Escape, unloads
 * this object's own scene and re-enables input.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using DG.Tweening;

namespace Water
{
    public class TutorialController : MonoBehaviour
    {
        public RectTransform content;
        public RectTransform buttonSkip;
        public float skipDelay = 0.5f;

        IEnumerator Start()
        {
            Five.Singleton<Hcg.HcgController>.Instance.DisableInput();

            buttonSkip.gameObject.SetActive(false);
            // Zero scale so that DOScale later grows the button from nothing.
            buttonSkip.transform.localScale = Vector3.zero;
            content.transform.DOPunchScale(Vector3.one * 0.15f, 0.2f).SetEase(Ease.OutBack);

            yield return Five.Wait.For(skipDelay);

            buttonSkip.gameObject.SetActive(true);
            buttonSkip.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);

            Five.Singleton<Hcg.HcgController>.Instance.EnableInput();
        }

        public void Skip()
        {
            SceneManager.UnloadSceneAsync(gameObject.scene.name);
            Five.Singleton<Hcg.HcgController>.Instance.EnableInput();
        }

        void Update()
        {
            // Escape can skip even before the skip button appears.
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Skip();
            }
        }
    }
}
