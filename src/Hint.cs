/*
 * Draws a hint path from 2D points with the line renderer and fits the box collider around the
 * points with a small margin.
 */
using UnityEngine;
using Five;

namespace Water
{
    public class Hint : MonoBehaviour
    {
        public LineRenderer lineRenderer;
        public BoxCollider2D boxCollider;

        public void SetData(Vector2[] points)
        {
            Bounds bounds = new Bounds();
            Vector3[] positions = new Vector3[points.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = points[i].ToVector3();
                if (i == 0)
                {
                    // A new Bounds sits at the origin, so moving its center to the first point
                    // keeps the origin out of the box. Example: (2,2) and (4,3) give center
                    // (3,2.5) and size (2,1).
                    bounds.center = positions[i];
                }
                bounds.Encapsulate(positions[i]);
            }

            lineRenderer.positionCount = positions.Length;
            lineRenderer.SetPositions(positions);
            boxCollider.offset = bounds.center;
            // Adds 0.1 of padding with a floor of 0.1, so the example box becomes 2.1 by 1.1. A
            // single point, or an empty array at the origin, gets a 0.1 square.
            boxCollider.size = new Vector2(Mathf.Max(0.1f, bounds.size.x + 0.1f),
                Mathf.Max(0.1f, bounds.size.y + 0.1f));
        }
    }
}
