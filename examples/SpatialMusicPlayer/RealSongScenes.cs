using System.Linq;
using SpatialBehaviorEngine;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using UnityEngine;
using UnityEngine.UI;
using static SpatialMusicPlayer.SceneKit;

namespace SpatialMusicPlayer
{
    /// <summary>The real-song runtime scenes of Assets/SpatialBehaviorEngine/SpatialMusic: the authoring controller and the rule-based player.</summary>
    public static class RealSongScenes
    {
        /// <summary>
        /// DisplayNames, Bands and Colors are parallel to SongFolders.ElementIds by index, so each
        /// needs exactly four entries. In Bands, x is the minimum and y the maximum frequency.
        /// </summary>
        private static readonly string[] DisplayNames = { "Lead Vocal", "Drums", "Bass", "Other Instruments" };
        private static readonly Vector2[] Bands = { new Vector2(180f, 4000f), new Vector2(40f, 16000f), new Vector2(30f, 250f), new Vector2(250f, 8000f) };
        private static readonly Color[] Colors = { new Color(1f, 0.45f, 0.7f), new Color(1f, 0.75f, 0.2f), new Color(0.3f, 0.6f, 1f), new Color(0.4f, 1f, 0.6f) };

        public static void RealSong(SceneOptions options) => Build(options, true);

        /// <summary>The runtime of the real-song scene, with the installed songs of --song; the apps build on it.</summary>
        public static RealSongSpatialMusicDemoController Build(SceneOptions options, bool installSongs, bool authoringUi = true)
        {
            GameObject camera = Object("Main Camera", new Vector3(0f, 2.5f, -6f));
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.transform.rotation = Quaternion.Euler(12f, 0f, 0f);
            Transform stage = Object("StageOrigin", Vector3.zero).transform;
            // The receiver sits at the stage origin and carries the only AudioListener.
            GameObject receiver = Object("Receiver", new Vector3(0f, 0f, 0f), stage);
            receiver.AddComponent<AudioListener>();
            TextMesh receiverLabel = Add<TextMesh>("ReceiverLabel", new Vector3(0f, 0.6f, 0f), receiver.transform);
            receiverLabel.text = "YOU";

            RealSongSpatialMusicDemoController controller = Add<RealSongSpatialMusicDemoController>("SpatialMusicController", Vector3.zero);
            controller.masterAudioSource = controller.gameObject.AddComponent<AudioSource>();
            controller.stageOrigin = stage;
            controller.receiverVisual = receiver.transform;
            controller.receiverLabel = receiverLabel;
            // Nothing plays until the user starts it.
            controller.playOnStart = false;
            if (installSongs)
            {
                // Without installSongs, availableSongs keeps whatever value the controller already
                // has.
                controller.availableSongs = SongFolders.Install(options);
            }

            // Without the authoring UI the method returns here. Then no Canvas, playback page or
            // import button exists, and stem visuals get no panel controls.
            if (!authoringUi)
            {
                controller.componentVisuals = new RealSongComponentVisual[4];
                for (int i = 0; i < 4; i++)
                {
                    controller.componentVisuals[i] = Stem(i, stage, null);
                }

                return controller;
            }

            RectTransform canvas = Canvas();
            RectTransform playbackPage = Panel("playbackPage", canvas, new Vector2(1920f, 1080f));
            controller.songTitleText = Text("songTitleText", playbackPage);
            controller.periodText = Text("periodText", playbackPage);
            controller.timeText = Text("timeText", playbackPage);
            controller.ruleDescriptionText = Text("ruleDescriptionText", playbackPage);
            controller.componentStatusText = Text("componentStatusText", playbackPage);
            controller.playPauseButton = Button("playPauseButton", playbackPage);
            controller.playPauseButtonText = controller.playPauseButton.GetComponentInChildren<Text>();
            controller.playPauseButtonText.gameObject.name = "playPauseButtonText";
            controller.restartButton = Button("restartButton", playbackPage);
            controller.songDropdown = Dropdown("songDropdown", playbackPage);
            controller.ruleDropdown = Dropdown("ruleDropdown", playbackPage);
            controller.volumeSlider = Slider("volumeSlider", playbackPage);
            controller.seekSlider = Slider("seekSlider", playbackPage);

            RectTransform stemsPanel = Panel("stemsPanel", playbackPage, new Vector2(1240f, 560f), new Vector2(0f, -200f));
            controller.componentVisuals = new RealSongComponentVisual[4];
            var stemPanels = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                controller.componentVisuals[i] = Stem(i, stage, stemsPanel);
                // Relies on Stem creating muteToggle directly inside the stem's panel, so the
                // toggle's parent is that panel.
                stemPanels[i] = controller.componentVisuals[i].muteToggle.transform.parent.gameObject;
            }

            // Called after the stem panels exist, because the minimize toggle needs them as its
            // content.
            PanelTools(stemsPanel, stemPanels);
            controller.customTrajectoryEditor = Editor(canvas);
            controller.customTrajectoryManager = Manager(canvas, playbackPage);
            controller.performanceRecorder = Add<SpatialSongPerformanceRecorder>("SpatialSongPerformanceRecorder", Vector3.zero);
            controller.performanceRecorder.statusText = Text("recorderStatusText", playbackPage);
            controller.performanceRecorder.recordButton = Button("recordButton", playbackPage);
            controller.performanceRecorder.saveButton = Button("saveButton", playbackPage);

            RealSongStageOrbitController orbit = camera.AddComponent<RealSongStageOrbitController>();
            orbit.controlledCamera = camera.GetComponent<Camera>();
            orbit.viewPivot = Object("ViewPivot", new Vector3(0f, 1f, 2f)).transform;
            orbit.resetButton = Button("resetButton", playbackPage);
            orbit.helpText = Text("orbitHelpText", playbackPage);

            RealSongSongImportButton import = Add<RealSongSongImportButton>("RealSongSongImportButton", Vector3.zero);
            import.importButton = Button("importButton", canvas);
            import.statusText = Text("importStatusText", canvas);
            return controller;
        }

        private static RealSongComponentVisual Stem(int index, Transform stage, RectTransform canvas)
        {
            string id = SongFolders.ElementIds[index];
            // x = (index - 1.5) * 1.5 places the four stems at -2.25, -0.75, 0.75 and 2.25.
            GameObject body = Object("Stem." + id, new Vector3((index - 1.5f) * 1.5f, 1f, 3f), stage);
            body.AddComponent<SpatialBehaviorApplier>();
            var visual = new RealSongComponentVisual
            {
                elementId = id,
                displayName = DisplayNames[index],
                minimumFrequency = Bands[index].x,
                maximumFrequency = Bands[index].y,
                displayColor = Colors[index],
                stemAudioSource = body.AddComponent<AudioSource>(),
                visualTransform = body.transform,
                visualRenderer = body.AddComponent<MeshRenderer>(),
                trailRenderer = Add<TrailRenderer>("Trail." + id, body.transform.position, body.transform),
                glowStickRenderer = Add<LineRenderer>("GlowStick." + id, Vector3.zero, body.transform),
                centerMarkerTransform = Object("CenterMarker." + id, Vector3.zero, stage).transform,
                centerLinkRenderer = Add<LineRenderer>("CenterLink." + id, Vector3.zero, stage),
                worldLabel = Add<TextMesh>("Label." + id, new Vector3(0f, 0.5f, 0f), body.transform),
            };
            // The centre marker is parented to the stage, not the stem body, so it does not move
            // with the stem.
            visual.centerMarkerRenderer = visual.centerMarkerTransform.gameObject.AddComponent<MeshRenderer>();
            // With no canvas, every panel control on the visual, including muteToggle, stays null.
            if (canvas == null)
            {
                return visual;
            }

            // x = (index - 1.5) * 310 gives -465, -155, 155 and 465: 300-wide panels with 10
            // between them.
            RectTransform panel = Panel("StemPanel." + id, canvas, new Vector2(300f, 240f), new Vector2((index - 1.5f) * 310f, 0f));
            visual.muteToggle = Toggle("muteToggle." + id, panel, false);
            visual.motionModeDropdown = Dropdown("motionModeDropdown." + id, panel);
            visual.trajectorySelectionText = Text("trajectorySelectionText." + id, panel);
            visual.localIntensitySlider = Slider("localIntensitySlider." + id, panel, 0f, 4f);
            visual.localIntensityText = Text("localIntensityText." + id, panel);
            visual.motionSpeedSlider = Slider("motionSpeedSlider." + id, panel, 0f, 4f);
            visual.motionSpeedText = Text("motionSpeedText." + id, panel);
            visual.speedEvolutionDropdown = Dropdown("speedEvolutionDropdown." + id, panel);
            visual.correlationDropdown = Dropdown("correlationDropdown." + id, panel);
            visual.centerModeDropdown = Dropdown("centerModeDropdown." + id, panel);
            // Centre offsets range over -4 to 4 on each axis.
            visual.centerXSlider = Slider("centerXSlider." + id, panel, -4f, 4f);
            visual.centerYSlider = Slider("centerYSlider." + id, panel, -4f, 4f);
            visual.centerZSlider = Slider("centerZSlider." + id, panel, -4f, 4f);
            visual.trajectoryPreview = Widget<RealSongTrajectoryPreviewGraphic>("trajectoryPreview." + id, panel, new Vector2(120f, 80f));
            visual.trajectoryPreview.color = Colors[index];
            return visual;
        }

        private static void PanelTools(RectTransform panel, GameObject[] content)
        {
            // The move handle spans the full 1240 width of the stems panel; the scale handle is a
            // 40 by 40 corner grip.
            RuntimeAdjustablePanelHandle move = Widget<RuntimeAdjustablePanelHandle>("moveHandle", panel, new Vector2(1240f, 40f));
            move.targetPanel = panel;
            RuntimeAdjustablePanelHandle scale = Widget<RuntimeAdjustablePanelHandle>("scaleHandle", panel, new Vector2(40f, 40f));
            scale.targetPanel = panel;
            scale.mode = RuntimePanelHandleMode.ScaleFromBottomRight;
            RuntimePanelMinimizeToggle minimize = Button("minimizeButton", panel).gameObject.AddComponent<RuntimePanelMinimizeToggle>();
            minimize.targetPanel = panel;
            minimize.contentObjects = content;
            RuntimePanelFullscreenToggle fullscreen = Button("fullscreenButton", panel).gameObject.AddComponent<RuntimePanelFullscreenToggle>();
            fullscreen.targetPanel = panel;
        }

        private static RealSongCustomTrajectoryEditor Editor(RectTransform canvas)
        {
            RealSongCustomTrajectoryEditor editor = Add<RealSongCustomTrajectoryEditor>("RealSongCustomTrajectoryEditor", Vector3.zero);
            RectTransform root = Panel("editorRoot", canvas, new Vector2(1200f, 700f));
            editor.editorRoot = root.gameObject;
            editor.toolDropdown = Dropdown("toolDropdown", root);
            editor.trajectoryNameInput = Input("trajectoryNameInput", root);
            editor.trajectoryCanvas = Widget<RealSongDrawingCanvas>("trajectoryCanvas", root, new Vector2(400f, 400f));
            editor.heightCanvas = Widget<RealSongDrawingCanvas>("heightCanvas", root, new Vector2(400f, 200f));
            editor.speedCanvas = Widget<RealSongDrawingCanvas>("speedCanvas", root, new Vector2(400f, 200f));
            editor.speedCanvas.speedPlot = true;
            editor.statusText = Text("editorStatusText", root);
            editor.defaultPathButton = Button("defaultPathButton", root);
            editor.clearButton = Button("clearButton", root);
            editor.resetSpeedButton = Button("resetSpeedButton", root);
            editor.closeButton = Button("closeButton", root);
            editor.applyButton = Button("applyButton", root);
            return editor;
        }

        private static RealSongCustomTrajectoryManagerPage Manager(RectTransform canvas, RectTransform playbackPage)
        {
            RealSongCustomTrajectoryManagerPage manager = Add<RealSongCustomTrajectoryManagerPage>("RealSongCustomTrajectoryManagerPage", Vector3.zero);
            RectTransform page = Panel("managerPage", canvas, new Vector2(1920f, 1080f));
            manager.playbackPage = playbackPage.gameObject;
            manager.managerPage = page.gameObject;
            // The open button lives on the playback page so the manager can be reached from
            // playback.
            manager.openButton = Button("openButton", playbackPage);
            manager.backButton = Button("backButton", page);
            manager.newButton = Button("newButton", page);
            manager.duplicateButton = Button("duplicateButton", page);
            manager.editButton = Button("editButton", page);
            manager.deleteButton = Button("deleteButton", page);
            manager.libraryDropdown = Dropdown("libraryDropdown", page);
            manager.nameInput = Input("nameInput", page);
            manager.statusText = Text("managerStatusText", page);
            return manager;
        }

        public static void RulePlayer(SceneOptions options)
        {
            RuleBasedSpatialMusicPlayer player = Add<RuleBasedSpatialMusicPlayer>("RuleBasedSpatialMusicPlayer", Vector3.zero);
            player.playOnStart = false;
            // The first installed song, or null if there is none. In that case analysisJson and
            // every stem clip stay null.
            RealSongCatalogEntry song = SongFolders.Install(options).FirstOrDefault();
            player.analysisJson = song?.analysisJson;
            player.stemBindings = new SpatialMusicStemBinding[4];
            for (int i = 0; i < 4; i++)
            {
                string id = SongFolders.ElementIds[i];
                // Same x layout as the real-song stems: -2.25, -0.75, 0.75 and 2.25.
                GameObject body = Object("Stem." + id, new Vector3((i - 1.5f) * 1.5f, 1f, 3f));
                AudioSource source = body.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = song?.FindStem(id);
                // One binding per element id, in the order of SongFolders.ElementIds.
                player.stemBindings[i] = new SpatialMusicStemBinding { elementId = id, audioSource = source, behaviorApplier = body.AddComponent<SpatialBehaviorApplier>() };
            }

            RectTransform canvas = Canvas();
            Button("playButton", canvas, player.Play);
            Button("pauseButton", canvas, player.Pause);
            Button("resumeButton", canvas, player.Resume);
            Button("stopButton", canvas, player.Stop);
            Button("seekButton", canvas, () => player.Seek(2f));
        }
    }
}
