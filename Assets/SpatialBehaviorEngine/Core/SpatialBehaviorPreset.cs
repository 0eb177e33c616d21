/*
 * A ScriptableObject asset that holds tuning values for building a SpatialBehaviorContext, plus a
 * preferred trajectory type per role family. ApplyToContext overwrites five context fields with
 * range-checked copies, and CreateContext builds a new context at a given time and applies them.
 * The preferred trajectories are not copied into the context; GetPreferredTrajectoryForRole
 * returns them by role.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [CreateAssetMenu(fileName = "SpatialBehaviorPreset", menuName = "Spatial Behavior Engine/Spatial Behavior Preset")]
    public class SpatialBehaviorPreset : ScriptableObject
    {
        public string presetName = "Spatial Behavior Preset";
        public float globalIntensity = 1f;
        public float globalRandomness = 0.25f;
        public bool conservativeMode = false;
        public bool lockMainVoiceOrMelody = true;
        public float sceneRadius = 4f;
        public TrajectoryType preferredTrajectoryForPad = TrajectoryType.Expansion;
        public TrajectoryType preferredTrajectoryForArpeggio = TrajectoryType.Spiral;
        public TrajectoryType preferredTrajectoryForFx = TrajectoryType.Sweep;

        /// <summary>
        /// A null context is ignored. Values are clamped again here because fields set from code
        /// bypass OnValidate.
        /// </summary>
        public void ApplyToContext(SpatialBehaviorContext context)
        {
            if (context == null)
            {
                return;
            }

            context.globalIntensity = Mathf.Max(0f, globalIntensity);
            context.globalRandomness = Mathf.Clamp01(globalRandomness);
            context.conservativeMode = conservativeMode;
            context.lockMainVoiceOrMelody = lockMainVoiceOrMelody;
            context.sceneRadius = Mathf.Max(0f, sceneRadius);
        }

        public SpatialBehaviorContext CreateContext(float time)
        {
            SpatialBehaviorContext context = new SpatialBehaviorContext
            {
                time = time
            };
            ApplyToContext(context);
            return context;
        }

        /// <summary>
        /// Checks pad or texture first, then arpeggio or lead synth, then fx or fill, so "Arp Pad"
        /// returns the pad preference. Anything unmatched returns the fallback.
        /// </summary>
        public TrajectoryType GetPreferredTrajectoryForRole(string role, TrajectoryType fallback)
        {
            if (Contains(role, "pad") || Contains(role, "texture"))
            {
                return preferredTrajectoryForPad;
            }
            if (Contains(role, "arpeggio") || Contains(role, "arp") || Contains(role, "leadsynth") || Contains(role, "lead synth"))
            {
                return preferredTrajectoryForArpeggio;
            }
            if (Contains(role, "fx") || Contains(role, "fill"))
            {
                return preferredTrajectoryForFx;
            }
            return fallback;
        }

        /// <summary>
        /// Unity calls this in the editor when inspector values change, which keeps the stored
        /// asset values in range.
        /// </summary>
        private void OnValidate()
        {
            globalIntensity = Mathf.Max(0f, globalIntensity);
            globalRandomness = Mathf.Clamp01(globalRandomness);
            sceneRadius = Mathf.Max(0f, sceneRadius);
        }

        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
