/*
 * On Start, sizes its sprite and box collider from data.size. The first FreezeItem to start
 * creates a shared IceContainer under its own parent. ClearIces hands every child of that
 * container back to the Spawner, and data round-trips through JsonUtility as the item's text in
 * the level.
 */
using UnityEngine;
using Five;

namespace Water.Items
{
    /// <summary>
    /// An ice surface of data.size; its Ice freezes the drops that touch it into pieces kept in IceContainer.
    /// </summary>
    public class FreezeItem : Item
    {
        /// <summary>
        /// Static, so it outlives one level. A destroyed container compares equal to null, so the
        /// next Start makes a new one.
        /// </summary>
        public static Transform IceContainer;

        public SpriteRenderer spriteRenderer;
        public BoxCollider2D boxCollider;

        public Data data;

        public static void ClearIces()
        {
            // Nothing to clear before any FreezeItem has started.
            if (IceContainer == null)
            {
                return;
            }
            foreach (Transform ice in IceContainer)
            {
                SceneSingleton<Spawner>.Instance.UnSpawn(ice.gameObject);
            }
        }

        void Start()
        {
            if (IceContainer == null)
            {
                IceContainer = new GameObject("IceContainer").transform;
                IceContainer.SetParent(transform.parent);
            }
            spriteRenderer.size = data.size;
            boxCollider.size = data.size;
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
