using System;
using System.Diagnostics;

namespace RemoteConnections.Direct {
    /// <summary>
    /// Facts about, and hand-offs to, the local machine.
    /// </summary>
    public static class ThisPC {
        /// <summary>
        /// The OS version, but with the fourth piece actually filled in: the update build
        /// revision (UBR) from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
        /// </summary>
        public static System.Version WindowsVersion {
            get {
                var os = Environment.OSVersion.Version;
                int ubr = 0;
                try {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    // Any failure to read the registry leaves the revision at 0 rather than
                    // throwing.
                    if (key?.GetValue("UBR") is int u) ubr = u;
                } catch (Exception) { }
                // Build is clamped to 0 because an unset Version component is -1, which the
                // constructor rejects.
                return new System.Version(os.Major, os.Minor, Math.Max(os.Build, 0), ubr);
            }
        }

        /// <summary>Opens a page in the default browser.</summary>
        public static void Open(Uri page) {
            try {
                // Failures to start the browser are swallowed, so a broken handler never crashes
                // the caller.
                Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
            } catch (Exception) { }
        }
    }
}
