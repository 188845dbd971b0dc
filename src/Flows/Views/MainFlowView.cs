/*
 * Drives the in-level HUD and the level-complete screen of the main game mode. While a level is
 * played, Update refreshes the ink bar, earned stars, hint buttons and simulation timer each frame
 * and wiggles the hint button after a long idle spell. When the level finishes, OnCompleted starts
 * ResultCoroutine, which saves stars and playtime, may offer an extra-star or preview scene, picks
 * a free prize or rate prompt, fades to the result panel and animates it in. The public methods
 * are button handlers that spend hints, skip, retry or move to another scene; several are first
 * intercepted by a pending rate prompt.
 */
using DG.Tweening;
using Five;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Albeza;
using Water;
using System;
using System.Collections;
using System.Collections.Generic;
using Five.Module.Network;
using Five.Module.Ads;
using Five.Module.Log;
using Five.Module.Video;
using Five.Module.Launcher;

namespace Water.Flows.Views {
	public class MainFlowView : BaseFlowView {
		/// <summary>
		/// Static so it survives the reload of the Game scene on Retry; Initialize reads it to
		/// decide on the tutorial hand, and ApplyStarsToLevel clears it once a level is completed
		/// or skipped.
		/// </summary>
		public static int retryCount = 0;
		public static void ResetRetryCounter() {
			retryCount = 0;
		}

		[Header("UI")]
		public TextMeshProUGUI levelText;
		/// <summary>
		/// Shows the hint inventory count; Update rewrites it only when the count changes, as
		/// tracked by lastHints.
		/// </summary>
		public TextMeshProUGUI hintQuantityText;
		public RectTransform tutorialGacha;

		[Header("Panel Game")]
		public RectTransform panelGame;
		public Slider ink;
		public TextMeshProUGUI inkText;
		/// <summary>
		/// One icon per star; Update shows the first N icons, where N is the number of stars the
		/// current drawing earns.
		/// </summary>
		public Image[] inkStars;
		public Button buttonHint;
		/// <summary>
		/// The four children below are alternatives: UpdateButtonHint keeps exactly one of them
		/// active at a time.
		/// </summary>
		public RectTransform buttonHintInventory;
		public RectTransform buttonHintBuy;
		public RectTransform buttonHintFree;
		public RectTransform buttonHintVideo;
		public TextMeshProUGUI buttonHintPriceText;
		public RectTransform panelTimer;
		public TextMeshProUGUI panelTimerText;
		public RectTransform tutorialHandHint;

		[Header("Panel Hint and Skip")]
		public RectTransform panelHintAndSkip;
		public RectTransform panelHintButtonHint;
		public RectTransform panelHintPrice;
		public TextMeshProUGUI panelHintPriceText;
		public RectTransform panelHintQuantity;
		public TextMeshProUGUI panelHintQuantityText;

		[Header("Panel Result")]
		public RectTransform panelResult;
		public TextMeshProUGUI resultLevelText;
		public TextMeshProUGUI starsText;
		public CanvasGroup[] stars;
		public GameObject[] starEffects;
		public GameObject[] confetti;
		public CanvasGroup ribbonCompleted;
		public RectTransform buttonNextLevel;
		/// <summary>
		/// Elements scaled from zero during the result animation, in array order; panelCrossPromo
		/// may be among them and is handled apart.
		/// </summary>
		public RectTransform[] animatedTransforms;
		public RectTransform panelCrossPromo;
		public RectTransform panelButtons;
		public GridLayoutGroup panelButtonsGrid;

		[Header("Panel Prizes")]
		public RectTransform buttonGacha;
		public RectTransform buttonGachaBall;
		public RectTransform buttonFreeWater;
		public Image buttonFreeWaterImage;
		public TextMeshProUGUI buttonFreeWaterPriceText;
		public RectTransform buttonFreeGlass;
		public Image buttonFreeGlassImage;
		public Image buttonFreeGlassFace;
		public TextMeshProUGUI buttonFreeGlassPriceText;
		public RectTransform buttonFreePencil;
		public Image buttonFreePencilImage;
		public TextMeshProUGUI buttonFreePencilPriceText;
		public RectTransform buttonRateUs;

		[Header("Sounds")]
		public AudioClip soundStar;
		public AudioClip soundComplete;

		/// <summary>
		/// Last hint count written to the labels, so the text is rebuilt only on change.
		/// </summary>
		private long lastHints;
		/// <summary>
		/// Seconds since the last mouse press while the level is unsolved; drives the idle wiggle
		/// of the hint button.
		/// </summary>
		private float playerIdleDuration;
		/// <summary>
		/// Set by ResultCoroutine when this completion should ask for a rating; Home, Retry and
		/// ChooseLevels show the prompt instead of acting while it is set.
		/// </summary>
		private bool showRateUs;
		private bool hasShownTutorialChallenges = false;
		/// <summary>
		/// Seconds spent in this scene since load; added to the stored level playtime on
		/// completion, skip or retry.
		/// </summary>
		private float playtime = 0;

		/// <summary>
		/// Chosen cosmetic prize for this result screen, read later by FreeCosmetic and
		/// RewardFreeCosmetic.
		/// </summary>
		private Cosmetics.Type freePrizeType;
		private string freePrizeId;
		/// <summary>
		/// True for levels 1 to 5, where hints cost nothing.
		/// </summary>
		private bool freeHint;

		/// <summary>
		/// Static, so user properties are pushed only once per app session, not once per level.
		/// </summary>
		private static bool isUserPropertiesInitialized = false;

		/// <summary>
		/// Resets the panels to the in-game state and fills labels from the level number and remote
		/// config. Must run before Update relies on freeHint and on which hint UI is active.
		/// </summary>
		public override void Initialize() {
			panelGame.gameObject.SetActive(true);
			panelResult.gameObject.SetActive(false);
			tutorialGacha.gameObject.SetActive(false);
			levelText.text = resultLevelText.text = Localization.GetText("level_title", new Dictionary<string, string>() { { "0", SceneSingleton<GameController>.Instance.CurrentLevel.ToString() } });
			buttonHintPriceText.text = panelHintPriceText.text = RemoteVars.Get<int>("hint", "price").ToString();
			// A level that already has stars is being replayed, so its stored playtime starts
			// over.
			if (Singleton<AppController>.Instance.GetLevelStars(SceneSingleton<GameController>.Instance.CurrentLevel) > 0) {
				Singleton<AppController>.Instance.ResetLevelPlaytime(SceneSingleton<GameController>.Instance.CurrentGameClass, SceneSingleton<GameController>.Instance.CurrentLevel);
			}
			if (SceneSingleton<GameController>.Instance.CurrentLevel == 2 && !SecurePrefs.GetBool("tutorial_stars")) {
				// Tutorial stars
				StartCoroutine(ShowTutorialStars());
				SecurePrefs.SetBool("tutorial_stars", true);
			}
			hasShownTutorialChallenges = SecurePrefs.GetBool("tutorial_challenges");
			// The tutorial hand shows after two or more retries, unless the game controller shows
			// a hint on retry itself, and only up to the level number in remote var hint/hand.
			tutorialHandHint.gameObject.SetActive(retryCount >= 2 && !GameController.showHintOnRetry && !(SceneSingleton<GameController>.Instance.CurrentLevel > RemoteVars.Get<int>("hint", "hand")));
			// Skip mode 1 swaps the single hint button for the combined hint-and-skip panel; the
			// Update helpers return early for whichever one is inactive.
			if (RemoteVars.Get<int>("skip", "mode") == 1) {
				buttonHint.gameObject.SetActive(false);
				panelHintAndSkip.gameObject.SetActive(true);
				UpdatePanelHintAndSkip();
			} else {
				buttonHint.gameObject.SetActive(true);
				panelHintAndSkip.gameObject.SetActive(false);
				UpdateButtonHint();
			}
			freeHint = SceneSingleton<GameController>.Instance.CurrentLevel <= 5;
		}

		/// <summary>
		/// Runs the star tutorial as an additive scene with drawing disabled, and re-enables
		/// drawing once that scene has unloaded itself.
		/// </summary>
		private IEnumerator ShowTutorialStars() {
			SceneSingleton<DrawController>.Instance.SetDrawMode(DrawController.DrawMode.Disabled);
			SceneManager.LoadScene("TutorialStars", LoadSceneMode.Additive);
			// The additive load completes on a later frame, so one frame is skipped before polling
			// isLoaded; without it the loop could see the scene as not yet loaded and exit at
			// once.
			yield return null;
			while (SceneManager.GetSceneByName("TutorialStars").isLoaded) {
				yield return null;
			}
			SceneSingleton<DrawController>.Instance.SetDrawMode(DrawController.DrawMode.Enabled);
		}

		private void Update() {
			// Called before the completion check so the result panel keeps reacting to the
			// remove-ads state after the level ends.
			UpdateRemoveAdsUI();
			if (SceneSingleton<GameController>.Instance.IsCompleted) {
				return;
			}
			// Any press resets the idle timer and stops a running wiggle on either hint button.
			if (Input.GetMouseButton(0)) {
				playerIdleDuration = 0;
				buttonHint.transform.DOKill();
				panelHintButtonHint.DOKill();
			}
			if (SceneSingleton<LevelController>.Instance.Metadata != null) {
				float totalInk = SceneSingleton<LevelController>.Instance.Metadata.data.ink;
				// Remaining ink, clamped at 0. Example: 200 total, 50 used gives 150, a slider
				// value of 150 out of 200 and the label "75%".
				float ink = Mathf.Max(0, totalInk - SceneSingleton<DrawController>.Instance.InkUsed);
				this.ink.maxValue = totalInk;
				this.ink.value = ink;
				inkText.text = Mathf.RoundToInt(ink / totalInk * 100f) + "%";
			}
			int receivedStars = SceneSingleton<LevelController>.Instance.Flow.GetStarReceived();
			for (int i = 0; i < inkStars.Length; i++) {
				inkStars[i].gameObject.SetActive(i < receivedStars);
			}
			long hints = Singleton<AppController>.Instance.Hints;
			if (lastHints != hints) {
				hintQuantityText.text = panelHintQuantityText.text = hints.ToString();
				lastHints = hints;
			}
			UpdateButtonHint();
			UpdatePanelHintAndSkip();
			// The countdown appears only while the level is simulating, not yet finished, and the
			// remaining time has dropped to the minimum reset duration; CeilToInt shows 2.3 s as
			// "3".
			if (SceneSingleton<GameController>.Instance.TimeRemaining <= SceneSingleton<GameController>.Instance.SimulationMinResetDuration && SceneSingleton<LevelController>.Instance.IsSimulated && !SceneSingleton<LevelController>.Instance.IsFinished) {
				panelTimer.gameObject.SetActive(true);
				panelTimerText.text = Mathf.CeilToInt(SceneSingleton<GameController>.Instance.TimeRemaining).ToString();
			} else {
				panelTimer.gameObject.SetActive(false);
			}
			// Idle time counts only while no hint is on screen and the tutorial hand is hidden.
			if (!SceneSingleton<DrawController>.Instance.IsHintShown && !SceneSingleton<GameController>.Instance.IsCompleted && tutorialHandHint.gameObject.activeSelf == false) {
				playerIdleDuration += Time.deltaTime;
				// After 10 s without input the active hint button gets two 0.1 s punch rotations.
				// Subtracting 3 s, not resetting, repeats the wiggle about every 3 s until the
				// player presses again.
				if (playerIdleDuration > 10) {
					var target = buttonHint.transform;
					if (panelHintButtonHint.gameObject.activeSelf) {
						target = panelHintButtonHint.transform;
					}
					// Skips starting a new sequence while one is still running on the same
					// transform.
					if (!DOTween.IsTweening(target.transform)) {
						var sequence = DOTween.Sequence();
						sequence.Append(target.DOPunchRotation(Vector3.forward * -10, 0.1f, 10, 1));
						sequence.Append(target.DOPunchRotation(Vector3.forward * 10, 0.1f, 10, 1));
						sequence.Play();
						playerIdleDuration -= 3;
					}
				}
			}
			playtime += Time.deltaTime;
		}

		/// <summary>
		/// Picks one hint button face in priority order: free, then inventory when hints are owned,
		/// then coin purchase when hint mode is 0, else rewarded video. Each check reads the ones
		/// set before it, so the order of these lines matters.
		/// </summary>
		private void UpdateButtonHint() {
			if (!buttonHint.gameObject.activeSelf) {
				return;
			}
			buttonHintFree.gameObject.SetActive(freeHint);
			buttonHintInventory.gameObject.SetActive(Singleton<AppController>.Instance.Hints > 0 && !buttonHintFree.gameObject.activeSelf);
			buttonHintBuy.gameObject.SetActive(RemoteVars.Get<int>("hint", "mode") == 0 && !buttonHintInventory.gameObject.activeSelf && !buttonHintFree.gameObject.activeSelf);
			buttonHintVideo.gameObject.SetActive(!buttonHintBuy.gameObject.activeSelf && !buttonHintInventory.gameObject.activeSelf && !buttonHintFree.gameObject.activeSelf);
			// Keeps the tutorial hand over the hint button, in case the button has moved.
			if (tutorialHandHint.gameObject.activeSelf) {
				tutorialHandHint.transform.position = buttonHint.transform.position;
			}
		}

		/// <summary>
		/// Same choice for the combined panel: the quantity badge when hints are owned and not
		/// free, otherwise the price; on free levels both stay hidden.
		/// </summary>
		private void UpdatePanelHintAndSkip() {
			if (!panelHintAndSkip.gameObject.activeSelf) {
				return;
			}
			panelHintQuantity.gameObject.SetActive(Singleton<AppController>.Instance.Hints > 0 && !freeHint);
			panelHintPrice.gameObject.SetActive(!panelHintQuantity.gameObject.activeSelf && !freeHint);
			if (tutorialHandHint.gameObject.activeSelf) {
				tutorialHandHint.transform.position = panelHintButtonHint.transform.position;
			}
		}

		public override void OnCompleted() {
			StartCoroutine(ResultCoroutine());
		}

		/// <summary>
		/// Level-complete sequence. Input is blocked during the pauses, the optional extra-star
		/// scene and the fade; stars and playtime are saved before any of them, so leaving early
		/// keeps the result.
		/// </summary>
		private IEnumerator ResultCoroutine() {
			Singleton<AlbezaController>.Instance.DisableInput();
			if (!isUserPropertiesInitialized && Tracker.IsReady) {
				Singleton<Albeza.Tracker>.Instance.UpdateUserProperties();
				isUserPropertiesInitialized = true;
				// Queued SDK events are flushed only when that SDK reports it has initialized.
				if (SwrveLauncher.IsSDKInitialized) {
                    SwrveComponent.Instance.SDK.SendQueuedEvents();
                }
			}
			long currentLevel = SceneSingleton<GameController>.Instance.CurrentLevel;
			int oldStar = Singleton<AppController>.Instance.GetLevelStars(currentLevel);
			int starReceived = SceneSingleton<LevelController>.Instance.Flow.GetStarReceived();
			// A replay never lowers the saved score: with 3 stars stored and 1 earned now, 3 is
			// saved.
			if (starReceived < oldStar) {
				starReceived = oldStar;
			}
			float totalPlaytime = Singleton<AppController>.Instance.IncrementLevelPlaytime("main", currentLevel, playtime);
			ApplyStarsToLevel(starReceived, totalPlaytime);

			bool isWatchedCompleteStars = false;
			int completeStarsMode = RemoteVars.Get<int>("ads", "complete_stars");
			// Only a two-star result is offered a way to three stars, and only when remote var
			// ads/complete_stars is above 0.
			if (starReceived == 2 && oldStar <= 2 && completeStarsMode > 0) {
				bool isDone = false;
				yield return Wait.For(2);
				if (completeStarsMode == 1) {
					SceneManager.LoadScene("CompleteStars", LoadSceneMode.Additive);
					while (!SceneManager.GetSceneByName("CompleteStars").isLoaded) {
						yield return null;
					}
					Singleton<AlbezaController>.Instance.EnableInput();
					// The callback may fire much later; watching upgrades to 3 stars and saves
					// again with the same playtime. Either answer releases the wait loop below.
					SceneSingleton<CompleteStarsController>.Instance.SetCallback((watched) => {
						if (watched) {
							isWatchedCompleteStars = true;
							starReceived = 3;
							ApplyStarsToLevel(starReceived, totalPlaytime);
						}
						isDone = true;
					});
				} else {
					SceneManager.LoadScene("PreviewAnswer", LoadSceneMode.Additive);
					while (!SceneManager.GetSceneByName("PreviewAnswer").isLoaded) {
						yield return null;
					}
					Singleton<AlbezaController>.Instance.EnableInput();
					// In this mode only a declined preview sets isDone; a watched one leaves the
					// loop below waiting.
					SceneSingleton<PreviewAnswerController>.Instance.SetCallback((watched) => {
						if (!watched) {
							isDone = true;
						}
					});
				}
				while (!isDone) {
					yield return null;
				}
			} else {
				Singleton<AlbezaController>.Instance.DisableInput();
				yield return Wait.For(2);
				Singleton<AlbezaController>.Instance.EnableInput();
			}

			// The first completion of level 1 runs the free-prize tutorial once; the flag is read
			// here but not set in this method.
			bool isTutorialGacha = currentLevel == 1 && !SecurePrefs.GetBool("free_prize_tutorial");
			showRateUs = false;
			// Rate-us is considered only outside the tutorial, for a player who hasn't rated, and
			// from level rate/level on.
			if (!isTutorialGacha && !SecurePrefs.GetBool("rate")) {
				if (currentLevel >= RemoteVars.Get<int>("rate", "level")) {
					var counter = SecurePrefs.GetInt("rate_counter");
					if (counter == 0) {
						showRateUs = true;
					}
					// Compared after the add and reset to 0 once it reaches rate/iter. With iter 3
					// and returned counts 1, 2, 3, the prompt shows on the first completion and
					// again every third one after.
					counter = SecurePrefs.AddInt("rate_counter", 1);
					if (counter >= RemoteVars.Get<int>("rate", "iter")) {
						SecurePrefs.SetInt("rate_counter", 0);
					}
				}
			}
			// && binds tighter than ||: the prize needs at least free_prize/min_star stars and no
			// rate prompt, but the tutorial always gets one. With min_star 3, 2 stars and no
			// tutorial give no prize.
			bool freePrize = starReceived >= RemoteVars.Get<int>("free_prize", "min_star") && !showRateUs || isTutorialGacha;

			bool isPanelFadeDone = false;
			bool isCaptureDone = false;
			// The callback runs once the fade panel has covered the screen; hints are cleared
			// first so the thumbnail is captured without them.
			PanelFade.Show(() => {
				isPanelFadeDone = true;
				SceneSingleton<DrawController>.Instance.ClearHints();
				if (!string.IsNullOrEmpty(SceneSingleton<LevelController>.Instance.ThumbnailPrefix)) {
					ThumbnailCapturer.Instance.Capture((Texture2D texture) => {
						Singleton<AppController>.Instance.SaveLevelPreview(currentLevel, texture, SceneSingleton<LevelController>.Instance.ThumbnailPrefix);
						// The captured texture is destroyed once SaveLevelPreview returns.
						Destroy(texture);
						isCaptureDone = true;
					});
				} else {
					isCaptureDone = true;
				}
			});
			// Both the fade and the optional capture must finish before the panels are switched
			// under the fade.
			while (!isPanelFadeDone || !isCaptureDone) {
				yield return null;
			}
			PanelFade.Hide();
			// During the tutorial, input stays off until its overlay appears at the end of the
			// animation.
			if (isTutorialGacha) {
				Singleton<AlbezaController>.Instance.DisableInput();
			}

			panelGame.gameObject.SetActive(false);
			panelResult.gameObject.SetActive(true);
			Singleton<AppController>.Instance.ClearSpawnedObjects();
			SceneSingleton<DrawController>.Instance.ClearLines();
			// The level itself is deactivated so it doesn't show or run behind the result panel.
			SceneSingleton<LevelController>.Instance.gameObject.SetActive(false);
			// Spin-wheel button is the default, used when the tutorial applies or when no cosmetic
			// can be offered.
			RectTransform buttonFreePrize = buttonGacha;
			if (freePrize && !isTutorialGacha) {
				AppController.FreePrizeType type = Singleton<AppController>.Instance.GetCurrentFreePrizeType();
				if (type == AppController.FreePrizeType.Gacha) {
					buttonFreePrize = buttonGacha;
					SecurePrefs.AddLong("tracker_spinwheel_icon", 1);
				} else if (type == AppController.FreePrizeType.GachaBall) {
					buttonFreePrize = buttonGachaBall;
					SecurePrefs.AddLong("tracker_gacha_icon", 1);
				} else {
					// All three cosmetic kinds start as candidates; each is dropped when it has
					// nothing to offer.
					List<AppController.FreePrizeType> candidateTypes = new List<AppController.FreePrizeType>();
					candidateTypes.Add(AppController.FreePrizeType.CosmeticWater);
					candidateTypes.Add(AppController.FreePrizeType.CosmeticGlass);
					candidateTypes.Add(AppController.FreePrizeType.CosmeticPen);

					// Water
					List<CosmeticWater> cosmeticWaters = new List<CosmeticWater>(Cosmetics.allWaters);
					// Filters the waters down to ones not owned, priced at least
					// ads/free_prize_water_min_price and not limited. i only advances when an item
					// is kept, since RemoveAt shifts the rest down.
					for (int i = 0; i < cosmeticWaters.Count;) {
						int minPrice = RemoteVars.Get<int>("ads", "free_prize_water_min_price");
						if (Cosmetics.HasItem(Cosmetics.Type.Water, cosmeticWaters[i].id) || cosmeticWaters[i].GetPrice() < minPrice || cosmeticWaters[i].isLimited) {
							// An excluded item that still has limited unlock time removes the
							// whole water kind and stops the scan, so no water prize is offered
							// while one is lent out.
							if (Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Water, cosmeticWaters[i].id) > 0) {
								candidateTypes.Remove(AppController.FreePrizeType.CosmeticWater);
								break;
							} else {
								cosmeticWaters.RemoveAt(i);
							}
						} else {
							i++;
						}
					}
					if (cosmeticWaters.Count == 0) {
						candidateTypes.Remove(AppController.FreePrizeType.CosmeticWater);
					}

					// Glass
					List<CosmeticGlass> cosmeticGlasses = new List<CosmeticGlass>(Cosmetics.allGlasses);
					// Same filter for glasses, with their own minimum price key.
					for (int i = 0; i < cosmeticGlasses.Count;) {
						int minPrice = RemoteVars.Get<int>("ads", "free_prize_glass_min_price");
						if (Cosmetics.HasItem(Cosmetics.Type.Glass, cosmeticGlasses[i].id) || cosmeticGlasses[i].GetPrice() < minPrice || cosmeticGlasses[i].isLimited) {
							if (Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Glass, cosmeticGlasses[i].id) > 0) {
								candidateTypes.Remove(AppController.FreePrizeType.CosmeticGlass);
								break;
							} else {
								cosmeticGlasses.RemoveAt(i);
							}
						} else {
							i++;
						}
					}
					if (cosmeticGlasses.Count == 0)  {
						candidateTypes.Remove(AppController.FreePrizeType.CosmeticGlass);
					}

					// Pencil
					List<CosmeticPencil> cosmeticPencils = new List<CosmeticPencil>(Cosmetics.allPencils);
					// Same filter for pencils, with their own minimum price key.
					for (int i = 0; i < cosmeticPencils.Count;) {
						int minPrice = RemoteVars.Get<int>("ads", "free_prize_pencil_min_price");
						if (Cosmetics.HasItem(Cosmetics.Type.Pencil, cosmeticPencils[i].id) || cosmeticPencils[i].GetPrice() < minPrice || cosmeticPencils[i].isLimited) {
							if (Cosmetics.GetUnlockLimitedDuration(Cosmetics.Type.Pencil, cosmeticPencils[i].id) > 0) {
								candidateTypes.Remove(AppController.FreePrizeType.CosmeticPen);
								break;
							} else {
								cosmeticPencils.RemoveAt(i);
							}
						} else {
							i++;
						}
					}
					if (cosmeticPencils.Count == 0) {
						candidateTypes.Remove(AppController.FreePrizeType.CosmeticPen);
					}

					// Pick candidate
					if (candidateTypes.Count == 0) {
						// No candidates, use Spin
						buttonFreePrize = buttonGacha;
						SecurePrefs.AddLong("tracker_spinwheel_icon", 1);
					} else {
						// The kind AppController suggests wins when it survived filtering;
						// otherwise a remaining kind is picked at random.
						AppController.FreePrizeType candidateType = type;
						if (!candidateTypes.Contains(candidateType)) {
							candidateType = candidateTypes[UnityEngine.Random.Range(0, candidateTypes.Count)];
						}
						switch (candidateType) {
							// Pick water from candidates
							case AppController.FreePrizeType.CosmeticWater:
								buttonFreePrize = buttonFreeWater;
								// A random qualifying item is chosen and its id and type stored so
								// RewardFreeCosmetic unlocks the same item.
								CosmeticWater selectedWater = cosmeticWaters[UnityEngine.Random.Range(0, cosmeticWaters.Count)];
								freePrizeType = Cosmetics.Type.Water;
								freePrizeId = selectedWater.id;
								buttonFreeWaterImage.color = selectedWater.color;
								buttonFreeWaterPriceText.text = selectedWater.GetPrice().ToString();
								SecurePrefs.AddLong("tracker_water_prize_icon", 1);
							break;

							// Pick glass from candidates
							case AppController.FreePrizeType.CosmeticGlass:
								buttonFreePrize = buttonFreeGlass;
								CosmeticGlass selectedGlass = cosmeticGlasses[UnityEngine.Random.Range(0, cosmeticGlasses.Count)];
								freePrizeType = Cosmetics.Type.Glass;
								freePrizeId = selectedGlass.id;
								buttonFreeGlassImage.sprite = selectedGlass.LoadGlassSprite();
								buttonFreeGlassImage.color = selectedGlass.color;
								buttonFreeGlassFace.sprite = selectedGlass.LoadFaceHappySprite();
								buttonFreeGlassPriceText.text = selectedGlass.GetPrice().ToString();
								SecurePrefs.AddLong("tracker_glass_prize_icon", 1);
							break;

							// Pick pencil from candidates
							case AppController.FreePrizeType.CosmeticPen:
								buttonFreePrize = buttonFreePencil;
								CosmeticPencil selectedPencil = cosmeticPencils[UnityEngine.Random.Range(0, cosmeticPencils.Count)];
								freePrizeType = Cosmetics.Type.Pencil;
								freePrizeId = selectedPencil.id;
								buttonFreePencilImage.sprite = selectedPencil.LoadSprite();
								buttonFreePencilPriceText.text = selectedPencil.GetPrice().ToString();
								SecurePrefs.AddLong("tracker_pencil_prize_icon", 1);
							break;

							default:
								buttonFreePrize = buttonGacha;
								SecurePrefs.AddLong("tracker_spinwheel_icon", 1);
							break;
						}
					}
				}
			}
			// Everything that animates in starts at zero scale or alpha; the waits below stage the
			// reveal.
			buttonFreePrize.gameObject.SetActive(freePrize);
			buttonRateUs.gameObject.SetActive(showRateUs);
			buttonFreePrize.transform.localScale = Vector3.zero;
			buttonRateUs.transform.localScale = Vector3.zero;
			buttonNextLevel.transform.localScale = Vector3.zero;
			for (int i = 0; i < animatedTransforms.Length; i++) {
				animatedTransforms[i].transform.localScale = Vector3.zero;
			}
			for (int i = 0; i < stars.Length; i++) {
				stars[i].alpha = 0;
			}
			ribbonCompleted.alpha = 0;
			yield return Wait.For(0.3f);
			// Stars are read again from the current flow, so the display shows this run's stars,
			// not the saved best; a watched extra-star ad forces 3.
			starReceived = SceneSingleton<LevelController>.Instance.Flow.GetStarReceived();
			if (isWatchedCompleteStars) {
				starReceived = 3;
			}
			for (int i = 0; i < starReceived; i++) {
				// The for loop variable is shared across iterations, so the callback captures a
				// copy; using i would make every callback see the final value.
				int index = i;
				// Each star pops from double size to normal in 0.3 s, fires its confetti and
				// haptic on landing, and the next star starts 0.2 s later.
				stars[i].transform.localScale = Vector2.one * 2;
				stars[i].alpha = 1;
				stars[i].transform.DOScale(1, 0.3f).OnComplete(() => {
					confetti[index].SetActive(true);
					Singleton<AlbezaController>.Instance.TriggerTaptic(2f);
				});
				starEffects[i].SetActive(true);
				Singleton<AudioManager>.Instance.Play(soundStar);
				yield return Wait.For(0.2f);
			}
			float startScale = ribbonCompleted.transform.localScale.x;
			ribbonCompleted.transform.localScale = Vector2.one * 3;
			// The ribbon shrinks from 3x to its scene scale; the last confetti entry belongs to
			// it, not to a star.
			ribbonCompleted.transform.DOScale(startScale, 0.3f).SetEase(Ease.InQuad).OnComplete(() => {
				confetti[confetti.Length - 1].SetActive(true);
				Singleton<AlbezaController>.Instance.TriggerTaptic(2f);
			});
			ribbonCompleted.DOFade(1, 0.2f);
			yield return Wait.For(0.1f);
			Singleton<AudioManager>.Instance.Play(soundComplete);
			yield return Wait.For(0.9f);
			if (buttonFreePrize.gameObject.activeSelf) {
				// Once scaled in, the prize button wiggles forever: a 1 s pause then two 0.1 s
				// punches, looping.
				buttonFreePrize.DOScale(1, 0.3f).SetEase(Ease.OutBack).OnComplete(() => {
					var punchSequence = DOTween.Sequence();
					punchSequence.AppendInterval(1);
					punchSequence.Append(buttonFreePrize.transform.DOPunchRotation(Vector3.forward * -10, 0.1f, 10, 1));
					punchSequence.Append(buttonFreePrize.transform.DOPunchRotation(Vector3.forward * 10, 0.1f, 10, 1));
					punchSequence.SetLoops(-1);
					punchSequence.Play();
					// For the tutorial, input comes back 0.5 s later and the overlay fades from
					// clear to 90% black over the result screen.
					if (isTutorialGacha) {
						var sequence = DOTween.Sequence();
						sequence.AppendInterval(0.5f);
						sequence.Play().OnComplete(() => {
							Singleton<AlbezaController>.Instance.EnableInput();
							tutorialGacha.gameObject.SetActive(true);
							var image = tutorialGacha.GetComponent<Image>();
							image.color = new Color(0, 0, 0, 0);
							image.DOColor(new Color(0, 0, 0, 0.9f), 0.3f);
						});
					}
				});
				yield return Wait.For(1);
			} else if (showRateUs) {
				buttonRateUs.DOScale(1, 0.3f).SetEase(Ease.OutBack).OnComplete(() => {
					var sequence = DOTween.Sequence();
					sequence.AppendInterval(1);
					sequence.Append(buttonRateUs.transform.DOPunchRotation(Vector3.forward * -10, 0.1f, 10, 1));
					sequence.Append(buttonRateUs.transform.DOPunchRotation(Vector3.forward * 10, 0.1f, 10, 1));
					sequence.SetLoops(-1);
					sequence.Play();
				});
				yield return Wait.For(1);
			}
			buttonNextLevel.DOScale(1, 0.3f).SetEase(Ease.OutBack);
			yield return Wait.For(0.1f);
			// Runs once here because the panel only became active in this coroutine; Update keeps
			// calling it afterwards.
			UpdateRemoveAdsUI();
			for (int i = 0; i < animatedTransforms.Length; i++) {
				// The cross-promo panel is shown at full scale at once instead of tweened.
				if (animatedTransforms[i].gameObject == panelCrossPromo.gameObject) {
					animatedTransforms[i].transform.localScale = Vector3.one;
					yield return Wait.For(0.1f);
				} else {
					if (animatedTransforms[i].gameObject.activeSelf) {
						animatedTransforms[i].DOScale(1, 0.3f).SetEase(Ease.OutBack);
						yield return Wait.For(0.1f);
					}
				}
			}
		}

		/// <summary>
		/// Lays out the result buttons for the remove-ads state; does nothing until the result
		/// panel is active.
		/// </summary>
		public void UpdateRemoveAdsUI() {
			if (!panelResult.gameObject.activeSelf) {
				return;
			}
			if (Singleton<AlbezaController>.Instance.HasRemoveAds) {
				if (panelCrossPromo.gameObject.activeSelf) {
					panelCrossPromo.gameObject.SetActive(false);
				}
				// With ads removed, the cross-promo is hidden and the buttons recentered in a
				// 10-column row.
				panelButtons.anchoredPosition = new Vector2(0, panelButtons.anchoredPosition.y);
				panelButtonsGrid.constraintCount = 10;
			} else {
				// Without it, the cross-promo hides while a fade runs, while more than two scenes
				// are loaded or the tutorial overlay shows, and returns when all three conditions
				// clear. The buttons shift to x 271 in two columns.
				if (panelCrossPromo.gameObject.activeSelf && (PanelFade.Instance.isFading || SceneManager.sceneCount > 2 || tutorialGacha.gameObject.activeSelf)) {
					panelCrossPromo.gameObject.SetActive(false);
				} else if (!panelCrossPromo.gameObject.activeSelf && !PanelFade.Instance.isFading && SceneManager.sceneCount == 2 && !tutorialGacha.gameObject.activeSelf) {
					panelCrossPromo.gameObject.SetActive(true);
				}
				panelButtons.anchoredPosition = new Vector2(271, panelButtons.anchoredPosition.y);
				panelButtonsGrid.constraintCount = 2;
			}
		}

		/// <summary>
		/// Hint button handler. Payment order is free level, then an owned hint, then coins when
		/// hint mode is 0, else a rewarded ad; hint display happens only after payment succeeds.
		/// </summary>
		public void ShowHint() {
			// One hint per attempt: a second press gets the no-hint popup, except in skip mode 2
			// where a hint is a skip.
			if (SceneSingleton<DrawController>.Instance.IsHintShown && RemoteVars.Get<int>("skip", "mode") != 2) {
				var popup = new MNPopup(Localization.GetText("hint"), Localization.GetText("no_hint"));
				popup.AddAction(Localization.GetText("ok"), () => { });
				popup.Show();
				return;
			}
			if (SceneSingleton<LevelController>.Instance.Metadata != null) {
				if (freeHint) {
					ShowHintInternal(0);
				} else if (Singleton<AppController>.Instance.Hints > 0) {
					Singleton<AppController>.Instance.AddHints(-1, "main");
					ShowHintInternal(0);
				} else {
					if (RemoteVars.Get<int>("hint", "mode") == 0) {
						int price = RemoteVars.Get<int>("hint", "price");
						// Too few coins opens the shop and spends nothing.
						if (Singleton<AppController>.Instance.Coins >= price) {
							Singleton<AppController>.Instance.AddCoins(-price, "hint");
							ShowHintInternal(price);
						} else {
							Singleton<AppController>.Instance.OpenShop();
						}
					} else {
						SecurePrefs.AddLong("tracker_hint_push", 1);
						Singleton<AppController>.Instance.ShowRewardedAd(() => {
							ShowHintInternal(0);
							SecurePrefs.AddLong("tracker_hint_watch", 1);
						}, "game");
					}
				}
			} else {
				var popup = new MNPopup(Localization.GetText("error"), Localization.GetText("unknown_error"));
				popup.AddAction(Localization.GetText("ok"), () => { });
				popup.Show();
			}
		}

		/// <summary>
		/// price is only logged. In skip mode 2 the hint skips the level with full stars; otherwise
		/// the drawn hint replaces the tutorial hand.
		/// </summary>
		private void ShowHintInternal(int price) {
			LogHintEvent(price);
			if (RemoteVars.Get<int>("skip", "mode") == 2) {
				SkipLevelInternal();
			} else {
				SceneSingleton<DrawController>.Instance.Hint();
				tutorialHandHint.gameObject.SetActive(false);
			}
		}

		private void LogHintEvent(int price) {
			Singleton<Tracker>.Instance.Log("player.useHint", new Dictionary<string, object>[] {
				Tracker.PayloadBasic(),
				AppController.PayloadHint(price)
			});
		}

		/// <summary>
		/// Saves the stars and playtime, then moves the current level forward when possible, saves
		/// progress and refreshes the stars total.
		/// </summary>
		public void ApplyStarsToLevel(int stars, float totalPlaytime) {
			long currentLevel = SceneSingleton<GameController>.Instance.CurrentLevel;
			Singleton<AppController>.Instance.CompleteLevel(currentLevel, stars, totalPlaytime);
			// On the last level the current level stays on the last one; otherwise it moves on
			// only if the next level's chapter is unlocked, so NextLevel may replay the same
			// level.
			if (currentLevel >= Singleton<AppController>.Instance.LevelCount) {
				Singleton<AppController>.Instance.ChooseLevel(Singleton<AppController>.Instance.LevelCount);
			} else {
				int chapter = Singleton<AppController>.Instance.GetLevelChapter(currentLevel + 1);
				if (Singleton<AppController>.Instance.IsChapterUnlocked(chapter)) {
					Singleton<AppController>.Instance.ChooseLevel(currentLevel + 1);
				}
			}
			Singleton<AlbezaController>.Instance.SaveProgress();
			// The total is out of three stars per level, e.g. "45/60" with 20 levels.
			starsText.text = Singleton<AppController>.Instance.CurrentStars + "/" + Singleton<AppController>.Instance.LevelCount * 3;
			ResetRetryCounter();
		}

		/// <summary>
		/// Loads the challenges tutorial and, once its controller exists, hooks its skip to
		/// NextLevel; the flag set by the caller makes that second call go straight on.
		/// </summary>
		private IEnumerator ShowTutorialChallenges() {
			SceneManager.LoadScene("TutorialChallenges", LoadSceneMode.Additive);
			// Polls the singleton rather than the scene, since the listener can only be added once
			// the controller is alive.
			while (SceneSingleton<TutorialChallengesController>.Instance == null) {
				yield return null;
			}
			SceneSingleton<TutorialChallengesController>.Instance.onSkip.AddListener(() => {
				NextLevel();
			});
		}

		/// <summary>
		/// Continues to the level chosen in AppController, which ApplyStarsToLevel has already
		/// advanced. The challenges tutorial runs once first, for players at or above
		/// ui/challenge_min_level with challenges enabled.
		/// </summary>
		public void NextLevel() {
			long level = Singleton<AppController>.Instance.CurrentLevel;
			if (!hasShownTutorialChallenges && Singleton<AppController>.Instance.IsChallengeEnabled && level >= RemoteVars.Get<int>("ui", "challenge_min_level")) {
				hasShownTutorialChallenges = true;
				SecurePrefs.SetBool("tutorial_challenges", true);
				StartCoroutine(ShowTutorialChallenges());
				return;
			}
			if (level >= RemoteVars.Get<int>("interstitial", "min_level")) {
				Singleton<AppController>.Instance.ShowInterstitialAd();
			}
			Singleton<AlbezaController>.Instance.DisableInput();
			// Under the fade the Game scene is unloaded and loaded again additively for the stored
			// level, and a fresh view runs Initialize.
			PanelFade.Show(() => {
				Singleton<AlbezaController>.Instance.EnableInput();
				Singleton<AppController>.Instance.ClearSpawnedObjects();
				GameController.SetGameInfo("main", level);
				SceneManager.UnloadSceneAsync("Game");
				SceneManager.LoadScene("Game", LoadSceneMode.Additive);
			});
		}

		/// <summary>
		/// A pending rate prompt takes the first press; the next press goes to the level list.
		/// </summary>
		public void ChooseLevels() {
			if (showRateUs) {
				ShowRateUs();
			} else {
				Singleton<AlbezaController>.Instance.DisableInput();
				PanelFade.Show(() => {
					Singleton<AlbezaController>.Instance.EnableInput();
					Singleton<AppController>.Instance.ClearSpawnedObjects();
					SceneManager.UnloadSceneAsync("Game");
					SceneManager.LoadScene("Levels", LoadSceneMode.Additive);
				});
			}
		}

		/// <summary>
		/// Clears the flag so the next Home, Retry or ChooseLevels press acts normally.
		/// </summary>
		public void ShowRateUs() {
			Singleton<AppController>.Instance.ShowRateUs(null);
			showRateUs = false;
		}

		public override void Home() {
			if (showRateUs) {
				ShowRateUs();
			} else {
				base.Home();
			}
		}

		public void Shop() {
			Singleton<AppController>.Instance.OpenShop();
		}

		public void Cosmetic() {
			Singleton<AppController>.Instance.OpenCosmetic();
			SecurePrefs.AddLong("tracker_collection_push", 1);
		}

		/// <summary>
		/// Logs the retry with playtime added to the stored total and bumps retryCount before the
		/// base reload, so the next Initialize sees it.
		/// </summary>
		public override void Retry() {
			if (showRateUs) {
				ShowRateUs();
			} else {
				Singleton<Tracker>.Instance.Log("player.retryLevel", new Dictionary<string, object>[] {
					Tracker.PayloadBasic(),
					AppController.PayloadLevel(0, Singleton<AppController>.Instance.IncrementLevelPlaytime(SceneSingleton<GameController>.Instance.CurrentGameClass, SceneSingleton<GameController>.Instance.CurrentLevel, playtime)),
					AppController.PayloadRetryLevel()
				});
				retryCount++;
				base.Retry();
			}
		}

		/// <summary>
		/// Skips the level only after a completed rewarded ad; press and watch are counted
		/// separately.
		/// </summary>
		public void SkipLevel() {
			SecurePrefs.AddLong("tracker_skip_level_push", 1);
			Singleton<AppController>.Instance.ShowRewardedAd(() => {
				SkipLevelInternal();
				SecurePrefs.AddLong("tracker_skip_level_watch", 1);
			}, "skip_level");
		}

		/// <summary>
		/// A skip counts as a full three-star completion, then moves on via NextLevel.
		/// </summary>
		public void SkipLevelInternal() {
			float totalPlaytime = Singleton<AppController>.Instance.IncrementLevelPlaytime("main", SceneSingleton<GameController>.Instance.CurrentLevel, playtime);
			ApplyStarsToLevel(3, totalPlaytime);
			NextLevel();
		}

		/// <summary>
		/// Pressed on the tutorial overlay: grants the free spin, closes the overlay and logs the
		/// tutorial step.
		/// </summary>
		public virtual void GachaTutorial() {
			Singleton<AppController>.Instance.NewGacha();
			tutorialGacha.gameObject.SetActive(false);
			Singleton<Tracker>.Instance.Log("player.tutorial.freePrize", Tracker.PayloadBasic());
		}

		public void FreeGacha() {
			SecurePrefs.AddLong("tracker_spinwheel_push", 1);
			Singleton<AppController>.Instance.ShowRewardedAd(() => {
				SecurePrefs.AddLong("tracker_spinwheel_watch", 1);
				Singleton<AppController>.Instance.NewGacha();
			}, "free_prize");
		}

		public void FreeGachaBall() {
			SecurePrefs.AddLong("tracker_gacha_push", 1);
			Singleton<AppController>.Instance.ShowRewardedAd(() => {
				SecurePrefs.AddLong("tracker_gacha_watch", 1);
				Singleton<AppController>.Instance.NewGachaBall();
			}, "free_prize");
		}

		public void FreeCosmetic() {
			// The tracker key is built from the stored prize type, matching the fixed keys counted
			// when the prize was chosen.
			SecurePrefs.AddLong("tracker_" + Cosmetics.TypeToString(freePrizeType) + "_prize_push", 1);
			Singleton<AppController>.Instance.ShowRewardedAd(RewardFreeCosmetic, "free_prize");
		}

		/// <summary>
		/// Grants the stored cosmetic for ads/free_prize_duration seconds, at least 1, equips it
		/// and saves. Hours use integer division: 7200 shows 2, 1800 shows 0.
		/// </summary>
		public void RewardFreeCosmetic() {
			MNPopup popup = null;
			int duration = Mathf.Max(1, RemoteVars.Get<int>("ads", "free_prize_duration"));
			int hours = duration / 3600;
			switch (freePrizeType) {
				case Cosmetics.Type.Water:
					popup = new MNPopup(Localization.GetText("reward"), Localization.GetText("free_prize_water", new Dictionary<string, string>() { { "0", hours.ToString() } }));
					// Hides the claimed prize button so it can't be claimed again on this screen.
					buttonFreeWater.gameObject.SetActive(false);
					SecurePrefs.AddLong("tracker_water_prize_watch", 1);
				break;

				case Cosmetics.Type.Glass:
					popup = new MNPopup(Localization.GetText("reward"), Localization.GetText("free_prize_glass", new Dictionary<string, string>() { { "0", hours.ToString() } }));
					buttonFreeGlass.gameObject.SetActive(false);
					SecurePrefs.AddLong("tracker_glass_prize_watch", 1);
				break;

				case Cosmetics.Type.Pencil:
					popup = new MNPopup(Localization.GetText("reward"), Localization.GetText("free_prize_pencil", new Dictionary<string, string>() { { "0", hours.ToString() } }));
					buttonFreePencil.gameObject.SetActive(false);
					SecurePrefs.AddLong("tracker_pencil_prize_watch", 1);
				break;
			}
			Cosmetics.UnlockItem(freePrizeType, freePrizeId, duration);
			Cosmetics.UseItem(freePrizeType, freePrizeId);
			Singleton<AlbezaController>.Instance.SaveProgress();
			popup.AddAction(Localization.GetText("ok"), () => { });
			popup.Show();
		}
	}
}
