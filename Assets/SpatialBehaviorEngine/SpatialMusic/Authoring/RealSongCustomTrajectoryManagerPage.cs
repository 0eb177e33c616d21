/*
 * Switches between the playback page and a trajectory library page. The library page lists the
 * controller's stored trajectories in a dropdown and sends new, duplicate, edit and delete
 * requests to the editor or the controller. Initialize stores both collaborators, binds the
 * buttons, fills the dropdown and shows the playback page. The dropdown's selected index is used
 * directly as the library index, so RefreshLibrary builds one label per slot in library order. The
 * name field supplies the name for new and duplicated trajectories.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// A simple page-based manager rather than a nested modal over the already crowded interface.
    /// </summary>
    public sealed class RealSongCustomTrajectoryManagerPage : MonoBehaviour
    {
        public GameObject playbackPage;
        public GameObject managerPage;
        public Button openButton;
        public Button backButton;
        public Button newButton;
        public Button duplicateButton;
        public Button editButton;
        public Button deleteButton;
        public Dropdown libraryDropdown;
        public InputField nameInput;
        public Text statusText;

        private RealSongSpatialMusicDemoController controller;
        private RealSongCustomTrajectoryEditor editor;

        public void Initialize(
            RealSongSpatialMusicDemoController owner,
            RealSongCustomTrajectoryEditor trajectoryEditor)
        {
            controller = owner;
            editor = trajectoryEditor;

            WireButton(openButton, OpenPage);
            WireButton(backButton, ClosePage);
            WireButton(newButton, CreateNew);
            WireButton(duplicateButton, DuplicateSelected);
            WireButton(editButton, EditSelected);
            WireButton(deleteButton, DeleteSelected);

            if (libraryDropdown != null)
            {
                libraryDropdown.onValueChanged.RemoveAllListeners();
                libraryDropdown.onValueChanged.AddListener(SelectLibraryItem);
            }

            // The dropdown is filled before the pages are set, so it is ready whenever the manager
            // page first appears.
            RefreshLibrary();
            if (managerPage != null)
            {
                managerPage.SetActive(false);
            }

            if (playbackPage != null)
            {
                playbackPage.SetActive(true);
            }
        }

        public void OpenPage()
        {
            // Refreshing on every open makes trajectories saved in the editor since the last visit
            // appear in the list.
            RefreshLibrary();
            if (playbackPage != null)
            {
                playbackPage.SetActive(false);
            }

            if (managerPage != null)
            {
                managerPage.SetActive(true);
            }
        }

        public void ClosePage()
        {
            if (managerPage != null)
            {
                managerPage.SetActive(false);
            }

            if (playbackPage != null)
            {
                playbackPage.SetActive(true);
            }
        }

        public void RefreshLibrary()
        {
            if (controller == null || libraryDropdown == null)
            {
                return;
            }

            List<string> labels = new List<string>();
            if (controller.customTrajectoryLibrary != null)
            {
                for (int index = 0; index < controller.customTrajectoryLibrary.Length; index++)
                {
                    RealSongCustomTrajectoryData item = controller.customTrajectoryLibrary[index];
                    // Null or unnamed slots still get a label, which keeps dropdown positions
                    // aligned with library indices. For example, an unnamed slot 2 shows as
                    // "Custom Path 3".
                    labels.Add(item != null && !string.IsNullOrWhiteSpace(item.name)
                        ? item.name
                        : $"Custom Path {index + 1}");
                }
            }

            // A placeholder keeps the dropdown from being empty. Its index 0 matches no slot, so
            // the actions below check GetCustomTrajectoryCount before using the selection.
            if (labels.Count == 0)
            {
                labels.Add("No public paths yet");
            }

            int previous = libraryDropdown.value;
            libraryDropdown.ClearOptions();
            libraryDropdown.AddOptions(labels);
            // The previous selection is clamped into the new range without raising onValueChanged,
            // so SelectLibraryItem does not overwrite the name field. For example, a previous
            // value of 4 with three labels becomes 2.
            libraryDropdown.SetValueWithoutNotify(Mathf.Clamp(previous, 0, labels.Count - 1));
            // Only an empty or blank name field is filled. Text the user typed is kept.
            if (nameInput != null && string.IsNullOrWhiteSpace(nameInput.text))
            {
                nameInput.text = DefaultName();
            }

            SetStatus(controller.GetCustomTrajectoryCount() > 0
                ? $"{controller.GetCustomTrajectoryCount()} public path(s). Each component can select them independently."
                : "No public paths. Create one, then choose it from any component’s Trajectory menu.");
        }

        public void SelectLibraryItem(int index)
        {
            if (controller == null ||
                controller.customTrajectoryLibrary == null ||
                index < 0 ||
                index >= controller.customTrajectoryLibrary.Length)
            {
                return;
            }

            if (nameInput != null)
            {
                // Selecting an entry pre-fills "<name> Copy", ready for a duplicate.
                nameInput.text = (controller.customTrajectoryLibrary[index]?.name ?? $"Custom Path {index + 1}") + " Copy";
            }
        }

        public void CreateNew()
        {
            // Nothing happens when no editor is assigned.
            editor?.BeginNew(RequestedName());
        }

        public void DuplicateSelected()
        {
            // The count check stops the "No public paths yet" placeholder at index 0 from being
            // treated as a real entry.
            if (editor == null || controller.GetCustomTrajectoryCount() == 0)
            {
                SetStatus("Create a public path before duplicating one.");
                return;
            }

            editor.BeginDuplicate(
                libraryDropdown != null ? libraryDropdown.value : 0,
                RequestedName());
        }

        public void EditSelected()
        {
            if (editor == null || controller.GetCustomTrajectoryCount() == 0)
            {
                SetStatus("Create a public path first.");
                return;
            }

            editor.BeginEdit(libraryDropdown != null ? libraryDropdown.value : 0);
        }

        public void DeleteSelected()
        {
            if (controller == null || controller.GetCustomTrajectoryCount() == 0)
            {
                SetStatus("There is no public path to delete.");
                return;
            }

            // Deletes the slot at the dropdown's position. The name field is then reset and the
            // list refreshed so that the labels line up with the shortened library.
            controller.DeleteCustomTrajectory(libraryDropdown != null ? libraryDropdown.value : 0);
            if (nameInput != null)
            {
                nameInput.text = DefaultName();
            }

            RefreshLibrary();
        }

        private string RequestedName()
        {
            // Typed names are trimmed. A blank field falls back to the count-based default.
            return nameInput != null && !string.IsNullOrWhiteSpace(nameInput.text)
                ? nameInput.text.Trim()
                : DefaultName();
        }

        private string DefaultName()
        {
            // Uses the same count-plus-one numbering as the editor's default name.
            return "Custom Path " + (controller != null ? controller.GetCustomTrajectoryCount() + 1 : 1);
        }

        private void SetStatus(string value)
        {
            if (statusText != null)
            {
                statusText.text = value;
            }
        }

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
