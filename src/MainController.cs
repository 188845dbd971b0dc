/*
 * Start shows the home panel with the localized level title, refreshes the cosmetic images and the
 * promo, and hides the fade. It does nothing until SecurePrefs is initialized, and
 * OnSecurePrefsInitialized runs it again when called. Play fades out, hides the home panel and
 * loads Game additively over this scene. The Subscription scene is loaded additively with no fade.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Five;
using Hcg;
using TMPro;

namespace Water
{
    /// <summary>
    /// The home screen of the Main scene: the level, the water, glass and pencil in use, the bundle promo, Play and
    /// the VIP screen.
    /// </summary>
    public class MainController : SceneSingleton<MainController>
    {
        public Canvas backgroundCanvas;
        public RectTransform panelHome;
        public TextMeshProUGUI levelText;
        public RectTransform promo;
        public Image waterImage;
        public Image glassImage;
        public Image glassFaceImage;
        public Image pencilImage;

        /// <summary>
        /// Shows the home screen; it waits for the prefs on the first run, and GameController.Home calls it again.
        /// </summary>
        public void Start()
        {
            if (!SecurePrefs.IsInitialized)
            {
                return;
            }
            panelHome.gameObject.SetActive(true);
            // The current level number fills the "0" placeholder of the level_title text.
            levelText.text = Localization.GetText("level_title", new Dictionary<string, string>() { { "0", AppController.Instance.CurrentLevel.ToString() } });
            UpdateObjects();
            UpdatePromoVisibility();
            PanelFade.Hide();
        }

        void OnSecurePrefsInitialized()
        {
            Start();
        }

        public void Play()
        {
            GameController.SetGameInfo("main", AppController.Instance.CurrentLevel);
            // Input stays off until the fade has covered the screen, so Play cannot start a second
            // transition.
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                panelHome.gameObject.SetActive(false);
                SceneManager.LoadScene("Game", LoadSceneMode.Additive);
            });
        }

        public void OpenSubscription()
        {
            SceneManager.LoadScene("Subscription", LoadSceneMode.Additive);
        }

        public void UpdateObjects()
        {
            // Reads the cosmetics in use on every call, so calling it again after a change updates
            // all four images.
            waterImage.color = Cosmetics.GetUsedWater().color;

            CosmeticGlass glass = Cosmetics.GetUsedGlass();
            glassImage.sprite = glass.LoadGlassSprite();
            glassImage.color = glass.color;
            glassFaceImage.sprite = glass.LoadFaceHappySprite();

            pencilImage.sprite = Cosmetics.GetUsedPencil().LoadSprite();
        }

        public void UpdatePromoVisibility()
        {
            // Shown only while some bundle is still unbought and both the session order and the
            // current level reach their remote minimums; with min_level 5, level 4 hides it and
            // level 5 shows it.
            promo.gameObject.SetActive(!AppController.Instance.HasBoughtAllBundles &&
                AppController.Instance.SessionOrder >= RemoteVars.Get<int>("promo", "min_session") &&
                AppController.Instance.CurrentLevel >= RemoteVars.Get<int>("promo", "min_level"));
        }
    }
}
