// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro): plain holders of their values.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    [RequireComponent(typeof(Image))]
    public class Button : Behaviour
    {
        /// <summary>
        /// Fires only when a caller invokes it: no pointer input ever clicks this stub's button.
        /// </summary>
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public Image image => GetComponent<Image>();
    }

    [RequireComponent(typeof(RectTransform))]
    public class Slider : Behaviour
    {
        public float minValue;
        public float maxValue = 1f;
        float current;

        public float value
        {
            get { return current; }
            // Only clamps to the range. Unlike Unity's Slider it fires no value-changed event and
            // does no whole-number rounding.
            set { current = Mathf.Max(minValue, Mathf.Min(maxValue, value)); }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class GridLayoutGroup : Behaviour
    {
        public int constraintCount;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace TMPro
{
    public struct TMP_LinkInfo
    {
        internal string id;
        internal int firstCharacter;
        internal int length;

        public string GetLinkID() => id;
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = string.Empty;
        public float fontSize = 36f;

        /// <summary>Link tags of the text, with their place among the visible characters.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                var links = new List<TMP_LinkInfo>();
                int visible = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                    if (close < 0)
                    {
                        visible++;
                        continue;
                    }
                    string tag = text.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("link="))
                        links.Add(new TMP_LinkInfo { id = tag.Substring(5).Trim('"', '\''), firstCharacter = visible });
                    else if (tag == "/link" && links.Count > 0)
                    {
                        var last = links[links.Count - 1];
                        last.length = visible - last.firstCharacter;
                        links[links.Count - 1] = last;
                    }
                    i = close;
                }
                return new TMP_TextInfo { linkInfo = links.ToArray() };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>
        /// Plain one-line layout: the visible characters run from the left edge of the text's rect at its centre line,
        /// each half the font size wide and the font size high.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            // The camera argument is ignored, and the position is compared with the rect in world
            // units directly, where TextMeshPro converts it through the camera.
            var rect = (RectTransform)text.transform;
            float left = rect.position.x - rect.sizeDelta.x * 0.5f;
            if (System.Math.Abs(position.y - rect.position.y) > text.fontSize * 0.5f) return -1;
            int character = (int)System.Math.Floor((position.x - left) / (text.fontSize * 0.5f));
            var links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
                if (character >= links[i].firstCharacter && character < links[i].firstCharacter + links[i].length) return i;
            return -1;
        }
    }
}
