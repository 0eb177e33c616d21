/*
 * Drives a set of SpatialBehaviorApplier components with behaviors built from each object's name.
 * Start records the start time and collects the appliers, falling back to a scene search when none
 * are assigned. It clears their fallback flag, stores each one's starting position and applies
 * once. After that, Update re-applies every frame while updateContinuously is on. Each applier
 * slot reuses one cached behavior, which is overwritten on every pass and always centered on the
 * stored start position.
 */
using UnityEngine;

namespace SpatialBehaviorEngine.Demos
{
    public class RuntimeDemoController : MonoBehaviour
    {
        public float globalIntensity = 1f;
        public bool updateContinuously = true;
        public bool conservativeMode;
        /// <summary>
        /// Left empty, it is filled by a scene search at Start. Null entries are skipped.
        /// </summary>
        public SpatialBehaviorApplier[] appliers = new SpatialBehaviorApplier[0];

        private float demoStartTime;
        /// <summary>
        /// Parallel to appliers by index. A slot outside this array falls back to the applier's
        /// current position.
        /// </summary>
        private Vector3[] initialCenters = new Vector3[0];
        private SpatialBehavior[] cachedBehaviors = new SpatialBehavior[0];

        private void Start()
        {
            demoStartTime = Time.time;
            ConfigureAppliers();
            ApplyBehaviors(Time.time);
        }

        private void Update()
        {
            if (!updateContinuously)
            {
                return;
            }

            ApplyBehaviors(Time.time);
        }

        private void ConfigureAppliers()
        {
            if (appliers == null || appliers.Length == 0)
            {
                // FindObjectsInactive.Exclude limits the search to active objects.
                appliers = FindObjectsByType<SpatialBehaviorApplier>(FindObjectsInactive.Exclude);
            }

            initialCenters = new Vector3[appliers.Length];
            cachedBehaviors = new SpatialBehavior[appliers.Length];

            for (int i = 0; i < appliers.Length; i++)
            {
                if (appliers[i] != null)
                {
                    appliers[i].autoApplyFallbackBehavior = false;
                    // The center is taken once, so later movement of the transform does not shift
                    // it.
                    initialCenters[i] = appliers[i].transform.position;
                }
            }
        }

        private void ApplyBehaviors(float time)
        {
            for (int i = 0; i < appliers.Length; i++)
            {
                SpatialBehaviorApplier applier = appliers[i];

                if (applier == null)
                {
                    continue;
                }

                SpatialBehavior behavior = GetOrCreateBehavior(i, applier.gameObject.name, GetCenter(i, applier));
                applier.ApplyBehavior(behavior, time);
            }
        }

        private Vector3 GetCenter(int index, SpatialBehaviorApplier applier)
        {
            if (initialCenters != null && index >= 0 && index < initialCenters.Length)
            {
                return initialCenters[index];
            }

            return applier.transform.position;
        }

        private SpatialBehavior GetOrCreateBehavior(int index, string name, Vector3 center)
        {
            // If appliers changes length after Start, the whole cache is reallocated and all
            // earlier behaviors are dropped.
            if (cachedBehaviors == null || cachedBehaviors.Length != appliers.Length)
            {
                cachedBehaviors = new SpatialBehavior[appliers.Length];
            }

            if (cachedBehaviors[index] == null)
            {
                cachedBehaviors[index] = new SpatialBehavior
                {
                    trajectory = new TrajectorySpec()
                };
            }

            UpdateBehavior(cachedBehaviors[index], name, center);
            return cachedBehaviors[index];
        }

        private void UpdateBehavior(SpatialBehavior behavior, string name, Vector3 center)
        {
            TrajectoryType type = GetTrajectoryType(name);
            // Negative global intensity becomes 0. With globalIntensity 1 in conservative mode,
            // intensity is 0.45, radius 1.25 × 0.45 = 0.5625 and speed 0.35 × 0.45 = 0.1575.
            // Static always gets 0 for both.
            float intensity = Mathf.Max(0f, globalIntensity) * (conservativeMode ? 0.45f : 1f);
            float radius = type == TrajectoryType.Static ? 0f : 1.25f * intensity;
            float speed = type == TrajectoryType.Static ? 0f : 0.35f * intensity;

            behavior.objectId = name;
            behavior.enabled = true;
            behavior.position = center;
            behavior.movementIntensity = intensity;
            behavior.movementSpeed = speed;
            behavior.spread = radius;
            behavior.trajectoryType = type;
            behavior.priority = 1f;
            behavior.startTime = demoStartTime;

            if (behavior.trajectory == null)
            {
                behavior.trajectory = new TrajectorySpec();
            }

            behavior.trajectory.type = type;
            behavior.trajectory.center = center;
            behavior.trajectory.radius = radius;
            // Only Spiral gets height, which is 2 at intensity 1.
            behavior.trajectory.height = type == TrajectoryType.Spiral ? 2f * intensity : 0f;
            behavior.trajectory.speed = speed;
            // Trajectory intensity is fixed at 1, since this controller applies its scaling
            // through radius, speed and height.
            behavior.trajectory.intensity = 1f;
            behavior.trajectory.startTime = demoStartTime;
            behavior.trajectory.duration = 4f;
            // Runs last, after every field above has been written.
            behavior.ClampValues();
        }

        private static TrajectoryType GetTrajectoryType(string objectName)
        {
            // The match is case-sensitive and the first keyword wins, so "OrbitSpiral" gives
            // Orbit. A name with no keyword gives Static.
            if (objectName.Contains("Orbit")) return TrajectoryType.Orbit;
            if (objectName.Contains("Spiral")) return TrajectoryType.Spiral;
            if (objectName.Contains("Pulse")) return TrajectoryType.Pulse;
            if (objectName.Contains("Sweep")) return TrajectoryType.Sweep;
            return TrajectoryType.Static;
        }
    }
}
