/*
 * Builds the buttons, rows and cards that the panels draw and click, with positions in base units.
 * InitCalendar creates the month and year navigation and the shimmer timer, and
 * ApplyCalendarLanguage refreshes their texts. InitPanels first calls InitSupport, then builds the
 * profile, settings, help and about cards, and last gives every clickable row a button covering
 * that row. The file also holds the support boxes' setup, the ticket attachment tasks and Dispose,
 * which releases the adverts before the base form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaVan
{
    // Building the calendar's controls, the four panels' cards and the support views' boxes.
    internal sealed partial class ClockForm : Form
    {
        /// <summary>
        /// The year view uses the wider YearWidth and its own height, and ContentRight follows, so
        /// right-aligned content tracks the current view.
        /// </summary>
        float CalendarWidth { get { return calView == CalView.Year ? YearWidth : BaseWidth; } }
        float CalendarHeight { get { return calView == CalView.Year ? YearCalendarHeight : MonthCalendarHeight; } }
        float ContentRight { get { return CalendarWidth - SidePadding; } }

        void InitCalendar()
        {
            prevButton = new PanelButton { Text = "", Ghost = true, Glyph = MaterialIcon.ChevronLeft, Click = () => Navigate(-1) };
            nextButton = new PanelButton { Text = "", Ghost = true, Glyph = MaterialIcon.ChevronRight, Click = () => Navigate(1) };
            monthTab = new PanelButton { Click = () => SwitchView(CalView.Month) };
            yearTab = new PanelButton { Click = () => SwitchView(CalView.Year) };
            calendarButtons = new List<PanelButton> { prevButton, nextButton, monthTab, yearTab };
            // The skeleton's shimmer while a period loads.
            animTimer = new Timer { Interval = 33 };
            // Each tick only invalidates, about 30 repaints per second at 33 ms; the timer is
            // created here but not started.
            animTimer.Tick += delegate { Invalidate(); };
            ResetCalendar();
        }

        void ApplyCalendarLanguage()
        {
            monthTab.Text = L10n.T("month");
            yearTab.Text = L10n.T("year");
            prevButton.Hint = L10n.T("previous");
            nextButton.Hint = L10n.T("next");
            WeekLetters = Dates.WeekLetters();
        }

        /// <summary>
        /// A row with no click gets neither a chevron nor a button. A clickable row's button starts
        /// without bounds, which InitPanels fills with the row's rectangle at its end.
        /// </summary>
        static PanelRow Row(char glyph, string label, Func<string> value, Action click)
        {
            return new PanelRow
            {
                Glyph = glyph, Label = label, Value = value, Chevron = click != null,
                Button = click == null ? null : new PanelButton { Text = "", Click = click }
            };
        }

        void InitPanels()
        {
            InitSupport();
            profileCards = new[]
            {
                new PanelCard { Top = 446f, Rows = new[]
                {
                    Row(MaterialIcon.Business, "profile.company", () => Session.Field("empresa"), null),
                    Row(MaterialIcon.Place, "profile.center", () => Session.Field("centre"), null),
                    Row(MaterialIcon.Nfc, "profile.box", () => Session.Field("caixa"), null),
                    Row(MaterialIcon.Schedule, "profile.schedule", () => Session.Field("horari"), null),
                    Row(MaterialIcon.Info, "profile.data", () => L10n.T("profile.data.value"), null),
                } },
            };
            logoutButton = new PanelButton { Glyph = MaterialIcon.Logout, Click = OnLogout, Bounds = new RectangleF(SidePadding, 662f, 372f, ButtonHeight) };

            // The name is read at the index of the current code, so L10n.Names and L10n.Codes are
            // used as parallel arrays.
            languageRow = Row(MaterialIcon.Language, "language", () => L10n.Names[Array.IndexOf(L10n.Codes, L10n.Code)], OnLanguageRow);
            // The theme row has no value or click of its own; the theme choices are the separate
            // themeButtons built below.
            themeRow = Row(MaterialIcon.Contrast, "theme", null, null);
            PanelRow autostartRow = Row(MaterialIcon.DesktopWindows, "tray.autostart", null,
                () => { Autostart.SetEnabled(!Autostart.IsEnabled()); Invalidate(); });
            // The autostart row shows a toggle instead of a chevron; its click flips the current
            // setting and repaints.
            autostartRow.Chevron = false;
            autostartRow.Toggle = Autostart.IsEnabled;
            settingsCards = new[]
            {
                new PanelCard { Title = "section.appearance", Top = 330f, Rows = new[] { languageRow, themeRow } },
                new PanelCard { Title = "section.desktop", Top = 442f, Rows = new[]
                {
                    Row(MaterialIcon.Folder, "settings.pdf", PdfFolderName, OnPdfFolder),
                    autostartRow,
                } },
            };
            themeButtons = new PanelButton[ThemeModes.Length];
            for (int i = 0; i < themeButtons.Length; i++)
            {
                // Copying the mode into a local inside the loop gives each lambda its own mode.
                // Capturing i would leave every button reading the final index.
                ThemeMode mode = ThemeModes[i];
                themeButtons[i] = new PanelButton { Click = () => Palette.SetMode(mode) };
            }

            helpCards = new[]
            {
                new PanelCard { Title = "help.contact", Top = HelpContactTop, Rows = new[]
                {
                    Row(MaterialIcon.Forum, "support", OpenTicketsText, () => { ResetWizard(); OpenPanel(Panel.Support); }),
                    Row(MaterialIcon.Mail, "about.mail", null, OpenMail),
                } },
                new PanelCard { Title = "help.app", Top = 588f, Rows = new[]
                {
                    Row(MaterialIcon.Info, "about", null, () => OpenPanel(Panel.About)),
                    Row(MaterialIcon.Share, "share", null, OnShare),
                } },
            };
            aboutCards = new[]
            {
                new PanelCard { Top = 530f, Rows = new[]
                {
                    Row(MaterialIcon.Public, "about.web", null, () => OpenUrl(WebUrl)),
                    Row(MaterialIcon.Mail, "about.mail", null, OpenMail),
                    Row(MaterialIcon.Description, "about.privacy", null, () => OpenUrl(PrivacyUrl)),
                } },
            };
            // The back button returns to Help, the panel that About is opened from.
            backButton = new PanelButton { Text = "", Ghost = true, Glyph = MaterialIcon.ChevronLeft, Click = () => OpenPanel(Panel.Help), Bounds = new RectangleF(SidePadding, 305f, 30f, 30f) };

            // The rows' buttons cover their rows.
            foreach (PanelCard[] cards in new[] { profileCards, settingsCards, helpCards, aboutCards })
                foreach (PanelCard card in cards)
                    for (int i = 0; i < card.Rows.Length; i++)
                        if (card.Rows[i].Button != null) card.Rows[i].Button.Bounds = RowRect(card, i);
        }

        // The support views' text boxes: borderless, hidden until their view shows, repainting their frame.
        T CreateSupportBox<T>(T box, string cueKey = null) where T : TextBox
        {
            // The cue banner needs a native handle, so it is set whenever a handle is created. The
            // focus and text events repaint the form, so the frame drawn around the box follows
            // its state.
            box.BorderStyle = BorderStyle.None;
            box.Visible = false;
            if (cueKey != null) box.HandleCreated += delegate { NativeMethods.SetCueBanner(box.Handle, L10n.T(cueKey)); };
            box.GotFocus += RepaintOnBox;
            box.LostFocus += RepaintOnBox;
            box.TextChanged += RepaintOnBox;
            Controls.Add(box);
            return box;
        }

        // The device data goes with the ticket while the "attach.device" switch is on.
        Task<SupportDesk.Attachment> BuildAttachment()
        {
            // attachDevice is read on the calling thread before Task.Run, so the task uses the
            // switch as it was when the ticket was built.
            bool on = attachDevice;
            return Task.Run(() => on ? new SupportDesk.Attachment { Device = SupportDesk.DeviceInfo(AppVersion) } : null);
        }

        /// <summary>
        /// This is async void, so nothing awaits it; every download failure is caught here and
        /// shown in the status line.
        /// </summary>
        async void OpenAttachment(int ticketId, SupportDesk.Message message)
        {
            ShowStatus(L10n.T("attach.opening"), DateColor);
            try
            {
                string path = await SupportDesk.DownloadAsync(SupportDesk.Get(ticketId), message);
                ShowStatus(L10n.F("attach.saved", Path.GetFileName(path)), Success);
            }
            catch (Exception ex) { ShowStatus(Api.Message(ex), Error); }
        }

        // The line under the clock speaks for the support views too.
        void SetFooter(string text, Color color) { ShowStatus(text, color); }

        protected override void Dispose(bool disposing)
        {
            // Adverts are released only on an explicit dispose, before the base form frees its
            // controls.
            if (disposing) DisposeAd();
            base.Dispose(disposing);
        }
    }
}
