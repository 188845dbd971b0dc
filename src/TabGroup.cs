/*
 * Shows one page of a set at a time. OpenTab colors the matching tab button active and enables its
 * page, dims and disables the rest, stores the index and raises onTabChanged. Start opens
 * activeTab and hooks each tab button to OpenTab with its own index.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Water
{
    public sealed class TabGroup : MonoBehaviour
    {
        [System.Serializable]
        public class OnTabChangedEvent : UnityEvent<int> { };

        [System.Serializable]
        public struct TabbedPage
        {
            public Button tab;
            public RectTransform page;
        }

        public Color activeColor;
        public Color inactiveColor;
        public TabbedPage[] pages;
        public int activeTab = 0;
        public OnTabChangedEvent onTabChanged;

        void Start()
        {
            // Opening the initial tab here also fires onTabChanged for it.
            this.OpenTab(activeTab);

            for (var i = 0; i < pages.Length; i++)
            {
                // Each lambda needs its own copy of the loop index. Capturing i directly would
                // give every button the final value, pages.Length.
                var n = i;
                pages[i].tab.onClick.AddListener(() => this.OpenTab(n));
            }
        }

        public void OpenTab(int index)
        {
            // An index outside the array leaves every page hidden and dimmed, yet activeTab still
            // takes that index and the event still fires.
            for (int i = 0; i < this.pages.Length; i++)
            {
                if (i == index)
                {
                    pages[i].tab.image.color = this.activeColor;
                    pages[i].page.gameObject.SetActive(true);
                }
                else
                {
                    pages[i].tab.image.color = this.inactiveColor;
                    pages[i].page.gameObject.SetActive(false);
                }
            }

            activeTab = index;
            // Fires even when the index equals the tab already active.
            onTabChanged.Invoke(index);
        }
    }
}
