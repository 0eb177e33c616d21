/*
 * Draws a trajectory in the Scene view by sampling it at evenly spaced times from its startTime
 * across previewDuration and joining the samples with gizmo lines. When animateInPlayMode is set,
 * it also moves the object along the same trajectory at Time.time.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    /// <summary>
    /// Scene/Gizmos preview for a TrajectorySpec. Attach to any GameObject to visualize the trajectory path.
    /// </summary>
    public class TrajectoryPreview : MonoBehaviour
    {
        [Tooltip("Trajectory specification used for preview and optional animation.")]
        public TrajectorySpec trajectory = new TrajectorySpec();

        [Tooltip("Seconds of trajectory time to preview in Gizmos.")]
        public float previewDuration = 2f;

        [Tooltip("Number of samples used to draw the preview path.")]
        public int sampleCount = 32;

        [Tooltip("Move this GameObject along the trajectory while the scene is playing.")]
        public bool animateInPlayMode;

        private readonly DefaultTrajectorySampler sampler = new DefaultTrajectorySampler();

        private void Reset()
        {
            // Centers the trajectory on the object when the component is added or reset.
            trajectory.center = transform.position;
        }

        private void Update()
        {
            if (!animateInPlayMode || trajectory == null)
            {
                return;
            }

            // Samples at absolute Time.time with no smoothing or time offset.
            transform.position = sampler.Sample(trajectory, Time.time);
        }

        private void OnValidate()
        {
            previewDuration = Mathf.Max(0f, previewDuration);
            // At least two samples are kept so the step divisor count - 1 is never zero.
            sampleCount = Mathf.Max(2, sampleCount);

            if (trajectory != null)
            {
                trajectory.ClampValues();
            }
        }

        private void OnDrawGizmos()
        {
            if (trajectory == null)
            {
                return;
            }

            int count = Mathf.Max(2, sampleCount);
            // Example: a duration of 2 with 32 samples gives a step of 2/31, about 0.065 s, and
            // places the last sample exactly at startTime + 2; a duration of 0 puts every sample
            // at startTime.
            float step = Mathf.Max(0f, previewDuration) / (count - 1);
            float startTime = trajectory.startTime;

            Gizmos.color = Color.cyan;

            Vector3 previous = sampler.Sample(trajectory, startTime);
            Gizmos.DrawSphere(previous, 0.05f);

            for (int i = 1; i < count; i++)
            {
                float time = startTime + step * i;
                Vector3 current = sampler.Sample(trajectory, time);
                Gizmos.DrawLine(previous, current);
                previous = current;
            }

            Gizmos.color = Color.yellow;
            // The yellow sphere marks the trajectory center, which need not lie on the drawn path.
            Gizmos.DrawWireSphere(trajectory.center, 0.08f);
        }
    }
}
