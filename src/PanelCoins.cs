using TMPro;
using Five;

namespace Water
{
    /// <summary>
    /// The coin balance, less the coins still on their way to it.
    /// </summary>
    public class PanelCoins : SceneSingleton<PanelCoins>
    {
        public TextMeshProUGUI text;
        public long valueToBeAdded;

        void Update()
        {
            text.text = (AppController.Instance.Coins - valueToBeAdded).ToString();
        }
    }
}
