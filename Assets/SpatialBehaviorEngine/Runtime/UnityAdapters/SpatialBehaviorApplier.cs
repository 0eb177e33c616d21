/*
 * Drives a GameObject from a SpatialBehavior each frame. It uses the behavior most recently
 * accepted by ApplyBehavior, or falls back to an Inspector-configured behavior when none has been
 * accepted. For an enabled behavior it writes fixed 3D settings to an attached AudioSource. It
 * then moves the transform toward a position sampled from the behavior's trajectory or taken from
 * its static position. ApplyBehavior records the offset between the caller's time and Time.time,
 * so Update continues sampling on the caller's timeline. Position changes are smoothed
 * exponentially in Play Mode and applied directly otherwise.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    /// <summary>
    /// Unity-facing adapter for applying a generated SpatialBehavior.
    /// It keeps the engine independent from Unity while translating the result into GameObject/AudioSource behavior.
    /// </summary>
    [DisallowMultipleComponent]
    public class SpatialBehaviorApplier : MonoBehaviour, ISpatialBehaviorConsumer
    {
        /// <summary>
        /// Matching happens in ShouldApplyBehavior: an empty id on either this component or the
        /// behavior accepts the behavior, and otherwise the ids must be equal.
        /// </summary>
        [Tooltip("Optional object id filter. Empty accepts any behavior.")]
        public string objectId = string.Empty;

        [Tooltip("Apply behavior positions to this GameObject transform.")]
        public bool applyTransform = true;

        [Tooltip("Apply conservative spatial audio settings to an attached AudioSource.")]
        public bool applyAudioSourceSettings = true;

        /// <summary>
        /// Used as a rate in the exponential smoothing factor in ApplyPosition, where a higher
        /// value means faster convergence.
        /// </summary>
        [Tooltip("Position smoothing strength. Zero snaps directly to the target.")]
        public float smoothing = 8f;

        /// <summary>
        /// Consulted only while currentBehavior is null; no member shown here resets
        /// currentBehavior to null, so once ApplyBehavior accepts a behavior the fallback is never
        /// used again.
        /// </summary>
        [Tooltip("Use fallbackBehavior when no external behavior has been applied.")]
        public bool autoApplyFallbackBehavior = true;

        [Tooltip("Inspector-configurable behavior used for direct Play Mode testing.")]
        public SpatialBehavior fallbackBehavior = new SpatialBehavior();

        [Tooltip("Conservative AudioSource doppler level.")]
        public float dopplerLevel = 0.1f;

        [Tooltip("Conservative AudioSource minimum distance.")]
        public float minDistance = 1f;

        [Tooltip("Conservative AudioSource maximum distance.")]
        public float maxDistance = 20f;

        [Tooltip("Show the latest applied target position in Scene view Gizmos.")]
        public bool showDebugGizmos;

        private readonly DefaultTrajectorySampler sampler = new DefaultTrajectorySampler();
        private AudioSource cachedAudioSource;
        private SpatialBehavior currentBehavior;
        /// <summary>
        /// lastTargetPosition and hasTargetPosition exist only for the selection gizmo.
        /// </summary>
        private Vector3 lastTargetPosition;
        private bool hasTargetPosition;
        /// <summary>
        /// Set to caller time minus Time.time, and added back to Time.time in Update.
        /// </summary>
        private float behaviorTimeOffset;

        private void Awake()
        {
            cachedAudioSource = GetComponent<AudioSource>();
            // Reset runs when the component is added or reset in the editor, and it mirrors Awake
            // so the fallback is centered on the object.
            lastTargetPosition = transform.position;
            InitializeFallbackBehavior();
        }

        private void Reset()
        {
            cachedAudioSource = GetComponent<AudioSource>();
            lastTargetPosition = transform.position;
            InitializeFallbackBehavior();
        }

        private void OnValidate()
        {
            smoothing = Mathf.Max(0f, smoothing);
            dopplerLevel = Mathf.Max(0f, dopplerLevel);
            minDistance = Mathf.Max(0f, minDistance);
            // maxDistance is clamped after minDistance so it never falls below it: with min 5 and
            // max 3, max becomes 5.
            maxDistance = Mathf.Max(minDistance, maxDistance);

            if (fallbackBehavior != null)
            {
                fallbackBehavior.ClampValues();
            }
        }

        private void Update()
        {
            // A disabled behavior makes Update return early without any fallback being tried.
            SpatialBehavior behavior = currentBehavior;
            if (behavior == null && autoApplyFallbackBehavior)
            {
                behavior = fallbackBehavior;
            }

            if (behavior == null || !behavior.enabled)
            {
                return;
            }

            if (applyAudioSourceSettings)
            {
                ApplyAudioSettings();
            }

            // Example: ApplyBehavior(b, 10) called when Time.time is 4 gives an offset of 6, so
            // one frame later at Time.time 4.02 the trajectory is sampled at 10.02.
            ApplyTransformAtTime(behavior, Time.time + behaviorTimeOffset);
        }

        public void ApplyBehavior(SpatialBehavior behavior, float time)
        {
            // Behaviors rejected by the id filter are ignored and currentBehavior keeps its
            // previous value; ApplyBehavior does not check enabled, so a disabled behavior is
            // still stored.
            if (behavior == null || !ShouldApplyBehavior(behavior))
            {
                return;
            }

            currentBehavior = behavior;
            behaviorTimeOffset = time - Time.time;

            if (applyAudioSourceSettings)
            {
                ApplyAudioSettings();
            }

            ApplyTransformAtTime(behavior, time);
        }

        private bool ShouldApplyBehavior(SpatialBehavior behavior)
        {
            return string.IsNullOrEmpty(objectId) ||
                   string.IsNullOrEmpty(behavior.objectId) ||
                   objectId == behavior.objectId;
        }

        private Vector3 GetTargetPosition(SpatialBehavior behavior, float time)
        {
            // A trajectory takes precedence over the static position whenever one is present.
            if (behavior.trajectory != null)
            {
                return sampler.Sample(behavior.trajectory, time);
            }

            return behavior.position;
        }

        private void ApplyTransformAtTime(SpatialBehavior behavior, float time)
        {
            // enabled is checked again here because ApplyBehavior reaches this method without
            // checking it.
            if (!applyTransform || !behavior.enabled)
            {
                return;
            }

            Vector3 targetPosition = GetTargetPosition(behavior, time);
            ApplyPosition(targetPosition);
        }

        private void ApplyPosition(Vector3 targetPosition)
        {
            lastTargetPosition = targetPosition;
            hasTargetPosition = true;

            // With zero smoothing, or outside Play Mode, the object snaps to the target, so editor
            // calls never depend on Time.deltaTime.
            if (smoothing <= 0f || !Application.isPlaying)
            {
                transform.position = targetPosition;
                return;
            }

            // The factor does not depend on frame rate: with smoothing 8 and a frame of 1/60 s, 1
            // - exp(-0.133) is about 0.125, so each frame the object covers about 12.5% of the
            // remaining distance.
            float factor = 1f - Mathf.Exp(-smoothing * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, targetPosition, factor);
        }

        private void ApplyAudioSettings()
        {
            if (cachedAudioSource == null)
            {
                cachedAudioSource = GetComponent<AudioSource>();
            }

            if (cachedAudioSource == null)
            {
                return;
            }

            // spatialBlend 1 makes the source fully 3D, so the distance values below govern how
            // its volume falls off.
            cachedAudioSource.spatialBlend = 1f;
            cachedAudioSource.dopplerLevel = dopplerLevel;
            cachedAudioSource.minDistance = minDistance;
            cachedAudioSource.maxDistance = maxDistance;
        }

        private void InitializeFallbackBehavior()
        {
            if (fallbackBehavior == null)
            {
                fallbackBehavior = new SpatialBehavior();
            }

            // The fallback is partly overwritten: enabled is forced to true, objectId is copied
            // from this component, and both the position and the trajectory center are set to the
            // object's current position.
            fallbackBehavior.enabled = true;
            fallbackBehavior.objectId = objectId;
            fallbackBehavior.position = transform.position;

            if (fallbackBehavior.trajectory == null)
            {
                fallbackBehavior.trajectory = new TrajectorySpec();
            }

            fallbackBehavior.trajectory.center = transform.position;
            fallbackBehavior.ClampValues();
        }

        private void OnDrawGizmosSelected()
        {
            if (!showDebugGizmos || !hasTargetPosition)
            {
                return;
            }

            Gizmos.color = Color.magenta;
            // The line from the object to its target shows how far the smoothing is lagging
            // behind.
            Gizmos.DrawLine(transform.position, lastTargetPosition);
            Gizmos.DrawWireSphere(lastTargetPosition, 0.12f);
        }
    }
}
