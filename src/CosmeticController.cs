/*
 * Creates one tile per water under content from the prefab. A click or the end of a limited window
 * on any tile re-initialises every tile, so states such as which water is equipped stay
 * consistent. Back fades out, unloads the Cosmetic scene and refreshes the main screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Water
{
    /// <summary>
    /// The Cosmetic screen: one tile per water, all refreshed after a tile is clicked or its limited time ends. Escape
    /// closes it while it is the top screen.
    /// </summary>
    public class CosmeticController : MonoBehaviour
    {
        public enum State
        {
            Locked,
            Unlocked,
            Equipped,
        }

        readonly List<CosmeticWaterItem> items = new List<CosmeticWaterItem>();

        public CosmeticWaterItem itemPrefab;
        public RectTransform content;

        void Start()
        {
            PanelFade.Hide();
            foreach (CosmeticWater water in Cosmetics.allWaters)
            {
                CosmeticWaterItem item = Instantiate(itemPrefab);
                item.name = water.id;
                item.transform.SetParent(content);
                item.Init(water.id);
                item.onClick.AddListener(Refresh);
                item.onDurationEnded.AddListener(Refresh);
                items.Add(item);
            }
        }

        void Refresh()
        {
            foreach (CosmeticWaterItem item in items)
            {
                item.Init(item.id);
            }
        }

        void Update()
        {
            // Only the last loaded scene reacts to Escape, so another screen loaded above this one
            // keeps the key.
            if (Input.GetKeyUp(KeyCode.Escape) && SceneManager.GetSceneAt(SceneManager.sceneCount - 1).name == "Cosmetic")
            {
                Back();
            }
        }

        public void Back()
        {
            // Unloading and the main screen update happen inside the fade callback, after the fade
            // has covered the screen.
            PanelFade.Show(() =>
            {
                PanelFade.Hide();
                SceneManager.UnloadSceneAsync("Cosmetic");
                if (MainController.Instance != null)
                {
                    MainController.Instance.UpdateObjects();
                }
            });
        }
    }
}
