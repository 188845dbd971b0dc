/*
 * Shows the wheel sprite that matches the remote free_prize prize_type each time the object is
 * enabled, using the first sprite when the value is past the end of the array.
 */
using UnityEngine;
using UnityEngine.UI;
using Five;

namespace Water
{
    [RequireComponent(typeof(Image))]
    public class GachaWheelAlternative : MonoBehaviour
    {
        public Image image;
        public Sprite[] wheels;

        private void Reset()
        {
            image = GetComponent<Image>();
        }

        void Start()
        {
            OnEnable();
        }

        private void OnEnable()
        {
            // OnEnable runs before Start, so if prefs are not ready then, the call from Start
            // gives the sprite a second chance to be set.
            if (!SecurePrefs.IsInitialized)
            {
                return;
            }
            int prizeMode = RemoteVars.Get<int>("free_prize", "prize_type");
            // Only the upper bound is checked; a negative value is not handled here.
            if (prizeMode >= wheels.Length) prizeMode = 0;
            image.sprite = wheels[prizeMode];
        }
    }
}
