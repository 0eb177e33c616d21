/*
 * Turns one MusicState and an optional context into a SpatialBehavior using fixed rules.
 * GenerateInto resets a reusable behavior and derives motion and randomness scales from the
 * context and the section name. It then applies role rules, section rules and authored placement,
 * in that order. Finally it mirrors the result into the trajectory spec and clamps. Roles and
 * sections are recognised by case-insensitive substring matching, and within each rule set the
 * first match wins.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public class RuleBasedMusicSpatialBehaviorGenerator : ISpatialBehaviorGenerator<MusicState>
    {
        /// <summary>
        /// Halves both the motion scale and the randomness when the context is in conservative
        /// mode.
        /// </summary>
        private const float ConservativeScale = 0.5f;

        /// <summary>
        /// Allocates a new behavior on each call; GenerateInto lets a caller reuse one instead.
        /// </summary>
        public SpatialBehavior Generate(MusicState state, SpatialBehaviorContext context)
        {
            return GenerateInto(state, context, new SpatialBehavior());
        }

        /// <summary>
        /// Returns the same instance it was given, or a new one if given null. Its existing
        /// trajectory spec is reused rather than replaced.
        /// </summary>
        public SpatialBehavior GenerateInto(MusicState state, SpatialBehaviorContext context, SpatialBehavior behavior)
        {
            if (behavior == null)
            {
                behavior = new SpatialBehavior();
            }

            // Must run first, because the role branches set only some fields; lockToCenter, for
            // example, is set only by the voice and bass branches. Without the reset, values from
            // the previous call would leak through.
            ResetBehavior(behavior);

            // With no state, the result is a disabled, zero-priority behavior that keeps the reset
            // defaults.
            if (state == null)
            {
                behavior.enabled = false;
                behavior.priority = 0f;
                behavior.ClampValues();
                return behavior;
            }

            SpatialBehaviorContext ctx = context ?? new SpatialBehaviorContext();
            float sceneRadius = Mathf.Max(0f, ctx.sceneRadius);
            float globalIntensity = Mathf.Max(0f, ctx.globalIntensity);
            float globalRandomness = Mathf.Clamp01(ctx.globalRandomness);
            float activity = Mathf.Clamp01(state.elementActivity);
            float confidence = Mathf.Clamp01(state.analysisConfidence);
            // The activity floor of 0.25 keeps quiet elements from losing all energy. For example,
            // section 0.8, element 0.4 and activity 0.1 give 0.8 × 0.25 = 0.2.
            float energy = Mathf.Clamp01(Mathf.Max(state.sectionEnergy, state.elementEnergy) * Mathf.Max(0.25f, activity));
            float drop = Mathf.Clamp01(state.dropProbability);
            // A drop probability above 0.65 counts as a chorus whatever the name says. The three
            // section multipliers can stack when a name matches several tokens: "verse bridge"
            // gives 0.65 × 0.55. For example, a chorus at intensity 1 in conservative mode gives 1
            // × 1.35 × 0.5 = 0.675.
            float sectionMultiplier = IsChorusOrDrop(state) ? 1.35f : 1f;
            float verseDamping = IsVerseOrRap(state) ? 0.65f : 1f;
            float bridgeDamping = IsBridgeOrBreakdown(state) ? 0.55f : 1f;
            float conservativeMultiplier = ctx.conservativeMode ? ConservativeScale : 1f;
            float motionScale = globalIntensity * sectionMultiplier * verseDamping * bridgeDamping * conservativeMultiplier;
            string role = GetRole(state);

            // Falls back from elementId to the role string, then to "MusicObject".
            behavior.objectId = !string.IsNullOrEmpty(state.elementId)
                ? state.elementId
                : string.IsNullOrEmpty(role) ? "MusicObject" : role;
            behavior.enabled = state.isActive && confidence > 0.05f;
            // Example: salience 0.6, energy 0.5 and drop 0.2 give 0.3 + 0.15 + 0.04 = 0.49.
            behavior.priority = behavior.enabled
                ? Mathf.Clamp01(state.salience * 0.5f + energy * 0.3f + drop * 0.2f)
                : 0f;
            behavior.startTime = ctx.time;
            // FX and fill roles get a one-second duration; every other role gets 0.
            behavior.duration = IsFxOrFill(role) ? 1f : 0f;
            // Example: drop 0.5, global randomness 0.25, no conservative mode and confidence 1
            // give (0.08 + 0.11) × 0.25 = 0.0475.
            behavior.randomness = Mathf.Clamp01((0.08f + drop * 0.22f) * globalRandomness * conservativeMultiplier * confidence);

            // A disabled behavior skips all rules but still rebuilds its trajectory, so the spec
            // matches the static state.
            if (!behavior.enabled)
            {
                behavior.trajectoryType = TrajectoryType.Static;
                behavior.trajectory = UpdateTrajectory(behavior, ctx, behavior.trajectory);
                behavior.ClampValues();
                return behavior;
            }

            ApplyRoleRules(role, state, ctx, sceneRadius, motionScale, behavior);
            // Only a center-locked static voice skips section rules. Bass also sets lockToCenter,
            // but its Pulse trajectory still lets section rules apply.
            if (!(behavior.lockToCenter && behavior.trajectoryType == TrajectoryType.Static))
            {
                ApplySectionRules(state, sceneRadius, motionScale, behavior);
            }
            // Runs last so authored elevation and distance override the role values. The azimuth
            // is always taken from the state.
            ApplyAuthoredStagePlacement(state, sceneRadius, behavior);

            behavior.trajectory = UpdateTrajectory(behavior, ctx, behavior.trajectory);
            behavior.ClampValues();
            return behavior;
        }

        /// <summary>
        /// Branches are checked in a fixed order and each one returns. So "bass drum" lands in the
        /// drums branch, because "drum" is tested before "bass". Also "lead synth" skips the voice
        /// branch, which needs "lead" as an exact match.
        /// </summary>
        private static void ApplyRoleRules(string role, MusicState state, SpatialBehaviorContext context, float sceneRadius, float motionScale, SpatialBehavior behavior)
        {
            // Unlike the energy in GenerateInto, this value is not scaled by activity.
            float energy = Mathf.Clamp01(Mathf.Max(state.sectionEnergy, state.elementEnergy));

            if (IsMainVoiceOrMelody(role))
            {
                bool lockVoice = context.lockMainVoiceOrMelody;
                behavior.lockToCenter = lockVoice;
                behavior.trajectoryType = lockVoice ? TrajectoryType.Static : TrajectoryType.Drift;
                behavior.movementIntensity = lockVoice ? 0f : 0.12f * motionScale;
                behavior.movementSpeed = lockVoice ? 0f : 0.35f * motionScale;
                behavior.spread = lockVoice ? 0f : sceneRadius * 0.12f * motionScale;
                behavior.distance = sceneRadius * 0.2f;
                behavior.elevation = 0f;
                return;
            }

            if (IsDrumsOrPercussion(role))
            {
                // The pulse follows the tempo: 120 bpm gives 2 Hz. The bpm is floored at 1, and
                // this speed is not scaled by motionScale.
                float pulseRateHz = Mathf.Max(1f, state.bpm) / 60f;
                // Mathf.Lerp clamps its factor, so the accent runs from 0.7 with no onset or
                // energy to 1.15 at full.
                float eventAccent = Mathf.Lerp(0.7f, 1.15f, Mathf.Max(state.onsetStrength, energy));
                behavior.trajectoryType = TrajectoryType.Pulse;
                behavior.movementIntensity = 0.18f * motionScale * eventAccent;
                behavior.movementSpeed = pulseRateHz;
                behavior.spread = sceneRadius * 0.13f * motionScale;
                behavior.distance = sceneRadius * 0.28f;
                behavior.elevation = -5f;
                return;
            }

            if (IsBassOrKick(role))
            {
                behavior.lockToCenter = true;
                behavior.trajectoryType = TrajectoryType.Pulse;
                behavior.movementIntensity = 0.08f * motionScale;
                behavior.movementSpeed = 0.25f * motionScale;
                behavior.spread = sceneRadius * 0.08f * motionScale;
                behavior.distance = sceneRadius * 0.15f;
                behavior.elevation = -10f;
                return;
            }

            if (IsPadOrTexture(role))
            {
                // Pads switch from Stationary to Expansion once energy exceeds 0.55.
                behavior.trajectoryType = energy > 0.55f ? TrajectoryType.Expansion : TrajectoryType.Stationary;
                behavior.movementIntensity = 0.28f * motionScale;
                behavior.movementSpeed = 0.35f * motionScale;
                behavior.spread = sceneRadius * 0.65f * motionScale;
                behavior.distance = sceneRadius * 0.55f;
                behavior.elevation = 10f;
                return;
            }

            if (IsArpeggioOrLeadSynth(role))
            {
                behavior.trajectoryType = energy > 0.6f ? TrajectoryType.Spiral : TrajectoryType.Stationary;
                behavior.movementIntensity = 0.45f * motionScale;
                behavior.movementSpeed = 0.9f * motionScale;
                behavior.spread = sceneRadius * 0.4f * motionScale;
                behavior.distance = sceneRadius * 0.45f;
                behavior.elevation = 15f;
                return;
            }

            if (IsFxOrFill(role))
            {
                behavior.trajectoryType = state.dropProbability > 0.5f ? TrajectoryType.Sweep : TrajectoryType.Drift;
                behavior.movementIntensity = 0.55f * motionScale;
                behavior.movementSpeed = 1.2f * motionScale;
                behavior.spread = sceneRadius * 0.5f * motionScale;
                behavior.distance = sceneRadius * 0.6f;
                behavior.elevation = 20f;
                return;
            }

            // Any unrecognised role drifts only when energy is above 0.5; otherwise it stays
            // static.
            behavior.trajectoryType = energy > 0.5f ? TrajectoryType.Drift : TrajectoryType.Static;
            behavior.movementIntensity = 0.12f * motionScale;
            behavior.movementSpeed = 0.3f * motionScale;
            behavior.spread = sceneRadius * 0.15f * motionScale;
            behavior.distance = sceneRadius * 0.3f;
            behavior.elevation = 0f;
        }

        /// <summary>
        /// Uses the same chorus, verse, bridge and build precedence, first match only. Percussive
        /// roles keep their Pulse trajectory and their tempo-derived speed.
        /// </summary>
        private static void ApplySectionRules(MusicState state, float sceneRadius, float motionScale, SpatialBehavior behavior)
        {
            bool percussive = IsDrumsOrPercussion(GetRole(state));

            if (IsChorusOrDrop(state))
            {
                // Widening is capped at the scene radius. Example: radius 4 and motionScale 1.35
                // take a pad spread of 3.51 plus 0.972 to 4.482, which is then capped at 4.
                behavior.spread = Mathf.Min(sceneRadius, behavior.spread + sceneRadius * 0.18f * motionScale);
                behavior.distance = Mathf.Min(sceneRadius, behavior.distance + sceneRadius * 0.1f);
                behavior.movementIntensity *= 1.15f;
                if (!percussive)
                {
                    behavior.movementSpeed *= 1.1f;
                }
                return;
            }

            if (IsVerseOrRap(state))
            {
                behavior.movementIntensity *= 0.75f;
                behavior.spread *= 0.75f;
                if (!percussive)
                {
                    behavior.movementSpeed *= 0.75f;
                }
                return;
            }

            if (IsBridgeOrBreakdown(state))
            {
                if (!percussive)
                {
                    // Bridges and breakdowns pull non-percussive elements inward.
                    behavior.trajectoryType = TrajectoryType.Contraction;
                }
                behavior.movementIntensity *= 0.7f;
                behavior.spread *= 0.8f;
                if (!percussive)
                {
                    behavior.movementSpeed *= 0.65f;
                }
                return;
            }

            if (IsBuildOrPreChorus(state))
            {
                // The build ramps with section position. At 0.5, intensity is multiplied by 0.825
                // and spread by 0.9; at 1, spread grows by 1.15.
                float progress = Mathf.Clamp01(state.sectionPosition);
                if (!percussive)
                {
                    behavior.trajectoryType = TrajectoryType.Expansion;
                }
                behavior.movementIntensity *= Mathf.Lerp(0.65f, 1f, progress);
                behavior.spread *= Mathf.Lerp(0.65f, 1.15f, progress);
            }
        }

        private static void ApplyAuthoredStagePlacement(MusicState state, float sceneRadius, SpatialBehavior behavior)
        {
            behavior.azimuth = Mathf.Clamp(state.preferredAzimuth, -180f, 180f);
            // A preferred elevation of exactly 0 means "not authored", so the role elevation is
            // kept.
            behavior.elevation = Mathf.Clamp(state.preferredElevation != 0f ? state.preferredElevation : behavior.elevation, -90f, 90f);
            // Only a positive preferred distance applies, and it is capped at the scene radius.
            if (state.preferredDistance > 0f)
            {
                behavior.distance = Mathf.Min(sceneRadius, state.preferredDistance);
            }
        }

        /// <summary>
        /// Copies the behavior into the spec. Height is |elevation| × 0.025, so 20° gives 0.5, and
        /// phase is the azimuth in radians. An existing spec is reused.
        /// </summary>
        private static TrajectorySpec UpdateTrajectory(SpatialBehavior behavior, SpatialBehaviorContext context, TrajectorySpec trajectory)
        {
            TrajectorySpec spec = trajectory ?? new TrajectorySpec();
            spec.type = behavior.trajectoryType;
            spec.center = behavior.position;
            spec.radius = behavior.spread;
            spec.height = Mathf.Abs(behavior.elevation) * 0.025f;
            spec.speed = behavior.movementSpeed;
            spec.phase = behavior.azimuth * Mathf.Deg2Rad;
            spec.intensity = behavior.movementIntensity;
            spec.randomness = behavior.randomness;
            spec.startTime = context.time;
            spec.duration = behavior.duration;
            return spec;
        }

        /// <summary>
        /// Keeps an existing trajectory object for reuse and creates one only when it is missing.
        /// </summary>
        private static void ResetBehavior(SpatialBehavior behavior)
        {
            behavior.objectId = string.Empty;
            behavior.enabled = true;
            behavior.position = Vector3.zero;
            behavior.spread = 0f;
            behavior.distance = 1f;
            behavior.elevation = 0f;
            behavior.azimuth = 0f;
            behavior.movementIntensity = 0f;
            behavior.movementSpeed = 0f;
            behavior.randomness = 0f;
            behavior.trajectoryType = TrajectoryType.Static;
            behavior.lockToCenter = false;
            behavior.priority = 0f;
            behavior.startTime = 0f;
            behavior.duration = 0f;

            if (behavior.trajectory == null)
            {
                behavior.trajectory = new TrajectorySpec();
            }
        }

        private static string GetRole(MusicState state)
        {
            // A non-empty stemRole wins; otherwise instrumentRole is used, with null turned into
            // an empty string.
            return !string.IsNullOrEmpty(state.stemRole) ? state.stemRole : state.instrumentRole ?? string.Empty;
        }

        private static bool IsMainVoiceOrMelody(string role)
        {
            return Contains(role, "vocal") || Contains(role, "mainmelody") || Contains(role, "main melody") || IsExactRole(role, "lead");
        }

        private static bool IsBassOrKick(string role)
        {
            return Contains(role, "bass") || Contains(role, "kick");
        }

        private static bool IsDrumsOrPercussion(string role)
        {
            return Contains(role, "drum") || Contains(role, "percussion") || Contains(role, "rhythm");
        }

        private static bool IsPadOrTexture(string role)
        {
            return Contains(role, "pad") || Contains(role, "texture");
        }

        private static bool IsArpeggioOrLeadSynth(string role)
        {
            return Contains(role, "arpeggio") || Contains(role, "arp") || Contains(role, "leadsynth") || Contains(role, "lead synth");
        }

        private static bool IsFxOrFill(string role)
        {
            return Contains(role, "fx") || Contains(role, "fill");
        }

        private static bool IsChorusOrDrop(MusicState state)
        {
            // Build and pre-chorus names are excluded, so "pre-chorus" is not treated as a chorus.
            // A drop probability above 0.65 still counts as a chorus even in a build.
            return (!IsBuildOrPreChorus(state) && (Contains(state.sectionName, "chorus") || Contains(state.sectionName, "hook") || Contains(state.sectionName, "drop"))) || state.dropProbability > 0.65f;
        }

        private static bool IsVerseOrRap(MusicState state)
        {
            return Contains(state.sectionName, "verse") || Contains(state.sectionName, "rap");
        }

        private static bool IsBridgeOrBreakdown(MusicState state)
        {
            return Contains(state.sectionName, "bridge") || Contains(state.sectionName, "breakdown") || Contains(state.sectionName, "break");
        }

        private static bool IsBuildOrPreChorus(MusicState state)
        {
            return Contains(state.sectionName, "build") || Contains(state.sectionName, "prechorus") || Contains(state.sectionName, "pre-chorus");
        }

        /// <summary>
        /// Null or empty values never match. Matching is an ordinal, case-insensitive substring
        /// test.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsExactRole(string value, string token)
        {
            return !string.IsNullOrEmpty(value) && string.Equals(value.Trim(), token, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
