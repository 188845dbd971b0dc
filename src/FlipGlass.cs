/*
 * Raises onCollided when a collision with an object carrying a HotItem component begins, and
 * onStick on each physics step while that contact continues.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Water
{
    public class FlipGlass : MonoBehaviour
    {
        public UnityEvent onCollided = new UnityEvent();
        public UnityEvent onStick = new UnityEvent();

        void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.collider != null && collision.collider.GetComponent<Items.HotItem>() != null)
            {
                onCollided.Invoke();
            }
        }

        /// <summary>
        /// Unlike OnCollisionEnter2D, this runs on every physics step of an ongoing contact, so
        /// onStick listeners may be called many times for one touch.
        /// </summary>
        void OnCollisionStay2D(Collision2D collision)
        {
            if (collision.collider != null && collision.collider.GetComponent<Items.HotItem>() != null)
            {
                onStick.Invoke();
            }
        }
    }
}
