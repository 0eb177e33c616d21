/*
 * Stores a user-drawn looping path in normalized 0 to 1 coordinates and samples positions, heights
 * and speeds from it by cycle fraction. EnsureDefaults makes the data usable: if either the 2D or
 * 3D path has at least two points, it builds the other from it; if neither does, it uses a
 * four-point default. It also derives a height curve from the 3D y values and adds a flat speed
 * curve when those are missing. The sampler reads the 2D path piecewise-linearly and the 3D path
 * as a Catmull-Rom spline, both wrapping around, and reads the curves by x lookup. Null or empty
 * arrays give centre or fallback values instead of throwing.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>
    /// User-authored trajectory loop. Coordinates are normalized from 0 to 1
    /// on every axis.
    /// </summary>
    [Serializable]
    public class RealSongCustomTrajectoryData
    {
        public string name = "Custom trajectory";
        /// <summary>
        /// Top-down path: EnsureDefaults treats each point's y as the 3D z (depth), not as height.
        /// </summary>
        public Vector2[] pathPoints = new Vector2[0];

        public Vector3[] pathPoints3D = new Vector3[0];

        /// <summary>
        /// Pairs of (cycle position, height), read in ascending x order by SampleCurve01.
        /// </summary>
        public Vector2[] heightCurvePoints = new Vector2[0];

        /// <summary>
        /// Pairs of (cycle position, speed level). SampleSpeed maps a y of 0 to 1 onto a speed of 0
        /// to 2.5.
        /// </summary>
        public Vector2[] speedCurvePoints = new Vector2[0];

        public void EnsureDefaults()
        {
            // A path with fewer than two points counts as absent.
            bool has2D = pathPoints != null && pathPoints.Length >= 2;
            bool has3D = pathPoints3D != null && pathPoints3D.Length >= 2;
            if (!has2D && !has3D)
            {
                pathPoints = new[] { new Vector2(0.15f, 0.5f), new Vector2(0.35f, 0.72f),
                    new Vector2(0.65f, 0.28f), new Vector2(0.85f, 0.5f) };
                has2D = true;
            }
            if (!has3D)
            {
                // A 2D point (x, y) becomes (x, 0.5, y), so a path drawn only in 2D sits at mid
                // height.
                pathPoints3D = new Vector3[pathPoints.Length];
                for (int i = 0; i < pathPoints.Length; i++)
                {
                    Vector2 p = pathPoints[i]; pathPoints3D[i] = new Vector3(p.x, 0.5f, p.y);
                }
            }
            else if (!has2D)
            {
                // Height is dropped: the 3D x and z become the 2D x and y.
                pathPoints = new Vector2[pathPoints3D.Length];
                for (int i = 0; i < pathPoints3D.Length; i++)
                { Vector3 p = pathPoints3D[i]; pathPoints[i] = new Vector2(p.x, p.z); }
            }
            if (heightCurvePoints == null || heightCurvePoints.Length < 2)
            {
                // The points are spread evenly over the cycle and take each 3D point's clamped
                // height. For example, four points give x values of 0, 1/3, 2/3 and 1.
                heightCurvePoints = new Vector2[pathPoints3D.Length];
                int denominator = Mathf.Max(1, pathPoints3D.Length - 1);
                for (int i = 0; i < pathPoints3D.Length; i++)
                    heightCurvePoints[i] = new Vector2((float)i / denominator, Mathf.Clamp01(pathPoints3D[i].y));
            }
            if (speedCurvePoints == null || speedCurvePoints.Length < 2)
                speedCurvePoints = new[] { new Vector2(0f, 0.4f), new Vector2(1f, 0.4f) };
        }
    }

    public static class RealSongCustomTrajectorySampler
    {
        /// <summary>Closed piecewise-linear sampler over normalized points.</summary>
        public static Vector2 SampleClosed(Vector2[] points, float normalizedCycle)
        {
            if (points == null || points.Length == 0) return new Vector2(0.5f, 0.5f);
            if (points.Length == 1) return points[0];
            // Each point owns an equal slice of the cycle. With 4 points and a cycle of 0.6,
            // scaled is 2.4, so the sample is 40% of the way from point 2 to point 3. A cycle of
            // 0.9 gives scaled 3.6, and b wraps to 0, which closes the loop.
            float scaled = Mathf.Repeat(normalizedCycle, 1f) * points.Length;
            int a = Mathf.FloorToInt(scaled) % points.Length;
            int b = (a + 1) % points.Length;
            return Vector2.LerpUnclamped(points[a], points[b], scaled - Mathf.Floor(scaled));
        }

        /// <summary>
        /// Closed Catmull-Rom sampler. A duplicate first/last point is accepted
        /// but not required, so users can draw either forms.
        /// </summary>
        public static Vector3 SampleClosed(Vector3[] points, float normalizedCycle)
        {
            if (points == null || points.Length == 0) return new Vector3(.5f,.5f,.5f);
            if (points.Length == 1) return points[0];
            int count = points.Length;
            // A last point that equals the first is dropped, so the closing segment does not have
            // zero length. With only two points, both are kept.
            if (count > 2 && Vector3.SqrMagnitude(points[0] - points[count - 1]) < .000001f) count--;
            float scaled = Mathf.Repeat(normalizedCycle, 1f) * count;
            int b = Mathf.FloorToInt(scaled) % count, c = (b + 1) % count;
            float t = scaled - Mathf.Floor(scaled);
            // Two or three points are too few for a distinct four-point spline window, so they use
            // straight segments.
            if (count < 4) return Vector3.LerpUnclamped(points[b], points[c], t);
            // a is the point before b and d is the point after c, both wrapping. The spline passes
            // through points[b] at t = 0 and through points[c] at t = 1.
            int a = (b - 1 + count) % count, d = (c + 1) % count;
            Vector3 pos = .5f * (2f * points[b] + (-points[a]+points[c]) * t
                + (2f*points[a]-5f*points[b]+4f*points[c]-points[d]) * t*t
                + (-points[a]+3f*points[b]-3f*points[c]+points[d]) * t*t*t);
            // Between points the spline can overshoot the 0 to 1 box, so each axis is clamped.
            return new Vector3(Mathf.Clamp01(pos.x), Mathf.Clamp01(pos.y), Mathf.Clamp01(pos.z));
        }

        public static float SampleCurve01(Vector2[] points, float normalizedCycle, float fallback = 0.5f)
        {
            if (points == null || points.Length == 0) return fallback;
            // The cycle position is clamped, not wrapped. This sampler assumes the caller has
            // already placed it in 0 to 1.
            float x = Mathf.Clamp01(normalizedCycle);
            Vector2 before = points[0], after = points[points.Length - 1];
            float beforeDistance = float.MaxValue, afterDistance = float.MaxValue;
            // The points do not need to be sorted. The scan finds the nearest point at or left of
            // x and the nearest point at or right of x. For example, with points (0,0.2) and
            // (1,0.8) and x = 0.25, the result is 0.2 + 0.25 × 0.6 = 0.35.
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 p = points[i];
                if (p.x <= x && x - p.x < beforeDistance) { before = p; beforeDistance = x - p.x; }
                if (p.x >= x && p.x - x < afterDistance) { after = p; afterDistance = p.x - x; }
            }
            // Normalized y values are deliberately clamped instead of producing
            // unbounded gameplay/audio values from invalid asset content.
            if (beforeDistance == float.MaxValue) before = points[0];
            // If x lies outside the points' range, the missing neighbour falls back to the first
            // or last array element.
            if (afterDistance == float.MaxValue) after = points[points.Length - 1];
            // When x lands exactly on a point, before and after are the same point. That point's y
            // is returned, which also avoids InverseLerp over a zero-width span.
            float y = Mathf.Approximately(before.x, after.x)
                ? before.y : Mathf.Lerp(before.y, after.y, Mathf.InverseLerp(before.x, after.x, x));
            return Mathf.Clamp01(y);
        }

        public static float SampleSpeed(Vector2[] points, float normalizedCycle)
        {
            if (points == null || points.Length == 0) return 1f;
            // The cycle is wrapped before lookup, so speed repeats every cycle. For example, a y
            // of 0.8 gives 2.0 and a y of 0.4 gives 1.0, the same as the empty-array result.
            return Mathf.Lerp(0f, 2.5f, SampleCurve01(points, Mathf.Repeat(normalizedCycle, 1f), 0.4f));
        }
    }
}
