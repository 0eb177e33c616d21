/*
 * Runs the desktop scene against a temporary root. It checks song import through the worker queue,
 * import failures, shell controls, recording saves, the beginner flow, language choice and worker
 * configuration errors. Songs are generated as processed folders by SongFolders.Write, and one of
 * their stem WAVs is imported as a source song, which is why a row can be named vocals or drums.
 * Rows reads the visible queue rows as "name status" lines, and WaitUntil polls until background
 * processing reaches the expected state.
 */
using System.IO;
using System.Linq;
using SpatialBehaviorEngine;
using SpatialBehaviorEngine.Apps.SpatialMusicDesktop;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using SpatialMusicPlayer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static SpatialMusic.Tests.RealSongTests;

namespace SpatialMusic.Tests
{
    public class DesktopTests
    {
        /// <summary>
        /// Each test instance gets its own random root, so picks, exports and data do not collide
        /// between tests.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "spatial-tests", "desktop-" + Path.GetRandomFileName());

        private Player StartDesktop() => Scenes.Start("desktop", new SceneOptions { DataFolder = Path.Combine(root, "data") });

        private string Song(string name)
        {
            // This writes a 3 s processed folder and returns its vocals stem, so the import row
            // shows "vocals" rather than the song name.
            string folder = SongFolders.Write(Path.Combine(root, "source-" + name), name, name, 3f);
            return Path.Combine(folder, "vocals.wav");
        }

        /// <summary>
        /// Only active rows are read, each as its name text and status text, one line per row.
        /// </summary>
        private static string Rows() => string.Join("\n", Object.FindObjectsByType<SpatialMusicImportQueueRowView>(FindObjectsInactive.Exclude)
            .Select(r => r.songNameText.text + " " + r.statusText.text));

        [Fact]
        public void SongsImportThroughTheWorkerBehindTheFirstSongOverlayAndTheFirstIsSelectedAndPlays()
        {
            Player player = StartDesktop();
            string first = Song("Alpha");
            string second = Path.Combine(Path.GetDirectoryName(first), "Beta.wav");
            string third = Path.Combine(Path.GetDirectoryName(first), "Gamma.wav");
            string fourth = Path.Combine(Path.GetDirectoryName(first), "Delta.wav");
            // Beta's own vocals are copied to Beta.wav, while Gamma and Delta are copies of the
            // first file under new names.
            File.Copy(Song("Beta"), second);
            File.Copy(first, third);
            File.Copy(first, fourth);
            // Several files are picked at once as a semicolon-separated list.
            Run(player, "pick " + first + ";" + second + ";" + third, "click importButton");
            Assert.Contains("3 songs added to the processing queue.", Show(player, "statusText"));
            // The overlay blocks the shell until the first song is ready, and clicking Play
            // reports that the button cannot be reached.
            Assert.Contains("active=True", Show(player, "firstSongBlockingOverlay"));
            Assert.Contains("rowSongNameText: Beta", Show(player, "Import - Beta"));
            Assert.Contains("is not reached: firstSongBlockingOverlay", string.Join("\n", player.Execute("click playButton")));

            WaitUntil(player, () => Rows().StartsWith("vocals Ready"));
            // Gamma is picked a second time along with Delta, yet the list still has four rows, so
            // the repeated file is not queued twice.
            Run(player, "pick " + third + ";" + fourth, "click importButton");
            Assert.Equal(new[] { "vocals", "Beta", "Gamma", "Delta" }, Rows().Split('\n').Select(r => r.Split(' ')[0]));

            WaitUntil(player, () => Controller.availableSongs.Length == 4 && Rows().Split('\n').All(r => r.EndsWith("Ready")));
            Assert.Contains("active=False", Show(player, "firstSongBlockingOverlay"));
            Assert.Equal(new[] { "vocals", "Beta", "Gamma", "Delta" }, Controller.availableSongs.Select(s => s.displayName));
            // The first imported song stays selected while later ones are added, and the status
            // names the last one added.
            Assert.Equal(0, Controller.selectedSongIndex);
            Assert.Contains("Added to song library: Delta", Show(player, "statusText"));
            Assert.Equal(4, Component<Dropdown>("beginner.songDropdown").options.Count);

            Run(player, "click playButton", "wait 1");
            Assert.True(Controller.IsPlaying);
            Assert.Contains("Playback playing.", Show(player, "statusText"));
            // A second click on Play pauses playback.
            Run(player, "click playButton");
            Assert.Contains("Playback paused.", Show(player, "statusText"));
        }

        [Fact]
        public void CancelledPicksAndUndecodableFilesAreReported()
        {
            Player player = StartDesktop();
            // A cancelled pick keeps the initial prompt and creates no queue row.
            Run(player, "pick cancel", "click importButton");
            Assert.Contains("Import a song to create stems", Show(player, "statusText"));
            Assert.Empty(Object.FindObjectsByType<SpatialMusicImportQueueRowView>(FindObjectsInactive.Exclude));

            string broken = Path.Combine(root, "broken.mp3");
            Directory.CreateDirectory(root);
            File.WriteAllText(broken, "not audio at all");
            Run(player, "pick " + broken, "click importButton");
            // An undecodable file fails its row, and the failure also lifts the first-song overlay
            // even though no song was added.
            WaitUntil(player, () => Rows().EndsWith("Failed"));
            Assert.Contains("Song processing failed: | Could not decode broken.mp3", Show(player, "statusText"));
            Assert.Contains("active=False", Show(player, "firstSongBlockingOverlay"));
            Assert.Empty(Controller.availableSongs);

            string failure = null;
            // Loading a manifest from a missing folder reports through the error callback;
            // RunToEnd drives the returned routine to completion before the check.
            SongFolders.RunToEnd(SpatialMusicRuntimeSongLoader.Load(Path.Combine(root, "gone", "manifest.json"), entry => { }, error => failure = error));
            Assert.Equal("The processed-song folder does not exist.", failure);
        }

        [Fact]
        public void ShellControlsPlayResetAndExportBehaviour()
        {
            Player player = StartDesktop();
            // Play with no song loaded only reports a prompt.
            Run(player, "click playButton");
            Assert.Contains("Import a song before starting playback.", Show(player, "statusText"));
            Controller.AddOrReplaceRuntimeSong(LoadedSong(), true, out _);

            // Preset index 3 is Immersive, which sets global intensity to 1.20 and leaves Lock
            // Main Melody off.
            Run(player, "set presetDropdown 3");
            Assert.Equal(RealSongRuleProfile.Immersive, Controller.selectedRule);
            Assert.Contains("1.20", Show(player, "globalIntensityValueText"));
            Assert.Contains("[toggle] off", Show(player, "lockMainMelodyToggle"));
            Run(player, "set globalIntensitySlider 1.7", "set conservativeModeToggle on", "set lockMainMelodyToggle on");
            Assert.Contains("1.70", Show(player, "globalIntensityValueText"));

            // Reset restores the Comfortable profile and restarts playback from near 0 s.
            Run(player, "click playButton", "wait 1", "click shell.resetButton");
            Assert.Equal(RealSongRuleProfile.Comfortable, Controller.selectedRule);
            Assert.Contains("Authoring controls reset; playback restarted.", Show(player, "statusText"));
            Assert.True(Controller.currentSongTime < 0.2f);

            // Export writes exactly one file under SpatialMusicExports. It is parsed back as a
            // behaviour sequence whose notes record the profile left by the reset.
            Run(player, "click exportBehaviorJsonButton");
            string export = Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "SpatialMusicExports")));
            Assert.Contains("Behavior JSON saved: | " + export, Show(player, "statusText"));
            SpatialBehaviorSequence sequence = SpatialBehaviorSequence.FromJson(File.ReadAllText(export));
            Assert.Equal("SpatialMusic authoring settings", sequence.title);
            Assert.Contains("Profile=Comfortable", sequence.notes);
        }

        [Fact]
        public void RecordingSavesThroughTheSaveDialogAndACancelKeepsRecording()
        {
            Player player = StartDesktop();
            Controller.AddOrReplaceRuntimeSong(LoadedSong("take-song"), true, out _);
            // Saving before recording only asks the user to record first.
            Run(player, "click startCreatingButton", "click saveRecordingButton");
            Assert.Contains("Press Record Changes before saving", Show(player, "workspaceStatusText"));
            // A cancelled save dialog keeps the recorder running.
            Run(player, "click beginner.playButton", "click startRecordingButton", "wait 1", "pick cancel", "click saveRecordingButton");
            Assert.Contains("Save canceled. Recording continues.", Show(player, "workspaceStatusText"));
            Assert.True(Controller.performanceRecorder.IsRecording);

            string target = Path.Combine(root, "exports", "my take");
            // The chosen path has no extension, and the saved file is that path plus .json.
            Run(player, "wait 0.5", "pick " + target, "click saveRecordingButton");
            Assert.False(Controller.performanceRecorder.IsRecording);
            Assert.Equal(target + ".json", Controller.performanceRecorder.LastSavedPath);
            Assert.Contains("take-song", File.ReadAllText(target + ".json"));
            Assert.Equal("Song take-song - spatial song.json", WindowsSpatialMusicSavePicker.CreateSuggestedFileName("Song take-song"));
            // Suggested names append " - spatial song.json" and turn the slash in AC/DC into an
            // underscore.
            Assert.Equal("AC_DC - spatial song.json", WindowsSpatialMusicSavePicker.CreateSuggestedFileName("AC/DC"));
        }

        [Fact]
        public void BeginnerPagesRecipesShapesIdeasPreviewAndSongChoiceDriveTheRuntime()
        {
            Player player = StartDesktop();
            // Before any song is loaded, the workspace invites the user to choose an idea.
            Assert.Equal("Choose an idea now, or add a song first.", FindText("workspaceStatusText"));
            Controller.AddOrReplaceRuntimeSong(LoadedSong("one"), true, out _);
            // The second song is added without being selected, so song one stays current until the
            // dropdown changes.
            Controller.AddOrReplaceRuntimeSong(LoadedSong("two"), false, out _);

            Run(player, "click glowStickRecipeButton");
            Assert.Equal(RealSongRuleProfile.GlowStick, Controller.selectedRule);
            Assert.Contains("Selected: Glow Stick Concert", Show(player, "selectedRecipeText"));
            Assert.Equal(RealSongComponentMotionMode.GlowStick, Component<RealSongTrajectoryPreviewGraphic>("recipePreviewGraphic").MotionMode);
            // Surprise picks a profile other than the current Glow Stick one.
            Run(player, "click surpriseRecipeButton");
            Assert.NotEqual(RealSongRuleProfile.GlowStick, Controller.selectedRule);

            Run(player, "click singerRecipeButton", "click startCreatingButton");
            Assert.Contains("active=False", Show(player, "discoveryPage"));
            Assert.Contains("Press Play and shape what you hear.", Show(player, "workspaceStatusText"));
            // Here the sliders act on component 1: movement 1 gives speed 2.35, and energy 0 with
            // comfort 0 gives intensity 0.45.
            Run(player, "set movementSlider 1", "set energySlider 0", "set comfortSlider 0");
            Assert.Equal(2.35f, Controller.componentVisuals[1].motionSpeed, 3);
            Assert.Equal(0.45f, Controller.componentVisuals[1].localIntensity, 3);
            Run(player, "click bringSingerCloserButton");
            // Bring closer moves the singer 8% along 0.75 to 4.25, so z = 0.75 + 3.5 × 0.08 =
            // 1.03.
            Assert.Equal(Mathf.Lerp(0.75f, 4.25f, 0.08f), Controller.componentVisuals[0].customCenterLocalPosition.z, 3);
            Run(player, "click drumsDanceButton");
            Assert.Equal(RealSongRuleProfile.BeatDriven, Controller.selectedRule);
            Run(player, "click chorusBloomButton");
            Assert.Equal(RealSongRuleProfile.Immersive, Controller.selectedRule);

            // Original preview sets every spatialBlend to 0, and spatial preview brings the vocals
            // back above 0.5.
            Run(player, "click originalPreviewButton");
            Assert.All(Controller.componentVisuals, v => Assert.Equal(0f, v.stemAudioSource.spatialBlend));
            Run(player, "click spatialPreviewButton");
            Assert.True(Controller.componentVisuals[0].stemAudioSource.spatialBlend > 0.5f);

            Run(player, "set beginner.songDropdown 1");
            Assert.Equal(1, Controller.selectedSongIndex);
            Assert.Contains("Selected Song two.", Show(player, "workspaceStatusText"));
            Run(player, "set playbackProgressSlider 0.5");
            // The progress slider is a fraction of the song, so 0.5 lands at 3 s for this test
            // song.
            Assert.Equal(3f, Controller.currentSongTime, 1);

            // Advanced opens the playback page, and the return button hides it again.
            Run(player, "click advancedButton");
            Assert.Contains("active=True", Show(player, "playbackPage"));
            Run(player, "click returnToSimpleButton");
            Assert.Contains("active=False", Show(player, "playbackPage"));
        }

        [Fact]
        public void LanguageChoiceTranslatesTheTextsAndIsKeptForTheNextStart()
        {
            Player player = StartDesktop();
            // Choosing German retranslates the labels and the status text immediately.
            Run(player, "click languageMenuButton", "click germanButton");
            Assert.Equal("STIMME NÄHER HOLEN", FindText("bringSingerCloserButton Label"));
            Assert.Contains("SPRACHE  ·  DEUTSCH", Show(player, "languageMenuButton"));
            Assert.StartsWith("Wähle eine Idee oder füge zuerst einen Song", FindText("workspaceStatusText"));

            // A second start reads the saved choice, so German is current before any click.
            player = StartDesktop();
            Assert.Equal(SpatialMusicDesktopLanguage.German, SpatialMusicDesktopLocalization.Current.CurrentLanguage);
            Dropdown presets = Component<Dropdown>("presetDropdown");
            // An extra option added to the preset menu does not stop the built-in entries from
            // being retranslated when English returns.
            presets.options.Add(new Dropdown.OptionData("Extra"));
            Run(player, "wait 0.5", "click languageMenuButton", "click japaneseButton");
            Assert.Equal("ボーカルを近づける", FindText("bringSingerCloserButton Label"));
            // The label still has a font assigned after switching to Japanese.
            Assert.NotNull(Component<Text>("bringSingerCloserButton Label").font);
            Run(player, "click languageMenuButton", "click englishButton");
            Assert.Equal("Comfortable", presets.options[0].text);
        }

        [Fact]
        public void AMissingWorkerSettingAndAWorkerThatStopsFailTheImportWithTheirErrors()
        {
            Player player = StartDesktop();
            string settings = Path.Combine(Application.streamingAssetsPath, SpatialMusicDesktopProcessor.SettingsFileName);
            // Without the settings file in StreamingAssets, the import fails at once with a
            // not-configured message.
            File.Delete(settings);
            Run(player, "pick " + Song("Alpha"), "click importButton");
            Assert.Contains("The song processor is not configured", Show(player, "statusText"));
            Assert.Equal("vocals Failed", Rows());

            // The worker command starts a background job that waits 0.3 s and then writes "broken
            // model" to standard error, while the shell itself exits with code 3. The status must
            // carry both the exit code and that later error text.
            File.WriteAllText(settings, "{ \"command\": \"/bin/sh\", \"arguments\": \"-c \\\"(sleep 0.3; echo broken model >&2) & exit 3\\\"\" }");
            // Importing the drums stem gives this row a name distinct from the earlier failed
            // vocals row.
            Run(player, "pick " + Path.Combine(root, "source-Alpha", "drums.wav"), "click importButton");
            WaitUntil(player, () => Rows().EndsWith("drums Failed"));
            Assert.Contains("Song processor stopped: | Exit code 3. | broken model", Show(player, "statusText"));
        }
    }
}
