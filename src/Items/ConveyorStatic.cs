/*
 * Conveyor belt item. Start lays out the sprite, collider, belt mesh and outline from data.size,
 * and sets the surface effector's speed. In play mode it gives the belt its own material copy, and
 * Update scrolls that copy's texture offset at a rate tied to data.speed. OnDestroy destroys the
 * copy. Reset and OnDataUpdatedInEditor rerun Start so the layout updates in the editor.
 */
using UnityEngine;

namespace Water.Items
{
    public class ConveyorStatic : Item
    {
        /// <summary>
        /// Assigned only while playing, so Update's scrolling and OnDestroy's cleanup do nothing in
        /// the editor.
        /// </summary>
        Material beltMaterial;
        Vector2 offset;

        public SpriteRenderer spriteRenderer;
        public BoxCollider2D boxCollider;
        public SurfaceEffector2D effector;
        public MeshRenderer beltMeshRenderer;
        public SpriteRenderer outlineSpriteRenderer;

        public Data data;

        private void Reset()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            boxCollider = GetComponent<BoxCollider2D>();
            Start();
        }

        void Start()
        {
            if (spriteRenderer == null)
            {
                return;
            }
            if (boxCollider == null)
            {
                return;
            }
            if (beltMeshRenderer == null)
            {
                return;
            }
            if (outlineSpriteRenderer == null)
            {
                return;
            }

            // Height of the belt strip at the top of the board and of its outline, in world units.
            float outerBoardThicknessOnScreen = 0.165f;
            float innerBoardThicknessOnScreen = 0.169f;
            spriteRenderer.size = data.size;
            // The collider loses the belt's thickness and shifts down by half of it. Example: a
            // size of (4,1) gives a 4 by 0.835 collider centered at -0.0825, spanning -0.5 to
            // 0.335.
            boxCollider.size = data.size - Vector2.up * outerBoardThicknessOnScreen;
            boxCollider.offset = new Vector2(0, -outerBoardThicknessOnScreen * 0.5f);
            beltMeshRenderer.transform.localScale = new Vector2(data.size.x,
                outerBoardThicknessOnScreen);
            outlineSpriteRenderer.size = new Vector2(data.size.x, innerBoardThicknessOnScreen);

            // Both sit half a belt thickness below the top edge. With a height of 1 that is y
            // 0.4175, so the 0.165 strip spans 0.335 to 0.5, directly above the collider.
            outlineSpriteRenderer.transform.localPosition =
                beltMeshRenderer.transform.localPosition =
                new Vector2(0, data.size.y * 0.5f - outerBoardThicknessOnScreen * 0.5f);

            if (Application.isPlaying)
            {
                // Reading renderer.material gives this renderer its own instance, so scrolling one
                // conveyor does not move the others. The reference is kept so OnDestroy can free
                // it.
                beltMeshRenderer.material = beltMaterial = beltMeshRenderer.material;
                // One texture repeat per 0.255 units of width; a width of 4 tiles about 15.7
                // times.
                beltMaterial.mainTextureScale = new Vector2(data.size.x / 0.255f, 1);
            }
            beltMeshRenderer.sortingLayerName = "Obstacles";
            beltMeshRenderer.sortingOrder = 1;
            effector.speed = data.speed;
        }

        void OnDestroy()
        {
            if (beltMaterial != null)
            {
                Destroy(beltMaterial);
                beltMaterial = null;
            }
        }

        void Update()
        {
            if (beltMaterial != null)
            {
                // Moves speed / 0.255 texture repeats per second, in the direction opposite to the
                // sign of speed. Example: a speed of 1 scrolls about 3.92 repeats per second.
                Vector2 newOffset = -Vector2.right * data.speed / 0.255f * Time.deltaTime;
                offset += newOffset;

                // Wraps the offset back into the 0 to 1 range so it does not grow without bound as
                // the belt runs.
                if (newOffset.x < 0 && offset.x < 0) offset += new Vector2(1, 0);
                if (newOffset.x > 0 && offset.x > 1) offset -= new Vector2(1, 0);

                beltMaterial.mainTextureOffset = offset;
            }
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
            public float speed;
        }
    }
}
