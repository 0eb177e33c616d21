/*
 * Drives the Android scene with scripted commands against a temporary phone folder of generated
 * WAV songs. The tests cover the device scan, permission handling, on-device stem separation,
 * package import, and the effect of presets and sliders on the runtime stems, plus the
 * processed-folder and scan filters. Each test builds its own phone with StartPhone, issues text
 * commands through Run, and reads state back through Show or the shared Controller. The temporary
 * root is unique to each test instance and is deleted in Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SpatialBehaviorEngine.Apps.SpatialMusicAndroid;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using SpatialMusicPlayer;
using UnityEngine;
using Xunit;
using static SpatialMusic.Tests.RealSongTests;

namespace SpatialMusic.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh random root folder,
    /// and Dispose removes it afterward.
    /// </summary>
    public class AndroidTests : IDisposable
    {
        /// <summary>
        /// The random file name keeps repeated runs from sharing a folder, and both the music
        /// folder and the scene's data folder live under this root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "spatial-tests", "android-" + Path.GetRandomFileName());

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                // A recursive delete removes the generated songs, the clip, the text file and the
                // scene's data folder together.
                Directory.Delete(root, true);
            }
        }

        /// <summary>A phone with seven songs of 10.5 s, a 3 s clip and a text file.</summary>
        private Player StartPhone()
        {
            // The folder holds nine files, but only the seven songs are expected in a scan: the 3
            // s jingle is too short and notes.txt is not audio.
            string music = Path.Combine(root, "music");
            Directory.CreateDirectory(music);
            for (int song = 0; song < 7; song++)
            {
                // 'A' + song gives Song A to Song G, with tones of 200, 250 … 500 Hz, so each file
                // differs in content as well as in name.
                WriteSong(Path.Combine(music, "Song " + (char)('A' + song) + ".wav"), 10.5f, 200f + song * 50f);
            }

            WriteSong(Path.Combine(music, "Jingle.wav"), 3f, 440f);
            File.WriteAllText(Path.Combine(music, "notes.txt"), "not audio");
            // The scene reads songs from MusicFolder and keeps its own state under root/data.
            return Scenes.Start("android", new SceneOptions { DataFolder = Path.Combine(root, "data"), MusicFolder = music });
        }

        private static void WriteSong(string path, float seconds, float tone)
        {
            // At 8 kHz mono a 10.5 s song is (int)(10.5 × 8000) = 84000 samples.
            const int rate = 8000;
            var samples = new float[(int)(seconds * rate)];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / rate;
                // Each sample mixes the song's tone and a steady 60 Hz component. During the first
                // 3% of every half second (15 ms) it adds a fast-varying burst. The amplitudes 0.3
                // + 0.3 + 0.4 keep peaks within ±1.0.
                samples[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * tone * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 60f * t) + (Mathf.Repeat(t * 2f, 1f) < 0.03f ? 0.4f * Mathf.Sin(i * 2.1f) : 0f);
            }

            SongFolders.WriteWav(path, samples, rate);
        }

        [Fact]
        public void ScanningListsSearchesAndPagesTheVisibleDeviceSongs()
        {
            Player player = StartPhone();
            // Opening the songs page triggers the scan of MusicFolder.
            Run(player, "click songsButton");
            Assert.Contains("7 songs found on this device.", Show(player, "deviceSongStatusText"));
            Assert.Contains("Song A | 00:10  ·  RAW · TAP TO PROCESS ON PHONE", Show(player, "songSlotLabel0"));
            // Seven songs span two pages. The second page shows Song G in slot 0 with slot 1
            // hidden, so the first page holds Songs A–F.
            Assert.Contains("1 / 2", Show(player, "songPageText"));
            Run(player, "click nextSongPageButton");
            Assert.Contains("Song G", Show(player, "songSlotLabel0"));
            Assert.Contains("active=False", Show(player, "songSlotButton1"));

            // The query matches regardless of case: "song c" finds Song C and nothing else, which
            // leaves slot 1 hidden.
            Run(player, "set songSearchInput song c");
            Assert.Contains("Song C", Show(player, "songSlotLabel0"));
            Assert.Contains("active=False", Show(player, "songSlotButton1"));
            Run(player, "set songSearchInput zzz");
            // A query with no hits shows the empty-list text rather than blank slots.
            Assert.Contains("NO MATCHES", Show(player, "songListEmptyText"));
        }

        [Fact]
        public void DeniedMusicAccessIsReportedAndCanBeAskedAgain()
        {
            Player player = StartPhone();
            // The denial is scripted before the click, so the permission request made by the scan
            // is refused.
            Run(player, "permission deny", "click songsButton");
            Assert.Contains("Music access was denied. Tap SCAN DEVICE to ask again.", Show(player, "deviceSongStatusText"));
            // The static library also reports the denial directly: no permission, an empty query
            // result, and an error that names READ_MEDIA_AUDIO.
            Assert.False(AndroidDeviceSongLibrary.HasAudioLibraryPermission());
            Assert.Empty(AndroidDeviceSongLibrary.QueryMusic(10, out string error));
            Assert.Contains("READ_MEDIA_AUDIO", error);
            // SCAN DEVICE asks again; this request is not refused, and all seven songs appear.
            Run(player, "click scanDeviceButton");
            Assert.Contains("7 songs found", Show(player, "deviceSongStatusText"));
        }

        [Fact]
        public void TappingADeviceSongSeparatesItOnTheModelAndItPlays()
        {
            Player player = StartPhone();
            // Slot 1 on the first page is Song B, and tapping it places it in the first processing
            // row.
            Run(player, "click songsButton", "click songSlotButton1");
            Assert.Contains("Song B", Show(player, "processingRowTitle0"));
            // The wait ends on FAILED as well as READY, so a failed separation stops the wait at
            // once and the next assertion shows its message.
            WaitUntil(player, () => Show(player, "processingRowStatus0").Contains("READY") || Show(player, "processingRowStatus0").Contains("FAILED"));
            Assert.Contains("100%  ·  READY TO PLAY", Show(player, "processingRowStatus0"));
            string library = Path.Combine(Application.persistentDataPath, "SpatialMusicProcessedSongs");
            // Exactly one processed folder is expected, holding the four stems plus the analysis
            // and manifest files.
            string folder = Assert.Single(Directory.GetDirectories(library));
            Assert.Equal(new[] { "analysis.json", "bass.wav", "drums.wav", "manifest.json", "other.wav", "vocals.wav" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(AndroidPreprocessedSongLibrary.TryReadSongDirectory(folder, out AndroidPreprocessedSongInfo song, out string error), error);
            Assert.Equal("Song B", song.DisplayName);
            // Processing places the model under persistent data, and the size check rejects a copy
            // shorter than the placeholder size.
            Assert.True(new FileInfo(Path.Combine(Application.persistentDataPath, "SpatialMusicModels", "htdemucs_core.pte")).Length >= AndroidScene.PlaceholderModelBytes);

            Run(player, "click processedSongsTabButton");
            // Processed songs are listed under their own tab with the on-device library tag.
            Assert.Contains("Song B | ON-DEVICE LIBRARY · HTDEMUCS", Show(player, "songSlotLabel0"));
            Run(player, "click songSlotButton0", "wait 0.5");
            Assert.Contains("Song B", Show(player, "songTitleText"));
            // Component 1 is the drums stem; its clip keeps the source's 10.5 s length, compared
            // to one decimal place.
            Assert.Equal(10.5f, Controller.componentVisuals[1].stemAudioSource.clip.length, 1);
            Run(player, "click playButton", "wait 2");
            // The total of 10.5 s is shown as 00:10.
            Assert.Contains("00:01 / 00:10", Show(player, "playbackTimeText"));
            Assert.Contains("PAUSE", Show(player, "playButtonText"));
        }

        [Fact]
        public void PackagesAreImportedThroughThePickerAndACancelIsReported()
        {
            Player player = StartPhone();
            // SongFolders.Write builds a processed-song folder. Zipping its contents gives a
            // .spatialmusic package with the files at the archive root.
            string song = SongFolders.Write(Path.Combine(root, "package"), "backup-song", "Backup Song", 4f);
            string package = Path.Combine(root, "Backup Song.spatialmusic");
            ZipFile.CreateFromDirectory(song, package);

            // 'pick cancel' is scripted before the import click, so the picker answers that
            // request with a cancel.
            Run(player, "click songsButton", "click processedSongsTabButton", "pick cancel", "click importProcessedButton", "wait 0.2");
            Assert.Contains("Package import cancelled.", Show(player, "deviceSongStatusText"));

            // Here the click comes first. While no answer is scripted, the status asks for a
            // package, and the later pick completes the import.
            Run(player, "click importProcessedButton");
            Assert.Contains("Choose a .spatialmusic package", Show(player, "deviceSongStatusText"));
            Run(player, "pick " + package, "wait 0.2");
            Assert.Contains("Imported “Backup Song”", Show(player, "deviceSongStatusText"));
            Assert.Contains("Backup Song | ON-DEVICE LIBRARY", Show(player, "songSlotLabel0"));
            // No picked-* copy may remain in the cache once the import ends.
            Assert.Empty(Directory.GetFiles(Application.temporaryCachePath, "picked-*"));

            File.WriteAllText(Path.Combine(root, "broken.spatialmusic"), "not a zip");
            // A text file carrying the package extension fails the import with a readable message.
            Run(player, "pick " + Path.Combine(root, "broken.spatialmusic"), "click importProcessedButton", "wait 0.2");
            Assert.Contains("Could not import the processed song", Show(player, "deviceSongStatusText"));
        }

        [Fact]
        public void ModesShapeSlidersSpatialToggleAndAdvancedEditingDriveTheRuntime()
        {
            Player player = StartPhone();
            // A loaded song is added and selected directly, without processing; an empty reason
            // means it was accepted.
            Controller.AddOrReplaceRuntimeSong(LoadedSong(), true, out string reason);
            Assert.Equal(string.Empty, reason);

            Run(player, "click concertPresetButton");
            Assert.Equal(RealSongRuleProfile.GlowStick, Controller.selectedRule);
            // Choosing a preset closes the setup panel, so modesButton reopens it before each
            // further preset.
            Assert.Contains("active=False", Show(player, "setupPanel"));
            Run(player, "click modesButton", "click dreamyPresetButton");
            Assert.Equal(RealSongRuleProfile.Immersive, Controller.selectedRule);
            Run(player, "click modesButton", "click singerPresetButton");
            Assert.Equal(RealSongRuleProfile.VocalFocus, Controller.selectedRule);

            // Extreme slider values give known targets. Voice distance 1 puts component 0's centre
            // at z 4.25, movement 1 gives speed 2.35 on component 2, and energy 0 with comfort 0
            // gives intensity 0.45 on component 3.
            Run(player, "click trajectoryButton", "set voiceDistanceSlider 1", "set movementSlider 1", "set energySlider 0", "set comfortSlider 0");
            Assert.Equal(4.25f, Controller.componentVisuals[0].customCenterLocalPosition.z, 3);
            Assert.Equal(2.35f, Controller.componentVisuals[2].motionSpeed, 3);
            Assert.Equal(0.45f, Controller.componentVisuals[3].localIntensity, 3);

            Run(player, "click spatialPreviewButton");
            Assert.Contains("SPATIAL OFF", Show(player, "spatialPreviewButton"));
            // SPATIAL OFF sets every stem's spatialBlend to 0; a second click brings component 0
            // back above 0.5.
            Assert.All(Controller.componentVisuals, v => Assert.Equal(0f, v.stemAudioSource.spatialBlend));
            Run(player, "click spatialPreviewButton");
            Assert.True(Controller.componentVisuals[0].stemAudioSource.spatialBlend > 0.5f);

            // Band button 1 selects the drums, which match componentVisuals[1], and mute then acts
            // on that stem.
            Run(player, "click advancedBandButton1", "click advancedMuteButton");
            Assert.Contains("EDIT DRUMS", Show(player, "advancedBandTitleText"));
            Assert.True(Controller.componentVisuals[1].stemAudioSource.mute);
            Assert.Contains("UNMUTE COMPONENT", Show(player, "advancedMuteButtonText"));
            // Dropdown values are indices: speed evolution 1 maps to Harmonic and correlation 3 to
            // Rhythm, as the assertions below check.
            Run(player, "set advancedMotionDropdown " + (int)RealSongComponentMotionMode.Corkscrew3D, "set advancedIntensitySlider 2", "set advancedSpeedSlider 2.5",
                "set advancedSpeedEvolutionDropdown 1", "set advancedCorrelationDropdown 3", "set advancedCenterModeDropdown 2", "set advancedCenterYSlider 1.5");
            RealSongComponentVisual drums = Controller.componentVisuals[1];
            Assert.Equal(RealSongComponentMotionMode.Corkscrew3D, drums.motionMode);
            Assert.Equal((2f, 2.5f), (drums.localIntensity, drums.motionSpeed));
            Assert.Equal((RealSongSpeedEvolutionMode.Harmonic, RealSongMotionCorrelationMode.Rhythm), (drums.speedEvolution, drums.correlationMode));
            Assert.Equal(1.5f, drums.customCenterLocalPosition.y);
            Assert.Contains("1.5", Show(player, "advancedCenterYValueText"));
        }

        [Fact]
        public void AShortBundledModelFailsTheSongInsteadOfRunning()
        {
            Player player = StartPhone();
            // Truncating the bundled model in StreamingAssets to 1 KB makes the next separation
            // fail with the incomplete-model message.
            using (FileStream model = File.OpenWrite(Path.Combine(Application.streamingAssetsPath, "htdemucs_core.pte")))
            {
                model.SetLength(1024);
            }

            Run(player, "click songsButton", "click songSlotButton0");
            WaitUntil(player, () => Show(player, "processingRowStatus0").Contains("FAILED"));
            Assert.Contains("The bundled htdemucs model is incomplete.", Show(player, "processingRowStatus0"));
            // A failed song leaves nothing in the processed library.
            Assert.Empty(AndroidPreprocessedSongLibrary.Query(out _));
        }

        [Fact]
        public void ProcessedFoldersFromAnotherPipelineOrWithoutAStemAreRefused()
        {
            // SongFolder writes a valid processed folder, and it is confirmed as valid before it
            // is broken.
            string folder = SongFolder("checked-song");
            Assert.True(AndroidPreprocessedSongLibrary.TryReadSongDirectory(folder, out _, out string error), error);
            File.Delete(Path.Combine(folder, "drums.wav"));
            // A missing stem is refused with a message that names the stem.
            Assert.False(AndroidPreprocessedSongLibrary.TryReadSongDirectory(folder, out _, out error));
            Assert.Equal("The package is missing a non-empty 'drums' WAV stem.", error);
            string manifest = Path.Combine(folder, "manifest.json");
            // The pipeline name in the manifest is replaced while drums.wav is still missing, yet
            // the pipeline error is reported, so that check comes before the stem check.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("htdemucs", "spleeter"));
            Assert.False(AndroidPreprocessedSongLibrary.TryReadSongDirectory(folder, out _, out error));
            Assert.Contains("not processed with the same htdemucs pipeline", error);
        }

        [Fact]
        public void ScanFilterKeepsOnlyLongEnoughSupportedSongs()
        {
            // This local factory defaults to 60 s and 1000 bytes, which pass the length and size
            // checks, so each case below varies one property.
            AndroidDeviceSongInfo Song(string name, string mime, long ms = 60000, long size = 1000) => new AndroidDeviceSongInfo { displayName = name, mimeType = mime, durationMilliseconds = ms, sizeBytes = size };
            Assert.True(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.mp3", "audio/mpeg")));
            // A known extension is enough when the MIME type is empty, and a known audio MIME type
            // is enough without an extension.
            Assert.True(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.oga", "")));
            Assert.True(AndroidDeviceSongLibrary.IsVisibleInScan(Song("noextension", "audio/x-wav")));
            // An MP3 extension with an Ogg MIME type is refused, because when both are present
            // they must agree.
            Assert.False(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.mp3", "audio/ogg")));
            // FLAC, a 9 s duration and a 600 MiB file are each refused, and so is null.
            Assert.False(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.flac", "audio/flac")));
            Assert.False(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.wav", "audio/wav", 9000)));
            Assert.False(AndroidDeviceSongLibrary.IsVisibleInScan(Song("a.wav", "audio/wav", size: 600L * 1024 * 1024)));
            Assert.False(AndroidDeviceSongLibrary.IsVisibleInScan(null));
        }
    }
}
