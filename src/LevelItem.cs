using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Water
{
    /// <summary>
    /// One entry of the Levels screen, filled by LevelsController: the level's number, stars, lock and preview; a
    /// locked chapter's first entry also shows the stars it needs.
    /// </summary>
    public class LevelItem : MonoBehaviour
    {
        public TextMeshProUGUI levelText;
        public GameObject[] stars;
        public GameObject panelLocked;
        public TextMeshProUGUI starsNeededText;
        public RawImage preview;
        public UnityEvent onClick;

        public void OnClick()
        {
            onClick.Invoke();
        }
    }
}
