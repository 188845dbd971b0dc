/*
 * Resizable board. data.size is applied to both the sprite renderer and the box collider so the
 * visible and physical shapes match. Reset and OnDataUpdatedInEditor rerun that layout in the
 * editor. The data, including a custom string exposed through ICustomData, round-trips through
 * JSON.
 */
using UnityEngine;

namespace Water.Items
{
    public class Board : Item, ICustomData
    {
        public SpriteRenderer spriteRenderer;
        public BoxCollider2D boxCollider;

        public Data data;

        private void Reset()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            boxCollider = GetComponent<BoxCollider2D>();
            Start();
        }

        void Start()
        {
            // Returns without changes when either component is unassigned, such as when Reset
            // finds none on the object.
            if (spriteRenderer == null)
            {
                return;
            }
            if (boxCollider == null)
            {
                return;
            }

            spriteRenderer.size = data.size;
            boxCollider.size = data.size;
        }

        public override void OnDataUpdatedInEditor()
        {
            Start();
        }

        public override void Deserialize(string data)
        {
            // Unlike the ball items, there is no empty-string check, so the input replaces the
            // data whatever it holds.
            this.data = JsonUtility.FromJson<Data>(data);
        }

        public override string Serialize()
        {
            return JsonUtility.ToJson(data);
        }

        public string GetCustomData()
        {
            return data.customData;
        }

        [System.Serializable]
        public struct Data
        {
            public Vector2 size;
            public string customData;
        }
    }
}
