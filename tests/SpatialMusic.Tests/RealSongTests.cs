/*
 * Integration tests that load generated songs into the real-song and rule-player scenes and drive
 * them with text commands such as click, set, wait and show through a Player. The helpers write
 * song folders under the temp path, start a scene with those folders, then read back UI text,
 * object positions and fields on the demo controller. Each Execute result is enumerated, with
 * ToList or string.Join, before the next step. Tests depend on the scene's stem order: the visuals
 * at indexes 1 and 2 are drums and bass.
 */
using System.IO;
using System.Linq;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using SpatialMusicPlayer;
using UnityEngine;
using Xunit;

namespace SpatialMusic.Tests
{
    public class RealSongTests
    {
        /// <summary>
        /// A random subfolder gives every call a fresh folder. The display name "Song " + id is the
        /// text the scene tests later look for in the song title, and rate sets the sample rate of
        /// the generated audio.
        /// </summary>
        internal static string SongFolder(string songId = "test-song", float seconds = 6f, int rate = 22050)
        {
            string folder = Path.Combine(Path.GetTempPath(), "spatial-tests", Path.GetRandomFileName(), songId);
            return SongFolders.Write(folder, songId, "Song " + songId, seconds, rate);
        }

        /// <summary>
        /// Writes a fresh song folder and loads it into a catalog entry, discarding the out value
        /// from the loader.
        /// </summary>
        internal static RealSongCatalogEntry LoadedSong(string songId = "test-song") => SongFolders.Load(SongFolder(songId), out _);

        internal static Player Start(string scene, params string[] songs)
        {
            // Each scene start gets its own random data folder. Song folders are added in the
            // order given, and the first one is the song the scene shows at startup.
            var options = new SceneOptions { DataFolder = Path.Combine(Path.GetTempPath(), "spatial-tests", Path.GetRandomFileName()) };
            options.SongFolders.AddRange(songs);
            return Scenes.Start(scene, options);
        }

        /// <summary>
        /// Joins the lines of the show output with newlines, so callers can use Contains or split
        /// the text to pick out a single line.
        /// </summary>
        internal static string Show(Player player, string name) => string.Join("\n", player.Execute("show " + name));

        internal static Vector3 Position(string name) => SpatialMusicPlayer.Player.Find(name).transform.position;

        /// <summary>
        /// Runs the commands strictly in order and enumerates each result before starting the next
        /// command.
        /// </summary>
        internal static void Run(Player player, params string[] commands)
        {
            foreach (string command in commands)
            {
                player.Execute(command).ToList();
            }
        }

        internal static T Component<T>(string name) => SpatialMusicPlayer.Player.Find(name).GetComponent<T>();

        internal static string FindText(string name) => Component<UnityEngine.UI.Text>(name).text;

        /// <summary>Runs frames until the condition holds, giving background work (a worker process or thread) real time.</summary>
        internal static void WaitUntil(Player player, System.Func<bool> condition, int seconds = 120)
        {
            // The deadline uses wall-clock time. Each loop pass advances the scene by 0.2 s and
            // also sleeps 50 ms of real time, so background work keeps making progress. The final
            // check runs the condition once more and fails with a timeout message.
            System.DateTime deadline = System.DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && System.DateTime.UtcNow < deadline)
            {
                player.Execute("wait 0.2").ToList();
                System.Threading.Thread.Sleep(50);
            }

            Assert.True(condition(), "timed out waiting");
        }

        /// <summary>
        /// The controller is looked up again on every access, not cached, so it reflects whichever
        /// scene is currently running.
        /// </summary>
        internal static RealSongSpatialMusicDemoController Controller => Object.FindAnyObjectByType<RealSongSpatialMusicDemoController>();

        [Fact]
        public void CatalogFindsStemsAndClampsIndexes()
        {
            // FindStem matches "bass" against "Bass", skips the null slot in the stems array, and
            // returns null for an unknown id or a null id.
            AudioClip clip = AudioClip.Create("bass", 10, 1, 100, false);
            var entry = new RealSongCatalogEntry { stems = new[] { null, new RealSongStemAsset { elementId = "Bass", clip = clip } } };
            Assert.Same(clip, entry.FindStem("bass"));
            Assert.Null(entry.FindStem("drums"));
            Assert.Null(entry.FindStem(null));

            // A catalog built from null behaves as empty: ClampIndex returns 0 and TryGet fails.
            var empty = new SerializedSpatialMusicSongCatalog(null);
            Assert.Equal(0, empty.ClampIndex(5));
            Assert.False(empty.TryGet(0, out _));
            // With two slots, index 9 clamps to the last index, 1. TryGet still fails there
            // because the slot holds null, and it fails for −1 as well.
            var catalog = new SerializedSpatialMusicSongCatalog(new[] { entry, null });
            Assert.Equal(1, catalog.ClampIndex(9));
            Assert.True(catalog.TryGet(0, out RealSongCatalogEntry found));
            Assert.Same(entry, found);
            Assert.False(catalog.TryGet(1, out _));
            Assert.False(catalog.TryGet(-1, out _));
        }

        [Fact]
        public void SongsAreInstalledThroughTheLoaderSelectedAndAMissingStemIsReported()
        {
            // Deleting the manifest makes this folder fail to install. The scene must log an error
            // for it and still install the other two songs.
            string broken = SongFolder("broken-song");
            File.Delete(Path.Combine(broken, "manifest.json"));
            Player player = Start("real-song", SongFolder("first-song"), SongFolder("second-song"), broken);
            Assert.Contains("Error: Song folder " + broken + " was not installed: The processed-song manifest could not be read", Debug.Messages.Last());
            Assert.Equal(2, Controller.availableSongs.Length);
            Assert.Contains("Song first-song", Show(player, "songTitleText"));

            // Choosing dropdown index 1 switches to the second song, and its drums stem clip is
            // named after the song title.
            player.Execute("set songDropdown 1").ToList();
            Assert.Contains("Song second-song", Show(player, "songTitleText"));
            Assert.Equal("Song second-song - drums", Controller.componentVisuals[1].stemAudioSource.clip.name);

            RealSongCatalogEntry song = Controller.availableSongs[0];
            // The entry copies a valid song but leaves out the bass stem, so the failure comes
            // only from the missing stem and the exact message is checked.
            var noBass = new RealSongCatalogEntry { songId = "no-bass", displayName = "No Bass", analysisJson = song.analysisJson, stems = song.stems.Where(s => s.elementId != "bass").ToArray() };
            Assert.False(Controller.AddOrReplaceRuntimeSong(noBass, true, out string reason));
            Assert.Equal("Missing separated stem 'bass' for No Bass.", reason);
            Assert.False(Controller.AddOrReplaceRuntimeSong(new RealSongCatalogEntry { songId = "x" }, true, out reason));
            Assert.Equal("The processed song entry is incomplete.", reason);
        }

        [Fact]
        public void TransportPlaysPausesSeeksRestartsAndEndsTheSong()
        {
            // The 4 s song shows 00:00 / 00:04 before playback starts.
            Player player = Start("real-song", SongFolder(seconds: 4f));
            Assert.Contains("00:00  /  00:04", Show(player, "timeText"));
            player.Execute("click playPauseButton").ToList();
            player.Execute("wait 2.2").ToList();
            Assert.Contains("00:02  /  00:04", Show(player, "timeText"));
            // While playing, every stem's audio source is playing, the button reads Pause, and
            // every trail's starting alpha is 0.85.
            Assert.True(Controller.componentVisuals.All(v => v.stemAudioSource.isPlaying));
            Assert.Contains("[button] Pause", Show(player, "playPauseButton"));
            Assert.All(Controller.componentVisuals, v => Assert.Equal(0.85f, v.trailRenderer.startColor.a, 3));

            // After pausing, the clock stays at 00:02 through a 1 s wait, and stem audio stops.
            player.Execute("click playPauseButton").ToList();
            player.Execute("wait 1").ToList();
            Assert.Contains("00:02", Show(player, "timeText"));
            Assert.False(Controller.componentVisuals[0].stemAudioSource.isPlaying);

            // A seek value of 0.25 on the 4 s song lands at 1 s. Volume 0.5 reaches the bass
            // source at index 2.
            player.Execute("set seekSlider 0.25").ToList();
            Assert.Equal(1f, Controller.currentSongTime, 2);
            player.Execute("set volumeSlider 0.5").ToList();
            Assert.Equal(0.5f, Controller.componentVisuals[2].stemAudioSource.volume, 3);

            // Restart plays from 0. By 1.5 s the clock reads 00:01, and after 3 more seconds it
            // has passed the 4 s end. The song then resets to 00:00, with Play shown and IsPlaying
            // false.
            player.Execute("click restartButton").ToList();
            player.Execute("wait 1.5").ToList();
            Assert.Contains("00:01", Show(player, "timeText"));
            player.Execute("wait 3").ToList();
            Assert.Contains("00:00  /  00:04", Show(player, "timeText"));
            Assert.Contains("[button] Play", Show(player, "playPauseButton"));
            Assert.False(Controller.IsPlaying);
        }

        [Fact]
        public void EachRuleProfileDescribesItselfAndSetsTheStemModes()
        {
            Player player = Start("real-song", SongFolder());
            string[] expected = { "Comfortable", "Vocal Focus", "Beat Driven", "Immersive", "Glow Stick" };
            // Each row lists the expected motion mode for the four stem visuals in scene order,
            // for the profile at the same index in expected.
            RealSongComponentMotionMode[][] modes =
            {
                new[] { RealSongComponentMotionMode.HarmonicAxis, RealSongComponentMotionMode.Still, RealSongComponentMotionMode.Still, RealSongComponentMotionMode.HarmonicLeftRight },
                new[] { RealSongComponentMotionMode.HarmonicAxis, RealSongComponentMotionMode.Still, RealSongComponentMotionMode.Still, RealSongComponentMotionMode.HarmonicLeftRight },
                new[] { RealSongComponentMotionMode.HarmonicAxis, RealSongComponentMotionMode.GlowStick, RealSongComponentMotionMode.HarmonicFrontBack, RealSongComponentMotionMode.OrbitLayers },
                new[] { RealSongComponentMotionMode.SphericalLissajous3D, RealSongComponentMotionMode.OrbitHorizontalXZ, RealSongComponentMotionMode.TrefoilKnot3D, RealSongComponentMotionMode.Corkscrew3D },
                new[] { RealSongComponentMotionMode.GlowStick, RealSongComponentMotionMode.GlowStick, RealSongComponentMotionMode.GlowStick, RealSongComponentMotionMode.GlowStick },
            };
            // The loop ends on profile 0, Comfortable, so the checks after it start from that
            // profile.
            for (int profile = expected.Length - 1; profile >= 0; profile--)
            {
                player.Execute("set ruleDropdown " + profile).ToList();
                // The second line of the description text must start with the profile's name. The
                // drums dropdown must show the numeric value of the mode for visual 1.
                Assert.StartsWith(expected[profile], Show(player, "ruleDescriptionText").Split('\n')[1].Trim());
                Assert.Equal(modes[profile], Controller.componentVisuals.Select(v => v.motionMode).ToArray());
                Assert.Contains("[dropdown " + (int)modes[profile][1] + "]", Show(player, "motionModeDropdown.drums"));
            }

            // Under Comfortable, drums move independently. Switching to Immersive, profile 3,
            // changes their correlation to Rhythm.
            Assert.Equal(RealSongMotionCorrelationMode.Independent, Controller.componentVisuals[1].correlationMode);
            player.Execute("set ruleDropdown 3").ToList();
            Assert.Equal(RealSongMotionCorrelationMode.Rhythm, Controller.componentVisuals[1].correlationMode);
        }

        [Fact]
        public void PerStemControlsMoveTheStemAlongTheChosenCurve()
        {
            Player player = Start("real-song", SongFolder());
            // Bass is visual 2. The default Comfortable profile gives it Still, so it must stay
            // within 0.01 over half a second of playback.
            RealSongComponentVisual bass = Controller.componentVisuals[2];
            player.Execute("click playPauseButton").ToList();
            player.Execute("wait 0.5").ToList();
            Vector3 still = Position("Stem.bass");
            player.Execute("wait 0.5").ToList();
            Assert.True((Position("Stem.bass") - still).magnitude < 0.01f);

            // The horizontal XZ orbit with intensity and speed at 4 must move bass more than 0.2
            // while keeping it level with its resolved center to one decimal place.
            player.Execute("set motionModeDropdown.bass " + (int)RealSongComponentMotionMode.OrbitHorizontalXZ).ToList();
            player.Execute("set localIntensitySlider.bass 4").ToList();
            player.Execute("set motionSpeedSlider.bass 4").ToList();
            player.Execute("wait 1").ToList();
            Vector3 orbiting = Position("Stem.bass");
            Assert.True((orbiting - still).magnitude > 0.2f);
            Assert.Equal(0f, (orbiting - bass.resolvedCenterWorldPosition).y, 1);
            Assert.Contains("INT 4.00", Show(player, "localIntensityText.bass"));

            player.Execute("set speedEvolutionDropdown.bass 1").ToList();
            player.Execute("set correlationDropdown.bass 2").ToList();
            Assert.Equal(RealSongSpeedEvolutionMode.Harmonic, bass.speedEvolution);
            Assert.Equal(RealSongMotionCorrelationMode.DrumBeat, bass.correlationMode);

            // The center X slider rejects input until center mode dropdown index 2, Custom, is
            // chosen. After that the resolved center follows the slider value.
            Assert.Contains("not interactable", string.Join("\n", player.Execute("set centerXSlider.bass 3")));
            player.Execute("set centerModeDropdown.bass 2").ToList();
            player.Execute("set centerXSlider.bass 3").ToList();
            player.Execute("wait 0.5").ToList();
            Assert.Equal(RealSongMotionCenterMode.Custom, bass.centerMode);
            Assert.Equal(3f, bass.resolvedCenterWorldPosition.x, 3);
            Assert.Contains("Custom", Show(player, "centerModeDropdown.bass"));

            // Muting bass mutes its audio source and shows BASS MUTED in the status text.
            player.Execute("set muteToggle.bass 1").ToList();
            Assert.True(bass.stemAudioSource.mute);
            Assert.Contains("BASS  MUTED", Show(player, "componentStatusText"));
        }

        [Fact]
        public void LiveStatusShowsSectionTimeAndSpectrumEnergiesWhateverTheClipRate()
        {
            // Before playback the period text shows Opening and energies read 0.00. After 4.5 s of
            // play, stems 0 and 2 must have a smoothed energy above 0.3.
            Player player = Start("real-song", SongFolder(seconds: 12f));
            Assert.Contains("Opening", Show(player, "periodText"));
            Assert.Contains("E=0.00", Show(player, "componentStatusText"));
            Run(player, "click playPauseButton", "wait 4.5");
            Assert.Contains("00:04", Show(player, "timeText"));
            Assert.True(Controller.componentVisuals[0].smoothedEnergy > 0.3f);
            Assert.True(Controller.componentVisuals[2].smoothedEnergy > 0.3f);
            float[] energies = Controller.componentVisuals.Select(v => v.smoothedEnergy).ToArray();
            // Seeking to 0.75 of the 12 s song lands at 9 s, which the period text reports as
            // Chorus 1.
            Run(player, "set seekSlider 0.75", "wait 0.5");
            Assert.Contains("CURRENT PERIOD  ·  Chorus 1", Show(player, "periodText"));

            // A spectrum bin means the same frequency for every clip: the same song at 44.1 kHz reads the same energies.
            player = Start("real-song", SongFolder(seconds: 12f, rate: 44100));
            // The energies recorded at 22,050 Hz must match within 0.02 at the same playback
            // point.
            Run(player, "click playPauseButton", "wait 4.5");
            for (int i = 0; i < energies.Length; i++)
            {
                Assert.Equal(energies[i], Controller.componentVisuals[i].smoothedEnergy, 0.02f);
            }
        }

        [Fact]
        public void RulePlayerPlaysPausesResumesSeeksAndStops()
        {
            Player player = Start("rule-player", SongFolder());
            // The rule player is a separate component from the demo controller, found in the scene
            // by its type.
            var rules = Object.FindAnyObjectByType<RuleBasedSpatialMusicPlayer>();
            Vector3 drums = Position("Stem.drums");
            player.Execute("click playButton").ToList();
            player.Execute("wait 2.5").ToList();
            Assert.True(rules.isPlaying);
            Assert.Equal("Opening", rules.currentSection);
            Assert.NotEqual(drums, Position("Stem.drums"));
            AudioSource source = SpatialMusicPlayer.Player.Find("Stem.drums").GetComponent<AudioSource>();
            Assert.True(source.isPlaying);

            player.Execute("click pauseButton").ToList();
            // While paused, currentTime must not change at all during the wait. After resuming, it
            // advances by about 1 s.
            float paused = rules.currentTime;
            player.Execute("wait 1").ToList();
            Assert.Equal(paused, rules.currentTime);
            Assert.False(source.isPlaying);
            player.Execute("click resumeButton").ToList();
            player.Execute("wait 1").ToList();
            Assert.Equal(paused + 1f, rules.currentTime, 1);

            // After a seek, currentTime must fall between 2.35 and 2.5 s following the 0.5 s wait,
            // and the drums audio time must agree with it to one decimal place.
            player.Execute("click seekButton").ToList();
            player.Execute("wait 0.5").ToList();
            Assert.InRange(rules.currentTime, 2.35f, 2.5f);
            Assert.Equal(rules.currentTime, source.time, 1);
            // Seeking while paused and then resuming must restart the audio at the same position
            // the player reports.
            Run(player, "click pauseButton", "click seekButton", "click resumeButton", "wait 0.5");
            Assert.True(source.isPlaying);
            Assert.Equal(rules.currentTime, source.time, 1);
            // Stop clears isPlaying and halts the drums audio source immediately, with no wait
            // needed.
            player.Execute("click stopButton").ToList();
            Assert.False(rules.isPlaying);
            Assert.False(source.isPlaying);
        }
    }
}
