/*
 * Fills the promo screen from static fields that must be set before the scene loads. The title is
 * the water's bundle name, or id when the cosmetic is not a water or has no bundle name, and the
 * price is read from the store for iapId. Buy closes the screen only after a successful purchase,
 * and Close or Escape unloads the CosmeticPromo scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Five;
using TMPro;

namespace Water
{
    /// <summary>
    /// Offers the cosmetic given to AppController.OpenCosmeticPromo; Buy purchases its product through the store.
    /// </summary>
    public class CosmeticPromoController : MonoBehaviour
    {
        public static CosmeticItem cosmeticItem;
        public static string id;
        public static string iapId;

        public TextMeshProUGUI titleText;
        public TextMeshProUGUI priceText;

        void Start()
        {
            CosmeticWater water = cosmeticItem as CosmeticWater;
            titleText.text = water != null && !string.IsNullOrEmpty(water.bundleName) ? water.bundleName : id;
            priceText.text = IAPManager.Instance.GetProductCompletePrice(iapId);
        }

        public void Buy()
        {
            IAPManager.Instance.Purchase(iapId, result =>
            {
                // Any other result leaves the promo open, so the player can try again or close it.
                if (result == IAPManager.PurchaseResult.Success)
                {
                    Close();
                }
            });
        }

        public void Close()
        {
            SceneManager.UnloadSceneAsync("CosmeticPromo");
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
