/*
 * Drives one shop tile for a water cosmetic: Init looks the water up in Cosmetics, fills in price
 * and color, and shows exactly one of the locked, unlocked or equipped panels. OnClick equips an
 * owned water, buys and equips an affordable one, or opens the shop. For a limited unlock, Init
 * captures the remaining seconds, and Update counts them down; at zero Update fires
 * onDurationEnded and reruns Init so the panels reflect the lost ownership.
 */
using UnityEngine;

using UI = UnityEngine.UI;
using TMP = TMPro;

using Events = UnityEngine.Events;

using System;

namespace Water {
	public class CosmeticWaterItem : MonoBehaviour {

		private long lastUpdatedDuration;
		private float duration;

		public string id;

		// WaterItem
		public TMP.TextMeshProUGUI textPrice;

		public UI.Image waterColor;

		public GameObject panelUnlocked;
		public GameObject panelLocked;
		public GameObject panelEquipped;

		public GameObject panelTimer;
		public TMP.TextMeshProUGUI panelTimerText;

		public AudioClip soundUnlock;

		public Events.UnityEvent onClick;
		public Events.UnityEvent onDurationEnded;

		public void Init(string id) {
			// WaterItem
			this.id = id;

			CosmeticWater item = Cosmetics.GetWater(id);

			this.textPrice.text = item.price.ToString();

			this.waterColor.color = item.color;

			// State stays Locked unless HasItem reports the water owned, either through the
			// permanent flag or inside a limited window.
			CosmeticController.State state = CosmeticController.State.Locked;
			if(Cosmetics.HasItem(Cosmetics.Type.Water, item.id)) {
				if(Cosmetics.GetUsedWater() == item)
					state = CosmeticController.State.Equipped;
				else
					state = CosmeticController.State.Unlocked;
			}
			ChangeState(state);

			this.duration = Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Water, id);
			if(this.duration > 0.0f) {
				// The countdown runs from this moment, not from the stored start, so Update
				// subtracts the seconds elapsed since Init. Example: 90 remaining and 30 seconds
				// later gives 60.
				this.lastUpdatedDuration = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
				this.panelTimer.gameObject.SetActive(true);
			}
		}

		public void ChangeState(CosmeticController.State state) {
			this.panelUnlocked.SetActive(state == CosmeticController.State.Unlocked);
			this.panelLocked.SetActive(state == CosmeticController.State.Locked);
			this.panelEquipped.SetActive(state == CosmeticController.State.Equipped);
		}

		public void OnClick() {
			// WaterItem
			CosmeticWater item = Cosmetics.GetWater(id);

			if(Cosmetics.HasItem(Cosmetics.Type.Water, item.id)) {
				Cosmetics.UseItem(Cosmetics.Type.Water, item.id);
			} else {
				if(AppController.Instance.Coins >= item.GetPrice()) {
					// The analytics id has its dashes stripped, e.g. "water-02" becomes "water02".
					AppController.Instance.AddCoins(-item.GetPrice(), id.Replace("-", string.Empty));

					Cosmetics.UnlockItem(Cosmetics.Type.Water, item.id);
					Cosmetics.UseItem(Cosmetics.Type.Water, item.id);
					
					Five.AudioManager.Instance.Play(soundUnlock);
					
					Albeza.Tracker.Instance.Log("player.unlockCosmetic", Albeza.Tracker.PayloadBasic(), AppController.PayloadCosmetic(id.Replace("-", string.Empty), "water", item.price));
				} else {
					AppController.Instance.OpenShop();
				}
			}

			this.onClick.Invoke();
		}

		void Update() {
			if(this.panelTimer.gameObject.activeSelf) {
				long currentDuration = System.Convert.ToInt64((this.duration - ((DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) - this.lastUpdatedDuration)));
				if(currentDuration > 0) {
					this.panelTimerText.text = AppController.SecondsToTimer(currentDuration);
				} else {
					// Init only ever shows the timer, so the timer is hidden here before Init runs
					// again; otherwise the finished countdown would keep ticking.
					this.panelTimer.gameObject.SetActive(false);
					this.onDurationEnded.Invoke();
					Init(this.id);
				}
			}
		}
	}
}
