// Stand-in for the Unity engine's 2D physics (UnityEngine). There is no physics engine: bodies fall under gravity, and a
// body whose point enters a box collider gets trigger or collision messages, both sides; a solid box stops it. Nothing more.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        internal BoxCollider2D restingOn;
        internal readonly HashSet<BoxCollider2D> inside = new HashSet<BoxCollider2D>();

        public Vector2 velocity;
        public float gravityScale = 1f;
        public bool isKinematic;

        internal override void OnStateChanged()
        {
            restingOn = null;
            inside.Clear();
        }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
        public bool isTrigger;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal bool Contains(Vector2 point)
        {
            var scale = transform.lossyScale;
            var center = (Vector2)transform.position + new Vector2(offset.x * scale.x, offset.y * scale.y);
            float halfWidth = Math.Abs(size.x * scale.x) * 0.5f;
            float halfHeight = Math.Abs(size.y * scale.y) * 0.5f;
            return Math.Abs(point.x - center.x) <= halfWidth && Math.Abs(point.y - center.y) <= halfHeight;
        }
    }

    public class CircleCollider2D : Collider2D { }

    public class SurfaceEffector2D : Behaviour
    {
        public float speed;
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0, -9.81f);

        internal static void Simulate(float dt)
        {
            var boxes = PlayerLoop.All<BoxCollider2D>().Where(b => b.isActiveAndEnabled && !IsMoving(b.GetComponent<Rigidbody2D>())).ToArray();
            foreach (var body in PlayerLoop.All<Rigidbody2D>().ToArray())
            {
                if (body.destroyed || !body.gameObject.activeInHierarchy || body.isKinematic) continue;
                var own = body.GetComponent<Collider2D>();
                if (body.restingOn != null)
                {
                    if (body.restingOn.isActiveAndEnabled)
                    {
                        Send(body, own, body.restingOn, "OnCollisionStay2D");
                        continue;
                    }
                    body.restingOn = null;
                }
                Vector2 from = body.transform.position;
                body.velocity += gravity * body.gravityScale * dt;
                Vector2 to = from + body.velocity * dt;
                int steps = Math.Max(1, (int)Math.Ceiling((to - from).magnitude / 0.02f));
                for (int i = 1; i <= steps && body.restingOn == null && body.gameObject.activeInHierarchy; i++)
                {
                    Vector2 point = from + (to - from) * (i / (float)steps);
                    body.transform.position = point;
                    foreach (var box in boxes)
                    {
                        if (box.destroyed || !box.isActiveAndEnabled || box.gameObject == body.gameObject) continue;
                        bool contains = box.Contains(point);
                        if (box.isTrigger)
                        {
                            if (contains && body.inside.Add(box)) Send(body, own, box, "OnTriggerEnter2D");
                            else if (!contains) body.inside.Remove(box);
                        }
                        else if (contains)
                        {
                            body.restingOn = box;
                            body.velocity = Vector2.zero;
                            Send(body, own, box, "OnCollisionEnter2D");
                            break;
                        }
                    }
                }
            }
        }

        static bool IsMoving(Rigidbody2D body) => body != null && !body.isKinematic;

        static void Send(Rigidbody2D body, Collider2D own, BoxCollider2D box, string message)
        {
            bool trigger = message.StartsWith("OnTrigger");
            object toBody = trigger ? box : new Collision2D { collider = box };
            object toBox = trigger ? (object)own : new Collision2D { collider = own };
            body.gameObject.SendMessage(message, toBody, SendMessageOptions.DontRequireReceiver);
            if (own != null && !box.destroyed) box.gameObject.SendMessage(message, toBox, SendMessageOptions.DontRequireReceiver);
        }

        internal static void Reset() => gravity = new Vector2(0, -9.81f);
    }
}
