using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// Makes this PC reach the drive again when it has been stuck for a while, and when that cannot
    /// be done from here, asks the person to restart their PC once. Governed by three rules: never
    /// steer (only act when the drive has been proved to answer directly), never raise an alarm
    /// (the restart asks before it happens), and never loop (it waits hours before a restart of
    /// the app can happen again).
    /// </summary>
    internal static class ConnectionDoctor
    {
        /// <summary>Bad runs in a row before anything is done. One run can fail for any ordinary
        /// reason and recovers with no help at all.</summary>
        public const int RunsBeforeActing = 3;

        /// <summary>Time the drive is left alone after this app restarted to try again, before that
        /// restart is ever allowed once more.</summary>
        public static readonly TimeSpan RestartAppAgain = TimeSpan.FromHours(6);

        /// <summary>The shape of "this run was refused before anything could send a request":
        /// the mounted folder never having listed ("couldn't list files") or the checked connection
        /// to it failing ("Error reading source root directory" / "Error reading destination root
        /// directory"), followed by one of a small set of words that mean the connection failed.</summary>
        private static readonly Regex Stuck = new Regex(
            @"(couldn't list files|error reading destination root directory|error reading source root directory)[^\r\n]*(:\s*EOF\b|wsarecv|forcibly closed|connection reset|i/o timeout|context deadline exceeded|TLS handshake timeout|http2: )",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>True when a finished copy/list failed because the connection to the drive was
        /// refused or dropped. "no such host" is checked away first, because that means the network
        /// is down.</summary>
        public static bool IsStuckConnection(string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            // Checked before the pattern, so a lookup failure is never counted as a stuck run even
            // when a stuck phrase also appears.
            if (output.IndexOf("no such host", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return Stuck.IsMatch(output);
        }

        /// <summary>What to do about this PC, from how often it has been stuck and what has already been
        /// tried.</summary>
        public enum Step { Wait, RestartApp, RestartPc, CannotReach }

        /// <summary>
        /// Order matters: reachability is only asked once three stuck runs have been seen, and a PC
        /// restart is only offered after a recent app restart failed to help.
        /// </summary>
        public static Step Decide(int stuckRuns, bool reachable, DateTime lastSelfRestartUtc, DateTime nowUtc)
        {
            // Not yet a pattern: one bad run is normal and recovers on its own.
            if (stuckRuns < RunsBeforeActing) return Step.Wait;
            // This PC is stuck, but the drive itself cannot be proved reachable, so no restart
            // can help.
            if (!reachable) return Step.CannotReach;
            // First time, or long enough since the last try: restart this app's connection.
            if (lastSelfRestartUtc == DateTime.MinValue || nowUtc - lastSelfRestartUtc >= RestartAppAgain)
                return Step.RestartApp;
            // It has already tried recently and is still stuck: ask the person to restart their PC.
            return Step.RestartPc;
        }

        /// <summary>Asks the drive for its top level directly, proving the drive itself accepted the
        /// connection. Any answer at all counts, even an authentication refusal (means the drive is
        /// there, the key just isn't accepted); anything else counts as the drive being unreachable.</summary>
        public static bool DriveAnswers(out string said)
        {
            said = "";
            try
            {
                string server = Settings.ServerUrl;
                string output;
                // Quotes are stripped from the URL so it cannot close the quoted remote early; one
                // retry with short timeouts keeps the probe inside the 45-second limit.
                int code = Engine.Run(
                    "lsjson \":webdav,url='" + server.Replace("'", "").Replace("\"", "") + "':\" --max-depth 1"
                    + " --low-level-retries 1 --retries 1 --timeout 20s --contimeout 10s",
                    45000, 0, out output, null);
                string text = output ?? "";
                // An exit code of zero or any authentication refusal counts as an answer; the
                // refusal shows the server is there even though the key was turned away.
                bool ok = code == 0
                    || text.IndexOf(": 401 ", StringComparison.Ordinal) >= 0
                    || text.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("Authentication required", StringComparison.OrdinalIgnoreCase) >= 0;
                said = ok ? "the drive answered straight away" : "the drive did not answer";
                return ok;
            }
            catch (Exception e)
            {
                // Any failure while probing, such as the process not starting, counts as
                // unreachable and reports the exception message.
                said = e.Message;
                return false;
            }
        }

        public static DateTime LastSelfRestartUtc
        {
            get
            {
                DateTime t;
                // An unset or unparsable value becomes MinValue, which Decide reads as never
                // having restarted, so the first restart is allowed straight away.
                return DateTime.TryParse(Settings.RecoverRestartUtc, null,
                    DateTimeStyles.RoundtripKind, out t) ? t.ToUniversalTime() : DateTime.MinValue;
            }
        }

        /// <summary>"Restart required". Restarts this PC 30 seconds out and says why, but only with the
        /// person's say-so.</summary>
        public static void AskRestartPc(IWin32Window owner)
        {
            var ask = MessageBox.Show(owner,
                "Restart this PC now?\r\n\r\nSave anything you are working on first. Windows restarts in 30 seconds, and Teltalor starts again by itself when you sign back in. Your files are safe.",
                "Restart required - Teltalor Pro Cloud Drive",
                MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
            // Closing the box or pressing No does nothing, so no restart ever starts without a
            // Yes.
            if (ask != DialogResult.Yes) return;
            try
            {
                // The 30-second delay gives the person time to save work, and the comment text
                // tells them why Windows is restarting.
                Process.Start(new ProcessStartInfo("shutdown.exe",
                        "/r /t 30 /d p:0:0 /c \"Teltalor Pro Cloud Drive: restarting to fix this PC's connection to the drive.\"")
                { UseShellExecute = false, CreateNoWindow = true });
                Engine.LogLine("v3.0.4: the person pressed Restart now; Windows restarts this PC in 30 seconds.");
            }
            catch (Exception e)
            {
                Engine.LogLine("v3.0.4: could not ask Windows to restart (" + e.Message + ").");
                MessageBox.Show(owner, "Windows did not take the request. Please restart from the Start menu (Power, Restart).",
                    "Teltalor Pro Cloud Drive", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
