/*
 * Exercises the real-song authoring scene. It covers the painting tools on the trajectory and
 * speed canvases, turning a drawn path into a stem motion, and the path library. It also covers
 * performance recording, the stage camera, motion previews, panel layout and the import button.
 * Each test starts the scene on a generated song folder, drives it with text commands through Run,
 * and checks widgets, the shared Controller and scene objects. The toolDropdown indices follow the
 * shapes they produce: 1 erases, 2 draws a straight line, 3 a curve and 4 an ellipse.
 */
using System.IO;
using System.Linq;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using SpatialMusicPlayer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static SpatialMusic.Tests.RealSongTests;

namespace SpatialMusic.Tests
{
    public class AuthoringTests
    {
        [Fact]
        public void EachPaintingToolDrawsItsShapeAndTheEraserSplitsAStroke()
        {
            Player player = Start("real-song", SongFolder());
            // newButton starts a fresh path and clearButton empties the canvas, so the counts
            // below start from zero.
            Run(player, "click openButton", "click newButton", "click clearButton");
            var canvas = Component<RealSongDrawingCanvas>("trajectoryCanvas");
            Assert.Equal(0, canvas.PointCount);

            Run(player, "drag trajectoryCanvas 0.1 0.5 0.9 0.5");
            Assert.Equal(1, canvas.StrokeCount);
            // The stroke is built as mesh geometry; more than 20 vertices shows it was drawn, not
            // only stored.
            Assert.True(canvas.Mesh.currentVertCount > 20);
            Run(player, "set toolDropdown 1", "drag trajectoryCanvas 0.5 0.5 0.5 0.52");
            Assert.Equal(2, canvas.StrokeCount);
            // Tool 1 erases across the middle of the line. The stroke splits in two, and no point
            // remains within 0.075 of x = 0.5.
            Assert.All(canvas.GetPoints(), p => Assert.True(Mathf.Abs(p.x - 0.5f) >= 0.075f));

            Run(player, "click clearButton", "set toolDropdown 2", "drag trajectoryCanvas 0.1 0.1 0.9 0.9");
            // The line tool keeps only the two drag endpoints, compared as formatted text.
            Assert.Equal(new[] { new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.9f) }.Select(v => v.ToString()), canvas.GetPoints().Select(v => v.ToString()));
            Run(player, "click clearButton", "set toolDropdown 3", "drag trajectoryCanvas 0.1 0.5 0.9 0.5");
            Vector2[] curve = canvas.GetPoints();
            // The curve tool gives 48 points, with the middle bowed above the straight drag line
            // at y 0.5.
            Assert.Equal(48, curve.Length);
            Assert.True(curve[24].y > 0.6f);
            Run(player, "click clearButton", "set toolDropdown 4", "drag trajectoryCanvas 0.5 0.5 0.7 0.8");
            Vector2[] circle = canvas.GetPoints();
            // Dragging from the centre (0.5, 0.5) to (0.7, 0.8) gives radii of 0.2 in x and 0.3 in
            // y. The right edge is therefore 0.7 and the bottom 0.2, and 48 or 49 points are
            // accepted.
            Assert.InRange(circle.Length, 48, 49);
            Assert.Equal(0.7f, circle.Max(p => p.x), 2);
            Assert.Equal(0.2f, circle.Min(p => p.y), 2);

            var speed = Component<RealSongDrawingCanvas>("speedCanvas");
            Run(player, "set toolDropdown 2", "drag speedCanvas 0.9 0.2 0.1 0.8");
            Vector2[] speedPoints = speed.GetPoints();
            // The speed canvas keeps its points sorted by x even when the line is dragged right to
            // left.
            Assert.True(speedPoints.Zip(speedPoints.Skip(1), (a, b) => a.x <= b.x).All(ordered => ordered));
        }

        [Fact]
        public void AppliedPathJoinsEveryStemMenuAndMovesTheStemThatTakesIt()
        {
            Player player = Start("real-song", SongFolder());
            Run(player, "click openButton", "click newButton", "click clearButton", "click applyButton");
            // Applying with fewer than two points is refused, and nothing is added to the library.
            Assert.Contains("Draw at least two points", Show(player, "editorStatusText"));
            Assert.Equal(0, Controller.GetCustomTrajectoryCount());

            Run(player, "drag trajectoryCanvas 0.1 0.2 0.9 0.8", "drag heightCanvas 0 0.2 1 0.9", "set trajectoryNameInput Swoop", "click applyButton");
            // With a height curve the path is saved as 3D, and its name is appended as the last
            // option of every stem's motion menu.
            Assert.Contains("Saved 3D public trajectory “Swoop”", Show(player, "editorStatusText"));
            foreach (string id in SongFolders.ElementIds)
            {
                Dropdown menu = Component<Dropdown>("motionModeDropdown." + id);
                Assert.Equal("Swoop", menu.options.Last().text);
            }

            // Index 14 is the first custom path: the menus hold 14 built-in entries before the
            // paths, as the 15-entry bass menu later confirms.
            Run(player, "click closeButton", "click backButton", "set motionModeDropdown.drums 14", "click playPauseButton", "wait 1");
            RealSongComponentVisual drums = Controller.componentVisuals[1];
            // Choosing a path sets Custom motion together with the CustomVT speed evolution.
            Assert.Equal(RealSongComponentMotionMode.Custom, drums.motionMode);
            Assert.Equal(RealSongSpeedEvolutionMode.CustomVT, drums.speedEvolution);
            Assert.Equal("Swoop", drums.customTrajectory.name);
            Vector3 before = Position("Stem.drums");
            Run(player, "wait 1");
            // After another second the stem has moved and sits away from its resolved centre, so
            // the path offsets the stem rather than pinning it to the centre.
            Assert.True((Position("Stem.drums") - before).magnitude > 0.05f);
            Assert.True((Position("Stem.drums") - drums.resolvedCenterWorldPosition).magnitude > 0.05f);
        }

        [Fact]
        public void LibraryCreatesDuplicatesEditsAndDeletesPaths()
        {
            Player player = Start("real-song", SongFolder());
            Run(player, "click openButton", "click duplicateButton");
            // Duplicating needs an existing path.
            Assert.Contains("Create a public path before duplicating", Show(player, "managerStatusText"));
            // nameInput names the path created by New. Duplicate then copies it under the new
            // name, and the extra drag gives the copy more points.
            Run(player, "set nameInput Loop", "click newButton", "click applyButton");
            Run(player, "set nameInput Loop Two", "click duplicateButton", "drag trajectoryCanvas 0.2 0.2 0.3 0.3", "click applyButton");
            Assert.Equal(new[] { "Loop", "Loop Two" }, Controller.customTrajectoryLibrary.Select(t => t.name));
            Assert.Contains("2 public path(s)", Show(player, "managerStatusText"));
            Assert.True(Controller.customTrajectoryLibrary[1].pathPoints.Length > Controller.customTrajectoryLibrary[0].pathPoints.Length);

            Run(player, "set libraryDropdown 1");
            // Selecting Loop Two suggests "Loop Two Copy" as the name for the next duplicate.
            Assert.Equal("Loop Two Copy", Component<InputField>("nameInput").text);
            Run(player, "click editButton", "set trajectoryNameInput Loop Two", "click clearButton", "drag trajectoryCanvas 0.1 0.1 0.2 0.9", "drag heightCanvas 0 0 1 1", "click applyButton");
            // Editing under the same name replaces the entry, so the count stays at 2.
            Assert.Equal(2, Controller.GetCustomTrajectoryCount());

            // Bass takes Loop Two (index 15) and drums take Loop (14) before Loop Two is deleted.
            Run(player, "click backButton", "set motionModeDropdown.bass 15", "set motionModeDropdown.drums 14", "click openButton", "set libraryDropdown 1", "click deleteButton");
            Assert.Equal(new[] { "Loop" }, Controller.customTrajectoryLibrary.Select(t => t.name));
            // After the deletion the bass stem falls back to Still, while the drums stay on the
            // remaining path and the bass menu shrinks to 15 entries.
            Assert.Equal(RealSongComponentMotionMode.Still, Controller.componentVisuals[2].motionMode);
            Assert.Equal(RealSongComponentMotionMode.Custom, Controller.componentVisuals[1].motionMode);
            Assert.Equal(15, Component<Dropdown>("motionModeDropdown.bass").options.Count);
        }

        [Fact]
        public void RecordingWhilePlayingSavesTheSongFramesAndLibrary()
        {
            string song = SongFolder();
            Player player = Start("real-song", song);
            Run(player, "click openButton", "click newButton", "set trajectoryNameInput Arc", "click applyButton", "click closeButton", "click backButton");
            // Save without a recording in progress leaves the status empty.
            Run(player, "click saveButton");
            Assert.Equal(string.Empty, Component<Text>("recorderStatusText").text);
            Run(player, "click playPauseButton", "click recordButton", "wait 2", "click saveButton");
            var recorder = Object.FindAnyObjectByType<SpatialSongPerformanceRecorder>();
            // Saving stops the recording and writes under
            // persistentDataPath/SpatialMusicRecordings.
            Assert.False(recorder.IsRecording);
            Assert.StartsWith(Path.Combine(Application.persistentDataPath, "SpatialMusicRecordings"), recorder.LastSavedPath);
            Assert.Contains(recorder.LastSavedPath, Show(player, "recorderStatusText"));

            var saved = JsonUtility.FromJson<SpatialSongPerformanceRecording>(File.ReadAllText(recorder.LastSavedPath));
            Assert.Equal("test-song", saved.songId);
            Assert.Equal("Arc", Assert.Single(saved.customTrajectories).name);
            // Frames interleave the stems: the first four hold one element id each, in ElementIds
            // order.
            Assert.Equal(SongFolders.ElementIds, saved.frames.Take(4).Select(f => f.componentId));
            // Two seconds of recording give at least 30 frames per stem, and the last frame lies
            // past 1.5 s of song time.
            Assert.True(saved.frames.Count >= 4 * 30);
            Assert.True(saved.frames.Last().songTime > 1.5f);
        }

        [Fact]
        public void StageCameraOrbitsPansZoomsAndResets()
        {
            Player player = Start("real-song", SongFolder());
            Transform camera = SpatialMusicPlayer.Player.Find("Main Camera").transform;
            Transform pivot = SpatialMusicPlayer.Player.Find("ViewPivot").transform;
            Vector3 home = camera.position;
            float distance = (camera.position - pivot.position).magnitude;

            // A left drag orbits: the camera moves but keeps its distance to the pivot.
            Run(player, "mouse left 200 0");
            Assert.NotEqual(home, camera.position);
            Assert.Equal(distance, (camera.position - pivot.position).magnitude, 3);
            Run(player, "scroll 240");
            // Scrolling zooms exponentially; 240 units give the factor exp(-2 × 0.16) ≈ 0.726 of
            // the distance.
            Assert.Equal(distance * Mathf.Exp(-2f * 0.16f), (camera.position - pivot.position).magnitude, 3);
            Vector3 pivotBefore = pivot.position;
            // A right drag pans by moving the pivot.
            Run(player, "mouse right 50 0");
            Assert.NotEqual(pivotBefore, pivot.position);
            Vector3 moved = camera.position;
            // Moving the mouse with no button pressed leaves the camera where it is.
            Run(player, "mouse none 300 300");
            Assert.Equal(moved, camera.position);

            Run(player, "click resetButton");
            EngineCoreTests.Near(home, camera.position);
            // Reset returns the camera to its start and the pivot to (0, 1, 2).
            EngineCoreTests.Near(new Vector3(0f, 1f, 2f), pivot.position);
            Assert.Contains("Drag: orbit", Show(player, "orbitHelpText"));
        }

        [Fact]
        public void PreviewsFollowTheModeAndTheIntensity()
        {
            Player player = Start("real-song", SongFolder());
            var preview = Component<RealSongTrajectoryPreviewGraphic>("trajectoryPreview.other-instruments");
            // The other-instruments stem starts on HarmonicAxis. Its preview follows the motion
            // menu and the intensity slider.
            Assert.Equal(RealSongComponentMotionMode.HarmonicAxis, preview.MotionMode);
            Run(player, "set motionModeDropdown.other-instruments " + (int)RealSongComponentMotionMode.TrefoilKnot3D);
            Assert.Equal(RealSongComponentMotionMode.TrefoilKnot3D, preview.MotionMode);
            Run(player, "set localIntensitySlider.other-instruments 0");
            Assert.Equal(0f, preview.LocalIntensity);
        }

        [Fact]
        public void PanelsMoveScaleRestoreMinimizeAndGoFullScreen()
        {
            Player player = Start("real-song", SongFolder());
            var panel = (RectTransform)SpatialMusicPlayer.Player.Find("stemsPanel").transform;
            Vector2 home = panel.anchoredPosition;
            Run(player, "drag moveHandle 0.5 0.5 0.6 0.5");
            // A drag of 0.1 across moves the panel by 124 units on x.
            Assert.Equal(home.x + 124f, panel.anchoredPosition.x, 1);
            Run(player, "drag scaleHandle 0.5 0.5 4 -4");
            Assert.True(panel.localScale.x > 1.2f);
            // One click on the move handle keeps the moved panel in place; a second click in a row
            // restores its home position and a scale of 1.
            Run(player, "click moveHandle");
            Assert.NotEqual(home, panel.anchoredPosition);
            Run(player, "click moveHandle");
            Assert.Equal(home, panel.anchoredPosition);
            Assert.Equal(1f, panel.localScale.x);

            Run(player, "click minimizeButton");
            Assert.False(SpatialMusicPlayer.Player.Find("StemPanel.drums").activeSelf);
            // Minimizing hides the stem rows and shrinks the panel to a height of 62.
            Assert.Equal(62f, panel.sizeDelta.y);
            Assert.Contains("RESTORE", Show(player, "minimizeButton"));
            Run(player, "click minimizeButton");
            Assert.True(SpatialMusicPlayer.Player.Find("StemPanel.drums").activeSelf);

            Run(player, "click fullscreenButton");
            // Full screen gives a 1872 × 1032 rect, and restoring returns to 1240 × 560.
            Assert.Equal((1872f, 1032f), (panel.rect.width, panel.rect.height));
            Assert.Contains("RESTORE VIEW", Show(player, "fullscreenButton"));
            Run(player, "click fullscreenButton");
            Assert.Equal((1240f, 560f), (panel.rect.width, panel.rect.height));
        }

        [Fact]
        public void ImportButtonWithoutAHandlerSaysImportIsNotConfigured()
        {
            Player player = Start("real-song", SongFolder());
            // Without an import handler the button only reports that import is not configured.
            Run(player, "click importButton");
            Assert.Contains("Song import is not configured", Show(player, "importStatusText"));
        }
    }
}
