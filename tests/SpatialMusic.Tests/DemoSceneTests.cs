/*
 * Starts the three demo scenes, each with a fresh random data folder. The tests check that the
 * moving sources move, that presets switch and logged events are exported, and that the voice demo
 * drives its avatar, light and debug text. Commands go directly through Player.Execute. Its output
 * lines are read with Last or joined, or drained with ToList when only the effect matters.
 */
using System.IO;
using System.Linq;
using SpatialMusicPlayer;
using UnityEngine;
using Xunit;

namespace SpatialMusic.Tests
{
    public class DemoSceneTests
    {
        /// <summary>
        /// The data folder path is returned so a test can read files the scene writes under it.
        /// </summary>
        internal static Player Start(string scene, out string data)
        {
            data = Path.Combine(Path.GetTempPath(), "spatial-tests", Path.GetRandomFileName());
            return Scenes.Start(scene, new SceneOptions { DataFolder = data });
        }

        private static Vector3 Position(string name) => SpatialMusicPlayer.Player.Find(name).transform.position;

        [Fact]
        public void TrajectoryDemoMovesTheNamedSourcesAndKeepsThePlainOneStill()
        {
            Player player = Start("trajectory-demo", out _);
            string[] moving = { "OrbitSource", "SpiralSource", "PulseSource", "SweepSource" };
            Vector3[] before = moving.Select(Position).ToArray();
            Vector3 still = Position("StaticSource");
            // ToList drains the command's output so the two seconds of scene time have run before
            // positions are read again.
            player.Execute("wait 2").ToList();
            for (int i = 0; i < moving.Length; i++)
            {
                Assert.True((Position(moving[i]) - before[i]).magnitude > 0.02f, moving[i]);
            }

            // The plain source must stay exactly where it was.
            Assert.Equal(still, Position("StaticSource"));
        }

        [Fact]
        public void ArrangementDemoSwitchesPresetsAndExportsTheLoggedEvents()
        {
            Player player = Start("arrangement-demo", out string data);
            Vector3 pad = Position("PadStem");
            player.Execute("wait 2").ToList();
            Assert.NotEqual(pad, Position("PadStem"));
            Assert.Contains("Preset: Gentle Stage", player.Execute("show debugText").Last());

            player.Execute("click Next Preset").ToList();
            player.Execute("wait 0.5").ToList();
            Assert.Contains("Preset: Wide Motion", player.Execute("show debugText").Last());
            // Reject/Reset is logged as behavior_rejected_reset, and Export Events writes the log
            // to persistent/spatial_preference_events.json under the data folder.
            player.Execute("click Reject/Reset").ToList();
            player.Execute("click Export Events").ToList();

            string json = File.ReadAllText(Path.Combine(data, "persistent", "spatial_preference_events.json"));
            Assert.Contains("\"presetName\": \"Wide Motion\"", json);
            Assert.Contains("behavior_rejected_reset", json);
        }

        [Fact]
        public void VoiceDemoMovesTheVoiceAndDrivesAvatarLightAndClip()
        {
            Player player = Start("voice-demo", out _);
            Vector3 voice = Position("VoiceSourcePlaceholder");
            player.Execute("wait 2").ToList();
            Assert.NotEqual(voice, Position("VoiceSourcePlaceholder"));
            // The voice drives the avatar's scale and the light's intensity away from 1.
            Assert.NotEqual(Vector3.one, SpatialMusicPlayer.Player.Find("AvatarPlaceholder").transform.localScale);
            Assert.NotEqual(1f, SpatialMusicPlayer.Player.Find("AuraLight").GetComponent<Light>().intensity);
            string text = string.Join("\n", player.Execute("show debugText"));
            Assert.Contains("Trajectory: Orbit", text);
            Assert.Contains("GeneratedVoiceTone playing", text);
        }
    }
}
