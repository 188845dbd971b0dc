/*
 * Runs a prize wheel. Start turns the wheel to a random angle and hides the follow-up buttons.
 * Spin blocks input and starts a coroutine that tweens the wheel several turns, works out the
 * prize from the same random angles, waits for the tween to stop, then grants hints or coins. On
 * the first spin, before the tutorial flag is saved, the landing angle is steered toward a prize
 * index from remote config. Afterwards a spin-again or double-up button appears, then a skip
 * button, and the last reward is kept in the coins and hints fields so a rewarded ad can grant it
 * again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Five;
using Hcg;
using UnityEngine.SceneManagement;

namespace Water
{
    public class GachaController : MonoBehaviour
    {
        /// <summary>
        /// Whole-degree starting angle from 0 to 359. Start applies its negative to the wheel, and
        /// both the prize formula and the tutorial target add it back.
        /// </summary>
        float startRotation;

        bool isDoubleUp;
        int coins;
        int hints;

        bool isSpinning;

        public RectTransform wheel;
        public Button buttonSpin;
        public Button buttonSpinAgain;
        public Button buttonDoubleUp;
        public Button buttonSkip;

        [Header("Sounds")]
        public AudioClip soundSpin;

        void Start()
        {
            startRotation = Random.Range(0, 360);
            wheel.rotation = Quaternion.Euler(0, 0, -startRotation);
            buttonSpinAgain.gameObject.SetActive(false);
            buttonDoubleUp.gameObject.SetActive(false);
            buttonSkip.gameObject.SetActive(false);
            buttonSpinAgain.transform.localScale = Vector3.zero;
            buttonDoubleUp.transform.localScale = Vector3.zero;
            buttonSkip.transform.localScale = Vector3.zero;
            isDoubleUp = RemoteVars.Get<int>("ads", "double_up") == 1;
            // Set from the start so Escape cannot unload the scene until the spin coroutine has
            // finished and shown the skip button.
            isSpinning = true;
        }

        public void Spin()
        {
            HcgController.Instance.DisableInput();
            StartCoroutine(SpinCoroutine());
        }

        IEnumerator SpinCoroutine()
        {
            yield return Wait.For(0.3f);

            // Finishes any tween still running on the button so it does not fight the scale-out
            // that follows.
            buttonSpin.transform.DOComplete(false);
            buttonSpin.transform.DOScale(0, 0.2f);

            // Degrees turned since the last tick sound. Each frame adds the change in angle, and a
            // tick plays every 50 degrees.
            float tickTime = 0;
            float lastRotation = wheel.transform.eulerAngles.z;

            float rotation = Random.Range(0.0f, 360);
            // Integer Range excludes its upper bound, so this gives 8 or 9 full turns plus the
            // random remainder, negated. Example: 9 turns and rotation 30 give -3270.
            float targetRotation = -(Random.Range(8, 10) * 360 + rotation);

            bool isTutorialGacha = !SecurePrefs.GetBool("free_prize_tutorial");
            int tutorialPrizeIndex = RemoteVars.Get<int>("tutorial_free_prize", "prize_index");
            if (isTutorialGacha)
            {
                // C# % keeps the sign, so -3270 gives a remnant of -30. The target becomes -3240
                // (whole turns) and rotation becomes 0, which the offset below then replaces.
                float remnant = targetRotation % 360;
                targetRotation -= remnant;
                rotation += remnant;
                float rotateOffset = 0;
                // Each index picks a 30-degree window for the final angle. The windows are 50
                // degrees apart, cases 5 and 6 are negative mirrors of 1 and 0, and any other
                // index uses the case 2 window.
                switch (tutorialPrizeIndex)
                {
                    case 0:
                        rotateOffset = Random.Range(10f, 40f);
                        break;
                    case 1:
                        rotateOffset = Random.Range(60f, 90f);
                        break;
                    case 2:
                        rotateOffset = Random.Range(110f, 140f);
                        break;
                    case 3:
                        rotateOffset = Random.Range(160f, 190f);
                        break;
                    case 4:
                        rotateOffset = Random.Range(210f, 240f);
                        break;
                    case 5:
                        rotateOffset = -Random.Range(60f, 90f);
                        break;
                    case 6:
                        rotateOffset = -Random.Range(10f, 40f);
                        break;
                    default:
                        rotateOffset = Random.Range(110f, 140f);
                        break;
                }
                // Adding startRotation cancels the wheel's initial -startRotation, so the wheel
                // ends at rotateOffset modulo 360 whatever angle it started from.
                targetRotation += rotateOffset + startRotation;
            }

            // LocalAxisAdd adds targetRotation to the current angle instead of rotating to an
            // absolute angle. The duration is random between 5 and 7 seconds.
            wheel.DORotate(new Vector3(0, 0, targetRotation), Random.Range(5f, 7f), RotateMode.LocalAxisAdd)
                .SetEase(Ease.InOutQuint)
                .OnUpdate(() =>
                {
                    float angleDifference = Mathf.Abs(wheel.transform.rotation.eulerAngles.z - lastRotation);
                    lastRotation = wheel.transform.rotation.eulerAngles.z;
                    tickTime += angleDifference;

                    if (tickTime >= 50)
                    {
                        AudioManager.Instance.Play(soundSpin, Random.Range(0.5f, 1.0f));
                        tickTime = 0;
                    }
                });

            int totalPrizes = 7;
            float degreePerPrize = 360.0f / totalPrizes;
            // Worked out before the tween ends, from the same angles it uses. Example:
            // startRotation 100 and rotation 30 give 130 / 51.43 = 2.53, floored to 2, and 7 - 2 -
            // 1 = 4. Since the sum modulo 360 is below 360, the result lies in 0..6.
            int prizeIndex = totalPrizes - Mathf.FloorToInt((startRotation + rotation) % 360 / degreePerPrize) - 1;

            if (isTutorialGacha)
            {
                // The configured index replaces the computed one even if it lies outside 0..6;
                // such values fall to the default case below and pay 50 coins.
                prizeIndex = tutorialPrizeIndex;
            }

            hints = 0;
            coins = 0;

            // prize_type 1 selects one payout table and any other value selects the second. Both
            // pay 50 coins for an index with no case.
            if (RemoteVars.Get<int>("free_prize", "prize_type") == 1)
            {
                switch (prizeIndex)
                {
                    default:
                        coins = 50;
                        break;
                    case 0:
                        hints = 1;
                        break;
                    case 1:
                        coins = 90;
                        break;
                    case 2:
                        coins = 50;
                        break;
                    case 3:
                        coins = 30;
                        break;
                    case 4:
                        coins = 20;
                        break;
                    case 5:
                        coins = 100;
                        break;
                    case 6:
                        coins = 5;
                        break;
                }
            }
            else
            {
                switch (prizeIndex)
                {
                    default:
                        coins = 50;
                        break;
                    case 0:
                        hints = 1;
                        break;
                    case 1:
                        coins = 150;
                        break;
                    case 2:
                        coins = 50;
                        break;
                    case 3:
                        hints = 3;
                        break;
                    case 4:
                        coins = 250;
                        break;
                    case 5:
                        coins = 100;
                        break;
                    case 6:
                        coins = 25;
                        break;

                }
            }

            // Polls each frame so the rewards and effects appear only once the wheel has stopped.
            while (DOTween.IsTweening(wheel))
            {
                yield return null;
            }

            if (hints > 0)
            {
                AppController.Instance.AddHints(hints, "spin");
                CurrencyEffectController.Instance.SpawnHints(hints, wheel.transform.position, PanelHints.Instance, Color.white);
            }

            if (coins > 0)
            {
                // The multiplied amount is stored back into coins, so a later double-up grants the
                // already multiplied value again.
                coins = Mathf.RoundToInt(coins * AppController.Instance.CoinMultiplier);
                AppController.Instance.AddCoins(coins, "spin");
                CurrencyEffectController.Instance.SpawnCoins(coins, wheel.transform.position, PanelCoins.Instance, Color.white);
            }

            // Saving the flag ends the tutorial steering, so the next spin lands at random.
            SecurePrefs.SetBool("free_prize_tutorial", true);
            HcgController.Instance.SaveProgress();
            HcgController.Instance.EnableInput();

            yield return Wait.For(1.5f);

            // Exactly one of the two offers is shown, chosen by the remote double_up flag read in
            // Start.
            if (!isDoubleUp)
            {
                buttonSpinAgain.gameObject.SetActive(true);
                buttonSpinAgain.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);
            }
            else
            {
                buttonDoubleUp.gameObject.SetActive(true);
                buttonDoubleUp.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);
            }

            yield return Wait.For(1.0f);
            buttonSkip.gameObject.SetActive(true);
            buttonSkip.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);

            // Cleared only after the skip button appears. From then on Escape in Update unloads
            // the scene.
            isSpinning = false;
        }

        public void Skip()
        {
            SceneManager.UnloadSceneAsync("Gacha");
        }

        private void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape) && !isSpinning)
            {
                Skip();
            }
        }

        public void SpinAgain()
        {
            SecurePrefs.AddLong("tracker_spinwheel_again_push", 1);
            // The press is counted here, and the watch counter is raised in the callback, which
            // the ad system invokes with the reward.
            AppController.Instance.ShowRewardedAd(RewardSpinWheelAgain, "spin_again");
        }

        /// <summary>
        /// In double-up mode the first reward re-grants the stored hints and coins, then clears
        /// isDoubleUp and shows the spin-again button, so a second reward opens a new gacha
        /// instead.
        /// </summary>
        void RewardSpinWheelAgain()
        {
            buttonDoubleUp.gameObject.SetActive(false);
            if (!isDoubleUp)
            {
                AppController.Instance.NewGacha();
            }
            else
            {
                if (hints > 0)
                {
                    AppController.Instance.AddHints(hints, "spin");
                    CurrencyEffectController.Instance.SpawnHints(hints, wheel.transform.position, PanelHints.Instance, Color.white);
                }

                if (coins > 0)
                {
                    AppController.Instance.AddCoins(coins, "spin");
                    CurrencyEffectController.Instance.SpawnCoins(coins, wheel.transform.position, PanelCoins.Instance, Color.white);
                }

                isDoubleUp = false;
                buttonSpinAgain.gameObject.SetActive(true);
                buttonSpinAgain.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);
            }
            SecurePrefs.AddLong("tracker_spinwheel_again_watch", 1);
        }
    }
}
