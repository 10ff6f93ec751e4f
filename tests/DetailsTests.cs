/*
 * Each test logs in as prova on the shared stub and drives ClockForm's details view through the
 * harness's reflection helpers. The tests cover the stats, a failed load, the calendar's
 * navigation limits and the PDF report. Tests that open the details call OnToggleDetails again at
 * the end to leave the shared form as they found it. The PDF test runs an external pdftotext and
 * needs it on the PATH.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RallaVan.Tests
{
    // The month and year figures, the calendar's limits and the PDF report, from prova's known punches.
    [Collection("app")]
    public sealed class DetailsTests
    {
        readonly Harness app;
        public DetailsTests(Harness app) { this.app = app; }

        [Fact]
        public void MonthAndYearStatsComeFromThePunches()
        {
            app.Login("prova@rallavan.example", "prova");
            // Started on the UI thread so its continuations run there; the test polls for
            // completion instead of blocking that thread.
            var month = app.Ui(() => Fichajes.FetchMonthAsync(2025, 3));
            app.Until(() => month.IsCompleted);
            // 8 h + 4 h closed; the open entry counts as an incident, each weekday without punches as another.
            Assert.Equal(TimeSpan.FromHours(12), month.Result.Stats.Total);
            // Only the two days with closed time count as worked days.
            Assert.Equal(2, month.Result.Stats.WorkedDays);
            // March 2025 has 21 weekdays. 19 fits 18 weekdays without punches plus the open entry,
            // if the three days with punches are weekdays.
            Assert.Equal(19, month.Result.Stats.Incidents);
            // 12 h over 2 worked days gives 6 h, so the divisor is worked days, not days in the
            // month.
            Assert.Equal(TimeSpan.FromHours(6), month.Result.Stats.Average);
            var year = app.Ui(() => Fichajes.FetchYearAsync(2025));
            app.Until(() => year.IsCompleted);
            Assert.Equal(TimeSpan.FromHours(12), year.Result.Stats.Total);
            // With January at index 0, Months[2] is March. Its total equals the year's, so prova
            // has punches in no other month.
            Assert.Equal(TimeSpan.FromHours(12), year.Result.Months[2].Stats.Total);
        }

        [Fact]
        public void AFailedLoadSaysSo()
        {
            app.Login("prova@rallavan.example", "prova");
            // Kept so the finally can restore the stub address, which later tests need, even if
            // the wait times out.
            string stub = Environment.GetEnvironmentVariable("RALLAVAN_API");
            Environment.SetEnvironmentVariable("RALLAVAN_API", "http://127.0.0.1:9/");  // nothing listens there
            try
            {
                app.Ui(() => Harness.Call(app.Clock, "OnToggleDetails"));
                // loading going false marks the failed fetch as finished.
                app.Until(() => !(bool)app.Field("loading"));
            }
            finally { Environment.SetEnvironmentVariable("RALLAVAN_API", stub); }
            // The status is load.error, formatted with the network error text.
            Assert.Equal(L10n.F("load.error", L10n.T("net.error")), app.Field("statusText"));
            // A hover over the empty calendar finds no day.
            app.Ui(() =>
            {
                // Today's cell in unscaled units. The pointer goes 5 units inside its top-left
                // corner, then is scaled to client pixels.
                var cell = (RectangleF)Harness.Call(app.Clock, "MonthCell", DateTime.Today);
                float scale = (float)app.Field("scale");
                Harness.Call(app.Clock, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)((cell.Left + 5) * scale), (int)((cell.Top + 5) * scale), 0));
            });
            Assert.Null(app.Field("hoverDay"));
            // Closes the details again for the next test on the shared form.
            app.Ui(() => Harness.Call(app.Clock, "OnToggleDetails"));
        }

        [Fact]
        public void PeriodButtonsStopAtTodayAndThreeYearsBack()
        {
            app.Login("prova@rallavan.example", "prova");
            DateTime today = DateTime.Today;
            // Reads Enabled from a ClockForm button field given by name.
            Func<string, bool> enabled = b => (bool)Harness.Get(app.Field(b), "Enabled");
            app.Ui(() => Harness.Call(app.Clock, "OnToggleDetails"));
            // The buttons' Enabled state is set by LayoutCalendarButtons, so it is called after
            // every change of view.
            app.Ui(() => Harness.Call(app.Clock, "LayoutCalendarButtons"));
            Assert.False(enabled("nextButton"));
            Assert.True(enabled("prevButton"));
            app.Ui(() =>
            {
                // January three years back is the earliest month, so prev turns off and next turns
                // on.
                Harness.Set(app.Clock, "viewYear", today.Year - 3);
                Harness.Set(app.Clock, "viewMonth", 1);
                Harness.Call(app.Clock, "LayoutCalendarButtons");
            });
            Assert.False(enabled("prevButton"));
            Assert.True(enabled("nextButton"));
            app.Ui(() => Harness.Call(app.Clock, "OnToggleDetails"));
        }

        [Fact]
        public void TheMonthReportIsAPdfWithTheStatsAndARowPerDay()
        {
            app.Login("prova@rallavan.example", "prova");
            // Spanish, so the report's texts match the assertions below.
            app.Ui(() => L10n.Set("es"));
            string file = Path.Combine(Path.GetTempPath(), "rallavan-report.pdf");
            string name = app.Ui(() =>
            {
                Harness.Call(app.Clock, "OnToggleDetails");
                Harness.Set(app.Clock, "viewYear", 2025);
                Harness.Set(app.Clock, "viewMonth", 3);
                // Loaded directly so BuildPdf has March 2025's punches before it runs.
                Fichajes.Load(2025, 3);
                ((PdfReport)Harness.Call(app.Clock, "BuildPdf")).Save(file);
                string proposed = (string)Harness.Call(app.Clock, "PdfFileName");
                Harness.Call(app.Clock, "OnToggleDetails");
                return proposed;
            });
            // The proposed name carries the month in yyyy-MM form.
            Assert.Equal("fichajes_2025-03_prova.pdf", name);
            // -layout keeps a row's cells on one line, and "-" sends the text to stdout for the
            // regexes below.
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + file + "\" -")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading stdout before WaitForExit keeps a full pipe from stalling the child.
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            Assert.Contains("Informe de fichajes · Marzo de 2025", text);
            Assert.Contains("Prova", text);
            Assert.Contains("12h 00m", text);
            // 08:00–13:00 is 5 h and 14:00–17:00 is 3 h, giving 8:00 for Monday the 3rd.
            Assert.Matches(@"Lun 3\s+08:00-13:00\s+14:00-17:00\s+8:00", text);
            // The open entry shows --:-- where the exit time would be.
            Assert.Matches(@"Mié 5\s+08:00---:--", text);
            Assert.Contains("Lun 31", text);
        }
    }
}
