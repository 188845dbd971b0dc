/*
 * Takes its sprites and tint from the glass cosmetic in use, and adds one to drops for each
 * collision that begins with an object tagged Drop. IsFull compares that count with data.water,
 * which is read from and written back to the level text through JsonUtility.
 */
using UnityEngine;

namespace Water.Items
{
    /// <summary>
    /// The glass to fill: it counts the drops that land in it, and is full at data.water drops.
    /// </summary>
    public class Glass : Item
    {
        /// <summary>
        /// Counts collision starts, not distinct drops, so a drop that leaves the glass and touches
        /// it again is counted again.
        /// </summary>
        int drops;

        public SpriteRenderer spriteRenderer;
        public SpriteRenderer faceRenderer;

        public Data data;

        public int Drops
        {
            get
            {
                return drops;
            }
        }

        public bool IsFull
        {
            get
            {
                // With water 20 the glass is full from the 20th counted drop; with water 0 it is
                // full at once.
                return drops >= data.water;
            }
        }

        void Start()
        {
            CosmeticGlass glass = Cosmetics.GetUsedGlass();
            spriteRenderer.sprite = glass.LoadGlassSprite();
            spriteRenderer.color = glass.color;
            faceRenderer.sprite = glass.LoadFaceHappySprite();
        }

        void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.gameObject.CompareTag("Drop"))
            {
                drops++;
            }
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
            public int water;
        }
    }
}
