/*
 * While the left button is held, each frame turns the mouse position into a world point and
 * appends it to the current LineRenderer. Each new point is first pulled back to where the segment
 * enters a DisabledZone1, then trimmed to the ink left in the level's Metadata. A line starts only
 * outside every zone. On release, a line of two or more points gets an EdgeCollider2D and starts
 * the LevelController simulation, and a single-point line is thrown away. Nothing in this class
 * clears isDrawn, so one component draws one line. Hints are kept apart from lines, so each set
 * can be cleared on its own.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Five;
using Hcg;
using Water.Items;

namespace Water
{
    /// <summary>
    /// Draws one line from the mouse while drawing is enabled, using no more than the level's ink and never inside a
    /// DisabledZone1; the finished line gets its collider and starts the simulation. Also shows the level's hint path.
    /// </summary>
    public class DrawController : SceneSingleton<DrawController>
    {
        public enum DrawMode
        {
            Disabled,
            Enabled,
        }

        /// <summary>
        /// Shorter moves are ignored, so stored points are at least 0.05 world units apart and a
        /// still mouse adds nothing.
        /// </summary>
        const float MinSegment = 0.05f;
        /// <summary>
        /// Sample spacing for CutAtZones: a segment is tested every 0.01 units, so a zone entry is
        /// found to within that distance.
        /// </summary>
        const float ZoneStep = 0.01f;

        DrawMode drawMode = DrawMode.Enabled;
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        readonly List<Hint> hints = new List<Hint>();
        LineRenderer currentLine;
        Vector2 lastPoint;
        /// <summary>
        /// Total drawn length in world units, which Update compares with Metadata.data.ink.
        /// </summary>
        float inkUsed;
        bool isDrawn;

        public Hint hintPrefab;

        public float InkUsed { get { return inkUsed; } }
        public bool IsHintShown { get { return hints.Count > 0; } }

        public bool IsTutorial
        {
            get
            {
                // The remote value is split on commas and each entry is trimmed, so a list such as
                // "1, 3" marks main levels 1 and 3, matched against CurrentLevel as text.
                string levels = RemoteVars.Get<string>("tutorial_hint", "levels");
                return GameController.Instance.CurrentGameClass == "main" &&
                    levels.Split(',').Any(level => level.Trim() == GameController.Instance.CurrentLevel.ToString());
            }
        }

        public void SetDrawMode(DrawMode drawMode)
        {
            this.drawMode = drawMode;
        }

        void Update()
        {
            // Drawing also waits for enabled input and for a level with Metadata, which holds the
            // ink amount.
            if (drawMode != DrawMode.Enabled || isDrawn || !HcgController.Instance.IsInputEnabled || LevelController.Instance.Metadata == null)
            {
                return;
            }

            if (Input.GetMouseButton(0))
            {
                Vector2 point = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                DisabledZone1[] zones = LevelController.Instance.GetComponentsInChildren<DisabledZone1>();
                if (currentLine == null)
                {
                    // The first point must be outside every zone; otherwise the press is ignored
                    // and tried again next frame.
                    if (IsInZone(zones, point))
                    {
                        return;
                    }
                    currentLine = new GameObject("Line").AddComponent<LineRenderer>();
                    currentLine.transform.SetParent(transform);
                    currentLine.startColor = currentLine.endColor = Cosmetics.GetUsedPencil().inkColor;
                    lines.Add(currentLine);
                    AddPoint(point);
                    return;
                }

                point = CutAtZones(zones, point);
                float length = Vector2.Distance(lastPoint, point);
                float inkLeft = LevelController.Instance.Metadata.data.ink - inkUsed;
                // For example, lastPoint (0,0) and point (0.03,0) give length 0.03 < 0.05, so
                // nothing is added and lastPoint stays where it is, letting small moves add up
                // over frames.
                if (length < MinSegment || inkLeft <= 0f)
                {
                    return;
                }
                if (length > inkLeft)
                {
                    // With 0.5 ink left and a 2-unit segment, the point moves a quarter of the way
                    // (inkLeft / length = 0.25), so exactly the remaining ink is used.
                    point = lastPoint + (point - lastPoint) * (inkLeft / length);
                    length = inkLeft;
                }
                inkUsed += length;
                AddPoint(point);
            }
            else if (currentLine != null)
            {
                // An EdgeCollider2D needs at least two points, and a tap makes only one.
                if (currentLine.positionCount > 1)
                {
                    isDrawn = true;
                    EdgeCollider2D edge = currentLine.gameObject.AddComponent<EdgeCollider2D>();
                    // The renderer's points are copied into the collider, so the water meets the
                    // same path that is drawn.
                    edge.points = Enumerable.Range(0, currentLine.positionCount).Select(i => (Vector2)currentLine.GetPosition(i)).ToArray();
                    LevelController.Instance.StartSimulation();
                }
                else
                {
                    lines.Remove(currentLine);
                    Destroy(currentLine.gameObject);
                }
                currentLine = null;
            }
        }

        static bool IsInZone(DisabledZone1[] zones, Vector2 point)
        {
            // True when any zone's box contains the point; an empty array gives false.
            return zones.Any(zone => zone.boxCollider.OverlapPoint(point));
        }

        /// <summary>
        /// The end of the segment from the last point towards the given one, cut where it enters a DisabledZone1.
        /// </summary>
        Vector2 CutAtZones(DisabledZone1[] zones, Vector2 point)
        {
            // For example, a 0.035-unit segment gives 4 steps, testing the points at 25, 50, 75
            // and 100 percent; a zero-length segment gives 0 steps and returns the point
            // unchanged.
            int steps = Mathf.CeilToInt(Vector2.Distance(lastPoint, point) / ZoneStep);
            for (int i = 1; i <= steps; i++)
            {
                if (IsInZone(zones, lastPoint + (point - lastPoint) * (i / (float)steps)))
                {
                    // Returns the last sample before the hit. When even the first sample is
                    // inside, this is lastPoint itself, and the zero-length segment is then
                    // dropped by the MinSegment check.
                    return lastPoint + (point - lastPoint) * ((i - 1) / (float)steps);
                }
            }
            return point;
        }

        void AddPoint(Vector2 point)
        {
            // The count is grown before the new last index is written. lastPoint feeds the next
            // frame's length and zone checks.
            currentLine.positionCount++;
            currentLine.SetPosition(currentLine.positionCount - 1, point);
            lastPoint = point;
        }

        public void Hint()
        {
            // Each call adds another hint instance, and IsHintShown stays true until ClearHints
            // removes them all.
            Hint hint = Instantiate(hintPrefab);
            hint.transform.SetParent(transform);
            hint.SetData(LevelController.Instance.Metadata.data.hint);
            hints.Add(hint);
        }

        public void ClearHints()
        {
            foreach (Hint hint in hints)
            {
                Destroy(hint.gameObject);
            }
            hints.Clear();
        }

        public void ClearLines()
        {
            foreach (LineRenderer line in lines)
            {
                Destroy(line.gameObject);
            }
            lines.Clear();
        }

        /// <summary>
        /// Only changes visibility; inkUsed and isDrawn are left as they are.
        /// </summary>
        public void UpdateDrawings(bool visible)
        {
            foreach (LineRenderer line in lines)
            {
                line.gameObject.SetActive(visible);
            }
        }
    }
}
