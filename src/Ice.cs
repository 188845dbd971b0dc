/*
 * Turns water drops that hit it into more ice. On a hit from an active Drop-tagged object, it
 * spawns an ice object with the drop's position and scale under FreezeItem.IceContainer, returns
 * the drop to the spawner, and plays a random freeze clip unless sound effects are muted.
 */
using UnityEngine;
using Water.Items;
using Five;
using Hcg;

namespace Water
{
    public class Ice : MonoBehaviour
    {
        /// <summary>
        /// Shared by every Ice. OnEnable copies it with alpha forced to 0.7, so a change shows the
        /// next time an ice object is enabled.
        /// </summary>
        public static Color color;
        public SpriteRenderer spriteRenderer;
        public AudioSource audioSource;
        public AudioClip[] audioClips;

        private void OnEnable()
        {
            spriteRenderer.color = new Color(color.r, color.g, color.b, 0.7f);
        }

        protected virtual void OnCollisionEnter2D(Collision2D coll)
        {
            // Inactive drops are ignored, so only live drops are converted.
            if (coll.gameObject.CompareTag("Drop") && coll.gameObject.activeSelf)
            {
                var ice = SceneSingleton<Spawner>.Instance.Spawn("ice");
                ice.transform.SetParent(FreezeItem.IceContainer);
                ice.transform.position = coll.transform.position;
                ice.transform.localScale = coll.transform.localScale;
                SceneSingleton<Spawner>.Instance.UnSpawn(coll.gameObject);
                // The static lastSfxTime is shared by all Ice instances, so freeze sounds play at
                // most once per 0.1 seconds; the starting -10 lets the first sound play.
                if (!HcgController.Instance.IsSFXMuted && Time.time - lastSfxTime > 0.1f)
                {
                    audioSource.clip = audioClips[Random.Range(0, audioClips.Length)];
                    audioSource.Play();
                    lastSfxTime = Time.time;
                }
            }
        }

        static float lastSfxTime = -10;
    }
}
