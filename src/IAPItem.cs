/*
 * Shows a store item's price and, when a value label is assigned, a remote iap value keyed by the
 * product id without its app identifier prefix. A click starts the purchase with no callback.
 */
using TMPro;
using UnityEngine;
using Five;

namespace Water
{
    public class IAPItem : MonoBehaviour
    {
        public string id;
        public TextMeshProUGUI priceText;
        public TextMeshProUGUI valueText;

        void Start()
        {
            priceText.text = IAPManager.Instance.GetProductCompletePrice(id);
            if (valueText != null)
            {
                valueText.text = RemoteVars.Get<int>("iap", id.Replace(Application.identifier + ".", string.Empty)).ToString();
            }
        }

        public void OnClick()
        {
            IAPManager.Instance.Purchase(id, null);
        }
    }
}
