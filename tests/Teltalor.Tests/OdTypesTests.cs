/*
 * Tests the small pieces the drive code rests on: mapping drive names to names Windows can hold
 * and back, the skip and cannot-hold name rules, the label bytes round trip, the change-list and
 * folder-list JSON readers, and how DavClient turns HTTP statuses into OdFail kinds. Most tests
 * call static parsers directly. The last one stands up a local HttpListener that answers with the
 * status named by the request path, so each status can be asked for through an ordinary Stat call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    public class OdTypesTests
    {
        [Fact]
        public void DriveNamesMapToNamesWindowsCanHoldAndBack()
        {
            // Each name must come back unchanged from ToLocal then ToDrive, including names that
            // already hold the look-alike characters ToLocal itself writes, so the mapping has to
            // mark those to stay reversible.
            string[] names = { "plain.txt", "a:b", "q?*|<>\"\\", "tab\there", "trail ", "dot.", "..", ".", "mid. x",
                               "x\uFF1Ay", "\u201B", "x\u201B\uFF1Ay", "e\u2420", "e\u2420x", "a\uFF0E", "\uFF0E\uFF0E", "z\u201B" };
            foreach (string name in names)
                Assert.Equal(name, LocalNames.ToDrive(LocalNames.ToLocal(name)));
            // The look-alikes the engine writes on this PC, and a look-alike the drive already had.
            Assert.Equal("a\uFF1Ab", LocalNames.ToLocal("a:b"));
            Assert.Equal("trail\u2420", LocalNames.ToLocal("trail "));
            Assert.Equal("x\u201B\uFF1Ay", LocalNames.ToLocal("x\uFF1Ay"));
            // The look-alike inside a middle segment goes back to a colon while the slashes and
            // the other segments stay as they are.
            Assert.Equal("Docs/a:b/c", LocalNames.ToDrivePath("Docs/a\uFF1Ab/c"));
            // PlainName is true for a name that needs no mapping and false for one holding a
            // look-alike.
            Assert.True(OnDemand.PlainName("report 2024.pdf"));
            Assert.False(OnDemand.PlainName("a\uFF1Ab"));

            string root = Path.Combine(Path.GetTempPath(), "teltalor-names-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Docs", "a\uFF1Ab"));
                // DirOnThisPc takes a drive path, finds the folder under root by its local name,
                // and gives null when there is no such folder.
                Assert.Equal(Path.Combine(root, "Docs", "a\uFF1Ab"), LocalNames.DirOnThisPc(root, "Docs/a:b"));
                Assert.Null(LocalNames.DirOnThisPc(root, "Docs/none"));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void NamesTheEngineNeverSyncsOrWindowsCannotHold()
        {
            Assert.True(OdNames.Skipped("~$report.docx"));
            Assert.True(OdNames.Skipped("build.tmp"));
            Assert.True(OdNames.Skipped(".~lock.a.odt#"));
            Assert.True(OdNames.Skipped("desktop.ini"));
            // .tmp counts only as the last extension, so build.tmp.txt is synced.
            Assert.False(OdNames.Skipped("build.tmp.txt"));
            Assert.Null(OdNames.WhyNotOnPc("report.pdf"));
            // WhyNotOnPc gives a reason for a colon, a trailing dot, and reserved device names,
            // both lowercase con with an extension and uppercase COM1 without one.
            Assert.NotNull(OdNames.WhyNotOnPc("a:b"));
            Assert.NotNull(OdNames.WhyNotOnPc("trail."));
            Assert.NotNull(OdNames.WhyNotOnPc("con.txt"));
            Assert.NotNull(OdNames.WhyNotOnPc("COM1"));
        }

        [Fact]
        public void LabelBytesReadBackAndAnythingElseIsNoLabel()
        {
            // The path holds a non-ASCII character and a newline, and every field must read back
            // exactly.
            OdLabel label = OdLabel.Parse(new OdLabel { Path = "Docs/é\nodd.bin", Size = 3000000, Mtime = 1700000000,
                                                        ETag = "0123456789abcdef0123456789abcdef" }.Bytes());
            Assert.Equal("Docs/é\nodd.bin", label.Path);
            Assert.Equal(3000000, label.Size);
            Assert.Equal(1700000000, label.Mtime);
            Assert.Equal("0123456789abcdef0123456789abcdef", label.ETag);
            // A label written without an ETag reads back with a null one.
            Assert.Null(OdLabel.Parse(new OdLabel { Path = "a", Size = 1 }.Bytes()).ETag);

            byte[] bytes = new OdLabel { Path = "a", Size = 1 }.Bytes();
            Assert.Null(OdLabel.Parse(null));
            Assert.Null(OdLabel.Parse(Encoding.UTF8.GetBytes("not a label")));
            // The same label cut to 20 bytes, like null or plain text, is not a label.
            Array.Resize(ref bytes, 20);
            Assert.Null(OdLabel.Parse(bytes));

            // IsMd5 accepts 32 hex digits in mixed case and rejects null and other ETag shapes.
            Assert.True(OdLabel.IsMd5("0123456789ABCDEF0123456789abcdef"));
            Assert.False(OdLabel.IsMd5(null));
            Assert.False(OdLabel.IsMd5("~1024-5000"));
        }

        [Fact]
        public void ChangeListIsReadAndACutOffOneIsNot()
        {
            ChangeCheck.Answer a = ChangeCheck.ParseAnswer("{\"cursor\": 42, \"full\": false, \"tops\": [\"Docs\", 7, \"Caf\\u00e9\"]}");
            Assert.True(a.V2);
            Assert.Equal(42, a.Cursor);
            Assert.False(a.Full);
            Assert.Equal(new[] { "Docs", "*", "Café" }, a.Tops.ToArray());
            // No "tops" array counts as full.
            Assert.True(ChangeCheck.ParseAnswer("{\"cursor\":1,\"full\":false}").Full);
            // A body cut off at the read limit is no answer, and no stamp either.
            Assert.Null(ChangeCheck.ParseAnswer("{\"cursor\": 42, \"full\": false, \"tops\": [\"Do"));
            // These cover empty input, unclosed and trailing-comma arrays, a bad literal, trailing
            // text, a bad escape and 100000-deep nesting; JsonLite returns null for each of them
            // instead of throwing.
            foreach (string bad in new[] { "", "{", "[1,]", "{\"a\":tru}", "{\"a\":1}x", "\"\\q\"", new string('[', 100000) })
                Assert.Null(JsonLite.Parse(bad));
        }

        [Fact]
        public void FolderListIsReadRowByRow()
        {
            // Of the four rows, null and the one with no path are dropped, so two folders remain;
            // 3.5e3 reads as 3500, and a row with no files count reads -1.
            DriveFolderList list = DriveFolders.ParseServer(
                "{\"folders\":[{\"path\":\"Plans\",\"kind\":\"owned\",\"level\":\"owner\",\"files\":12,\"bytes\":3.5e3}," +
                "null,{\"name\":\"no path\"}," +
                "{\"path\":\"Shared with me/Team/Q1\",\"kind\":\"shared\",\"drive\":\"Team\",\"name\":\"Q1\"}]," +
                "\"sharedRoot\":\"Shared with me\",\"counted\":true,\"rootFiles\":{\"files\":2,\"bytes\":2048}}");
            Assert.Equal(2, list.Folders.Count);
            Assert.Equal("Plans", list.Folders[0].Name);
            Assert.Equal(12, list.Folders[0].Files);
            Assert.Equal(3500, list.Folders[0].Bytes);
            Assert.True(list.Folders[1].Shared);
            Assert.Equal("Team", list.Folders[1].Drive);
            Assert.Equal(-1, list.Folders[1].Files);
            Assert.Equal("Shared with me", list.SharedRoot);
            Assert.True(list.Counted);
            Assert.Equal(2048, list.RootBytes);
            // A body cut off mid-row gives null, not a partial list.
            Assert.Null(DriveFolders.ParseServer("{\"folders\":[{\"path\":\"Pla"));
        }

        [Fact]
        public void DriveStatusesBecomeKindsOfFailure()
        {
            // Binding port 0 makes the OS pick a free port, which is released again for the
            // HttpListener.
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Answers every request with the status its last path part names.
            var server = new Thread(delegate()
            {
                try
                {
                    // Loops until http.Stop in the finally makes GetContext throw, and the empty
                    // catch then ends the thread.
                    for (; ; )
                    {
                        HttpListenerContext c = http.GetContext();
                        string[] parts = c.Request.Url.AbsolutePath.Trim('/').Split('/');
                        // The status is the last path segment, so Stat("423") gets a 423 reply.
                        c.Response.StatusCode = int.Parse(parts[parts.Length - 1]);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            server.IsBackground = true;
            server.Start();
            try
            {
                var want = new[]
                {
                    Tuple.Create(401, OdFail.Denied), Tuple.Create(403, OdFail.Denied), Tuple.Create(507, OdFail.Denied),
                    Tuple.Create(409, OdFail.NotFound), Tuple.Create(415, OdFail.NotFound),
                    Tuple.Create(423, OdFail.Busy), Tuple.Create(429, OdFail.Busy), Tuple.Create(503, OdFail.Busy),
                    Tuple.Create(500, OdFail.Broken), Tuple.Create(400, OdFail.Refused),
                };
                foreach (var w in want)
                {
                    // A fresh client for each status, so LoginRefused is checked per status and
                    // must be true for 401 alone.
                    var drive = new DavClient("http://127.0.0.1:" + port + "/webdav", "user", "pass");
                    OdDriveException e = Assert.Throws<OdDriveException>(() => drive.Stat(w.Item1.ToString()));
                    Assert.Equal(w.Item2, e.Kind);
                    Assert.Equal(w.Item1 == 401, drive.LoginRefused);
                }
                // A 404 is no failure: Stat returns null for an item that is not there.
                Assert.Null(new DavClient("http://127.0.0.1:" + port + "/webdav", "user", "pass").Stat("404"));
            }
            finally { http.Stop(); }
        }
    }
}
