/*
 * Drives the trajectory authoring panel. Three drawing canvases hold an X–Z footprint, a height
 * curve over path progress and a speed curve. The panel loads them from a trajectory record and
 * saves them back through the controller. Initialize must run first: it stores the controller,
 * fills the tool dropdown, binds the buttons and hides the panel. BeginNew, BeginDuplicate and
 * BeginEdit each set editingLibraryIndex, push a record into the canvases through LoadData and
 * show the panel. ApplyDrawing reads the canvases back, lifts the footprint into 3D by sampling
 * the height curve, and hands the draft to the controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Public primary-path editor. It deliberately does not display Core Audio,
    /// character, configuration, diagnosis, filter, Doppler, or spatialization controls.
    /// </summary>
    public sealed class RealSongCustomTrajectoryEditor : MonoBehaviour
    {
        public GameObject editorRoot;
        public Dropdown toolDropdown;
        public InputField trajectoryNameInput;
        public RealSongDrawingCanvas trajectoryCanvas;
        public RealSongDrawingCanvas heightCanvas;
        public RealSongDrawingCanvas speedCanvas;
        public Text statusText;
        public Button defaultPathButton;
        public Button clearButton;
        public Button resetSpeedButton;
        public Button closeButton;
        public Button applyButton;

        private RealSongSpatialMusicDemoController controller;
        /// <summary>
        /// Set to -1 for new and duplicated drafts and to the library slot for edits. ApplyDrawing
        /// passes it to SaveCustomTrajectory and keeps whatever index comes back, so later applies
        /// pass that index again.
        /// </summary>
        private int editingLibraryIndex = -1;

        public void Initialize(RealSongSpatialMusicDemoController owner)
        {
            controller = owner;

            if (toolDropdown != null)
            {
                toolDropdown.ClearOptions();
                // The selected option index goes unchanged to every canvas's SetTool, which casts
                // it to its painting tool enum. This list's order therefore has to follow that
                // enum's order.
                toolDropdown.AddOptions(new List<string>
                {
                    "Pen",
                    "Eraser",
                    "Straight Line",
                    "Curved Line",
                    "Circle"
                });
                // Clearing listeners first means a repeated Initialize call does not stack
                // duplicate SetTool handlers.
                toolDropdown.onValueChanged.RemoveAllListeners();
                toolDropdown.onValueChanged.AddListener(SetTool);
            }

            WireButton(defaultPathButton, LoadDefaultPath);
            WireButton(clearButton, ClearTrajectory);
            WireButton(resetSpeedButton, ResetSpeedCurve);
            WireButton(closeButton, CloseEditor);
            WireButton(applyButton, ApplyDrawing);

            if (editorRoot != null)
            {
                // The panel stays hidden until one of the Begin methods calls ShowEditor.
                editorRoot.SetActive(false);
            }
        }

        public void OpenEditor()
        {
            BeginNew(NextDefaultName());
        }

        public void BeginNew(string trajectoryName)
        {
            // A new draft is tied to no library slot, so the first apply passes -1 to the
            // controller.
            editingLibraryIndex = -1;
            RealSongCustomTrajectoryData data = new RealSongCustomTrajectoryData
            {
                name = trajectoryName
            };
            data.EnsureDefaults();

            LoadData(data);
            ShowEditor();
            SetStatus("Creating a public 3D trajectory. Draw its X–Z footprint, height, and speed, then select it independently for any component.");
        }

        public void BeginDuplicate(int libraryIndex, string trajectoryName)
        {
            // When the index has no usable record, this falls back to a blank new trajectory under
            // the requested name.
            if (!TryGetLibraryItem(libraryIndex, out RealSongCustomTrajectoryData source))
            {
                BeginNew(trajectoryName);
                return;
            }

            editingLibraryIndex = -1;
            // Every point array is copied, so the duplicate never shares arrays with the source
            // record. ClonePoints turns null arrays into empty ones.
            RealSongCustomTrajectoryData duplicate = new RealSongCustomTrajectoryData
            {
                name = trajectoryName,
                pathPoints = ClonePoints(source.pathPoints),
                pathPoints3D = ClonePoints(source.pathPoints3D),
                heightCurvePoints = ClonePoints(source.heightCurvePoints),
                speedCurvePoints = ClonePoints(source.speedCurvePoints)
            };
            duplicate.EnsureDefaults();

            LoadData(duplicate);
            ShowEditor();
            SetStatus($"Duplicated “{source.name}” as a new public trajectory.");
        }

        public void BeginEdit(int libraryIndex)
        {
            if (!TryGetLibraryItem(libraryIndex, out RealSongCustomTrajectoryData source))
            {
                SetStatus("Choose a public trajectory to edit.");
                return;
            }

            // Remembering the slot makes ApplyDrawing pass this index back to the controller.
            editingLibraryIndex = libraryIndex;
            // EnsureDefaults runs on the library record itself, not on a copy.
            source.EnsureDefaults();
            LoadData(source);
            ShowEditor();
            SetStatus($"Editing public trajectory “{source.name}”.");
        }

        private void ShowEditor()
        {
            if (editorRoot == null)
            {
                return;
            }

            editorRoot.SetActive(true);
            // Moving the panel to the last sibling makes it draw above the other UI under the same
            // parent.
            editorRoot.transform.SetAsLastSibling();
        }

        public void CloseEditor()
        {
            if (editorRoot != null)
            {
                editorRoot.SetActive(false);
            }
        }

        public void SetTool(int value)
        {
            // All three canvases always share one tool. A missing canvas is simply skipped.
            trajectoryCanvas?.SetTool(value);
            heightCanvas?.SetTool(value);
            speedCanvas?.SetTool(value);
        }

        public void LoadDefaultPath()
        {
            // A fresh record's defaults supply the footprint and the height curve. The speed
            // canvas is left as it is.
            RealSongCustomTrajectoryData data = new RealSongCustomTrajectoryData();
            data.EnsureDefaults();
            trajectoryCanvas?.SetPoints(data.pathPoints);
            heightCanvas?.SetPoints(data.heightCurvePoints);
            SetStatus("Loaded the default X–Z footprint and height curve.");
        }

        public void ClearTrajectory()
        {
            trajectoryCanvas?.ClearDrawing();
            heightCanvas?.ClearDrawing();
            SetStatus("3D trajectory footprint and height cleared.");
        }

        public void ResetSpeedCurve()
        {
            // Two points at y 0.4 spanning x 0 to 1 form a flat line. The status message describes
            // this as constant 1×.
            speedCanvas?.SetPoints(new Vector2[]
            {
                new Vector2(0f, 0.4f),
                new Vector2(1f, 0.4f)
            });
            SetStatus("Speed curve reset to constant 1×.");
        }

        public void ApplyDrawing()
        {
            // Returns without any status message when the controller or any canvas is unassigned.
            if (controller == null ||
                trajectoryCanvas == null ||
                heightCanvas == null ||
                speedCanvas == null)
            {
                return;
            }

            // GetPoints first commits any gesture in progress, then merges all strokes into one
            // list. The speed canvas also sorts its points by x.
            Vector2[] pathPoints = trajectoryCanvas.GetPoints();
            Vector2[] heightCurvePoints = heightCanvas.GetPoints();
            Vector2[] speedPoints = speedCanvas.GetPoints();

            // Each plot needs at least two points. Below that, nothing is saved and the drawings
            // stay on the canvases.
            if (pathPoints.Length < 2 || heightCurvePoints.Length < 2 || speedPoints.Length < 2)
            {
                SetStatus("Draw at least two points in the X–Z, height, and speed plots.");
                return;
            }

            // The 3D path has exactly one vertex per footprint point.
            Vector3[] path3D = BuildThreeDimensionalPath(pathPoints, heightCurvePoints);
            // NextDefaultName is used only when no name field is assigned. The field's text is
            // taken as it is.
            string trajectoryName = trajectoryNameInput != null
                ? trajectoryNameInput.text
                : NextDefaultName();

            // The arrays come fresh from ToArray in GetPoints, so the draft does not alias the
            // canvases' internal lists.
            RealSongCustomTrajectoryData draft = new RealSongCustomTrajectoryData
            {
                name = trajectoryName,
                pathPoints = pathPoints,
                pathPoints3D = path3D,
                heightCurvePoints = heightCurvePoints,
                speedCurvePoints = speedPoints
            };

            editingLibraryIndex = controller.SaveCustomTrajectory(
                trajectoryName,
                draft,
                editingLibraryIndex);
            SetStatus($"Saved 3D public trajectory “{draft.name}”. Choose it from any component’s Trajectory menu.");
        }

        private void LoadData(RealSongCustomTrajectoryData data)
        {
            // EnsureDefaults runs before any array is read, so the canvases get the defaults in
            // place of missing data.
            data.EnsureDefaults();
            if (trajectoryNameInput != null)
            {
                trajectoryNameInput.text = data.name;
            }

            // Each canvas rebuilds its own list from these points and clamps them into 0..1.
            // Out-of-range stored points therefore show up on the plot edges.
            trajectoryCanvas?.SetPoints(ClonePoints(data.pathPoints));
            heightCanvas?.SetPoints(ClonePoints(data.heightCurvePoints));
            speedCanvas?.SetPoints(ClonePoints(data.speedCurvePoints));
        }

        private bool TryGetLibraryItem(int index, out RealSongCustomTrajectoryData data)
        {
            data = null;
            if (controller == null ||
                controller.customTrajectoryLibrary == null ||
                index < 0 ||
                index >= controller.customTrajectoryLibrary.Length)
            {
                return false;
            }

            // A null library slot counts as missing.
            data = controller.customTrajectoryLibrary[index];
            return data != null;
        }

        private string NextDefaultName()
        {
            // The number is the current count plus one. With three stored trajectories this yields
            // "Custom Path 4".
            int next = controller != null ? controller.GetCustomTrajectoryCount() + 1 : 1;
            return "Custom Path " + next;
        }

        /// <summary>
        /// Returns an empty array for null, so callers never receive null.
        /// </summary>
        private static Vector2[] ClonePoints(Vector2[] source)
        {
            if (source == null)
            {
                return Array.Empty<Vector2>();
            }

            Vector2[] clone = new Vector2[source.Length];
            Array.Copy(source, clone, source.Length);
            return clone;
        }

        private static Vector3[] ClonePoints(Vector3[] source)
        {
            if (source == null)
            {
                return Array.Empty<Vector3>();
            }

            Vector3[] clone = new Vector3[source.Length];
            Array.Copy(source, clone, source.Length);
            return clone;
        }

        /// <summary>
        /// Point i of n footprint points gets progress i/(n-1), and its height is sampled from the
        /// height curve at that progress. For example, five points sample at 0, 0.25, 0.5, 0.75 and
        /// 1. The footprint's 2D y becomes world z and the sampled height becomes y.
        /// </summary>
        private static Vector3[] BuildThreeDimensionalPath(
            Vector2[] horizontalPath,
            Vector2[] heightCurve)
        {
            Vector3[] result = new Vector3[horizontalPath.Length];
            // Mathf.Max keeps the divisor at least 1. A one-point path then samples at 0 instead
            // of dividing by zero.
            int denominator = Mathf.Max(1, horizontalPath.Length - 1);

            for (int index = 0; index < horizontalPath.Length; index++)
            {
                Vector2 horizontal = horizontalPath[index];
                float fraction = (float)index / denominator;
                float height = RealSongCustomTrajectorySampler.SampleCurve01(
                    heightCurve,
                    fraction,
                    0.5f);
                result[index] = new Vector3(horizontal.x, height, horizontal.y);
            }

            return result;
        }

        private void SetStatus(string value)
        {
            if (statusText != null)
            {
                statusText.text = value;
            }
        }

        /// <summary>
        /// Null buttons are skipped. Existing click listeners are removed, so re-wiring replaces
        /// the action and does not add a second one.
        /// </summary>
        private static void WireButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }
    }
}
