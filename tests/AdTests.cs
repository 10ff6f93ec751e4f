/*
 * Checks the ad artwork cache and the clock card's ad rotation on the shared harness, reaching
 * private members by reflection. The cache test empties the folder, resets the refresh flag, waits
 * for Refresh's callback and checks every file and two image sizes. It then calls Download
 * directly to see that a repeat keeps the files untouched. The card test places the clock at the
 * same offset into each ad, paints the form into a bitmap and compares the ad area between ads.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RallaVan.Tests
{
    [Collection("app")]
    public sealed class AdTests
    {
        readonly Harness app;

        public AdTests(Harness app)
        {
            this.app = app;
            // Turned off in each instance's constructor, before any test body runs.
            Telemetry.Disabled = true;
        }

        /// <summary>
        /// The per-user cache folder this test expects AdImages to fill.
        /// </summary>
        static readonly string Cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaVan", "anuncios");

        [Fact]
        public void RefreshCachesTheArtworkAndKeepsItWhenNotModified()
        {
            // An empty folder forces a full download, so the write times read below come from this
            // run.
            if (Directory.Exists(Cache)) Directory.Delete(Cache, true);
            // AdImages never clears its flag: the form's own LoadAds may already have used up this process's refresh.
            typeof(AdImages).GetField("refreshing", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            int changed = 0;
            // Interlocked keeps the count correct whichever thread runs the callback; Until then
            // reads it on the UI thread.
            AdImages.Refresh(() => Interlocked.Increment(ref changed));
            app.Until(() => changed == 1);
            Assert.All(AdImages.Names, n => Assert.True(File.Exists(Path.Combine(Cache, n)), n));
            // Checking sizes shows the cached files decode as the expected artwork, not just that
            // they exist.
            using (var spin = AdImages.Load("ad_spin.png")) Assert.Equal(new Size(1600, 1200), spin.Size);
            using (var watch = AdImages.Load("ad_watch_a.png")) Assert.Equal(new Size(760, 400), watch.Size);

            // A second Refresh returns at once (same flag), so the 304 path is taken through Download itself.
            var times = AdImages.Names.Select(n => File.GetLastWriteTimeUtc(Path.Combine(Cache, n))).ToList();
            // Download returning false for a name counts here as "kept as is", and the write times
            // must then match the earlier ones.
            foreach (string name in AdImages.Names)
                Assert.False((bool)Harness.Call(typeof(AdImages), "Download", name), name);
            Assert.Equal(times, AdImages.Names.Select(n => File.GetLastWriteTimeUtc(Path.Combine(Cache, n))));
            using (var spin = AdImages.Load("ad_spin.png")) Assert.Equal(new Size(1600, 1200), spin.Size);
        }

        [Fact]
        public void TheCardShowsEachAdInTurn()
        {
            app.Logout();
            ClockForm form = app.Clock;
            double box = (double)Harness.Get(typeof(ClockForm), "BoxLength");
            double watch = (double)Harness.Get(typeof(ClockForm), "WatchLength");
            // The same moment of each ad, when all three hold still (no fade, no moving part).
            const double t = 5800;
            // The ads play one after another, so offset t into the second ad is box + t and into
            // the third is box + watch + t. With box 10000 and watch 8000 that gives 5800, 15800
            // and 23800.
            double[] moments = { t, box + t, box + watch + t };
            var shots = new int[3][];
            for (int i = 0; i < 3; i++)
            {
                double at = moments[i];
                // Reflection writes AdNow's by-ref results back into this array, so args[0] holds
                // the ad index afterwards. 0 and 0.0 match an int and a double parameter.
                var args = new object[] { 0, 0.0 };
                shots[i] = app.Ui(() =>
                {
                    Harness.Call(form, "LoadAds");
                    // Moving adStart back by at makes AdNow see exactly that much elapsed time.
                    Harness.Set(form, "adStart", DateTime.UtcNow.AddMilliseconds(-at));
                    Harness.Call(form, "AdNow", args);
                    // Painting inside the same Invoke keeps the frame at the moment just set.
                    return Paint(form);
                });
                Assert.Equal(i, (int)args[0]);
            }
            // The pictures' part of the card differs from one ad to the next.
            for (int i = 0; i < 3; i++)
                Assert.True(Differing(shots[i], shots[(i + 1) % 3]) > shots[i].Length / 20, "ads " + i + " and " + (i + 1) % 3);
        }

        // The form, sized as SaveScreenshot sizes it, paints itself into a bitmap;
        // the pixels of the card's picture area come back.
        static int[] Paint(ClockForm form)
        {
            float scale = (float)Harness.Get(form, "scale");
            // The size is FormWidth and FormHeight times scale, rounded, for example 400 × 1.25 =
            // 500.
            form.Bounds = new Rectangle(0, 0, (int)Math.Round((float)Harness.Get(form, "FormWidth") * scale),
                (int)Math.Round((float)Harness.Get(form, "FormHeight") * scale));
            var visual = (RectangleF)Harness.Get(typeof(ClockForm), "AdVisual");
            // AdVisual is in unscaled units. Scaled and rounded, it must fall inside the bitmap
            // for LockBits to accept it.
            var area = Rectangle.Round(new RectangleF(visual.X * scale, visual.Y * scale, visual.Width * scale, visual.Height * scale));
            using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                    Harness.Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
                var data = bmp.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var px = new int[area.Width * area.Height];
                for (int y = 0; y < area.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * area.Width, area.Width);
                bmp.UnlockBits(data);
                return px;
            }
        }

        static int Differing(int[] a, int[] b)
        {
            // Counts differing positions; b must be at least as long as a. Both come from the same
            // rectangle here.
            return a.Where((p, i) => p != b[i]).Count();
        }
    }
}
