using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using RemoteConnections.Resources;

namespace RemoteConnections.Direct {
    /// <summary>
    /// Downloads and installs an update in place. <see cref="Install"/> drives a progress
    /// window; once the installer is downloaded the app hands the work to it and exits, so
    /// the installer can replace the files it runs from. <see cref="Failed"/> is the
    /// fallback when that breaks.
    /// </summary>
    public sealed class SelfUpdate {
        public static SelfUpdate Shared { get; } = new SelfUpdate();

        /// <summary>One client for the app's whole life, not one per update.</summary>
        private static readonly HttpClient Http = new HttpClient {
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>A fixed, well-known folder, not a random one each run, so a retry
        /// starts from a clean slate.</summary>
        private static string Folder => Path.Combine(
            Path.GetTempPath(), "BelsaRel Remote Connections Update");

        private UpdateProgressWindow window;

        /// <summary>Downloads the published installer and runs it. The window shows the
        /// user each stage, and any failure.</summary>
        public async void Install(UpdateInfo update) {
            // A second call while an update is under way only brings its window forward, so two
            // downloads never race into the same folder.
            if (window != null) { window.BringToFront(); return; }
            var installer = update.Installer;
            if (installer == null) { Failed(update); return; }

            var cancel = new CancellationTokenSource();
            var w = new UpdateProgressWindow(cancel.Cancel);
            window = w;
            // Only clear the field if it still points at this window; a later window must not be
            // forgotten when an old one closes.
            w.Closed += (_, _) => { if (ReferenceEquals(window, w)) window = null; };
            w.Show();
            w.Activate();     // a click-to-start download: the user is watching this window

            string path;
            try {
                // Leftovers from an earlier attempt are wiped first; if deletion fails the
                // download still goes ahead.
                try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
                catch (Exception) { }

                path = await new UpdateDownloader(Http).DownloadAsync(
                    installer, Folder, new Progress<double>(w.ShowDownloading), cancel.Token);
            } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                Close();
                return;
            } catch (Exception) {
                Close();
                Failed(update);
                return;
            }

            QuitAndInstall(path, update);
        }

        /// <summary>
        /// Starts the installer and exits. While a session is still open and the user does
        /// not agree to disconnect, the window waits and offers to retry instead.
        /// <c>/LAUNCH</c> brings the app back once setup is done.
        /// </summary>
        private void QuitAndInstall(string path, UpdateInfo update) {
            var w = window;
            if (w == null) return;
            // When the user declines to disconnect, the button retries this same method later with
            // the same installer path.
            if (!RemoteConnections.App.ConfirmDisconnect(w)) {
                w.ShowWaitingToQuit(() => QuitAndInstall(path, update));
                return;
            }
            // From here closing the window no longer cancels anything, since the installer is
            // about to take over.
            w.ShowInstalling();
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH") { UseShellExecute = true });
            } catch (Exception) {
                Close();
                Failed(update);
                return;
            }
            // The app quits only after the installer has started, so it can replace the running
            // files.
            RemoteConnections.App.Quit();
        }

        private void Close() {
            window?.CloseQuietly();
            window = null;
        }

        /// <summary>Tells the user the update failed and offers to download it by hand.</summary>
        private static async void Failed(UpdateInfo update) {
            var alert = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
                [Strings.Update_Download, Strings.Common_Cancel], 1, 0);
            // Button 0 is the download choice; cancel or dismissing the alert does nothing.
            if (await alert.Present(null) == 0)
                ThisPC.Open(update.Installer?.File ?? update.Download);
        }
    }
}
