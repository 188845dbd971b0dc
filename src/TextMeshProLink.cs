/*
 * Makes link tags in a TextMeshPro text clickable, opening the link ID as a URL when a click lands
 * on one.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace Water
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TextMeshProLink : MonoBehaviour, IPointerClickHandler
    {
        private TextMeshProUGUI text;

        void Awake()
        {
            this.text = GetComponent<TextMeshProUGUI>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Null is passed as the camera, as TMP expects for a Screen Space Overlay canvas; -1
            // means the pointer is over no link. The position comes from Input, not eventData.
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, Input.mousePosition, null);
            if (linkIndex != -1)
            {
                TMP_LinkInfo linkInfo = text.textInfo.linkInfo[linkIndex];
                Application.OpenURL(linkInfo.GetLinkID());
            }
        }
    }
}
