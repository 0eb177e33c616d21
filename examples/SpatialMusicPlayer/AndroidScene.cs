/*
 * Builds the Android app scene. It sets the platform to Android, resets AndroidDevice on the
 * options' music folder and makes sure the model file exists. It then adds the
 * SpatialMusicAndroidController, hands it the runtime from RealSongScenes.Build and creates its
 * UI. Each control is made by SceneKit helpers under one canvas and stored in the controller field
 * of the same name: panels for setup, song list, processing queue and trajectory, then the
 * top-level playback controls. Fixed counts here size the controller's arrays: six song slots,
 * four processing rows and four band buttons.
 */
using System.IO;
using SpatialBehaviorEngine.Apps.SpatialMusicAndroid;
using UnityEngine;
using UnityEngine.UI;
using static SpatialMusicPlayer.SceneKit;

namespace SpatialMusicPlayer
{
    /// <summary>The Android app scene of Assets/SpatialBehaviorEngine/Apps/SpatialMusicAndroid on the stand-in device: the real-song runtime plus its controller.</summary>
    public static class AndroidScene
    {
        /// <summary>
        /// Length in bytes that WritePlaceholderModel gives the model file; an existing file at
        /// least this long is left alone.
        /// </summary>
        public const long PlaceholderModelBytes = 167772160L;

        public static void Build(SceneOptions options)
        {
            // Set first, so the device reset, the model file and every component below are created
            // while the platform reads Android.
            Application.platform = RuntimePlatform.Android;
            // Runs before the model file is written and before any component is added.
            AndroidDevice.Reset(options.MusicFolder);
            WritePlaceholderModel();

            // The controller sits at the origin and receives the controller built by
            // RealSongScenes.Build with these options.
            var app = Add<SpatialMusicAndroidController>("SpatialMusicAndroidController", Vector3.zero);
            app.spatialMusicController = RealSongScenes.Build(options, true, false);
            // One canvas holds every panel and top-level control below.
            RectTransform canvas = Canvas();

            // Each panel is a full 1080 by 1920 dark Image placed directly under the canvas via
            // PanelWithImage.
            app.setupPanel = PanelWithImage("setupPanel", canvas);
            // These two texts sit under the setup panel but go into no controller field; only
            // their names identify them.
            Text("Setup Status", app.setupPanel.transform);
            Text("Setup Helper", app.setupPanel.transform);
            app.singerPresetButton = Button("singerPresetButton", app.setupPanel.transform, "SINGER");
            app.concertPresetButton = Button("concertPresetButton", app.setupPanel.transform, "CONCERT");
            app.dreamyPresetButton = Button("dreamyPresetButton", app.setupPanel.transform, "DREAMY");
            app.closeQuickModesButton = Button("closeQuickModesButton", app.setupPanel.transform);
            // focusControlsPanel is created empty; nothing is added to it here.
            app.focusControlsPanel = PanelWithImage("focusControlsPanel", canvas);

            app.songListPanel = PanelWithImage("songListPanel", canvas);
            Transform list = app.songListPanel.transform;
            Text("Song List Title", list);
            Text("Song List Description", list);
            // The placeholder text is parented to the input field itself.
            app.songSearchInput = Input("songSearchInput", list);
            Text("Song Search Placeholder", app.songSearchInput.transform);
            app.processedSongsTabButton = Button("processedSongsTabButton", list);
            app.deviceSongsTabButton = Button("deviceSongsTabButton", list);
            app.importProcessedButton = Button("importProcessedButton", list);
            app.scanDeviceButton = Button("scanDeviceButton", list);
            app.deviceSongStatusText = Text("deviceSongStatusText", list);
            app.songListEmptyText = Text("songListEmptyText", list);
            app.songSearchResultsLabel = Text("songSearchResultsLabel", list);
            app.previousSongPageButton = Button("previousSongPageButton", list);
            app.nextSongPageButton = Button("nextSongPageButton", list);
            app.songPageText = Text("songPageText", list);
            app.closeSongListButton = Button("closeSongListButton", list);
            // Six slot buttons; each label is the first Text found inside its button, renamed
            // songSlotLabel0 to songSlotLabel5.
            app.songSlotButtons = new Button[6];
            app.songSlotLabels = new Text[6];
            for (int i = 0; i < 6; i++)
            {
                app.songSlotButtons[i] = Button("songSlotButton" + i, list);
                app.songSlotLabels[i] = app.songSlotButtons[i].GetComponentInChildren<Text>();
                app.songSlotLabels[i].gameObject.name = "songSlotLabel" + i;
            }

            // The queue panel is a child of the song list panel, so deactivating the list hides it
            // too; it gets no Image of its own.
            app.processingQueuePanel = Panel("processingQueuePanel", list, new Vector2(1000f, 400f)).gameObject;
            app.processingQueueSummaryText = Text("processingQueueSummaryText", app.processingQueuePanel.transform);
            app.clearFinishedProcessingButton = Button("clearFinishedProcessingButton", app.processingQueuePanel.transform);
            app.processingRowPanels = new GameObject[4];
            app.processingRowTitleTexts = new Text[4];
            app.processingRowStatusTexts = new Text[4];
            app.processingRowProgressSliders = new Slider[4];
            // Four fixed rows, each with a title, a status text and a progress slider, indexed
            // alike across the four arrays.
            for (int i = 0; i < 4; i++)
            {
                Transform row = Panel("processingRow" + i, app.processingQueuePanel.transform, new Vector2(1000f, 80f));
                app.processingRowPanels[i] = row.gameObject;
                app.processingRowTitleTexts[i] = Text("processingRowTitle" + i, row);
                app.processingRowStatusTexts[i] = Text("processingRowStatus" + i, row);
                app.processingRowProgressSliders[i] = Slider("processingRowProgress" + i, row);
            }

            // Holds the four shape sliders with their value texts and the advanced per-band
            // controls.
            app.trajectoryPanel = PanelWithImage("trajectoryPanel", canvas);
            Transform shape = app.trajectoryPanel.transform;
            app.voiceDistanceSlider = Slider("voiceDistanceSlider", shape);
            app.movementSlider = Slider("movementSlider", shape);
            app.energySlider = Slider("energySlider", shape);
            app.comfortSlider = Slider("comfortSlider", shape);
            app.voiceDistanceValueText = Text("voiceDistanceValueText", shape);
            app.movementValueText = Text("movementValueText", shape);
            app.energyValueText = Text("energyValueText", shape);
            app.comfortValueText = Text("comfortValueText", shape);
            app.advancedBandTitleText = Text("advancedBandTitleText", shape);
            app.advancedBandButtons = new Button[4];
            app.advancedBandButtonLabels = new Text[4];
            // Band buttons follow the slot pattern: four buttons with labels renamed
            // advancedBandButtonLabel0 to 3.
            for (int i = 0; i < 4; i++)
            {
                app.advancedBandButtons[i] = Button("advancedBandButton" + i, shape);
                app.advancedBandButtonLabels[i] = app.advancedBandButtons[i].GetComponentInChildren<Text>();
                app.advancedBandButtonLabels[i].gameObject.name = "advancedBandButtonLabel" + i;
            }

            app.advancedMuteButton = Button("advancedMuteButton", shape);
            app.advancedMuteButtonText = app.advancedMuteButton.GetComponentInChildren<Text>();
            app.advancedMuteButtonText.gameObject.name = "advancedMuteButtonText";
            // Only the motion dropdown is created without options; the others get their choices
            // here, in display order.
            app.advancedMotionDropdown = Dropdown("advancedMotionDropdown", shape);
            app.advancedIntensitySlider = Slider("advancedIntensitySlider", shape);
            app.advancedIntensityValueText = Text("advancedIntensityValueText", shape);
            app.advancedSpeedSlider = Slider("advancedSpeedSlider", shape);
            app.advancedSpeedValueText = Text("advancedSpeedValueText", shape);
            app.advancedSpeedEvolutionDropdown = Dropdown("advancedSpeedEvolutionDropdown", shape, "Constant", "Harmonic", "Custom V–T");
            app.advancedCorrelationDropdown = Dropdown("advancedCorrelationDropdown", shape, "Independent", "Melody", "Drum", "Rhythm");
            app.advancedCenterModeDropdown = Dropdown("advancedCenterModeDropdown", shape, "Policy", "Receiver", "Custom");
            app.advancedCenterXSlider = Slider("advancedCenterXSlider", shape);
            app.advancedCenterYSlider = Slider("advancedCenterYSlider", shape);
            app.advancedCenterZSlider = Slider("advancedCenterZSlider", shape);
            app.advancedCenterXValueText = Text("advancedCenterXValueText", shape);
            app.advancedCenterYValueText = Text("advancedCenterYValueText", shape);
            app.advancedCenterZValueText = Text("advancedCenterZValueText", shape);
            app.customPathsButton = Button("customPathsButton", shape);
            app.closeTrajectoryButton = Button("closeTrajectoryButton", shape);

            // Top-level controls go straight onto the canvas rather than into a panel; the play
            // button's label is renamed like the others.
            app.songInputButton = Button("songInputButton", canvas);
            app.modesButton = Button("modesButton", canvas);
            app.songsButton = Button("songsButton", canvas);
            app.trajectoryButton = Button("trajectoryButton", canvas);
            app.songTitleText = Text("songTitleText", canvas);
            app.statusText = Text("statusText", canvas);
            app.periodText = Text("periodText", canvas);
            app.playbackTimeText = Text("playbackTimeText", canvas);
            app.playbackProgressSlider = Slider("playbackProgressSlider", canvas);
            app.playButton = Button("playButton", canvas);
            app.playButtonText = app.playButton.GetComponentInChildren<Text>();
            app.playButtonText.gameObject.name = "playButtonText";
            app.originalPreviewButton = Button("originalPreviewButton", canvas);
            app.spatialPreviewButton = Button("spatialPreviewButton", canvas);
        }

        /// <summary>
        /// Wraps SceneKit.Panel at 1080 by 1920 and adds a 90% opaque dark blue Image as the
        /// background.
        /// </summary>
        private static GameObject PanelWithImage(string name, Transform parent)
        {
            GameObject panel = Panel(name, parent, new Vector2(1080f, 1920f)).gameObject;
            panel.AddComponent<Image>().color = new Color(0.05f, 0.08f, 0.14f, 0.9f);
            return panel;
        }

        /// <summary>The bundled ExecuTorch model is not in the repository: a blank placeholder of the size the app checks.</summary>
        private static void WritePlaceholderModel()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "htdemucs_core.pte");
            // Rewrites the file only when it is missing or shorter than PlaceholderModelBytes;
            // File.Create truncates it, and SetLength sizes it exactly.
            if (!File.Exists(path) || new FileInfo(path).Length < PlaceholderModelBytes)
            {
                using (FileStream stream = File.Create(path))
                {
                    stream.SetLength(PlaceholderModelBytes);
                }
            }
        }
    }
}
