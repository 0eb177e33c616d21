/*
 * Builds the three demo scenes by adding each demo controller and the objects it drives, filling
 * its fields directly; none of the three reads its SceneOptions argument. TrajectoryDemo lines up
 * five appliers. ArrangementDemo places six stem appliers on an arc and creates two presets in
 * memory. VoiceDemo sets up one moving voice source with an avatar object and a light.
 */
using SpatialBehaviorEngine;
using SpatialBehaviorEngine.Demos;
using SpatialBehaviorEngine.Demos.EmbodiedChat;
using UnityEngine;
using UnityEngine.UI;
using static SpatialMusicPlayer.SceneKit;

namespace SpatialMusicPlayer
{
    /// <summary>The three demo scenes of Assets/SpatialBehaviorEngine/Demos.</summary>
    public static class DemoScenes
    {
        public static void TrajectoryDemo(SceneOptions options)
        {
            RuntimeDemoController controller = Add<RuntimeDemoController>("RuntimeDemoController", Vector3.zero);
            string[] names = { "OrbitSource", "SpiralSource", "PulseSource", "SweepSource", "StaticSource" };
            controller.appliers = new SpatialBehaviorApplier[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Sources sit 3 apart at x = (i - 2) * 3, from -6 to 6, all at height 1 and depth
                // 4.
                controller.appliers[i] = Add<SpatialBehaviorApplier>(names[i], new Vector3((i - 2) * 3f, 1f, 4f));
            }
        }

        public static void ArrangementDemo(SceneOptions options)
        {
            RectTransform canvas = Canvas();
            SpatialMusicArrangementDemoController controller = Add<SpatialMusicArrangementDemoController>("ArrangementDemoController", Vector3.zero);
            controller.stateGenerator = Add<MockMusicStemStateGenerator>("MockMusicStemStateGenerator", Vector3.zero);
            controller.preferenceLogger = Add<PreferenceLogger>("PreferenceLogger", Vector3.zero);
            controller.debugText = Text("debugText", canvas);
            string[] stems = { "VocalStem", "BassStem", "DrumStem", "PadStem", "ArpeggioStem", "FxStem" };
            controller.appliers = new SpatialBehaviorApplier[stems.Length];
            for (int i = 0; i < stems.Length; i++)
            {
                // Angles run from -1.25 to 1.25 radians in 0.5 steps, placing stems on a radius-3
                // arc on the +z side; i = 0 gives about (-2.85, 1.2, 0.95).
                float angle = (i - 2.5f) * 0.5f;
                controller.appliers[i] = Add<SpatialBehaviorApplier>(stems[i], new Vector3(Mathf.Sin(angle) * 3f, 1.2f, Mathf.Cos(angle) * 3f));
            }

            // Presets are made with ScriptableObject.CreateInstance and never saved as assets; any
            // field not set here keeps its default.
            SpatialBehaviorPreset gentle = ScriptableObject.CreateInstance<SpatialBehaviorPreset>();
            gentle.name = "GentleStagePreset";
            gentle.presetName = "Gentle Stage";
            gentle.globalIntensity = 0.6f;
            gentle.globalRandomness = 0.1f;
            gentle.conservativeMode = true;
            gentle.sceneRadius = 3f;
            SpatialBehaviorPreset wide = ScriptableObject.CreateInstance<SpatialBehaviorPreset>();
            wide.name = "WideMotionPreset";
            wide.presetName = "Wide Motion";
            wide.globalIntensity = 1.3f;
            wide.globalRandomness = 0.4f;
            wide.lockMainVoiceOrMelody = false;
            wide.sceneRadius = 5f;
            wide.preferredTrajectoryForPad = TrajectoryType.Orbit;
            wide.preferredTrajectoryForFx = TrajectoryType.FigureEight;
            // Gentle comes first, then Wide; this array order is the order the controller gets.
            controller.presets = new[] { gentle, wide };
        }

        public static void VoiceDemo(SceneOptions options)
        {
            RectTransform canvas = Canvas();
            EmbodiedVoiceSpatialDemoController controller = Add<EmbodiedVoiceSpatialDemoController>("EmbodiedVoiceDemoController", Vector3.zero);
            GameObject voice = Object("VoiceSourcePlaceholder", new Vector3(0f, 1.5f, 2f));
            AudioSource source = voice.AddComponent<AudioSource>();
            // playOnAwake is off so the clip from SceneKit.Tone doesn't start by itself when the
            // object wakes.
            source.playOnAwake = false;
            source.clip = Tone("GeneratedVoiceTone", 4f, 220f);
            TrajectoryPreview preview = voice.AddComponent<TrajectoryPreview>();
            preview.trajectory.type = TrajectoryType.Orbit;
            preview.trajectory.radius = 0.8f;
            preview.trajectory.speed = 0.4f;
            preview.trajectory.height = 0.2f;
            // The applier, preview and AudioSource share one voice object, and the controller
            // keeps references to the applier and the preview.
            controller.voiceSourceApplier = voice.AddComponent<SpatialBehaviorApplier>();
            controller.voiceTrajectoryPreview = preview;
            controller.avatarPlaceholder = Object("AvatarPlaceholder", new Vector3(0f, 1f, 3f)).transform;
            controller.auraLight = Add<Light>("AuraLight", new Vector3(0f, 2f, 3f));
            controller.debugText = Text("debugText", canvas);
        }
    }
}
