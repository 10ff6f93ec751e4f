/*
 * Starts the program as a user or installer would and checks the jobs that come with startup: an
 * update event given on the command line reaching the telemetry endpoint, queued events being
 * flushed and dropped from the local queue file, a second launch waking the hidden clock through a
 * named event, and screenshots rendered to PNG files at a set size and theme. Telemetry is read
 * back from the stub endpoint and flattened out of its batches by Events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace RallaVan.Tests
{
    // Program.Main's start options and the jobs that belong to the start: the tray app, telemetry, --shot.
    [Collection("app")]
    public sealed class ProgramTests
    {
        readonly Harness app;
        public ProgramTests(Harness app) { this.app = app; }

        /// <summary>
        /// Flattens every batch the stub received into one event list, checking on the way that
        /// each batch carries an install id and the running app version.
        /// </summary>
        static List<Dictionary<string, object>> Events(Dictionary<string, object> telemetry)
        {
            var all = new List<Dictionary<string, object>>();
            foreach (var batch in Api.List(telemetry, "batches"))
            {
                Assert.NotNull(Api.Str(batch, "install_id"));
                Assert.Equal(Telemetry.AppVersion, Api.Str(batch, "version"));
                all.AddRange(Api.List(batch, "events"));
            }
            return all;
        }

        [Fact]
        public void EventUpdateReachesTelemetryWithItsOriginAndTheLaunchEnds()
        {
            // Run returns the exit code; 0 shows the event-only launch finished.
            Assert.Equal(0, app.Run("--event update --from 1.2.3"));
            var sent = Events(app.Stub("GET", "_stub/telemetry"));
            Assert.Contains(sent, e => Api.Str(e, "type") == "update"
                && Api.Str(e["data"] as Dictionary<string, object>, "from") == "1.2.3");
        }

        [Fact]
        public void TrackedEventsAreQueuedThenDeliveredAndLeaveTheQueue()
        {
            // Other classes switch telemetry off, so this test turns it back on first.
            Telemetry.Disabled = false;
            // A fresh GUID makes this event findable among everything the other tests have sent.
            string mark = Guid.NewGuid().ToString();
            string queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaVan", "telemetry.jsonl");
            Telemetry.Track("panel_open", "panel", mark);
            // Flushes with a bound of 8000 before the queue file is looked at; the file may be
            // gone or may just no longer hold the mark, and both pass.
            Telemetry.FlushNow(8000);
            Assert.False(File.Exists(queue) && File.ReadAllText(queue).Contains(mark));
            Assert.Contains(Events(app.Stub("GET", "_stub/telemetry")),
                e => Api.Str(e["data"] as Dictionary<string, object>, "panel") == mark);
        }

        [Fact]
        public void ASecondLaunchShowsTheRunningWindow()
        {
            // Built with false, the tray's clock must start hidden, which the next assert checks.
            TrayApp tray = app.Ui(() => new TrayApp(false));
            var clock = (ClockForm)Harness.Get(tray, "clock");
            Assert.False(app.Ui(() => clock.Visible));
            // What Program.Main does when the single-instance mutex is taken.
            using (var show = EventWaitHandle.OpenExisting(Program.ShowEventName)) show.Set();
            // The wake happens asynchronously, so Until polls until the tray has reacted to the
            // signalled event.
            app.Until(() => clock.Visible);
            // Ends the tray's message loop so it doesn't live on into other tests.
            app.Ui(() => tray.ExitThread());
        }

        [Fact]
        public void ShotsOfLoginAndMainAreDrawnInFullAndFollowTheTheme()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rallavan-shots");
            var shots = new Dictionary<string, Bitmap>();
            foreach (string v in new[] { "login light", "login dark", "main light" })
            {
                string file = Path.Combine(dir, v.Replace(' ', '-') + ".png");
                string[] part = v.Split(' ');
                // One run per shot with --view, --theme and --lang; the file name joins view and
                // theme with a hyphen, as in login-dark.png.
                Assert.Equal(0, app.Run("--shot \"" + file + "\" --view " + part[0] + " --theme " + part[1] + " --lang ca"));
                shots[v] = new Bitmap(file);
            }
            // 1.5 times the base size: 420 x 716 logged out, 420 x 300 logged in.
            Assert.Equal(new Size(630, 1074), shots["login light"].Size);
            // 420 x 1.5 = 630 wide in both views; 300 x 1.5 = 450 high once logged in.
            Assert.Equal(new Size(630, 450), shots["main light"].Size);
            // A corner pixel must differ between the light and dark login shots, showing the theme
            // reaches the background.
            Assert.NotEqual(shots["login light"].GetPixel(5, 5), shots["login dark"].GetPixel(5, 5));
            foreach (Bitmap shot in shots.Values)
            {
                var colours = new HashSet<Color>();
                // Samples every third pixel each way, e.g. 210 x 150 = 31,500 samples for the 630
                // x 450 main shot; 40 or fewer distinct colours fails as a blank shot.
                for (int y = 0; y < shot.Height; y += 3)
                    for (int x = 0; x < shot.Width; x += 3) colours.Add(shot.GetPixel(x, y));
                Assert.True(colours.Count > 40, "a blank shot");
                // Disposing frees the bitmap and the lock GDI+ keeps on its file, so a later run
                // can write the same PNGs again.
                shot.Dispose();
            }
        }
    }
}
