using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaVan
{
    internal sealed partial class ClockForm : Form
    {
        private void LayoutCalendarButtons()
        {
            prevButton.Bounds = new RectangleF(SidePadding, 305, 30, 30);
            nextButton.Bounds = new RectangleF(194, 305, 30, 30);

            float monthW = Math.Max(50, MeasureBase(monthTab.Text, 15) + 18);
            float yearW = Math.Max(50, MeasureBase(yearTab.Text, 15) + 18);
            // The tabs are right-aligned: year flush with ContentRight, month 4 to its left. Each
            // is its text width plus 18, at least 50.
            monthTab.Bounds = new RectangleF(ContentRight - yearW - 4 - monthW, 307, monthW, 26);
            yearTab.Bounds = new RectangleF(ContentRight - yearW, 307, yearW, 26);
            monthTab.Selected = calView == CalView.Month;
            yearTab.Selected = calView == CalView.Year;

            DateTime now = DateTime.Today;
            // Forward stops at the current month, or the current year in year view. With today in
            // year Y, back stops at January of Y−3, or at Y−3 itself in year view.
            nextButton.Enabled = calView == CalView.Year
                ? viewYear < now.Year
                : new DateTime(viewYear, viewMonth, 1) < new DateTime(now.Year, now.Month, 1);
            prevButton.Enabled = viewYear > now.Year - 3
                || (calView == CalView.Month && viewMonth > 1);
        }

        private void ResetCalendar()
        {
            loadRequest++;
            // Every cached request and both data sets are cleared, so reopening starts at today's
            // month with fresh fetches.
            monthRequests.Clear(); yearRequests.Clear();
            loading = false;
            if (animTimer != null) animTimer.Stop();
            monthData = null; yearData = null;
            hoverDay = null; hoverMonthTitle = 0;
            calView = CalView.Month;
            viewYear = DateTime.Today.Year;
            viewMonth = DateTime.Today.Month;
        }

        private void OpenCalendar()
        {
            ResetCalendar();
            BeginViewLoad();
        }

        private void Navigate(int delta)
        {
            if (calView == CalView.Year)
                viewYear += delta;
            else
            {
                // Stepping from the first of the month always gives a valid date and carries the
                // year, e.g. month 1 with delta −1 gives month 12 of the previous year.
                DateTime target = new DateTime(viewYear, viewMonth, 1).AddMonths(delta);
                viewYear = target.Year;
                viewMonth = target.Month;
            }
            BeginViewLoad();
            LayoutCalendarButtons();
        }

        private void SwitchView(CalView view)
        {
            // Re-selecting the current view does nothing, so there is no duplicate telemetry or
            // reload.
            if (calView == view) return;
            calView = view;
            Telemetry.Track("calendar_view", "view", view == CalView.Year ? "year" : "month");
            BeginViewLoad();
            PlaceNearTray();
        }

        private Task<MonthData> MonthRequest(int year, int month)
        {
            // The month is not zero-padded here. ReadyMonth and ForgetOtherRequests build the same
            // key, so the three must stay identical.
            string key = year + "-" + month;
            Task<MonthData> task;
            // Requests are memoised per period. A pending or finished task is reused, and a
            // faulted one is replaced so a failed fetch is retried on the next ask.
            if (!monthRequests.TryGetValue(key, out task) || task.IsFaulted)
                monthRequests[key] = task = Fichajes.FetchMonthAsync(year, month);
            return task;
        }

        private Task<YearData> YearRequest(int year)
        {
            Task<YearData> task;
            if (!yearRequests.TryGetValue(year, out task) || task.IsFaulted)
                yearRequests[year] = task = Fichajes.FetchYearAsync(year);
            return task;
        }

        private MonthData ReadyMonth(int year, int month)
        {
            Task<MonthData> task;
            // This never blocks. It gives data only after successful completion, and null while
            // the task is pending, faulted or cancelled.
            return monthRequests.TryGetValue(year + "-" + month, out task)
                && task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        }

        private YearData ReadyYear(int year)
        {
            Task<YearData> task;
            return yearRequests.TryGetValue(year, out task)
                && task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        }

        private void ForgetOtherRequests()
        {
            string key = viewYear + "-" + viewMonth;
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws. Only the request for the period on screen survives, and in year view every
            // month request goes.
            foreach (string stale in new List<string>(monthRequests.Keys))
                if (calView != CalView.Month || stale != key) monthRequests.Remove(stale);
            foreach (int staleYear in new List<int>(yearRequests.Keys))
                if (calView != CalView.Year || staleYear != viewYear) yearRequests.Remove(staleYear);
        }

        private void RefreshCalendarData()
        {
            // Cached tasks are dropped so later views refetch. The data on screen is read again
            // only when no load is running and a session exists.
            monthRequests.Clear(); yearRequests.Clear();
            if (loading || !Session.IsLoggedIn) return;
            if (monthData != null) monthData = Fichajes.GetMonth(monthData.Year, monthData.Month);
            if (yearData != null) yearData = Fichajes.GetYear(yearData.Year);
            hoverDay = null;
        }

        private string PdfPeriod()
        {
            // With the details panel closed the PDF always covers today's month, whatever was last
            // browsed. PdfFileName and BuildPdf follow the same rule.
            if (DetailsOpen && calView == CalView.Year) return Dates.PeriodYear(viewYear);
            int year = DetailsOpen ? viewYear : DateTime.Today.Year;
            int month = DetailsOpen ? viewMonth : DateTime.Today.Month;
            return Dates.PeriodMonth(month, year);
        }

        private string PdfFileName()
        {
            // Only the part of the user name before '@' is used. A null user gives an empty part.
            string user = (Session.User ?? "").Split('@')[0];
            if (DetailsOpen && calView == CalView.Year) return L10n.T("pdf.file") + "_" + viewYear + "_" + user + ".pdf";
            int year = DetailsOpen ? viewYear : DateTime.Today.Year;
            int month = DetailsOpen ? viewMonth : DateTime.Today.Month;
            return L10n.T("pdf.file") + "_" + year + "-" + month.ToString("00") + "_" + user + ".pdf";
        }

        private PdfReport BuildPdf()
        {
            PdfReport pdf = new PdfReport();
            Bitmap logo = (Bitmap)Assets.LoadImage("logo_color.png");
            // The logo's width keeps its aspect ratio at LogoHeight. The bitmap is disposed even
            // if drawing throws.
            try { pdf.Image(logo, 50, 40, LogoHeight * logo.Width / logo.Height, LogoHeight); }
            finally { logo.Dispose(); }

            string period = PdfPeriod();
            pdf.Text(50, 108, L10n.F("pdf.title", char.ToUpperInvariant(period[0]) + period.Substring(1)), 18, true);
            pdf.Text(50, 128, Session.DisplayName + " (" + Session.User + ")", 11, gray: 0.35f);
            DateTime now = DateTime.Now;
            pdf.Text(50, 144, L10n.F("pdf.generated", Dates.Full(now).ToLower(L10n.Culture), now.ToString("HH:mm")), 9, gray: 0.5f);
            pdf.Rect(50, 156, 495, 3, 0.9843137f, 0.6901961f, 0.23137255f);

            bool byYear = DetailsOpen && calView == CalView.Year;
            PeriodStats s; MonthData month; YearData year;
            List<string[]> rows = new List<string[]>();
            if (byYear)
            {
                year = Fichajes.GetYear(viewYear);
                s = year.Stats;
                foreach (MonthData m in year.Months)
                    rows.Add(new[] { Dates.MonthTitle(m.Month), FormatDuration(m.Stats.Total),
                        m.Stats.WorkedDays.ToString(), FormatDuration(m.Stats.Average), m.Stats.Incidents.ToString() });
            }
            else
            {
                month = Fichajes.GetMonth(DetailsOpen ? viewYear : DateTime.Today.Year,
                    DetailsOpen ? viewMonth : DateTime.Today.Month);
                s = month.Stats;
                foreach (DayRecord d in month.Days)
                {
                    List<string> punches = new List<string>();
                    // A punch with no Out time yet shows as --:--.
                    foreach (Punch p in d.Punches) punches.Add(p.In.ToString("HH:mm") + "-" + (p.Out.HasValue ? p.Out.Value.ToString("HH:mm") : "--:--"));
                    rows.Add(new[] { Dates.ShortDay(d.Date) + " " + d.Date.Day, string.Join("  ", punches),
                        d.Worked > TimeSpan.Zero ? ShortDuration(d.Worked) : "", DayStatus(d).Split('·')[0].Trim() });
                }
            }

            string[] labels = { L10n.T("stats.hours"), L10n.T("stats.days"), L10n.T("stats.average"), L10n.T("stats.incidents") };
            string[] values = { FormatDuration(s.Total), s.WorkedDays.ToString(), FormatDuration(s.Average), s.Incidents.ToString() };
            // Four tiles spaced evenly across the 495-wide band from 50: 495 / 4 = 123.75 apart.
            float[] tileX = { 50, 173.75f, 297.5f, 421.25f };
            for (int i = 0; i < 4; i++)
            {
                pdf.Text(tileX[i], 182, labels[i], 9, gray: 0.45f);
                pdf.Text(tileX[i], 200, values[i], 14, true);
            }

            string[] head = byYear ? new[] { L10n.T("pdf.col.month"), L10n.T("pdf.col.hours"), L10n.T("pdf.col.days"), L10n.T("pdf.col.average"), L10n.T("stats.incidents") }
                : new[] { L10n.T("pdf.col.day"), L10n.T("pdf.col.punches"), L10n.T("pdf.col.hours"), L10n.T("pdf.col.status") };
            float[] cols = byYear ? new float[] { 50, 180, 280, 360, 460 } : new float[] { 50, 110, 350, 410 };
            float y = 236;
            float rowStep = byYear ? 20 : 17;
            for (int i = 0; i < head.Length; i++) pdf.Text(cols[i], y, head[i], 9, true, 0.3f);
            pdf.Line(50, y + 6, 545, y + 6, 0.3f, 0.8f);
            foreach (string[] row in rows)
            {
                y += rowStep;
                // Once a row would fall below 782 a new page begins at 60. The column header is
                // not repeated.
                if (y > 782) { pdf.NewPage(); y = 60; }
                for (int i = 0; i < row.Length; i++) pdf.Text(cols[i], y, row[i], 9, i == 0, 0.1f);
                pdf.Line(50, y + 6, 545, y + 6, 0.88f, 0.5f);
            }
            // The footer goes on whichever page is current once all rows are written.
            pdf.Text(50, 812, L10n.T("pdf.footer"), 8, gray: 0.55f);
            return pdf;
        }

        /// <summary>
        /// Monday-first column index: Sunday (0) becomes 6 and Monday (1) becomes 0.
        /// </summary>
        private static int MondayIndex(DateTime d) { return ((int)d.DayOfWeek + 6) % 7; }

        private RectangleF MonthCell(DateTime date)
        {
            const float cell = 49.714287f;
            // Cells are counted from the weekday of the 1st. A month starting on Wednesday puts
            // day 1 at index 2 and day 6 at index 7, the first column of row two.
            int index = MondayIndex(new DateTime(date.Year, date.Month, 1)) + date.Day - 1;
            return new RectangleF(SidePadding + (index % 7) * (cell + MonthGap), MonthGridTop + (index / 7) * (MonthCellH + MonthGap), cell, MonthCellH);
        }

        private static PointF MiniOrigin(int month)
        {
            int i = month - 1;
            // Twelve mini months in a 6 by 2 grid: months 1–6 on the first row, 7–12 on the
            // second.
            return new PointF(24 + (i % 6) * (MiniW + MiniColGap), YearMonthsTop + (i / 6) * (MiniH + MiniRowGap));
        }

        private static RectangleF MiniTitle(int month)
        {
            PointF p = MiniOrigin(month);
            return new RectangleF(p.X, p.Y, MiniW, 22);
        }

        private static RectangleF MiniCellRect(DateTime date)
        {
            PointF o = MiniOrigin(date.Month);
            int i = MondayIndex(new DateTime(date.Year, date.Month, 1)) + date.Day - 1;
            // Day cells start 38 below the origin, under the title at +10 and the weekday letters
            // at +29.
            return new RectangleF(o.X + (i % 7) * (MiniCell + MiniGap), o.Y + 38 + (i / 7) * (MiniCellH + MiniGap), MiniCell, MiniCellH);
        }

        private IEnumerable<KeyValuePair<DayRecord, RectangleF>> VisibleDays()
        {
            if (calView == CalView.Month)
            {
                // Year view yields nothing until year data has loaded.
                foreach (DayRecord d in monthData.Days) yield return new KeyValuePair<DayRecord, RectangleF>(d, MonthCell(d.Date));
            }
            else if (yearData != null)
            {
                foreach (MonthData m in yearData.Months)
                    foreach (DayRecord d in m.Days) yield return new KeyValuePair<DayRecord, RectangleF>(d, MiniCellRect(d.Date));
            }
        }

        private bool UpdateHoverDay(PointF bp)
        {
            DayRecord day = null;
            RectangleF cell = RectangleF.Empty;
            int month = 0;
            // There is no hover while the details panel is closed or data is loading.
            if (DetailsOpen && !loading)
            {
                foreach (KeyValuePair<DayRecord, RectangleF> entry in CalendarCells())
                {
                    if (entry.Value.Contains(bp)) { day = entry.Key; cell = entry.Value; break; }
                }
                if (yearData != null)
                    for (int m = 1; m <= 12; m++)
                        if (MiniTitle(m).Contains(bp)) month = m;
            }
            // This returns true only when the hover target changed, so the caller can skip
            // repainting otherwise.
            if (day == hoverDay && month == hoverMonthTitle) return false;
            hoverDay = day;
            hoverCell = cell;
            hoverMonthTitle = month;
            return true;
        }

        private bool HoverIsClickable()
        {
            // Clicks act only once year data is loaded, on a hovered day or month title.
            return yearData != null && (hoverDay != null || hoverMonthTitle != 0);
        }

        private void CalendarClick(PointF bp)
        {
            if (!HoverIsClickable()) return;
            // viewYear is kept. A day opens its own month, a title opens that month.
            viewMonth = hoverDay != null ? hoverDay.Date.Month : hoverMonthTitle;
            calView = CalView.Month;
            BeginViewLoad();
            PlaceNearTray();
        }

        private void DrawCalendar(Graphics g)
        {
            using (Pen sep = new Pen(Border, Math.Max(1, scale)))
                g.DrawLine(sep, 24 * scale, 294 * scale, ContentRight * scale, 294 * scale);
            string title = calView == CalView.Year ? viewYear.ToString() : Dates.MonthYear(viewMonth, viewYear);
            DrawText(g, title, 18, TimeColor, 124, HeaderCenter, Align.Center, "D", 184);
            foreach (PanelButton b in calendarButtons) DrawButton(g, b);
            DrawSwipePages(g);
            DrawFooter(g);
            // Future days get no popover.
            if (hoverDay != null && hoverDay.Kind != DayKind.Future) DrawPopover(g, hoverDay, hoverCell);
        }

        private void DrawStats(Graphics g, PeriodStats s, string daysLabel)
        {
            string[] values = { FormatDuration(s.Total), s.WorkedDays.ToString(), FormatDuration(s.Average), s.Incidents.ToString() };
            string[] labels = { L10n.T("stats.hours"), daysLabel, L10n.T("stats.average"), L10n.T("stats.incidents") };
            Color[] colors = { AccentText, TimeColor, TimeColor, s.Incidents > 0 ? Error : Success };
            List<RectangleF> tiles = new List<RectangleF>(StatsCells());
            string[][] lines = new string[4][];
            bool twoLines = false;
            for (int i = 0; i < 4; i++)
            {
                string label = labels[i];
                lines[i] = new[] { label };
                if (MeasureAdvance(g, label, 12 * scale) / scale > tiles[i].Width - 8 && label.IndexOf(' ') > 0)
                {
                    // The label is split at the space nearest its middle, and ties go to the
                    // earlier space. For length 11 with spaces at 3 and 7, the middle is 5, both
                    // are 2 away, and the split is at 3.
                    int split = label.Length / 2, before = label.LastIndexOf(' ', split), after = label.IndexOf(' ', split);
                    int at = before < 0 ? after : after < 0 ? before : split - before <= after - split ? before : after;
                    lines[i] = new[] { label.Substring(0, at), label.Substring(at + 1) };
                    // One wrapped label moves every tile's value up, so values stay level across
                    // all four tiles.
                    twoLines = true;
                }
            }
            for (int i = 0; i < 4; i++)
            {
                RectangleF rect = tiles[i];
                FillRounded(g, rect, TileFill, 8);
                float cx = rect.Left + rect.Width / 2;
                float labelWidth = Room(rect.Width - 8);
                DrawText(g, values[i], 20, colors[i], cx, rect.Top + (twoLines ? 18 : 21), Align.Center, "0");
                if (lines[i].Length == 1)
                    DrawText(g, lines[i][0], 12, Muted, cx, rect.Top + (twoLines ? 40 : 42), Align.Center, "D", labelWidth);
                else
                {
                    DrawText(g, lines[i][0], 11, Muted, cx, rect.Top + 36, Align.Center, "D", labelWidth);
                    DrawText(g, lines[i][1], 11, Muted, cx, rect.Top + 47, Align.Center, "D", labelWidth);
                }
            }
        }

        private void DrawMonth(Graphics g, MonthData data)
        {
            DrawWeekLetters(g);
            DateTime today = DateTime.Today;
            foreach (DayRecord d in data.Days)
            {
                RectangleF cell = MonthCell(d.Date);
                // Future and weekend days are dimmed. Holidays keep the normal fill but a muted
                // number.
                bool dim = d.Kind == DayKind.Future || d.Kind == DayKind.Weekend;
                bool hovered = d == hoverDay && d.Kind != DayKind.Future;
                FillRounded(g, cell, hovered ? SecondaryHover : dim ? CellFillDim : CellFill, 6);
                if (d.Date == today) StrokeRounded(g, cell, AccentOrange, 1.5f, 6);
                float x = cell.Left + cell.Width / 2;
                Color center = d.Kind == DayKind.Future ? Disabled : d.Kind == DayKind.Weekend || d.Kind == DayKind.Holiday ? Muted
                    : d.Date == today ? TimeColor : CellText;
                DrawText(g, d.Date.Day.ToString(), 14, center, x, cell.Top + 12);
                string line = null;
                Color hours = KindColor(d.Kind);
                // Future and weekend days get no second line. Missing days show a dash.
                switch (d.Kind)
                {
                    case DayKind.Working: case DayKind.Complete: case DayKind.Partial: case DayKind.Incident:
                        line = ShortDuration(d.Worked); break;
                    case DayKind.Missing: line = "—"; break;
                    case DayKind.Holiday: line = L10n.T("cell.holiday"); break;
                }
                if (line != null) DrawText(g, line, 12, hours, x, cell.Top + 28);
            }
        }

        private void DrawWeekLetters(Graphics g)
        {
            const float cell = 49.714287f;
            for (int i = 0; i < 7; i++)
                DrawText(g, WeekLetters[i], 12, Muted, 24 + i * (cell + MonthGap) + cell / 2, MonthWeekdaysCenter, Align.Center, "D");
        }

        private void DrawMiniMonth(Graphics g, MonthData m)
        {
            PointF o = MiniOrigin(m.Month);
            bool future = new DateTime(m.Year, m.Month, 1) > DateTime.Today;
            bool titleHover = hoverMonthTitle == m.Month;
            DrawText(g, Dates.MonthTitle(m.Month), 15, titleHover ? AccentText : future ? Muted : TimeColor,
                o.X, o.Y + 10, Align.Left, "D");
            if (m.Stats.Total > TimeSpan.Zero)
                DrawText(g, ShortDuration(m.Stats.Total), 13, m.Stats.Incidents > 0 ? Error : Muted,
                    o.X + MiniW, o.Y + 10, Align.Right);
            for (int i = 0; i < 7; i++)
                DrawText(g, WeekLetters[i], 10, Disabled, o.X + i * 24 + 11, o.Y + 29,
                    Align.Center, "D");
            DateTime today = DateTime.Today;
            foreach (DayRecord d in m.Days)
            {
                RectangleF rect = MiniCellRect(d.Date);
                Color heat = HeatColor(d.Kind);
                using (SolidBrush b = new SolidBrush(heat)) g.FillRectangle(b, Scale(rect));
                // Today and the hovered day are outlined. Hover takes the outline colour when both
                // apply.
                if (d.Date == today || d == hoverDay)
                {
                    using (Pen pen = new Pen(d == hoverDay ? TimeColor : AccentOrange, 1.5f * scale))
                        g.DrawRectangle(pen, Scale(rect).X, Scale(rect).Y, Scale(rect).Width, Scale(rect).Height);
                }
                // Day numbers turn near-black on bright heat colours (brightness over 0.35) so
                // they stay readable.
                bool bright = heat.GetBrightness() > 0.35f;
                DrawText(g, d.Date.Day.ToString(), 10,
                    bright ? Color.FromArgb(25, 25, 25) : d.Kind == DayKind.Future ? Disabled : Muted,
                    rect.Left + rect.Width / 2, rect.Top + rect.Height / 2, Align.Center, "0");
            }
        }

        private void DrawFooter(Graphics g)
        {
            float y = CalTop + CalendarHeight - 18;
            string[] names = { L10n.T("legend.complete"), L10n.T("legend.partial"), L10n.T("legend.working"), L10n.T("legend.incident"), L10n.T("legend.holiday") };
            // The incident entry's dot uses DayKind.Missing's colour. names and kinds pair by
            // index.
            DayKind[] kinds = { DayKind.Complete, DayKind.Partial, DayKind.Working, DayKind.Missing, DayKind.Holiday };
            float x = SidePadding;
            for (int i = 0; i < names.Length; i++)
            {
                using (SolidBrush b = new SolidBrush(KindColor(kinds[i]))) g.FillEllipse(b, Scale(new RectangleF(x, y - 4, 8, 8)));
                DrawText(g, names[i], 12, Muted, x + 13, y, Align.Left, "D");
                // The next entry starts after the dot and gap (13), the text width in unscaled
                // units, and a gap of 14.
                x += 13 + MeasureAdvance(g, names[i], 12 * scale) / scale + 14;
            }
        }

        private void DrawSkeleton(Graphics g)
        {
            // All skeleton shapes go into one path so the shimmer is painted once, clipped to
            // them.
            using (GraphicsPath bars = new GraphicsPath())
            {
                foreach (RectangleF rect in StatsCells())
                {
                    FillRounded(g, rect, TileFill, 8);
                    float cx = rect.Left + rect.Width / 2;
                    AddBar(bars, new RectangleF(cx - rect.Width * 0.26f, rect.Top + 14, rect.Width * 0.52f, 14));
                    AddBar(bars, new RectangleF(cx - rect.Width * 0.34f, rect.Top + 38, rect.Width * 0.68f, 8));
                }
                DateTime today = DateTime.Today;
                if (calView == CalView.Month)
                {
                    DrawWeekLetters(g);
                    DateTime first = new DateTime(viewYear, viewMonth, 1);
                    for (int i = 0; i < DateTime.DaysInMonth(viewYear, viewMonth); i++)
                    {
                        DateTime d = first.AddDays(i);
                        RectangleF rect = MonthCell(d);
                        // The skeleton can only guess from the calendar: weekends and future days
                        // are dim and get no bar, and holidays are not known yet.
                        bool dim = d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;
                        bool future = d > today;
                        FillRounded(g, rect, dim || future ? CellFillDim : CellFill, 6);
                        if (d == today) StrokeRounded(g, rect, AccentOrange, 1.5f, 6);
                        float cx = rect.Left + rect.Width / 2;
                        DrawText(g, d.Day.ToString(), 14, future ? Disabled : dim ? Muted
                            : d == today ? TimeColor : CellText, cx, rect.Top + 12);
                        if (!dim && !future) AddBar(bars, new RectangleF(cx - 13, rect.Top + 24, 26, 8));
                    }
                }
                else
                {
                    for (int m = 1; m <= 12; m++)
                    {
                        PointF o = MiniOrigin(m);
                        DateTime first = new DateTime(viewYear, m, 1);
                        DrawText(g, Dates.MonthTitle(m), 15, first > today ? Muted : TimeColor, o.X, o.Y + 10, Align.Left, "D");
                        if (first <= today) AddBar(bars, new RectangleF(o.X + MiniW - 30, o.Y + 5, 30, 10));
                        for (int i = 0; i < 7; i++)
                            DrawText(g, WeekLetters[i], 10, Disabled, o.X + i * 24 + 11, o.Y + 29, Align.Center, "D");
                        for (int i = 0; i < DateTime.DaysInMonth(viewYear, m); i++)
                        {
                            DateTime d = first.AddDays(i);
                            RectangleF rect = MiniCellRect(d);
                            // Future mini cells get a plain dim fill. Past cells and today join
                            // the shimmering shapes.
                            if (d > today) { using (SolidBrush b = new SolidBrush(CellFillDim)) g.FillRectangle(b, Scale(rect)); }
                            else bars.AddRectangle(Scale(rect));
                        }
                    }
                }
                FillShimmer(g, bars);
            }
        }

        private void AddBar(GraphicsPath bars, RectangleF r)
        {
            using (GraphicsPath path = RoundedRect(Scale(r), r.Height / 2 * scale)) bars.AddPath(path, false);
        }

        private void FillShimmer(Graphics g, GraphicsPath shapes)
        {
            using (SolidBrush b = new SolidBrush(SkeletonBase)) g.FillPath(b, shapes);
            const int period = 1600;
            float beam = 140 * scale;
            float width = FormWidth * scale;
            // The beam crosses from −beam to width+beam every 1600 ms, so it enters and leaves
            // fully off the edge. At 800 ms it sits at width / 2. The double modulo keeps the
            // value non-negative after TickCount wraps negative.
            float cx = ((Environment.TickCount % period + period) % period) / (float)period * (width + 2 * beam) - beam;
            RectangleF clip = new RectangleF(cx - beam, 0, 2 * beam, ClientSize.Height);
            using (LinearGradientBrush beamBrush = new LinearGradientBrush(new PointF(clip.Left, 0), new PointF(clip.Right, beam * 0.5f), Color.Transparent, Color.Transparent))
            {
                ColorBlend blend = new ColorBlend();
                blend.Colors = new[] { Color.FromArgb(0, SkeletonShine), SkeletonShine, Color.FromArgb(0, SkeletonShine) };
                blend.Positions = new[] { 0f, 0.5f, 1f };
                beamBrush.InterpolationColors = blend;
                // The clip is saved and put back so the beam lands only inside the shapes and
                // later drawing is unaffected. The saved Region is disposed once restored.
                Region old = g.Clip;
                g.SetClip(shapes, CombineMode.Intersect);
                g.FillRectangle(beamBrush, clip);
                g.Clip = old;
                old.Dispose();
            }
        }
    }
}
