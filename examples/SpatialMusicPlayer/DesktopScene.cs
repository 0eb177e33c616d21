/*
 * Builds the desktop app's scene on top of the real-song scene. It writes the separation worker's
 * settings file, builds the base scene, and then adds three objects through Add: localization, the
 * authoring shell and the beginner experience. It wires the UI widgets those components reference
 * under the base scene's canvas, which it finds by name, and each component field is set right
 * after its widget is made. The shell and the beginner experience hold references to each other
 * and to the runtime controller returned by the base build. The blocking overlay is created early
 * but is moved to the last sibling once the beginner pages exist, so it draws above them.
 */
using System;
using System.IO;
using SpatialBehaviorEngine.Apps.SpatialMusicDesktop;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using UnityEngine;
using UnityEngine.UI;
using static SpatialMusicPlayer.SceneKit;

namespace SpatialMusicPlayer
{
    /// <summary>
    /// The desktop app scene of Assets/SpatialBehaviorEngine/Apps/SpatialMusicDesktop: the real-song scene with no installed song, plus the localization, the
    /// authoring shell and the beginner pages. A widget whose field name is already taken in the scene carries its
    /// owner's prefix ("shell." or "beginner.").
    /// </summary>
    public static class DesktopScene
    {
        /// <summary>
        /// Options pass through to RealSongScenes.Build unchanged; this method reads none of them
        /// itself.
        /// </summary>
        public static void Build(SceneOptions options)
        {
            // The worker settings file is written before anything else is built, and it replaces
            // the file left by any earlier build.
            WriteWorkerSettings();
            // The returned controller is handed to both the shell and the beginner experience as
            // their spatialMusicController.
            RealSongSpatialMusicDemoController runtime = RealSongScenes.Build(options, false);
            // The canvas is looked up by name, and the cast throws InvalidCastException if its
            // transform is not a RectTransform. Every panel made later in this file is parented to
            // it.
            RectTransform canvas = (RectTransform)Player.Find("Canvas").transform;
            // playbackPage is not parented anew; it is only passed to Beginner, where it becomes
            // the single advanced primary panel.
            GameObject playbackPage = Player.Find("playbackPage");

            var localization = Add<SpatialMusicDesktopLocalization>("SpatialMusicDesktopLocalization", Vector3.zero);
            localization.rootCanvas = canvas.GetComponent<Canvas>();
            // The menu button's label starts as English. GetComponentInChildren returns the first
            // Text on the button or below it, which is stored as the label text.
            localization.languageMenuButton = Button("languageMenuButton", canvas, "English");
            localization.languageMenuButtonText = localization.languageMenuButton.GetComponentInChildren<Text>();
            // The 200 by 200 panel receives the four language buttons before it is deactivated.
            // Deactivating it hides them with it, while the component's fields keep their
            // references.
            localization.languageMenuPanel = Panel("languageMenuPanel", canvas, new Vector2(200f, 200f)).gameObject;
            localization.englishButton = Button("englishButton", localization.languageMenuPanel.transform, "English");
            // Each language button is labelled in its own language and script, not in the one
            // currently shown.
            localization.chineseButton = Button("chineseButton", localization.languageMenuPanel.transform, "简体中文");
            localization.germanButton = Button("germanButton", localization.languageMenuPanel.transform, "Deutsch");
            localization.japaneseButton = Button("japaneseButton", localization.languageMenuPanel.transform, "日本語");
            localization.languageMenuPanel.SetActive(false);

            var shell = Add<SpatialMusicDesktopAuthoringController>("SpatialMusicDesktopAuthoringController", Vector3.zero);
            shell.spatialMusicController = runtime;
            // The top bar spans 1920 by 80 and holds the shell's preset, intensity, toggle and
            // action controls, plus its status text.
            RectTransform topBar = Panel("topBar", canvas, new Vector2(1920f, 80f));
            shell.presetDropdown = Dropdown("presetDropdown", topBar);
            shell.globalIntensitySlider = Slider("globalIntensitySlider", topBar);
            shell.globalIntensityValueText = Text("globalIntensityValueText", topBar);
            shell.conservativeModeToggle = Toggle("conservativeModeToggle", topBar);
            shell.lockMainMelodyToggle = Toggle("lockMainMelodyToggle", topBar);
            shell.playButton = Button("playButton", topBar, "PLAY");
            shell.resetButton = Button("shell.resetButton", topBar, "Reset");
            shell.exportBehaviorJsonButton = Button("exportBehaviorJsonButton", topBar, "EXPORT BEHAVIOR JSON");
            // The import button is not created here: it is whatever RealSongSongImportButton the
            // base build left in the scene, found by type. With none, FindAnyObjectByType gives
            // null; with several, it gives any one of them.
            shell.songImportButton = UnityEngine.Object.FindAnyObjectByType<RealSongSongImportButton>();
            shell.statusText = Text("statusText", topBar);

            // The import queue is a panel holding a hidden scroll view whose content receives
            // rows, an empty-state text and an inactive row template.
            shell.importQueuePanel = Panel("importQueuePanel", canvas, new Vector2(420f, 120f));
            shell.importQueueScrollView = Panel("importQueueScrollView", shell.importQueuePanel, new Vector2(420f, 240f)).gameObject;
            shell.importQueueContent = Panel("importQueueContent", shell.importQueueScrollView.transform, new Vector2(420f, 240f));
            // The scroll view starts hidden, so at start the panel shows only its "No songs are
            // being processed." text.
            shell.importQueueScrollView.SetActive(false);
            shell.importQueueEmptyText = Text("importQueueEmptyText", shell.importQueuePanel, "No songs are being processed.");
            // The row template is a plain panel with a SpatialMusicImportQueueRowView added. Its
            // three child widgets are assigned to the view's fields before the row is deactivated,
            // and deactivation leaves those references intact.
            RectTransform row = Panel("importQueueRowTemplate", shell.importQueuePanel, new Vector2(400f, 60f));
            shell.importQueueRowTemplate = row.gameObject.AddComponent<SpatialMusicImportQueueRowView>();
            shell.importQueueRowTemplate.songNameText = Text("rowSongNameText", row);
            shell.importQueueRowTemplate.progressSlider = Slider("rowProgressSlider", row);
            shell.importQueueRowTemplate.statusText = Text("rowStatusText", row);
            row.gameObject.SetActive(false);

            // This 1920 by 1080 panel carries a CanvasGroup, and that group, not the GameObject,
            // is what the shell keeps. The warm-up slider and status text sit inside it, and the
            // whole overlay starts inactive.
            RectTransform overlay = Panel("firstSongBlockingOverlay", canvas, new Vector2(1920f, 1080f));
            shell.firstSongBlockingOverlay = overlay.gameObject.AddComponent<CanvasGroup>();
            shell.firstSongWarmupProgress = Slider("firstSongWarmupProgress", overlay);
            shell.firstSongWarmupStatusText = Text("firstSongWarmupStatusText", overlay);
            overlay.gameObject.SetActive(false);

            // Beginner adds more panels to the canvas after the overlay. Its result is stored on
            // the shell while it stores the shell in turn, so the two are linked both ways.
            shell.beginnerExperience = Beginner(canvas, shell, runtime, localization, playbackPage);
            // Moving the overlay to the canvas' last child makes Unity's UI draw it over the
            // discovery page, workspace and bars that Beginner added. Without this step, those
            // later siblings would cover it.
            overlay.SetAsLastSibling();
        }

        /// <summary>
        /// Creates the beginner experience component and its pages: a discovery page of idea cards
        /// with a preview, a listening workspace, and an advanced return bar with two small panels
        /// beside it. It returns the component so the shell can keep it.
        /// </summary>
        private static SpatialMusicDesktopBeginnerExperience Beginner(RectTransform canvas, SpatialMusicDesktopAuthoringController shell, RealSongSpatialMusicDemoController runtime, SpatialMusicDesktopLocalization localization, GameObject playbackPage)
        {
            var beginner = Add<SpatialMusicDesktopBeginnerExperience>("SpatialMusicDesktopBeginnerExperience", Vector3.zero);
            beginner.desktopShell = shell;
            beginner.spatialMusicController = runtime;
            beginner.localization = localization;

            // The discovery page and the listening workspace are both 1600 by 900 on the same
            // canvas, and neither is hidden here.
            RectTransform discovery = Panel("discoveryPage", canvas, new Vector2(1600f, 900f));
            beginner.discoveryPage = discovery.gameObject;
            // Each card label puts a two-line title, a blank line and a one-line tagline inside
            // the button, for example "SINGER IN THE", "SPOTLIGHT", "" and "Clear vocals · gentle
            // band".
            beginner.singerRecipeButton = Button("singerRecipeButton", discovery, "SINGER IN THE\nSPOTLIGHT\n\nClear vocals · gentle band");
            beginner.glowStickRecipeButton = Button("glowStickRecipeButton", discovery, "GLOW STICK\nCONCERT\n\nSynchronized · beat aware");
            beginner.dreamyRecipeButton = Button("dreamyRecipeButton", discovery, "DREAMY\nORBIT\n\nSpacious · smooth motion");
            beginner.surpriseRecipeButton = Button("surpriseRecipeButton", discovery, "SURPRISE\nME\n\nChoose an idea for me");
            beginner.startCreatingButton = Button("startCreatingButton", discovery, "LISTEN AND SHAPE THIS IDEA");
            beginner.discoveryImportButton = Button("discoveryImportButton", discovery, "CHOOSE OR ADD SONGS");
            beginner.selectedRecipeText = Text("selectedRecipeText", discovery);
            beginner.selectedRecipeDescriptionText = Text("selectedRecipeDescriptionText", discovery);
            beginner.recipePreviewTitleText = Text("recipePreviewTitleText", discovery);
            beginner.recipePreviewDescriptionText = Text("recipePreviewDescriptionText", discovery);
            beginner.recipePreviewBehaviorText = Text("recipePreviewBehaviorText", discovery);
            // Widget<T> makes a 240 by 160 element carrying the trajectory preview graphic, the
            // only widget on this page not made by Button, Text, Slider or Dropdown.
            beginner.recipePreviewGraphic = Widget<RealSongTrajectoryPreviewGraphic>("recipePreviewGraphic", discovery, new Vector2(240f, 160f));

            RectTransform workspace = Panel("listeningWorkspace", canvas, new Vector2(1600f, 900f));
            beginner.listeningWorkspace = workspace.gameObject;
            beginner.songDropdown = Dropdown("beginner.songDropdown", workspace);
            beginner.workspaceImportButton = Button("workspaceImportButton", workspace, "ADD SONGS");
            beginner.playButton = Button("beginner.playButton", workspace, "PLAY");
            // As with the language button, the label Text is the first Text found on the play
            // button or below it, and it is stored apart from the button.
            beginner.playButtonText = beginner.playButton.GetComponentInChildren<Text>();
            beginner.originalPreviewButton = Button("originalPreviewButton", workspace, "ORIGINAL");
            beginner.spatialPreviewButton = Button("spatialPreviewButton", workspace, "SPATIAL");
            beginner.previewModeText = Text("previewModeText", workspace);
            beginner.backToIdeasButton = Button("backToIdeasButton", workspace, "CHOOSE ANOTHER IDEA");
            beginner.advancedButton = Button("advancedButton", workspace, "ADVANCED");
            beginner.bringSingerCloserButton = Button("bringSingerCloserButton", workspace, "BRING THE SINGER CLOSER");
            beginner.chorusBloomButton = Button("chorusBloomButton", workspace, "MAKE THE CHORUS BLOOM");
            beginner.drumsDanceButton = Button("drumsDanceButton", workspace, "LET THE DRUMS DANCE");
            beginner.workspaceSurpriseButton = Button("workspaceSurpriseButton", workspace, "SURPRISE ME");
            beginner.startRecordingButton = Button("startRecordingButton", workspace, "RECORD CHANGES");
            beginner.saveRecordingButton = Button("saveRecordingButton", workspace, "SAVE SONG");
            beginner.playbackProgressSlider = Slider("playbackProgressSlider", workspace);
            beginner.playbackTimeText = Text("playbackTimeText", workspace);
            // There are four sliders, and each value text is created after them in the same order:
            // voice distance, movement, energy, comfort.
            beginner.voiceDistanceSlider = Slider("voiceDistanceSlider", workspace);
            beginner.movementSlider = Slider("movementSlider", workspace);
            beginner.energySlider = Slider("energySlider", workspace);
            beginner.comfortSlider = Slider("comfortSlider", workspace);
            beginner.voiceDistanceValueText = Text("voiceDistanceValueText", workspace);
            beginner.movementValueText = Text("movementValueText", workspace);
            beginner.energyValueText = Text("energyValueText", workspace);
            beginner.comfortValueText = Text("comfortValueText", workspace);
            beginner.workspaceRecipeText = Text("workspaceRecipeText", workspace);
            beginner.workspaceSongText = Text("workspaceSongText", workspace);
            beginner.workspaceStatusText = Text("workspaceStatusText", workspace);

            // The return bar spans the full 1920 width at 60 high and holds a single button.
            RectTransform returnBar = Panel("advancedReturnBar", canvas, new Vector2(1920f, 60f));
            beginner.advancedReturnBar = returnBar.gameObject;
            beginner.returnToSimpleButton = Button("returnToSimpleButton", returnBar, "BACK TO SIMPLE");
            // stageInteractionControls and currentPeriodBanner are empty panels; only their
            // GameObjects are stored.
            beginner.stageInteractionControls = Panel("stageInteractionControls", canvas, new Vector2(300f, 60f)).gameObject;
            beginner.currentPeriodBanner = Panel("currentPeriodBanner", canvas, new Vector2(600f, 60f)).gameObject;
            // Both arrays hold one object each taken from the base scene rather than built here:
            // playbackPage, and the object named componentStatusText.
            beginner.advancedPrimaryPanels = new[] { playbackPage };
            beginner.technicalOverlayPanels = new[] { Player.Find("componentStatusText") };
            return beginner;
        }

        /// <summary>The setting that names the worker's command: here, the built stand-in beside the player.</summary>
        private static void WriteWorkerSettings()
        {
            // The worker's file name is chosen by platform, SeparationWorker.exe on Windows and
            // SeparationWorker elsewhere, in the directory the player runs from.
            string worker = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SeparationWorker.exe" : "SeparationWorker");
            // Backslashes are doubled so the JSON string stays valid, turning
            // C:\app\SeparationWorker.exe into C:\\app\\SeparationWorker.exe. The file goes into
            // streamingAssetsPath under the processor's settings name, replacing any earlier one,
            // and "arguments" is an empty string. File.WriteAllText throws if that folder does not
            // exist.
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, SpatialMusicDesktopProcessor.SettingsFileName), "{ \"command\": \"" + worker.Replace("\\", "\\\\") + "\", \"arguments\": \"\" }");
        }
    }
}
