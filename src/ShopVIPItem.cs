/*
 * One VIP plan card with two states. MarkUnsubscribed shows the price panel and hides the timer
 * and check; MarkSubscribed does the reverse and shows the remaining time. OnClick forwards a UI
 * click to onClick, where the shop attaches its purchase call.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using TMPro;

namespace Water
{
    public class ShopVIPItem : MonoBehaviour
    {
        public RectTransform panelPrice;
        public TextMeshProUGUI priceText;
        public RectTransform panelTimer;
        public TextMeshProUGUI timerText;
        public Image check;
        public UnityEvent onClick = new UnityEvent();

        public void MarkUnsubscribed(string price)
        {
            panelPrice.gameObject.SetActive(true);
            panelTimer.gameObject.SetActive(false);
            check.gameObject.SetActive(false);

            priceText.text = price;
        }

        public void MarkSubscribed(string duration)
        {
            panelPrice.gameObject.SetActive(false);
            panelTimer.gameObject.SetActive(true);
            check.gameObject.SetActive(true);

            timerText.text = duration;
        }

        public void OnClick()
        {
            onClick.Invoke();
        }
    }
}
