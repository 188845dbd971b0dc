/*
 * Sets the image to the hint sprite when the remote skip mode is 0 or 1, or to the skip sprite
 * when it is 2, and leaves it unchanged for any other mode.
 */
using UnityEngine;
using UnityEngine.UI;
using Five;

namespace Water
{
    [RequireComponent(typeof(Image))]
    public class HintSkipIcon : MonoBehaviour
    {
        public Image image;
        public Sprite hint;
        public Sprite skip;
        
        private void Reset()
        {
            image = GetComponent<Image>();
        }
        
        void Start()
        {
            // Repeats the OnEnable work, because OnEnable runs before Start and may have returned
            // early when prefs were not yet initialized.
            OnEnable();
        }
        
        private void OnEnable()
        {
            if (!SecurePrefs.IsInitialized)
            {
                return;
            }
            int mode = RemoteVars.Get<int>("skip", "mode");
            if (mode == 0 || mode == 1)
            {
                image.sprite = hint;
            }
            else if (mode == 2)
            {
                image.sprite = skip;
            }
        }
    }
}
