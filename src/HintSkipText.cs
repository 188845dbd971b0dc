/*
 * Sets the label to HINT when the remote skip mode is 0 or 1, or to SKIP when it is 2, and leaves
 * any other mode's text as it is.
 */
using UnityEngine;
using TMPro;
using Five;

namespace Water
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class HintSkipText : MonoBehaviour
    {
        public TextMeshProUGUI text;
        private void Reset()
        {
            text = GetComponent<TextMeshProUGUI>();
        }

        void Start()
        {
            // Repeats the OnEnable work, in case OnEnable ran before prefs were initialized.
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
                text.text = "HINT";
            }
            else if (mode == 2)
            {
                text.text = "SKIP";
            }
        }
    }
}
