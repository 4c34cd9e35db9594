using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    public class BusyFormTests
    {
        [Fact]
        public void FinishBeforeTheWindowShowsClosesItAsSoonAsItShows()
        {
            Exception failed = null;
            long ms = -1;
            var ui = new Thread(() =>
            {
                try
                {
                    var busy = new BusyForm("Taking \"Photos\" off this PC", "Checking every file first, so nothing is lost.");
                    // The worker is done before the window is even shown, as a quick take-off can be.
                    var worker = new Thread(() => { busy.Say("Checking \"Photos\" against the drive…"); busy.Finish(); });
                    worker.Start();
                    worker.Join();

                    // A window that does not close by itself is closed after 5 s, so a failure
                    // cannot hang the run.
                    var guard = new System.Windows.Forms.Timer { Interval = 5000 };
                    guard.Tick += (s, e) => { guard.Stop(); busy.Close(); };
                    guard.Start();
                    var watch = Stopwatch.StartNew();
                    busy.ShowDialog();
                    ms = watch.ElapsedMilliseconds;
                    guard.Dispose();
                    busy.Dispose();

                    // A worker may still call in once the window is gone; neither call throws.
                    busy.Say("late");
                    busy.Finish();
                }
                catch (Exception e) { failed = e; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000));
            Assert.Null(failed);
            Assert.InRange(ms, 0L, 3000L);
        }
    }
}
