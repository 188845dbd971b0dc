/*
 * Resizable zone item. data.size is applied to both the sprite renderer and the box collider so
 * the visible area matches the physical one. Reset and OnDataUpdatedInEditor rerun this layout in
 * the editor, and the size round-trips through JSON.
 */
using UnityEngine;

namespace Water.Items
{
    public class DisabledZone1 : Item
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
            this.data = JsonUtility.FromJson<Data>(data);
        }

        public override string Serialize()
        {
            return JsonUtility.ToJson(data);
        }

        [System.Serializable]
        public struct Data
        {
            public Vector2 size;
        }
    }
}
