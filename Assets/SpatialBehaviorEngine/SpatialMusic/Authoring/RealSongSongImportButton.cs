/*
 * Routes the import button's clicks to a handler. A per-instance runtime handler is tried first,
 * then the static ImportRequested, and otherwise a "not configured" status is shown. Start wires
 * the button and sets IsReady only when a button is assigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Small coordination component that ties the top-bar import button to the
    /// configured song import handler.
    /// </summary>
    public sealed class RealSongSongImportButton : MonoBehaviour
    {
        /// <summary>
        /// Static, so one handler is shared by every instance and stays assigned independently of
        /// any scene object.
        /// </summary>
        public static Action ImportRequested;

        public Button importButton;
        public Text statusText;

        private Action runtimeImportRequested;

        public bool IsReady { get; private set; }

        private void Start()
        {
            if (importButton == null)
            {
                return;
            }

            importButton.onClick.RemoveAllListeners();
            importButton.onClick.AddListener(RequestImport);
            IsReady = true;
        }

        public void RequestImport()
        {
            // A runtime handler takes priority and skips the "Opening" status message.
            if (runtimeImportRequested != null)
            {
                runtimeImportRequested();
                return;
            }

            if (ImportRequested == null)
            {
                SetStatus("Song import is not configured for this application.");
                return;
            }

            SetStatus("Opening song importer…");
            ImportRequested();
        }

        public void SetRuntimeHandler(Action handler)
        {
            runtimeImportRequested = handler;
        }

        public void SetStatus(string value)
        {
            if (statusText != null)
            {
                statusText.text = value;
            }
        }
    }
}
