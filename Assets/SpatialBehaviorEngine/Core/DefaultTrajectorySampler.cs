/*
 * Turns a TrajectorySpec and a time into a world position. The time is made local to the spec's
 * start and turned into an angle and a progress value, and the spec's type picks which shape is
 * evaluated around its center. The helpers are pure functions of their arguments, so sampling
 * keeps no state and the same inputs always give the same point.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public class DefaultTrajectorySampler : ITrajectorySampler
    {
        const float TwoPi = Mathf.PI * 2f;

        public Vector3 Sample(TrajectorySpec spec, float time)
        {
            if (spec == null)
                return Vector3.zero;

            // Times before startTime clamp to zero, so the shape holds its first position until it
            // starts. Example: startTime 2, time 3, speed 0.5 and phase 0 give localTime 1 and
            // angle π, so an Orbit sits at center plus (-radius, 0, 0).
            float localTime = Mathf.Max(0f, time - spec.startTime);
            float normalizedTime = GetNormalizedTime(spec, localTime);
            // Negative radius, intensity or speed count as zero here, so a spec that skipped
            // ClampValues still samples. Height may stay negative, and then Spiral climbs
            // downward.
            float radius = Mathf.Max(0f, spec.radius) * Mathf.Max(0f, spec.intensity);
            float height = spec.height * Mathf.Max(0f, spec.intensity);
            float speed = Mathf.Max(0f, spec.speed);
            float angle = spec.phase + localTime * speed * TwoPi;

            switch (spec.type)
            {
                case TrajectoryType.Orbit:
                    return spec.center + GetOrbitOffset(radius, angle);
                case TrajectoryType.Spiral:
                    return spec.center + GetOrbitOffset(radius, angle) + Vector3.up * (height * normalizedTime);
                case TrajectoryType.Pulse:
                    return spec.center + Vector3.right * (radius * GetPulseAmount(angle));
                case TrajectoryType.Sweep:
                    return spec.center + Vector3.right * (Mathf.Sin(angle) * radius);
                case TrajectoryType.Expansion:
                    return spec.center + GetOrbitOffset(radius * normalizedTime, angle);
                case TrajectoryType.Contraction:
                    return spec.center + GetOrbitOffset(radius * (1f - normalizedTime), angle);
                case TrajectoryType.FigureEight:
                    return spec.center + GetFigureEightOffset(radius, angle);
                case TrajectoryType.RandomWalk:
                    return spec.center + GetSmoothRandomWalkOffset(radius, angle, spec.randomness);
                // Any type without a case of its own, including Static, returns the center
                // unchanged.
                case TrajectoryType.Static:
                default:
                    return spec.center;
            }
        }

        static float GetNormalizedTime(TrajectorySpec spec, float localTime)
        {
            // With a duration, progress runs from 0 to 1 once and then holds: localTime 1 over
            // duration 4 gives 0.25. With no duration it repeats once per turn: speed 0.5 and
            // localTime 3 give 0.5.
            if (spec.duration > 0f)
                return Mathf.Clamp01(localTime / spec.duration);

            return Mathf.Repeat(localTime * Mathf.Max(0f, spec.speed), 1f);
        }

        static Vector3 GetOrbitOffset(float radius, float angle)
        {
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        static Vector3 GetFigureEightOffset(float radius, float angle)
        {
            return new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Sin(angle * 2f) * radius * 0.5f);
        }

        static Vector3 GetSmoothRandomWalkOffset(float radius, float angle, float randomness)
        {
            // Randomness only scales the amplitude from a quarter of the radius to the full
            // radius. The offset comes from fixed sine waves, so the same angle always gives the
            // same point.
            float amplitude = radius * Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(randomness));
            return new Vector3(
                Mathf.Sin(angle * 0.73f + 0.41f) * amplitude,
                Mathf.Sin(angle * 0.37f + 1.17f) * amplitude * 0.5f,
                Mathf.Cos(angle * 0.61f + 0.83f) * amplitude);
        }

        static float GetPulseAmount(float angle)
        {
            return 0.5f + Mathf.Sin(angle) * 0.5f;
        }
    }
}
