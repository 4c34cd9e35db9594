/*
 * Tests how ConnectionDoctor turns a stuck sync into a next step. The Doctor helper probes
 * Settings.ServerUrl and passes the probe's result to Decide, together with the run threshold and
 * the recorded self-restart time. A reachable server with no recent restart asks to restart the
 * app, a recent restart asks for a PC restart, and a closed port reports the drive as unreachable.
 * The second test pins which error text counts as a stuck connection and that fewer than three
 * runs only wait. Each test gets a fresh instance, and the constructor and Dispose set up and
 * restore settings and environment variables around it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Teltalor.Tests
{
    public class DoctorTests : IDisposable
    {
        /// <summary>
        /// A unique data directory per test instance, deleted in Dispose.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "teltalor-doctor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These captures run before the constructor body, so they hold the values from before this
        /// test changed anything.
        /// </summary>
        private readonly string _savedUrl = Settings.ServerUrl;
        private readonly string _savedRestart = Settings.RecoverRestartUtc;
        private readonly string _appWas = Environment.GetEnvironmentVariable("TELTALOR_TEST_APP_DIR");
        private readonly string _dataWas = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");

        public DoctorTests()
        {
            Directory.CreateDirectory(_data);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _data);
        }

        /// <summary>
        /// Restores the captured settings and environment variables; a failed directory delete is
        /// ignored.
        /// </summary>
        public void Dispose()
        {
            Settings.ServerUrl = _savedUrl;
            Settings.RecoverRestartUtc = _savedRestart;
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", _appWas);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _dataWas);
            try { Directory.Delete(_data, true); } catch (Exception) { }
        }

        /// <summary>DoctorWork's steps: the engine's probe of ServerUrl, then Decide with the
        /// recorded self-restart.</summary>
        private static ConnectionDoctor.Step Doctor()
        {
            string said;
            bool answers = ConnectionDoctor.DriveAnswers(out said);
            // Passing RunsBeforeActing as the run count puts the decision exactly at the threshold
            // where it stops waiting.
            return ConnectionDoctor.Decide(ConnectionDoctor.RunsBeforeActing, answers, ConnectionDoctor.LastSelfRestartUtc, DateTime.UtcNow);
        }

        [Fact]
        public void Stuck_runs_restart_the_app_then_ask_for_a_pc_restart_and_only_when_the_drive_answers()
        {
            using (TestServer server = new TestServer())
            {
                Settings.ServerUrl = server.ServerUrl;
                // An empty stamp means no self-restart has been recorded.
                Settings.RecoverRestartUtc = "";
                // The probe signs in with nothing, so the drive's 401 is its answer.
                Assert.Equal(ConnectionDoctor.Step.RestartApp, Doctor());
                // The stamp is written in the round-trip "o" format with the current time, so the
                // last self-restart reads as recent and the next step moves on to the PC.
                Settings.RecoverRestartUtc = DateTime.UtcNow.ToString("o");
                Assert.Equal(ConnectionDoctor.Step.RestartPc, Doctor());
            }
            // Binding port 0 lets the OS pick a free port; stopping the listener straight away
            // leaves nothing listening there, so the probe is refused.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Settings.ServerUrl = "http://127.0.0.1:" + port + "/webdav";
            Assert.Equal(ConnectionDoctor.Step.CannotReach, Doctor());
        }

        [Fact]
        public void Only_a_lost_connection_counts_as_stuck_and_only_from_three_runs()
        {
            // What the engine's bisync printed when the drive dropped the connection.
            Assert.True(ConnectionDoctor.IsStuckConnection("ERROR : webdav root '': error reading destination root directory: couldn't list files: Propfind \"https://drive.example/dav/files/demo/\": EOF"));
            // A failed name lookup is not a stuck connection, even though the text also contains
            // "connection reset".
            Assert.False(ConnectionDoctor.IsStuckConnection("couldn't list files: Propfind \"https://drive.example/webdav/\": dial tcp: lookup drive.example: no such host: connection reset"));
            // A refused connection is not a stuck connection either.
            Assert.False(ConnectionDoctor.IsStuckConnection("couldn't list files: Propfind \"http://127.0.0.1:1/webdav/\": dial tcp 127.0.0.1:1: connect: connection refused"));

            DateTime now = DateTime.UtcNow;
            // Two runs give Wait even though the drive answers and no self-restart was ever
            // recorded.
            Assert.Equal(ConnectionDoctor.Step.Wait, ConnectionDoctor.Decide(2, true, DateTime.MinValue, now));
            // A self-restart exactly RestartAppAgain ago is old enough for the app to be restarted
            // again.
            Assert.Equal(ConnectionDoctor.Step.RestartApp, ConnectionDoctor.Decide(3, true, now - ConnectionDoctor.RestartAppAgain, now));
        }
    }
}
