/*
 * Tests the Unity-facing adapters against the stub engine: an applier that moves its object along
 * a behavior's trajectory and sets up its AudioSource, a preview that moves only when asked to,
 * and a logger that caps the events it keeps and exports them as JSON. Each test builds its
 * objects after Engine.BeginScene (called in NewObject), calls Engine.EndScene, and then advances
 * time with Engine.RunSeconds.
 */
using System.IO;
using SpatialBehaviorEngine;
using UnityEngine;
using Xunit;

namespace SpatialMusic.Tests
{
    public class AdapterTests
    {
        private static GameObject NewObject(string name, Vector3 position)
        {
            Engine.BeginScene();
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            return gameObject;
        }

        [Fact]
        public void ApplierMovesItsObjectAlongTheBehaviourAndSetsTheAudioSource()
        {
            GameObject gameObject = NewObject("Stem", new Vector3(0f, 1f, 0f));
            AudioSource source = gameObject.AddComponent<AudioSource>();
            SpatialBehaviorApplier applier = gameObject.AddComponent<SpatialBehaviorApplier>();
            applier.objectId = "stem";
            applier.smoothing = 0f;
            Engine.EndScene();

            var behavior = new SpatialBehavior { objectId = "stem", trajectoryType = TrajectoryType.Orbit, trajectory = new TrajectorySpec { type = TrajectoryType.Orbit, center = new Vector3(0f, 1f, 0f), radius = 2f, speed = 0.25f } };
            float start = Time.time;
            applier.ApplyBehavior(behavior, 1f);
            // With smoothing at 0, the first apply puts the object exactly on the orbit point
            // sampled at time 1.
            EngineCoreTests.Near(new Vector3(0f, 1f, 2f), gameObject.transform.position);
            Assert.Equal(1f, source.spatialBlend);
            Assert.Equal(0.1f, source.dopplerLevel);

            // A behavior with a different objectId leaves the object where it was.
            applier.ApplyBehavior(new SpatialBehavior { objectId = "other", position = new Vector3(9f, 9f, 9f), trajectory = null }, 1f);
            EngineCoreTests.Near(new Vector3(0f, 1f, 2f), gameObject.transform.position);

            // Frames go on along the driver's timeline, not the engine clock.
            Engine.RunSeconds(1f);
            // The expected sample time is the driver's 1 plus the time the clock advanced during
            // RunSeconds, so the sampler is queried at about 2.
            EngineCoreTests.Near(new DefaultTrajectorySampler().Sample(behavior.trajectory, 1f + Time.time - start), gameObject.transform.position);
        }

        [Fact]
        public void TrajectoryPreviewAnimatesOnlyWhenAsked()
        {
            GameObject gameObject = NewObject("Preview", Vector3.zero);
            TrajectoryPreview preview = gameObject.AddComponent<TrajectoryPreview>();
            preview.trajectory = new TrajectorySpec { type = TrajectoryType.Sweep, radius = 1f, speed = 0.5f };
            Engine.EndScene();
            Engine.RunSeconds(0.5f);
            // With animateInPlayMode still false, half a second of frames leaves the object at the
            // origin.
            Assert.Equal(Vector3.zero, gameObject.transform.position);

            preview.animateInPlayMode = true;
            Engine.RunSeconds(0.5f);
            // Once animation is on, x follows sin(time * 0.5 * 2π), a sweep of radius 1 at 0.5
            // cycles per second, checked to three decimal places.
            Assert.Equal(Mathf.Sin(Time.time * 0.5f * 2f * Mathf.PI), gameObject.transform.position.x, 3);
        }

        [Fact]
        public void PreferenceLoggerLogsTrimsAndExports()
        {
            PreferenceLogger logger = NewObject("Logger", Vector3.zero).AddComponent<PreferenceLogger>();
            Engine.EndScene();
            logger.maxEventsInMemory = 3;
            // With a cap of 3, logging a fourth event drops this oldest one, so the preset event
            // is gone from both memory and the export.
            logger.LogPresetSelected("Wide", -2);
            logger.LogGlobalIntensityChanged(-1f);
            logger.LogConservativeModeToggled(true);
            logger.LogBehaviorAccepted("scene", "Wide", "liked it");
            Assert.Equal(3, logger.Count);
            Assert.Equal(PreferenceLogger.GlobalIntensityChanged, logger.Events[0].eventType);
            // The -1 intensity reads back as 0.
            Assert.Equal(0f, logger.Events[0].numericValue);
            Assert.Equal("SpatialBehaviorEngine", logger.Events[2].source);

            string path = Path.Combine(Path.GetTempPath(), "spatial-tests", Path.GetRandomFileName(), "events.json");
            Assert.True(logger.SaveToFile(path));
            string json = File.ReadAllText(path);
            Assert.Contains("\"behavior_accepted_saved\"", json);
            Assert.Contains("\"note\": \"liked it\"", json);
            Assert.DoesNotContain("preset_selected", json);
            // An empty path makes SaveToFile return false.
            Assert.False(logger.SaveToFile(""));
        }
    }
}
