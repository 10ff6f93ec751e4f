/*
 * Draws the day popover, maps day kinds to status text and colours, builds the borderless
 * always-on-top clock window, and sizes and places it near the tray. ShowClock records the cursor
 * as the anchor, starts the splash and the ad, and calls PlaceNearTray. PlaceNearTray sets the
 * shared scale field from the monitor DPI and the free space, then lays out the buttons and the
 * login inputs. A 200 ms timer drives Tick, which repaints only when the shown second changes or a
 * status message expires. Session, language, palette and Fichajes events reset or re-lay out the
 * shared panel, hover and calendar state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RallaVan
{
internal sealed partial class ClockForm : Form
{
    /// <summary>
    /// Builds one text row per punch, sizes a 230-wide card from the row count, and centres it over
    /// the cell, clamped to the form. The card goes above the cell, or below it when there is no
    /// room. It then paints the shadow, fill and border, followed by the date heading, the coloured
    /// status line and the punch rows.
    /// </summary>
    void DrawPopover(Graphics g, DayRecord d, RectangleF cell)
    {
        var rows = new List<KeyValuePair<string, string>>();
        foreach (Punch p in d.Punches)
        {
            // A punch with no Out time counts as still running only on a Working day; on any other
            // kind of day it is labelled as a missing clock-out.
            string openEnd = d.Kind == DayKind.Working ? L10n.T("punch.open") : L10n.T("punch.noout");
            string range = p.In.ToString("HH:mm") + " – " + (p.Out.HasValue ? p.Out.Value.ToString("HH:mm") : openEnd);
            // A closed punch shows Out minus In. An open punch on a Working day counts up to the
            // current time, and an open punch on any other day shows no duration.
            string duration = p.Out.HasValue ? FormatDuration(p.Out.Value - p.In)
                : d.Kind == DayKind.Working ? FormatDuration(DateTime.Now - p.In) : "";
            rows.Add(new KeyValuePair<string, string>(range, duration));
        }

        // With two punches the height is 54 + (6 + 2*20) + 12 - 4 = 108; with no punches the rows
        // block drops out and the height is 62.
        float height = 54f + (rows.Count > 0 ? 6 + rows.Count * 20f : 0) + 12f - 4f;
        // Centres the box on the cell (cell centre minus half of 230) and keeps 8 units of margin
        // on both sides. For example, with FormWidth 400 and a cell centre at 380, the 265 result
        // is clamped to 162.
        float left = Math.Max(8f, Math.Min(FormWidth - 8f - 230f, cell.Left + cell.Width / 2f - 115f));
        float top = cell.Top - 8f - height;
        // If the popover would start above y = 260 it flips to 8 units below the cell instead.
        if (top < 260f) top = cell.Bottom + 8f;
        RectangleF box = new RectangleF(left, top, 230f, height);

        // The shadow is the same rounded shape offset 2 right and 4 down, filled first so the card
        // drawn next covers all of it except the lower-right edge.
        using (GraphicsPath path = RoundedRect(Scale(new RectangleF(left + 2f, top + 4f, 230f, height)), CardRadius * scale))
            using (SolidBrush shadow = new SolidBrush(P.Shadow)) g.FillPath(shadow, path);
        FillRounded(g, box, PopoverFill, CardRadius);
        StrokeRounded(g, box, PopoverBorder, 1, CardRadius);

        float rowH = 20f;
        // The status dot is drawn from textTop - 4 with height 8, so it sits centred on the same y
        // that the status text receives.
        float textTop = top + 12f + 9f;
        float textWidth = 254f;
        string heading = Dates.DayMonth(d.Date);
        DrawText(g, heading, 16f, TimeColor, left + 12f, textTop, Align.Left, "D", textWidth);
        textTop += 22f;
        using (SolidBrush dot = new SolidBrush(KindColor(d.Kind)))
            g.FillEllipse(dot, Scale(new RectangleF(left + 12f, textTop - 4f, 8f, 8f)));
        DrawText(g, DayStatus(d), 14f, CellText, left + 12f + 14f, textTop, Align.Left, "D", textWidth - 14f);
        // Each row adds 20 before drawing, so the first punch row lands 26 units below the status
        // line.
        textTop += 6;
        foreach (KeyValuePair<string, string> row in rows)
        {
            textTop += rowH;
            DrawText(g, row.Key, 14f, TimeColor, left + 12f, textTop, Align.Left, "0");
            // The duration is right-aligned against the card's right edge minus the same 12-unit
            // padding used on the left.
            DrawText(g, row.Value, 14f, Muted, left + 230f - 12f, textTop, Align.Right, "0");
        }
    }

    /// <summary>
    /// Partial days also show the expected hours, truncated to a whole number, so a 7.5 h
    /// expectation prints as 7. Any kind not listed gives an empty string.
    /// </summary>
    static string DayStatus(DayRecord d)
    {
        switch (d.Kind)
        {
            case DayKind.Complete: return L10n.F("day.complete", FormatDuration(d.Worked));
            case DayKind.Partial: return L10n.F("day.partial", FormatDuration(d.Worked), (int)d.Expected.TotalHours);
            case DayKind.Working: return L10n.F("day.working", FormatDuration(d.Worked));
            case DayKind.Incident: return L10n.T("day.incident");
            case DayKind.Missing: return L10n.T("day.missing");
            case DayKind.Holiday: return L10n.F("day.holiday", d.Holiday);
            case DayKind.Weekend: return L10n.T("day.weekend");
            case DayKind.Pending: return L10n.T("day.pending");
            default: return "";
        }
    }

    /// <summary>
    /// Missing and Incident share the error colour; Weekend, Pending and any unlisted kind fall
    /// back to Muted.
    /// </summary>
    static Color KindColor(DayKind kind)
    {
        switch (kind)
        {
            case DayKind.Complete: return Success;
            case DayKind.Partial: return P.Partial;
            case DayKind.Working: return AccentOrange;
            case DayKind.Missing:
            case DayKind.Incident: return Error;
            case DayKind.Holiday: return HolidayColor;
            default: return Muted;
        }
    }

    /// <summary>
    /// The six listed kinds tint the cell fill toward their KindColor, 60% of the way on a light
    /// palette and 80% otherwise. Pending has its own colour, Weekend keeps the plain cell fill,
    /// and anything else uses the dim fill.
    /// </summary>
    static Color HeatColor(DayKind kind)
    {
        switch (kind)
        {
            case DayKind.Holiday:
            case DayKind.Working:
            case DayKind.Complete:
            case DayKind.Partial:
            case DayKind.Missing:
            case DayKind.Incident: return Blend(CellFill, KindColor(kind), P.IsLight ? 0.6f : 0.8f);
            case DayKind.Pending: return P.HeatPending;
            case DayKind.Weekend: return CellFill;
            default: return CellFillDim;
        }
    }

    /// <summary>
    /// Truncates to whole minutes and prints hours without a cap. For example, 1 h 5 min 40 s gives
    /// 65 minutes, shown as "1:05", and 25 hours shows as "25:00".
    /// </summary>
    static string ShortDuration(TimeSpan t)
    {
        int m = (int)t.TotalMinutes;
        return (m / 60) + ":" + (m % 60).ToString("00");
    }

    /// <summary>
    /// Linear interpolation per channel, truncated to int: with a.R = 20, b.R = 220 and f = 0.6 the
    /// red channel is 20 + 200*0.6 = 140. The three-argument FromArgb makes the result fully
    /// opaque, whatever alpha the inputs had.
    /// </summary>
    static Color Blend(Color a, Color b, float f)
    {
        return Color.FromArgb((int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f));
    }

    /// <summary>
    /// The rectangle is in logical units; both it and the radius are multiplied into pixels through
    /// scale, so the shape grows with DPI.
    /// </summary>
    void FillRounded(Graphics g, RectangleF r, Color color, float radius)
    {
        using (GraphicsPath path = RoundedRect(Scale(r), radius * scale))
            using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
    }

    /// <summary>
    /// The pen width is scaled too, so a width of 1 stays proportionally thin on high-DPI screens.
    /// </summary>
    void StrokeRounded(Graphics g, RectangleF r, Color color, float width, float radius)
    {
        using (GraphicsPath path = RoundedRect(Scale(r), radius * scale))
            using (Pen pen = new Pen(color, width * scale)) g.DrawPath(pen, path);
    }

    /// <summary>
    /// The splash runs for logo + move + reveal: 350 + 200 + 250 = 800 ms with a session and 880 +
    /// 510 + 610 = 2000 ms without one. SplashTick ends the splash once that sum has elapsed.
    /// </summary>
    static double SplashLogoMs { get { return Session.IsLoggedIn ? 350 : 880; } }
    static double SplashMoveMs { get { return Session.IsLoggedIn ? 200 : 510; } }
    static double SplashRevealMs { get { return Session.IsLoggedIn ? 250 : 610; } }

    /// <summary>
    /// Every colour accessor reads Palette.Current on each call, so a palette switch shows up on
    /// the next paint with nothing cached to refresh.
    /// </summary>
    static Palette P { get { return Palette.Current; } }
    static Color Background { get { return P.Background; } }
    static Color DateColor { get { return P.Date; } }
    static Color TimeColor { get { return P.Time; } }
    static Color Border { get { return P.Border; } }
    static Color AccentYellow { get { return P.AccentYellow; } }
    static Color AccentOrange { get { return P.AccentOrange; } }
    static Color AccentText { get { return P.AccentText; } }
    static Color Success { get { return P.Success; } }
    static Color SecondaryFill { get { return P.SecondaryFill; } }
    static Color SecondaryHover { get { return P.SecondaryHover; } }
    static Color SecondaryBorder { get { return P.SecondaryBorder; } }
    static Color ButtonText { get { return P.ButtonText; } }
    static Color Muted { get { return P.Muted; } }
    static Color Disabled { get { return P.Disabled; } }
    static Color CellText { get { return P.CellText; } }
    static Color Error { get { return P.Error; } }
    static Color InputFill { get { return P.InputFill; } }
    static Color TileFill { get { return P.TileFill; } }
    static Color CellFill { get { return P.CellFill; } }
    static Color CellFillDim { get { return P.CellFillDim; } }
    static Color SkeletonBase { get { return P.SkeletonBase; } }
    static Color SkeletonShine { get { return P.SkeletonShine; } }
    static Color PopoverFill { get { return P.PopoverFill; } }
    static Color PopoverBorder { get { return P.PopoverBorder; } }
    static Color HolidayColor { get { return P.Holiday; } }

    private readonly List<Ad> ads = new List<Ad>();
    private readonly Dictionary<string, Task<MonthData>> monthRequests = new Dictionary<string, Task<MonthData>>();

    private readonly Dictionary<int, Task<YearData>> yearRequests = new Dictionary<int, Task<YearData>>();
    /// <summary>
    /// Pixels per logical unit. PlaceNearTray sets it to DPI/96 times a fit factor of at most 1,
    /// and it sizes paths, pens, menus and the input font.
    /// </summary>
    private float scale = 1f;
    private string dateText = "";
    private string timeText = "";
    /// <summary>
    /// MinValue means the window was never hidden, so the first Toggle always passes its 300 ms
    /// check.
    /// </summary>
    private DateTime lastHiddenUtc = DateTime.MinValue;
    private readonly HashSet<int> ratePrompted = new HashSet<int>();
    private readonly List<PanelButton> rateStars = new List<PanelButton>();
    private int wizCategory = -1;
    private bool attachDevice = true;
    private readonly List<TicketCard> ticketCards = new List<TicketCard>();
    private readonly Dictionary<int, PanelButton> ticketButtonById = new Dictionary<int, PanelButton>();
    private readonly List<ThreadItem> threadItems = new List<ThreadItem>();
    private readonly float[] reviewTops = new float[3];
    private readonly List<string>[] reviewLines = new List<string>[3];
    private readonly Dictionary<string, Image> agentPhotos = new Dictionary<string, Image>();
    private DateTime lastSupportPoll = DateTime.MinValue;
    private readonly Dictionary<string, List<string>> wrapCache = new Dictionary<string, List<string>>();
    private readonly List<KeyValuePair<string, RectangleF>> avatarSpots = new List<KeyValuePair<string, RectangleF>>();
    private readonly List<PanelButton> avatarButtons = new List<PanelButton>();
    private readonly List<AttachSpot> attachSpots = new List<AttachSpot>();
    private readonly Dictionary<string, PanelButton> attachButtonByKey = new Dictionary<string, PanelButton>();
    private float suggestTop = -1f;
    private readonly DateTime typingStart = DateTime.UtcNow;
    private readonly List<ActionChip> actionChips = new List<ActionChip>();
    private readonly Dictionary<string, PanelButton> actionButtonByKey = new Dictionary<string, PanelButton>();
    private readonly Dictionary<string, Image> remotePhotos = new Dictionary<string, Image>();
    private readonly HashSet<string> remotePending = new HashSet<string>();
    private readonly Dictionary<string, DateTime> remoteRetryAt = new Dictionary<string, DateTime>();
    private int? swipeAnimStart;

    /// <summary>
    /// The colour logo is used on light palettes and the white one otherwise.
    /// </summary>
    Image Logo { get { return P.IsLight ? logoColor : logoWhite; } }

    public ClockForm()
    {
        Text = "RallaVan";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Scaling is handled by hand through the scale field, so WinForms auto-scaling is switched
        // off.
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Background;
        // The form paints everything itself, double-buffered, and repaints on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        logoWhite = Assets.LoadImage("logo_white.png");
        logoColor = Assets.LoadImage("logo_color.png");
        logisoso = Assets.Logisoso;

        punchButton = new PanelButton { Primary = true, Click = PunchAsync };
        detailsButton = new PanelButton { Click = OnToggleDetails, GlyphRight = true };
        pdfButton = new PanelButton { Text = "PDF", Click = DownloadPdfAsync, Glyph = MaterialIcon.PictureAsPdf };
        profileButton = new PanelButton { Text = "", Ghost = true, Click = delegate { TogglePanel(Panel.Profile); } };
        minimizeButton = new PanelButton { Text = "", Ghost = true, Click = HideClock, Glyph = MaterialIcon.Remove };
        settingsButton = new PanelButton { Text = "", Ghost = true, Click = OnSettings, Glyph = MaterialIcon.Settings };
        helpButton = new PanelButton { Text = "", Ghost = true, Click = delegate { TogglePanel(Panel.Help); }, Glyph = MaterialIcon.Help };
        // The settings and minimize buttons appear in both the session list and the login list, so
        // one LayoutButtons pass positions them for either state.
        sessionButtons = new List<PanelButton> { punchButton, detailsButton, pdfButton, helpButton, settingsButton, profileButton, minimizeButton };
        loginButton = new PanelButton { Primary = true, Click = SubmitLoginAsync, Glyph = MaterialIcon.ArrowForward, GlyphRight = true };
        loginButtons = new List<PanelButton> { loginButton, settingsButton, minimizeButton };

        InitAd();

        userBox = CreateInput(false);
        passBox = CreateInput(true);

        hint = new ToolTip();
        hint.OwnerDraw = true;
        hint.Draw += DrawHint;

        settingsMenu = new SettingsMenu();
        foreach (ContextMenuStrip strip in new ContextMenuStrip[] { settingsMenu.Strip, settingsMenu.LanguageStrip })
            strip.Closed += delegate { menuOpen = false; hovered = pressed = null; Invalidate(); };

        timer = new Timer();
        // Ticks five times a second, but Tick only invalidates when the formatted second or date
        // changes, or a status expires.
        timer.Interval = 200;
        timer.Tick += delegate { Tick(false); };

        splashTimer = new Timer();
        // About 60 frames per second while the splash animation runs.
        splashTimer.Interval = 16;
        splashTimer.Tick += delegate { SplashTick(); };

        // These run before ApplyLanguage because it calls ApplyCalendarLanguage,
        // ApplyPanelLanguage and LayoutButtons, which lay out the calendar and panel buttons. The
        // global events are subscribed last, after every field their handlers touch exists.
        InitCalendar();
        InitPanels();
        ApplyLanguage();
        Fichajes.Changed += OnFichajesChanged;
        Session.Changed += OnSessionChanged;
        L10n.Changed += OnLanguageChanged;
        Palette.Changed += OnPaletteChanged;
    }

    /// <summary>
    /// Cue banners are only pushed to inputs whose handle already exists; otherwise the
    /// HandleCreated handler from CreateInput sets them later. The login button keeps its text
    /// while a login is in progress. The function also clears any login error and lays the buttons
    /// out again.
    /// </summary>
    void ApplyLanguage()
    {
        detailsButton.Text = L10n.T("details");
        profileButton.Hint = L10n.T("profile");
        minimizeButton.Hint = L10n.T("minimize");
        settingsButton.Hint = L10n.T("settings");
        helpButton.Hint = L10n.T("help");
        if (!loggingIn) loginButton.Text = L10n.T("login");
        ApplyCalendarLanguage();
        ApplyPanelLanguage();
        if (userBox.IsHandleCreated) NativeMethods.SetCueBanner(userBox.Handle, L10n.T("login.user"));
        if (passBox.IsHandleCreated) NativeMethods.SetCueBanner(passBox.Handle, L10n.T("login.password"));
        loginError = null;
        LayoutButtons();
    }

    /// <summary>
    /// Besides relabelling, this hides any open tooltip, reloads calendar data and forces a clock
    /// redraw, so dates are reformatted at once.
    /// </summary>
    void OnLanguageChanged(object sender, EventArgs e)
    {
        ApplyLanguage();
        hint.Hide(this);
        RefreshCalendarData();
        Tick(true);
    }

    /// <summary>
    /// The rounded corners are reapplied with the new border colour, and Invalidate(true) repaints
    /// child controls too.
    /// </summary>
    void OnPaletteChanged(object sender, EventArgs e)
    {
        BackColor = Background;
        userBox.BackColor = passBox.BackColor = InputFill;
        userBox.ForeColor = passBox.ForeColor = TimeColor;
        ApplySupportPalette();
        if (IsHandleCreated) NativeMethods.ApplyRoundedCorners(Handle, Border);
        Invalidate(true);
    }

    /// <summary>
    /// When logged in, settings is an in-window panel. When logged out, the context menu opens 4
    /// scaled pixels below the settings button, with the menu scaled to match.
    /// </summary>
    void OnSettings()
    {
        hint.Hide(this);
        if (Session.IsLoggedIn)
        {
            TogglePanel(Panel.Settings);
            return;
        }
        RectangleF b = Scale(settingsButton.Bounds);
        menuOpen = true;
        settingsMenu.SetScale(scale);
        settingsMenu.Strip.Show(this, new Point((int)b.Left, (int)b.Bottom + (int)(4 * scale)));
    }

    void DrawHint(object sender, DrawToolTipEventArgs e)
    {
        // The border is drawn at Width - 1 and Height - 1 so its right and bottom edges fall
        // inside the tooltip bounds.
        using (SolidBrush b = new SolidBrush(P.PopoverFill)) e.Graphics.FillRectangle(b, e.Bounds);
        using (Pen p = new Pen(P.PopoverBorder))
        e.Graphics.DrawRectangle(p, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, TimeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Inputs start hidden until LayoutInputs shows them. Typing into either one clears a displayed
    /// login error.
    /// </summary>
    TextBox CreateInput(bool password)
    {
        TextBox box = new TextBox();
        box.BorderStyle = BorderStyle.None;
        box.BackColor = InputFill;
        box.ForeColor = TimeColor;
        box.UseSystemPasswordChar = password;
        box.Visible = false;
        box.HandleCreated += delegate { NativeMethods.SetCueBanner(box.Handle, L10n.T(password ? "login.password" : "login.user")); };
        box.GotFocus += delegate { Invalidate(); };
        box.LostFocus += delegate { Invalidate(); };
        box.TextChanged += delegate { if (loginError != null) { loginError = null; Invalidate(); } };
        Controls.Add(box);
        return box;
    }

    IEnumerable<PanelButton> ActiveButtons
    {
        // Returns a new list each call: the session buttons plus the calendar buttons when details
        // are open, or the panel buttons otherwise.
        get { if (!Session.IsLoggedIn) return loginButtons; List<PanelButton> all = new List<PanelButton>(sessionButtons); all.AddRange(DetailsOpen ? calendarButtons : PanelButtons); return all; }
    }

    bool DetailsOpen { get { return panel == Panel.Details; } }

    float FormWidth { get { return Session.IsLoggedIn ? (DetailsOpen ? CalendarWidth : (SupportOpen ? SupportWidth : BaseWidth)) : BaseWidth; } }
    float FormHeight { get { return Session.IsLoggedIn ? CompactHeight + (DetailsOpen ? CalendarHeight : PanelHeight) : LoginHeight; } }
    /// <summary>
    /// Centres the BaseWidth content inside a wider form. For example, a 600-wide form with a 400
    /// base gives an offset of 100.
    /// </summary>
    float LeftOffset { get { return (FormWidth - BaseWidth) / 2f; } }

    /// <summary>
    /// The punch button is 146 wide, details sits 8 after it at +154, and PDF starts at +272 and
    /// stretches to the content's right padding. The icons are 30 squares with 4-unit gaps from 12
    /// inside the right edge. Settings takes the third slot when logged in (after profile) and the
    /// second when logged out. Help sits at FormWidth - 144, the fourth slot.
    /// </summary>
    void LayoutButtons()
    {
        float punchLeft = SidePadding + LeftOffset;
        punchButton.Bounds = new RectangleF(punchLeft, ButtonsTop, 146f, ButtonHeight);
        detailsButton.Bounds = new RectangleF(punchLeft + 154f, ButtonsTop, 110f, ButtonHeight);
        pdfButton.Bounds = new RectangleF(punchLeft + 154f + 118f, ButtonsTop, BaseWidth + LeftOffset - SidePadding - punchLeft - 154f - 118f, ButtonHeight);
        minimizeButton.Bounds = new RectangleF(FormWidth - 12f - 30f, 12f, 30f, 30f);
        profileButton.Bounds = new RectangleF(FormWidth - 12f - 2 * 30f - 4f, 12f, 30f, 30f);
        int n = Session.IsLoggedIn ? 3 : 2;
        settingsButton.Bounds = new RectangleF(FormWidth - 12f - n * 30f - (n - 1) * 4, 12f, 30f, 30f);
        helpButton.Bounds = new RectangleF(FormWidth - 12f - 120f - 12f, 12f, 30f, 30f);
        loginButton.Bounds = new RectangleF(SidePadding, LoginButtonTop, 372f, ButtonHeight);
        LayoutCalendarButtons();
        LayoutPanelButtons();
    }

    protected override CreateParams CreateParams
    {
        // Adds the drop-shadow class style and the tool-window extended style to the window's
        // creation parameters.
        get { CreateParams cp = base.CreateParams; cp.ClassStyle |= CS_DROPSHADOW; cp.ExStyle |= WS_EX_TOOLWINDOW; return cp; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.ApplyRoundedCorners(Handle, Border);
    }

    public void Toggle()
    {
        // A show request arriving within 300 ms after a hide is ignored.
        if (Visible) HideClock();
        else if ((DateTime.UtcNow - lastHiddenUtc).TotalMilliseconds > 300) ShowClock("tray");
    }

    public void ShowClock() { ShowClock("menu"); }

    /// <summary>
    /// Telemetry, the splash and the ad start only when the window was hidden. The cursor position
    /// becomes the anchor that picks the monitor and DPI. Login focus waits for SplashTick when a
    /// splash is running.
    /// </summary>
    public void ShowClock(string source)
    {
        Tick(true);
        anchor = Cursor.Position;
        if (!Visible)
        {
            Telemetry.Track("app_open", "source", source, "session", Session.IsLoggedIn);
            splashing = true;
            splashStart = DateTime.UtcNow;
            splashTimer.Start();
            StartAd(SplashLogoMs + SplashMoveMs);
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        PlaceNearTray();
        if (!Visible) Show();
        Activate();
        NativeMethods.SetForegroundWindow(Handle);
        if (!Session.IsLoggedIn && !splashing) FocusLogin();
        timer.Start();
    }

    double SplashElapsed { get { return (DateTime.UtcNow - splashStart).TotalMilliseconds; } }

    void SplashTick()
    {
        // When the full splash time has passed, the splash stops, the login inputs become visible
        // and focused, and the form repaints.
        if (SplashElapsed >= SplashLogoMs + SplashMoveMs + SplashRevealMs) { EndSplash(); LayoutInputs(); if (!Session.IsLoggedIn) FocusLogin(); Invalidate(); }
        else Invalidate();
    }

    void EndSplash()
    {
        splashing = false;
        splashTimer.Stop();
    }

    void FocusLogin()
    {
        // Prefills the last user name when the box is empty, then focuses the user box if it is
        // still empty, or the password box otherwise.
        if (userBox.TextLength == 0) userBox.Text = Session.LastUser;
        (userBox.TextLength == 0 ? userBox : passBox).Focus();
    }

    /// <summary>
    /// Stops every timer and animation, clears hover state, and stamps the hide time that Toggle
    /// compares against.
    /// </summary>
    void HideClock()
    {
        timer.Stop();
        ReleaseAds();
        adTimer.Stop();
        EndSplash();
        EndAboutIntro();
        Hide();
        hint.Hide(this);
        hovered = pressed = null;
        hoverDay = null;
        lastHiddenUtc = DateTime.UtcNow;
    }

    void Tick(bool force)
    {
        DateTime now = DateTime.Now;
        // Support polling runs on every tick, even when nothing is repainted.
        PollSupport();
        string d = Dates.Full(now);
        string t = now.ToString("HH:mm:ss");
        // ShowStatus messages last 5 seconds; expiry clears the message and forces a repaint.
        if (statusText != null && now >= statusUntil) { statusText = null; force = true; }
        if (!force && d == dateText && t == timeText) return;
        dateText = d;
        timeText = t;
        Invalidate();
    }

    void ShowStatus(string text, Color color)
    {
        statusText = text;
        statusColor = color;
        statusUntil = DateTime.Now.AddSeconds(5);
        Invalidate();
    }

    private void OnFichajesChanged(object sender, EventArgs e)
    {
        RefreshCalendarData();
        Invalidate();
    }

    void OnLogout()
    {
        hint.Hide(this);
        Session.Logout("user");
    }

    void OnSessionChanged(object sender, EventArgs e)
    {
        // Any login or logout closes panels and clears wizard, calendar, status and hover state.
        // PlaceNearTray then recomputes the size, because FormWidth and FormHeight depend on the
        // session.
        panel = Panel.None;
        ResetCalendar();
        ResetWizard();
        statusText = null;
        loginError = null;
        hovered = pressed = null;
        Cursor = Cursors.Default;
        UpdateAdTimer();
        if (Visible)
        {
            PlaceNearTray();
            if (!Session.IsLoggedIn) FocusLogin(); else Focus();
        }
    }

    void OnToggleDetails()
    {
        panel = DetailsOpen ? Panel.None : Panel.Details;
        if (DetailsOpen)
        {
            Telemetry.Track("details_open");
            OpenCalendar();
        }
        else ResetCalendar();
        hovered = pressed = null;
        PlaceNearTray();
    }

    string PdfKind()
    {
        // Year only when the details calendar is open in year view; month in every other case.
        return DetailsOpen && calView == CalView.Year ? "year" : "month";
    }

    void PlaceNearTray()
    {
        Screen screen = Screen.FromPoint(anchor);
        // Fit within the monitor's working area, accounting for scale changes.
        float newScale = NativeMethods.DpiForPoint(anchor) / 96f;
        int margin = (int)Math.Round(BaseMargin * newScale);
        Rectangle full = screen.Bounds, work = screen.WorkingArea;
        // A taskbar at the top anchors the window top-right, one on the left anchors it
        // bottom-left, and every other layout uses bottom-right.
        bool taskbarTop = work.Top > full.Top;
        bool taskbarLeft = !taskbarTop && work.Left > full.Left;
        float fit = Math.Min(1f, Math.Min((work.Width - 2 * margin) / (FormWidth * newScale),
            (work.Height - 2 * margin) / (FormHeight * newScale)));
        scale = newScale * fit;
        int width = (int)Math.Round(FormWidth * scale);
        int height = (int)Math.Round(FormHeight * scale);
        int x, y;
        if (taskbarTop) { x = work.Right - width - margin; y = work.Top + margin; }
        else if (taskbarLeft) { x = work.Left + margin; y = work.Bottom - height - margin; }
        else { x = work.Right - width - margin; y = work.Bottom - height - margin; }
        // Buttons are laid out before Bounds changes, so the resize redraw sees the new layout.
        // LayoutInputs runs afterwards because it needs the new scale.
        LayoutButtons();
        Bounds = new Rectangle(x, y, width, height);
        LayoutInputs();
        Invalidate();
    }

    void LayoutInputs()
    {
        bool showLogin = !Session.IsLoggedIn;
        userBox.Visible = passBox.Visible = showLogin && !splashing;
        LayoutSupportInputs();
        if (!showLogin) return;
        // A new pixel-sized font is built at each layout, and the previous one is disposed only
        // after both boxes have switched to the new font.
        Font f = new Font("Segoe UI", InputEm * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        userBox.Font = passBox.Font = f;
        if (inputFont != null) inputFont.Dispose();
        inputFont = f;
        PlaceInput(userBox, InputRect(LoginUserTop));
        PlaceInput(passBox, InputRect(LoginPassTop));
    }
}
}
