// Stand-in for the Unity engine's 2D physics (UnityEngine). There is no physics engine: bodies fall under gravity, each a
// circle of its CircleCollider2D or else a point, and are pushed out of the solid colliders they overlap, losing their
// speed into the surface; contacts and triggers send their messages to both sides. Bodies do not meet each other.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        internal HashSet<Collider2D> touching = new HashSet<Collider2D>();
        internal readonly HashSet<Collider2D> inside = new HashSet<Collider2D>();

        public Vector2 velocity;
        public float gravityScale = 1f;
        public bool isKinematic;

        internal override void OnStateChanged()
        {
            touching.Clear();
            inside.Clear();
        }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
        public bool isTrigger;

        public bool OverlapPoint(Vector2 point) => Contact(point, out _, out _) < 0f;

        /// <summary>The signed distance from the point to the shape (below 0 inside), its nearest boundary point and the
        /// outward normal there.</summary>
        internal virtual float Contact(Vector2 point, out Vector2 closest, out Vector2 normal)
        {
            closest = point;
            normal = Vector2.up;
            return float.PositiveInfinity;
        }

        internal Vector2 Center => transform.TransformPoint(offset);

        internal float Scale => Math.Max(Math.Abs(transform.lossyScale.x), Math.Abs(transform.lossyScale.y));
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override float Contact(Vector2 point, out Vector2 closest, out Vector2 normal)
        {
            var scale = transform.lossyScale;
            float halfWidth = Math.Abs(size.x * scale.x) * 0.5f;
            float halfHeight = Math.Abs(size.y * scale.y) * 0.5f;
            var rotation = transform.rotation;
            Vector2 center = Center;
            Vector2 local = Quaternion.Euler(0, 0, -rotation.eulerAngles.z) * (Vector3)(point - center);
            float outX = Math.Abs(local.x) - halfWidth;
            float outY = Math.Abs(local.y) - halfHeight;
            Vector2 near, outward;
            float distance;
            if (outX > 0f || outY > 0f)
            {
                near = new Vector2(Math.Clamp(local.x, -halfWidth, halfWidth), Math.Clamp(local.y, -halfHeight, halfHeight));
                distance = (local - near).magnitude;
                outward = (local - near) / distance;
            }
            else if (outX > outY)
            {
                near = new Vector2(Math.Sign(local.x) * halfWidth, local.y);
                outward = new Vector2(local.x < 0f ? -1f : 1f, 0f);
                distance = outX;
            }
            else
            {
                near = new Vector2(local.x, Math.Sign(local.y) * halfHeight);
                outward = new Vector2(0f, local.y < 0f ? -1f : 1f);
                distance = outY;
            }
            closest = center + (Vector2)(rotation * (Vector3)near);
            normal = rotation * (Vector3)outward;
            return distance;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override float Contact(Vector2 point, out Vector2 closest, out Vector2 normal)
        {
            Vector2 center = Center;
            float distance = (point - center).magnitude;
            normal = distance > 1e-6f ? (point - center) / distance : Vector2.up;
            closest = center + normal * radius * Scale;
            return distance - radius * Scale;
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        /// <summary>
        /// An edge collider starts with no points in this stub, so it touches nothing until points
        /// are set. Unity's starts as a two-point segment.
        /// </summary>
        public Vector2[] points = new Vector2[0];

        internal override float Contact(Vector2 point, out Vector2 closest, out Vector2 normal)
        {
            float best = float.PositiveInfinity;
            closest = point;
            normal = Vector2.up;
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 a = transform.TransformPoint(points[i - 1] + offset);
                Vector2 b = transform.TransformPoint(points[i] + offset);
                Vector2 along = b - a;
                float t = Math.Clamp(Physics2D.Dot(point - a, along) / Math.Max(Physics2D.Dot(along, along), 1e-12f), 0f, 1f);
                Vector2 near = a + along * t;
                float distance = (point - near).magnitude;
                if (distance >= best) continue;
                best = distance;
                closest = near;
                normal = distance > 1e-6f ? (point - near) / distance : new Vector2(-along.y, along.x) / along.magnitude;
            }
            return best;
        }
    }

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
        const float Step = 0.02f;

        public static Vector2 gravity = new Vector2(0, -9.81f);

        internal static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        internal static void Simulate(float dt)
        {
            var colliders = PlayerLoop.All<Collider2D>().Where(c => c.isActiveAndEnabled && !IsMoving(c.GetComponent<Rigidbody2D>())).ToArray();
            foreach (var body in PlayerLoop.All<Rigidbody2D>().ToArray())
            {
                // Kinematic bodies are skipped whole, so their velocity never moves them. In Unity
                // a kinematic body still moves by its velocity, only unaffected by gravity.
                if (body.destroyed || !body.gameObject.activeInHierarchy || body.isKinematic) continue;
                // A body with no collider still meets colliders here as a point and gets the
                // messages. In Unity a Rigidbody2D without a collider touches nothing.
                var own = body.GetComponent<Collider2D>();
                var circle = body.GetComponent<CircleCollider2D>();
                float radius = circle == null ? 0f : circle.radius * circle.Scale;
                var touched = new HashSet<Collider2D>();
                body.velocity += gravity * body.gravityScale * dt;
                Vector2 point = body.transform.position;
                int steps = Math.Max(1, (int)Math.Ceiling(body.velocity.magnitude * dt / Step));
                for (int i = 0; i < steps; i++)
                {
                    point += body.velocity * (dt / steps);
                    foreach (var collider in colliders)
                    {
                        if (collider.destroyed || collider.gameObject == body.gameObject) continue;
                        if (collider.isTrigger)
                        {
                            // Triggers test only the body's center point, not its circle, and
                            // leaving one sends no OnTriggerExit2D. Unity tests the whole shape
                            // and sends OnTriggerExit2D.
                            if (!collider.OverlapPoint(point)) body.inside.Remove(collider);
                            else if (body.inside.Add(collider)) Send(body, own, collider, "OnTriggerEnter2D");
                        }
                        else if (Push(collider, ref point, radius, ref body.velocity))
                        {
                            touched.Add(collider);
                        }
                    }
                }
                body.transform.position = point;
                // Contacts that end send no OnCollisionExit2D here, unlike Unity.
                var before = body.touching;
                body.touching = touched;
                foreach (var collider in touched)
                {
                    if (!body.gameObject.activeInHierarchy) break;
                    if (!collider.destroyed) Send(body, own, collider, before.Contains(collider) ? "OnCollisionStay2D" : "OnCollisionEnter2D");
                }
            }
        }

        /// <summary>Moves a circle that overlaps the collider out along the normal and takes the speed into the surface
        /// away; a surface effector sets the speed along it.</summary>
        static bool Push(Collider2D collider, ref Vector2 center, float radius, ref Vector2 velocity)
        {
            if (collider.Contact(center, out Vector2 closest, out Vector2 normal) >= radius) return false;
            center = closest + normal * radius;
            float into = Dot(velocity, normal);
            if (into < 0f) velocity -= normal * into;
            var effector = collider.GetComponent<SurfaceEffector2D>();
            // Unity applies an effector as a force, and only to colliders marked usedByEffector.
            // Here any active one sets the speed along the surface outright.
            if (effector != null && effector.isActiveAndEnabled)
            {
                var along = new Vector2(normal.y, -normal.x);
                velocity += along * (effector.speed - Dot(velocity, along));
            }
            return true;
        }

        static bool IsMoving(Rigidbody2D body) => body != null && !body.isKinematic;

        static void Send(Rigidbody2D body, Collider2D own, Collider2D other, string message)
        {
            bool trigger = message.StartsWith("OnTrigger");
            object toBody = trigger ? other : new Collision2D { collider = other };
            object toOther = trigger ? (object)own : new Collision2D { collider = own };
            body.gameObject.SendMessage(message, toBody, SendMessageOptions.DontRequireReceiver);
            if (own != null && !other.destroyed) other.gameObject.SendMessage(message, toOther, SendMessageOptions.DontRequireReceiver);
        }

        internal static void Reset() => gravity = new Vector2(0, -9.81f);
    }
}
