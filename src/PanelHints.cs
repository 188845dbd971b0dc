using TMPro;
using Five;

namespace Water
{
    /// <summary>
    /// The hint balance, less the hints still on their way to it.
    /// </summary>
    public class PanelHints : SceneSingleton<PanelHints>
    {
        public TextMeshProUGUI text;
        public long valueToBeAdded;

        void Update()
        {
            text.text = (AppController.Instance.Hints - valueToBeAdded).ToString();
        }
    }
}
