/*
 * Start builds one LevelItem per level under content, marking the stars earned, the locked levels
 * and, on the first level of each still-locked chapter, the stars that chapter needs. Clicking an
 * item calls Choose, which checks the lock again, records the level and, behind a fade, unloads
 * this scene and loads Game additively. Back fades to the Main scene's home panel instead. Input
 * is disabled during each fade, so no second click or Escape can start another transition.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hcg;

namespace Water
{
    /// <summary>
    /// The Levels screen: one entry per main level with its stars, lock and preview. Choosing an unlocked level plays
    /// it; the back button and Escape go home.
    /// </summary>
    public class LevelsController : MonoBehaviour
    {
        public LevelItem itemPrefab;
        public RectTransform content;

        List<Texture> customPreviews = new List<Texture>();

        void Start()
        {
            PanelFade.Hide();
            AppController app = AppController.Instance;
            for (int level = 1; level <= app.LevelCount; level++)
            {
                int chapter = app.GetLevelChapter(level);
                int stars = app.GetLevelStars(level);
                LevelItem item = Instantiate(itemPrefab);
                item.name = level.ToString();
                item.transform.SetParent(content);
                item.levelText.text = level.ToString();
                for (int i = 0; i < item.stars.Length; i++)
                {
                    // Stars below the earned count are shown: 2 stars earned with 3 slots shows
                    // the first two.
                    item.stars[i].SetActive(i < stars);
                }
                item.panelLocked.SetActive(!app.IsLevelUnlocked(level));
                item.starsNeededText.text = app.GetStarsNeededInChapter(chapter).ToString();
                // level % LevelsPerChapter == 1 picks the first level of a chapter; with 10 levels
                // per chapter, that is levels 1, 11 and 21.
                item.starsNeededText.gameObject.SetActive(!app.IsChapterUnlocked(chapter) && level % AppController.LevelsPerChapter == 1);
                item.preview.texture = app.GetLevelPreview(level);
                if (app.HasCustomLevelPreview(level))
                {
                    // Recorded so that OnDestroy frees it together with the screen.
                    customPreviews.Add(item.preview.texture);
                }
                // A for loop's variable is shared by all iterations, so without this copy every
                // listener would see the value left after the loop.
                long chosen = level;
                item.onClick.AddListener(() => Choose(chosen));
            }
        }

        void OnDestroy()
        {
            // Previews read from saved thumbnails are new textures; the built-in ones are shared assets.
            foreach (Texture texture in customPreviews)
            {
                Destroy(texture);
            }
        }

        void Choose(long level)
        {
            // Clicks on locked levels do nothing.
            if (!AppController.Instance.IsLevelUnlocked(level))
            {
                return;
            }

            AppController.Instance.ChooseLevel(level);
            GameController.SetGameInfo("main", level);
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                SceneManager.UnloadSceneAsync("Levels");
                SceneManager.LoadScene("Game", LoadSceneMode.Additive);
            });
        }

        void Update()
        {
            // Escape is ignored during a fade, while input is disabled.
            if (Input.GetKeyUp(KeyCode.Escape) && HcgController.Instance.IsInputEnabled)
            {
                Back();
            }
        }

        public void Back()
        {
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                SceneManager.UnloadSceneAsync("Levels");
                // Main is not reloaded, so its public Start is called directly to show the home
                // panel again.
                MainController.Instance.Start();
            });
        }
    }
}
