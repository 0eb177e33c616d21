/*
 * Post-processes a batch of generated behaviors as a group, pairing states and behaviors by index.
 * Apply runs three passes in order. First it pulls the first active lead voice closer during a
 * chorus, driven by the first active drum element. Then it clamps every behavior to the comfort
 * limits. Last it freezes the lowest-priority moving elements until their number fits the budget.
 * The order matters: the coupled distance is clamped afterwards, and the budget reads the capped
 * intensities and the vocal's raised priority.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public class RuleBasedSpatialMusicCoordinator
    {
        public void Apply(
            MusicState[] states,
            SpatialBehavior[] behaviors,
            SpatialBehaviorContext context,
            SpatialMusicComfortSettings comfort)
        {
            // If either array is null, nothing is changed.
            if (states == null || behaviors == null)
            {
                return;
            }

            SpatialBehaviorContext ctx = context ?? new SpatialBehaviorContext();
            SpatialMusicComfortSettings comfortSettings = comfort ?? new SpatialMusicComfortSettings();
            // Mutates the caller's settings object in place when one is passed.
            comfortSettings.ClampValues();

            // Entries past the shorter array's length are left untouched.
            int count = Mathf.Min(states.Length, behaviors.Length);
            ApplyChorusVocalDrumRelationship(states, behaviors, count, ctx, comfortSettings);
            ApplyComfortLimits(states, behaviors, count, comfortSettings);
            ApplyMotionBudget(behaviors, count, comfortSettings.maxSimultaneousMovingElements);
        }

        /// <summary>
        /// Role tokens differ from the generator's: "kick" counts as drums here, and "voice" and
        /// "singer" count as a voice, while a bare "lead" does not.
        /// </summary>
        private static void ApplyChorusVocalDrumRelationship(
            MusicState[] states,
            SpatialBehavior[] behaviors,
            int count,
            SpatialBehaviorContext context,
            SpatialMusicComfortSettings comfort)
        {
            int vocalIndex = -1;
            int drumsIndex = -1;

            for (int i = 0; i < count; i++)
            {
                MusicState state = states[i];
                if (state == null || !state.isActive)
                {
                    continue;
                }

                string role = GetRole(state);
                if (vocalIndex < 0 && IsLeadVoice(role))
                {
                    vocalIndex = i;
                }
                if (drumsIndex < 0 && IsDrums(role))
                {
                    drumsIndex = i;
                }
            }

            // The chorus test uses only the vocal's section name, not drop probability.
            if (vocalIndex < 0 || drumsIndex < 0 || !IsChorusOrHook(states[vocalIndex].sectionName))
            {
                return;
            }

            SpatialBehavior vocal = behaviors[vocalIndex];
            MusicState drums = states[drumsIndex];
            if (vocal == null)
            {
                return;
            }

            // A beat phase of 0 gives full support, 0.1 gives 0.5, and 0.2 or more leaves only the
            // onset strength. Example: radius 4, coupling 0.06, support 1 and energy 0.8 pull the
            // vocal 0.192 closer, floored at the minimum distance.
            float beatSupport = Mathf.Max(Mathf.Clamp01(1f - drums.beatPhase * 5f), Mathf.Clamp01(drums.onsetStrength));
            float energy = Mathf.Clamp01(Mathf.Max(drums.elementEnergy, drums.sectionEnergy));
            float coupledDistance = context.sceneRadius * comfort.chorusVocalDrumCoupling * beatSupport * energy;
            vocal.distance = Mathf.Max(comfort.minimumDistance, vocal.distance - coupledDistance);
            // Priority 1 puts the vocal last among freeze candidates, unless other elements tie at
            // 1.
            vocal.priority = 1f;
        }

        private static void ApplyComfortLimits(
            MusicState[] states,
            SpatialBehavior[] behaviors,
            int count,
            SpatialMusicComfortSettings comfort)
        {
            // Null behaviors are skipped. A null state still gets its behavior clamped, but
            // without the lead-voice check.
            for (int i = 0; i < count; i++)
            {
                MusicState state = states[i];
                SpatialBehavior behavior = behaviors[i];
                if (behavior == null)
                {
                    continue;
                }

                behavior.azimuth = Mathf.Clamp(behavior.azimuth, -comfort.maxAzimuth, comfort.maxAzimuth);
                behavior.elevation = Mathf.Clamp(behavior.elevation, -comfort.maxElevation, comfort.maxElevation);
                behavior.distance = Mathf.Clamp(behavior.distance, comfort.minimumDistance, comfort.maximumDistance);
                behavior.movementIntensity = Mathf.Min(behavior.movementIntensity, comfort.maxMovementIntensity);
                behavior.movementSpeed = Mathf.Min(behavior.movementSpeed, comfort.maxMovementSpeed);
                behavior.randomness = Mathf.Min(behavior.randomness, comfort.maxRandomness);

                // This runs after the comfort clamp, so it can only narrow a lead voice further,
                // never widen it.
                if (state != null && comfort.keepLeadVoiceFrontal && IsLeadVoice(GetRole(state)))
                {
                    behavior.azimuth = Mathf.Clamp(behavior.azimuth, -12f, 12f);
                    behavior.elevation = Mathf.Clamp(behavior.elevation, -8f, 8f);
                }

                // Pushes the capped values into the trajectory so the two agree; the radius is not
                // copied.
                if (behavior.trajectory != null)
                {
                    behavior.trajectory.speed = behavior.movementSpeed;
                    behavior.trajectory.intensity = behavior.movementIntensity;
                    behavior.trajectory.randomness = behavior.randomness;
                }
                behavior.ClampValues();
            }
        }

        /// <summary>
        /// Each pass freezes the moving element with the lowest priority. Ties go to the lowest
        /// index, because the comparison is strict. A budget of 0 freezes every moving element.
        /// </summary>
        private static void ApplyMotionBudget(SpatialBehavior[] behaviors, int count, int maxMoving)
        {
            int movingCount = CountMoving(behaviors, count);
            while (movingCount > maxMoving)
            {
                int weakestIndex = -1;
                float weakestPriority = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    SpatialBehavior behavior = behaviors[i];
                    if (!IsMoving(behavior))
                    {
                        continue;
                    }

                    if (behavior.priority < weakestPriority)
                    {
                        weakestPriority = behavior.priority;
                        weakestIndex = i;
                    }
                }

                if (weakestIndex < 0)
                {
                    return;
                }

                FreezeMotion(behaviors[weakestIndex]);
                // A frozen element no longer counts as moving, so decrementing stays in step with
                // CountMoving.
                movingCount--;
            }
        }

        private static int CountMoving(SpatialBehavior[] behaviors, int count)
        {
            int moving = 0;
            for (int i = 0; i < count; i++)
            {
                if (IsMoving(behaviors[i]))
                {
                    moving++;
                }
            }
            return moving;
        }

        private static bool IsMoving(SpatialBehavior behavior)
        {
            // An element counts as moving only if it is enabled, not static, and has an intensity
            // above 0.01.
            return behavior != null
                && behavior.enabled
                && behavior.trajectoryType != TrajectoryType.Static
                && behavior.movementIntensity > 0.01f;
        }

        /// <summary>
        /// Zeroes motion and spread in both the behavior and its trajectory; azimuth, elevation and
        /// distance stay as they are.
        /// </summary>
        private static void FreezeMotion(SpatialBehavior behavior)
        {
            behavior.trajectoryType = TrajectoryType.Static;
            behavior.movementIntensity = 0f;
            behavior.movementSpeed = 0f;
            behavior.spread = 0f;
            if (behavior.trajectory != null)
            {
                behavior.trajectory.type = TrajectoryType.Static;
                behavior.trajectory.radius = 0f;
                behavior.trajectory.speed = 0f;
                behavior.trajectory.intensity = 0f;
            }
        }

        private static string GetRole(MusicState state)
        {
            // May return null; Contains treats null as no match.
            return string.IsNullOrEmpty(state.stemRole) ? state.instrumentRole : state.stemRole;
        }

        private static bool IsLeadVoice(string role)
        {
            return Contains(role, "vocal") || Contains(role, "voice") || Contains(role, "singer");
        }

        private static bool IsDrums(string role)
        {
            return Contains(role, "drum") || Contains(role, "percussion") || Contains(role, "kick");
        }

        private static bool IsChorusOrHook(string sectionName)
        {
            return Contains(sectionName, "chorus") || Contains(sectionName, "hook") || Contains(sectionName, "drop");
        }

        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
