using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Teltalor
{
    // Local-only handoff between the Explorer context-menu process (--share <path>) and the
    // long-running tray instance. Windows only.
    internal static class ShareIpc
    {
        public const string PipeName = "TeltalorProCloudDrive_Share";
        public const string ShowCommand = "__SHOW__";

        public delegate void PathReceivedHandler(string path);

        private static Thread _listener;
        private static volatile bool _running;

        // Called from the child process; blocks until the tray answers or the wait runs out.
        // Fails silently: connecting or writing can throw if the tray is not there.
        public static void SendToRunningInstance(string path)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.Out))
                {
                    // Connect throws TimeoutException after 4000 ms, which the catch below
                    // swallows.
                    client.Connect(4000);   // wait up to four seconds for the tray to answer
                    byte[] bytes = Encoding.UTF8.GetBytes(path);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        // Called from the tray instance: spawns a background thread that accepts each
        // connection and hands the contained path to the callback.
        // Each accepted client is handled inside its own try/catch so one bad connection
        // cannot kill the listener loop. Loops until StopListener() is called.
        public static void StartListener(PathReceivedHandler onPath)
        {
            // A second call while running is ignored, so only one listener thread exists.
            if (_running) return;
            _running = true;
            _listener = new Thread(delegate()
            {
                while (_running)
                {
                    try
                    {
                        // One instance at a time: a new server is made for each client, so a
                        // sender arriving between loops waits in Connect.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(
                            PipeName, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.None))
                        {
                            server.WaitForConnection();
                            string path;
                            using (StreamReader sr = new StreamReader(server, Encoding.UTF8))
                            {
                                // The client sends the raw path and closes; reading to end of
                                // stream is what marks the message's end.
                                path = sr.ReadToEnd();
                            }
                            if (!string.IsNullOrEmpty(path) && onPath != null)
                            {
                                onPath(path.Trim());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Listener should not crash the app; back off briefly and retry.
                        Thread.Sleep(500);
                    }
                }
            });
            _listener.IsBackground = true;
            _listener.Start();
        }

        public static void StopListener()
        {
            // The loop only sees this after WaitForConnection returns, so the thread stays blocked
            // until one more client connects.
            _running = false;
        }
    }
}
