/*
 * Each spawn creates a tinted Image under this object and moves it to the panel's position over
 * 0.6 seconds with a quadratic ease-in. On arrival the image is destroyed and the amount is taken
 * off the panel's valueToBeAdded. Coins and hints share this one path and differ only in the label
 * and the panel type whose pending value they reduce.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Five;

namespace Water
{
    /// <summary>
    /// Flies coins or hints from a point to their panel; when the effect arrives, the amount is released to the panel.
    /// </summary>
    public class CurrencyEffectController : Singleton<CurrencyEffectController>
    {
        const float Duration = 0.6f;

        public void SpawnCoins(int amount, Vector3 from, PanelCoins panel)
        {
            SpawnCoins(amount, from, panel, Color.white);
        }

        public void SpawnCoins(int amount, Vector3 from, PanelCoins panel, Color color)
        {
            // Math.Max keeps the pending value from going negative: pending 30 and amount 50 give
            // 0, not -20.
            Spawn("coins", amount, from, panel, color, () => panel.valueToBeAdded = Math.Max(0, panel.valueToBeAdded - amount));
        }

        public void SpawnHints(int amount, Vector3 from, PanelHints panel)
        {
            SpawnHints(amount, from, panel, Color.white);
        }

        public void SpawnHints(int amount, Vector3 from, PanelHints panel, Color color)
        {
            Spawn("hints", amount, from, panel, color, () => panel.valueToBeAdded = Math.Max(0, panel.valueToBeAdded - amount));
        }

        void Spawn(string currency, int amount, Vector3 from, Component panel, Color color, Action release)
        {
            // A missing panel spawns nothing, so no effect is ever created without a destination.
            if (panel == null)
            {
                return;
            }
            GameObject effect = new GameObject("Effect " + currency, typeof(Image));
            effect.GetComponent<Image>().color = color;
            effect.transform.SetParent(transform);
            effect.transform.position = from;
            effect.transform.DOMove(panel.transform.position, Duration).SetEase(Ease.InQuad).OnComplete(() =>
            {
                Destroy(effect);
                // Checked again because the panel can be destroyed during the flight, and Unity's
                // overloaded == makes a destroyed component compare equal to null.
                if (panel != null)
                {
                    release();
                }
                Debug.Log("[Effect] +" + amount + " " + currency + " arrived");
            });
        }
    }
}
