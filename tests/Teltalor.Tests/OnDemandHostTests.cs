using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Teltalor.Tests
{
    // Files on demand as the tray hosts it: the drive's switch file read by OnDemandHost, and
    // the engine's sync records once the engine follows links. Settings live in a temp data
    // folder, the engine is the one linked beside the tests.
    public class OnDemandHostTests : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "teltalor-odhost-" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;
        private readonly string _appDir = Environment.GetEnvironmentVariable("TELTALOR_TEST_APP_DIR");
        private readonly string _dataDir = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");
        private TestServer _server;

        public OnDemandHostTests()
        {
            _folder = Path.Combine(_data, "Teltalor");
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _data);
        }

        public void Dispose()
        {
            OnDemand.Stop();
            Settings.OnDemandEver = false;
            Settings.OnDemandFromDrive = false;
            Settings.OnDemandChoice = "";
            Settings.DavConfirmed = false;
            Fresh(typeof(Engine), "_davDecision", -1);
            if (_server != null) _server.Dispose();
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", _appDir);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _dataDir);
            try { Directory.Delete(_data, true); } catch (Exception) { }
        }

        // Signed in to a fresh stand-in drive with these settings lines; OnDemandHost wired
        // again to them, and free to ask the switch at once, as on a fresh start.
        private void SignedIn(string onDemand, params string[] lines)
        {
            _server = new TestServer(onDemand);
            File.WriteAllLines(AppPaths.SettingsFile, new[]
            {
                "server_url=" + _server.ServerUrl, "user=" + _server.User, "sync_folder=" + _folder, "initialised=1", "dav_mode=legacy",
            });
            File.AppendAllLines(AppPaths.SettingsFile, lines);
            Settings.Load();
            Fresh(typeof(Engine), "_davDecision", -1);
            bool ok;
            Settings.PassObscured = Engine.ObscurePassword(_server.Password, out ok);
            Assert.True(ok);
            Fresh(typeof(OnDemandHost), "_wired", false);
            Fresh(typeof(OnDemandHost), "_lastSwitchUtc", DateTime.MinValue);
            OnDemandHost.Wire();
        }

        // A static the program sets once per start, back to how a fresh start finds it.
        private static void Fresh(Type t, string field, object value)
        {
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        [Theory]
        [InlineData("all", "on_demand_from_drive=0", true)]
        [InlineData("none", "on_demand_from_drive=1", false)]
        public void DriveSwitchFileTurnsFilesOnDemandOnOrOffBeforeTheFirstCopy(string onDemand, string before, bool on)
        {
            SignedIn(onDemand, before);

            OnDemandHost.BeforeFirstCopy();

            Assert.Equal(on, Settings.OnDemandWanted);
            Assert.Equal(on, OnDemand.Active);
            Assert.Contains("on_demand_from_drive=" + (on ? "1" : "0"), File.ReadAllLines(AppPaths.SettingsFile));
        }

        [Fact]
        public void ThisPcsOwnChoiceComesBeforeTheDrive()
        {
            SignedIn("all", "on_demand=0");

            Assert.False(OnDemandHost.BeforeFirstCopy());

            Assert.False(Settings.OnDemandFromDrive);   // not even asked
            Assert.False(OnDemand.Active);
        }

        [Fact]
        public void SwitchFileNamesLoginsByMarkAndNeedsVersionOne()
        {
            string alice = OnDemandHost.LoginMark("alice");
            Assert.Equal("da9e3f560de1006d", alice);
            Assert.Equal(alice, OnDemandHost.LoginMark("  Alice "));
            Assert.Equal(1, OnDemandHost.ParseSwitch("{\"v\":1,\"logins\":[\"0000000000000000\",\"" + alice.ToUpperInvariant() + "\"]}", "alice"));
            Assert.Equal(0, OnDemandHost.ParseSwitch("{\"v\":1,\"all\":false,\"logins\":[\"0000000000000000\"]}", "alice"));
            Assert.Equal(1, OnDemandHost.ParseSwitch("{\"v\":1,\"all\":true,\"logins\":[]}", "alice"));
            Assert.Equal(-1, OnDemandHost.ParseSwitch("{\"v\":2,\"all\":true}", "alice"));
            Assert.Equal(-1, OnDemandHost.ParseSwitch("{\"v\":1}", "alice"));
        }

        [Fact]
        public void DriveIsAskedAboutDavOnlyOnceTheLoginIsComplete()
        {
            // SignedIn obscures the password with none saved yet, as the wizard does.
            SignedIn(null, "dav_mode=auto");

            Assert.True(Engine.UseDav());   // files on demand needs the DAV route
        }

        [Fact]
        public void SyncRecordsFromBeforeFilesOnDemandCarryOverToTheFollowingEngine()
        {
            SignedIn(null, "on_demand=0");
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "kept");
            Engine.WriteFiltersFile();
            string output;
            SyncOutcome made = Engine.RunBisync(true, false, null, out output, null);
            Assert.True(made == SyncOutcome.Success, output);

            Settings.OnDemandEver = true;   // from now on the engine follows links
            SyncOutcome after = Engine.RunBisync(false, false, null, out output, null);

            Assert.True(after == SyncOutcome.Success, output);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(_server.UserDir, "a.txt")));
        }
    }
}
