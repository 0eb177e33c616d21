/*
 * Starts a named scene: it looks up a builder, resets application settings and stored preferences,
 * and builds the scene between Engine.BeginScene and EndScene. It then runs one frame and returns
 * a new Player to drive the scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SpatialMusicPlayer
{
    /// <summary>The scenes the player can start: each builder creates and wires what the scene file would hold.</summary>
    public static class Scenes
    {
        /// <summary>
        /// The keys are the only names Start accepts.
        /// </summary>
        private static readonly Dictionary<string, Action<SceneOptions>> builders = new Dictionary<string, Action<SceneOptions>>
        {
            ["trajectory-demo"] = DemoScenes.TrajectoryDemo,
            ["arrangement-demo"] = DemoScenes.ArrangementDemo,
            ["voice-demo"] = DemoScenes.VoiceDemo,
            ["real-song"] = RealSongScenes.RealSong,
            ["rule-player"] = RealSongScenes.RulePlayer,
            ["android"] = AndroidScene.Build,
            ["desktop"] = DesktopScene.Build,
        };

        public static IEnumerable<string> Names => builders.Keys;

        public static Player Start(string scene, SceneOptions options = null)
        {
            if (!builders.TryGetValue(scene, out Action<SceneOptions> build))
            {
                throw new ArgumentException("unknown scene " + scene + "; scenes: " + string.Join(", ", Names));
            }

            options = options ?? new SceneOptions();
            // Without a data folder option, a folder under the temp path is used, and the path is
            // made absolute.
            Application.DataRoot = Path.GetFullPath(options.DataFolder ?? Path.Combine(Path.GetTempPath(), "SpatialMusicPlayer"));
            // The platform is reset on every start, so Player's pick takes the desktop path unless
            // a builder changes it.
            Application.platform = RuntimePlatform.LinuxPlayer;
            PlayerPrefs.Reload();
            Engine.BeginScene();
            build(options);
            Engine.EndScene();
            Engine.RunFrame();
            return new Player();
        }
    }
}
