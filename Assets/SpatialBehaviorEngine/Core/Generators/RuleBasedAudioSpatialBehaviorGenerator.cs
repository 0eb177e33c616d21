/*
 * Maps one analysed audio object's state and a scene context to a SpatialBehavior through fixed
 * formulas. Inputs are clamped, and the band energies become low and high dominance and a
 * brightness sense. These values drive enabling, priority, motion, placement and the trajectory
 * choice. The trajectory spec is built last from the finished behavior fields, and ClampValues
 * then runs over the whole result.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public class RuleBasedAudioSpatialBehaviorGenerator : ISpatialBehaviorGenerator<AudioObjectState>
    {
        private const float LowConfidenceThreshold = 0.25f;
        private const float ConservativeScale = 0.5f;

        public SpatialBehavior Generate(AudioObjectState state, SpatialBehaviorContext context)
        {
            SpatialBehavior behavior = new SpatialBehavior();

            // A null state yields a disabled, zero-priority behavior with default values instead
            // of an exception.
            if (state == null)
            {
                behavior.enabled = false;
                behavior.priority = 0f;
                behavior.ClampValues();
                return behavior;
            }

            // A null context falls back to a default-constructed one, whose field values then
            // decide all the scaling below.
            SpatialBehaviorContext effectiveContext = context ?? new SpatialBehaviorContext();
            float confidence = Mathf.Clamp01(state.confidence);
            float globalIntensity = Mathf.Max(0f, effectiveContext.globalIntensity);
            float globalRandomness = Mathf.Clamp01(effectiveContext.globalRandomness);
            float arousal = Mathf.Clamp01(state.arousal);
            float salience = Mathf.Clamp01(state.salience);
            float lowBandEnergy = Mathf.Max(0f, state.lowBandEnergy);
            float midBandEnergy = Mathf.Max(0f, state.midBandEnergy);
            float highBandEnergy = Mathf.Max(0f, state.highBandEnergy);
            // The floor avoids division by zero; with all bands at 0, both dominances come out as
            // 0.
            float bandTotal = Mathf.Max(0.0001f, lowBandEnergy + midBandEnergy + highBandEnergy);
            float lowDominance = Mathf.Clamp01(lowBandEnergy / bandTotal);
            float highDominance = Mathf.Clamp01(highBandEnergy / bandTotal);
            float brightness = Mathf.Clamp01(state.spectralCentroid / 8000f);
            float brightnessSense = Mathf.Clamp01((highDominance + brightness) * 0.5f);
            float safetyScale = effectiveContext.conservativeMode ? ConservativeScale : 1f;
            float radius = Mathf.Max(0f, effectiveContext.sceneRadius);

            behavior.objectId = state.objectId;
            // Inactive objects and those below 0.25 confidence are disabled; a confidence of
            // exactly 0.25 passes.
            behavior.enabled = state.isActive && confidence >= LowConfidenceThreshold;
            behavior.priority = behavior.enabled ? Mathf.Clamp01((salience + confidence) * 0.5f) : 0f;
            behavior.lockToCenter = effectiveContext.lockMainVoiceOrMelody && lowDominance > 0.55f;

            // Example: arousal 0.5, brightnessSense 0.5, confidence 1, globalIntensity 1 and
            // non-conservative mode give 0.08+0.35+0.11 = 0.54.
            behavior.movementIntensity = Mathf.Clamp01((0.08f + arousal * 0.7f + brightnessSense * 0.22f) * confidence * globalIntensity * safetyScale);
            // Speed reuses the confidence threshold constant as its base; the same inputs give
            // 0.25+0.7+0.4 = 1.35, which is halved in conservative mode.
            behavior.movementSpeed = Mathf.Clamp((LowConfidenceThreshold + arousal * 1.4f + brightnessSense * 0.8f) * safetyScale, 0f, 4f);
            behavior.randomness = Mathf.Clamp01((state.normalizedLoudness * 0.4f + arousal * 0.3f + brightnessSense * 0.3f) * globalRandomness * safetyScale);

            // Spread and distance scale with the scene radius and are capped at it, so a radius of
            // 0 makes both 0.
            behavior.spread = Mathf.Clamp(radius * (0.08f + brightnessSense * 0.35f + arousal * 0.15f) * globalIntensity * safetyScale, 0f, radius);
            behavior.distance = Mathf.Clamp(radius * Mathf.Lerp(0.2f, 0.75f, brightnessSense) * Mathf.Lerp(0.65f, 1f, 1f - lowDominance), 0f, radius);
            // Example: brightnessSense 0.8 and lowDominance 0.2 give 0.6*30 = 18 degrees up.
            behavior.elevation = Mathf.Clamp((brightnessSense - lowDominance) * 30f, -45f, 45f);
            behavior.azimuth = Mathf.Clamp(state.valence * 45f, -180f, 180f);

            behavior.startTime = effectiveContext.time;
            behavior.duration = 0f;
            // This call must follow the setting of enabled and movementIntensity, and
            // CreateTrajectory must follow every field it copies.
            behavior.trajectoryType = SelectTrajectoryType(behavior, lowDominance, brightnessSense);
            behavior.trajectory = CreateTrajectory(behavior, effectiveContext);
            behavior.ClampValues();
            return behavior;
        }

        private static TrajectoryType SelectTrajectoryType(SpatialBehavior behavior, float lowDominance, float brightness)
        {
            // Disabled or near-still behaviors (intensity 0.05 or less) stay static. Otherwise
            // strong low bands pick Pulse before brightness can pick Orbit.
            if (!behavior.enabled || behavior.movementIntensity <= 0.05f)
            {
                return TrajectoryType.Static;
            }

            if (lowDominance > 0.6f)
            {
                return TrajectoryType.Pulse;
            }

            if (brightness > 0.65f)
            {
                return TrajectoryType.Orbit;
            }

            return TrajectoryType.Sweep;
        }

        private static TrajectorySpec CreateTrajectory(SpatialBehavior behavior, SpatialBehaviorContext context)
        {
            // Height is 0.02 per degree of elevation magnitude, so 45 degrees gives 0.9, and
            // azimuth becomes the phase in radians.
            return new TrajectorySpec
            {
                type = behavior.trajectoryType,
                center = behavior.position,
                radius = behavior.spread,
                height = Mathf.Abs(behavior.elevation) * 0.02f,
                speed = behavior.movementSpeed,
                phase = behavior.azimuth * Mathf.Deg2Rad,
                intensity = behavior.movementIntensity,
                randomness = behavior.randomness,
                startTime = context.time,
                duration = behavior.duration,
            };
        }
    }
}
