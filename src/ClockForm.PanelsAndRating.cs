using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RallaVan
{
    internal sealed partial class ClockForm : Form
    {
        private bool HelpOpen { get { return panel == Panel.Help || panel == Panel.About || SupportOpen; } }
                                                    /// help is one surface: About and the support views count as Help

        private static string OpenTicketsText()     /// the value of the Help panel's support row: `null` while unknown
        {
            List<SupportDesk.Ticket> all = SupportDesk.All();
            if (!SupportDesk.Loaded) return null;                            /// sense dades: sense text
            int open = all.FindAll(t => t.Status != SupportDesk.Status.Closed).Count;
            if (open == 0) return null;                                      /// cap cas obert: sense text
            return L10n.F(open == 1 ? "help.open1" : "help.open", open);
        }

        /// Entry points from outside the window: show the clock with the given panel open.
        public void ShowProfile() { ShowWithPanel(Panel.Profile); }
        public void ShowSettings() { ShowWithPanel(Panel.Settings); }
        public void ShowHelp() { ShowWithPanel(Panel.Help); }

        private void ShowWithPanel(Panel p)         /// only with the session open does the panel switch
        {
            if (Session.IsLoggedIn && panel != p)
            {
                if (DetailsOpen) ResetCalendar();   /// closing a panel hands the calendar plot back
                panel = p;
                hovered = pressed = null;
            }
            ShowClock();
        }

        private void OnLanguageRow()                /// doesn't close the settings menu: the language picker opens under the row
        {
            hint.Hide(this);                        /// its tooltip must not ride along the screen until this panel closes
            RectangleF r = Scale(languageRow.Button.Bounds);
            menuOpen = true;
            settingsMenu.SetScale(scale);
            settingsMenu.LanguageStrip.Show(this, new Point((int)(r.Right - settingsMenu.LanguageStrip.PreferredSize.Width - 8f * scale), (int)r.Bottom));
        }

        private static string PdfFolder()            /// destination of the statistics PDF: the chosen folder, else Downloads
        {
            string chosen = AppSettings.Read(AppSettings.PdfFolderValue);
            return !string.IsNullOrEmpty(chosen) && System.IO.Directory.Exists(chosen) ? chosen : PdfReport.DownloadsFolder();
        }

        private static string PdfFolderName()        /// the folder's display name: Downloads localized, else the last path segment
        {
            string folder = PdfFolder();
            string clean = folder.TrimEnd('\\');
            if (string.Equals(clean, PdfReport.DownloadsFolder().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return L10n.T("folder.downloads");     /// Downloads gets its localized name
            string name = System.IO.Path.GetFileName(clean);
            return string.IsNullOrEmpty(name) ? folder : name;   /// drive root: the path speaks for itself
        }

        private void OnPdfFolder()                   /// the OS folder picker: we remember a default, not bundle a file manager
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = L10n.T("settings.pdf.title");
                dlg.SelectedPath = PdfFolder();
                dialogOpen = true;                   /// modal dialog owned by the popup: hover and tooltips off
                try
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        AppSettings.Write(AppSettings.PdfFolderValue, dlg.SelectedPath);   /// seleccio aborted (Cancel): no es canvia res
                }
                finally                             /// the picker kept no hover state: re-query it
                {
                    dialogOpen = false;
                    hovered = pressed = null;
                    Invalidate();        /// repaint the value line (the mouse may have moved meanwhile)
                }
            }
        }

        private void OpenMail()                      /// the user's mail client, with the version in the subject
        {
            OpenUrl("mailto:soporte@rallavan.example?subject=" + Uri.EscapeDataString("RallaVan " + AppVersion + " (Windows)"));
        }

        private void OpenUrl(string url)             /// help/legal links: open the external browser
        {
            Telemetry.Track("link_open", "link", url.StartsWith("mailto:") ? "support_mail" : url);
            try
            {
                Process.Start(url);
                HideClock();                         /// the user can come back with the tray
            }
            catch (Exception)
            {
                ShowStatus(L10n.T("open.error"), Error);
            }
        }

        private void OnShare()                       /// copies the share text to the clipboard
        {
            try
            {
                Clipboard.SetText(L10n.F("share.text", "https://rallavan.example"));
                Telemetry.Track("share");
                ShowStatus(L10n.T("share.copied"), Success);
            }
            catch (Exception)
            {
                ShowStatus(L10n.T("open.error"), Error);
            }
        }

        private static string AppVersion
        {
            get { return typeof(ClockForm).Assembly.GetName().Version.ToString(3); }  /// major.minor.patch
        }

        private void DrawPanel(Graphics g)                          /// hairline above the panel, then the open panel
        {
            if (panel == Panel.None) return;
            using (Pen hairline = new Pen(Border, Math.Max(1f, scale)))
                g.DrawLine(hairline, (24f * scale), 294f * scale, (FormWidth - 24f) * scale, 294f * scale);
            if (panel == Panel.Profile) DrawProfile(g);
            else if (panel == Panel.Settings) DrawSettings(g);
            else if (panel == Panel.Help) DrawHelp(g);
            else if (panel == Panel.Support) DrawSupport(g);   /// la llista de casos
            else if (panel == Panel.Ticket) DrawTicket(g);     /// dos columnes: el cas i la conversa
            else DrawAbout(g);
        }

        private void DrawProfile(Graphics g)
        {
            float cx = BaseWidth / 2f;
            DrawAvatar(g, new RectangleF((cx - 28f), 318f, 56f, 56f));
            DrawText(g, Session.DisplayName, 20f, TimeColor, cx, 398f, Align.Center, "D");
            DrawText(g, Session.User, 13f, DateColor, cx, 422f, Align.Center, "D");
            DrawCards(g, profileCards);
            DrawButton(g, logoutButton);
        }

        private void DrawSettings(Graphics g)
        {
            DrawCards(g, settingsCards);
            for (int i = 0; i < themeButtons.Length; i++) { themeButtons[i].Selected = ThemeModes[i] == Palette.Mode; DrawButton(g, themeButtons[i]); }
            DrawText(g, L10n.F("version", AppVersion), 12f, Muted, 210f, 548f, Align.Center, "D");
        }

        private void DrawHelp(Graphics g)
        {
            const float cx = BaseWidth / 2f;
            DrawText(g, L10n.T("help"), 20f, TimeColor, cx, 322f, Align.Center, "D", 300f);   /// centred without the feature glyph
            DrawText(g, L10n.T("help.subtitle"), 13f, DateColor, cx, 346f, Align.Center, "D");
            string[] team = { "Nil", "Berta", "Carles", "Laia" };
            const float tile = 46f, gap = 30f;                         /// avatars show their name: more presence than initials
            float start = cx - (team.Length * tile + (team.Length - 1) * gap) / 2f;
            for (int i = 0; i < team.Length; i++)
            {
                float tx = start + i * (tile + gap);
                DrawAgentAvatar(g, team[i], new RectangleF(tx, 366f, tile, tile));
                DrawText(g, team[i], 12f, CellText, tx + tile / 2f, 426f, Align.Center, "D", float.MaxValue);
            }
            DrawText(g, L10n.T("help.team"), 11.5f, Muted, cx, 446f, Align.Center, "D");
            DrawCards(g, helpCards);
        }

        private void DrawAbout(Graphics g)
        {
            float cx = BaseWidth / 2f;
            DrawButton(g, backButton);
            DrawText(g, L10n.T("about"), 18f, TimeColor, cx, HeaderCenter, Align.Center, "D", 300f);
            if (!aboutIntro)                                /// empty for the rest of the entrance: the body rises in, the logo appears once it lands
                g.DrawImage(Logo, AboutLogoRect);
            DrawText(g, L10n.F("version", AppVersion), 13f, DateColor, cx, 404f, Align.Center, "D");
            List<string> lines = Wrap(g, L10n.T("about.text"), BubbleEm, 356f);
            for (int i = 0; i < lines.Count; i++)
                DrawText(g, lines[i], BubbleEm, CellText, cx, 432f + (i * AboutLineHeight), Align.Center, "D");
            DrawCards(g, aboutCards);
            DrawText(g, Licenses, 11.5f, Muted, cx, 676f, Align.Center, "D");        /// fonts SIL OFL · icons Apache — the pair's attribution
            DrawText(g, L10n.T("about.demo"), 11.5f, Muted, cx, 694f, Align.Center, "D");
            DrawText(g, "© " + DateTime.Today.Year + " RallaVan", 11.5f, Muted, cx, 712f, Align.Center, "D");
        }

        private static RectangleF RowRect(PanelCard card, int i)         /// screen rect of a stacked item (matches row hit rects)
        {
            RectangleF r = card.Bounds;
            return new RectangleF(r.Left, card.Top + i * RowHeight, r.Width, RowHeight);
        }

        private void ApplyPanelLanguage()                                /// relabel the panel's fixed controls
        {
            logoutButton.Text = L10n.T("logout");
            backButton.Hint = L10n.T("back");
            for (int i = 0; i < themeButtons.Length; i++) themeButtons[i].Text = L10n.T(ThemeKeys[i]);
            ApplySupportLanguage();                                      /// the support views' labels follow the app language
        }

        private void LayoutPanelButtons()                /// places the theme segments (their widths follow the labels) and the support controls
        {
            RectangleF appRow = RowRect(settingsCards[0], 1);     /// the segments share the row's right edge
            float x = appRow.Right - 8f;
            for (int i = themeButtons.Length - 1; i >= 0; i--)
            {
                float w = Math.Max(54f, MeasureBase(themeButtons[i].Text, 15f) + 18f);
                themeButtons[i].Bounds = new RectangleF(x - w, appRow.Top + 6f, w, 28f);
                x -= w + 2f;
            }
            LayoutSupport();
        }

        private PanelCard[] PanelCards
        {
            get
            {
                switch (panel)
                {
                    case Panel.Profile: return profileCards;
                    case Panel.Settings: return settingsCards;
                    case Panel.Help: return helpCards;
                    case Panel.About: return aboutCards;
                    default: return new PanelCard[0];
                }
            }
        }

        private IEnumerable<PanelButton> PanelButtons
        {
            get
            {
                List<PanelButton> buttons = new List<PanelButton>();
                foreach (PanelCard card in PanelCards)
                    foreach (PanelRow row in card.Rows)
                        if (row.Button != null) buttons.Add(row.Button);
                if (panel == Panel.Profile) buttons.Add(logoutButton);
                else if (panel == Panel.Settings) buttons.AddRange(themeButtons);
                else if (panel == Panel.About) buttons.Add(backButton);
                else buttons.AddRange(SupportButtons);           /// Ajuda i les vistes de suport
                return buttons;
            }
        }

        private float PanelHeight
        {
            get
            {
                switch (panel)
                {
                    case Panel.Profile: return ProfileHeight;
                    case Panel.Settings: return SettingsHeight;
                    case Panel.Help: return HelpHeight;
                    case Panel.About: return AboutHeight;
                    case Panel.Support:
                    case Panel.Ticket: return SupportHeight;    /// la vista de suport: llista i detall, la mateixa mida
                    default: return 0f;
                }
            }
        }

        private void TogglePanel(Panel p)                           /// Help toggles closed with any of its views open
        {
            bool openNow = panel == p || (p == Panel.Help && HelpOpen);
            OpenPanel(openNow ? Panel.None : p);
        }

        private void OpenPanel(Panel p)
        {
            hint.Hide(this);            /// the toolbar's pressed glyph flips meanwhile without moving the mouse: its tooltip plays it back as a reappearance
            if (DetailsOpen) ResetCalendar();                       /// closing a graph panel hands the calendar plot back
            if (p != Panel.None)
                Telemetry.Track("panel_open", "panel", p.ToString().ToLowerInvariant());
            agentCard = null;
            rateTicketId = 0;                            /// i el puntuador d'abans, també: les estrelles no parpellegen al tornar
            if (p == Panel.Support || p == Panel.Ticket || p == Panel.Help)
                lastSupportPoll = DateTime.MinValue;     /// obrir Ajuda refresca ja: el contenidor, i el seu subtítol
            panel = p;
            hovered = pressed = null;
            Cursor = Cursors.Default;
            EndAboutIntro();                             /// if the panel closes mid-entrance, snap to its end state instead of waiting for the tick
            PlaceNearTray();                             /// the coming panel has its own height
            if (p == Panel.About) StartAboutIntro();     /// brand moment: the header and body rise into place
        }

        private void DrawAvatarButton(Graphics g)                   /// 30px circle: filled accent yellow→orange, initials centred
        {
            RectangleF r = profileButton.Bounds;
            bool active = panel == Panel.Profile;                   /// panel open: its own toolbar state stays lit, like the calendar
            if (active || profileButton == hovered)
                FillRounded(g, r, active ? SecondaryHover : SecondaryFill, 8f);   /// quadrat 8px
            r.Inflate(-3f, -3f);                                    /// avatar keeps its 24px size: the app's circle
            DrawAvatar(g, r);
        }

        private void DrawAvatar(Graphics g, RectangleF baseRect)    /// gradient circle with the user's initials
        {
            RectangleF r = Scale(baseRect);
            using (LinearGradientBrush brush = new LinearGradientBrush(r, AccentYellow, AccentOrange, LinearGradientMode.ForwardDiagonal))
                g.FillEllipse(brush, r);
            DrawText(g, Session.Initials, baseRect.Height * 0.4f, AvatarText,
                     baseRect.Left + baseRect.Width / 2f, baseRect.Top + baseRect.Height / 2f, Align.Center, "D", float.MaxValue);
        }

        private void DrawCards(Graphics g, PanelCard[] cards)       /// section title + grouped rounded card
        {
            foreach (PanelCard card in cards)
            {
                if (card.Title != null)
                    DrawText(g, L10n.T(card.Title).ToUpper(L10n.Culture), 11.5f, DateColor, 30f, (card.Top - 12f), Align.Left, "D");
                FillRounded(g, card.Bounds, TileFill, CardRadius);
                for (int i = 0; i < card.Rows.Length; i++)
                    DrawRow(g, card.Rows[i], RowRect(card, i), i > 0);
            }
        }

        private void DrawRow(Graphics g, PanelRow row, RectangleF r, bool divider)
        {
            float cy = r.Top + RowHeight / 2f;                /// vertical centre of the 40px row
            if (divider)                                        /// item border, indented
                using (Pen line = new Pen(Border, Math.Max(1f, scale)))
                    g.DrawLine(line, (r.Left + RowTextLeft) * scale, r.Top * scale, (r.Right - 12f) * scale, r.Top * scale);
            if (row.Button != null && row.Button == hovered)
            {
                RectangleF hi = r;
                hi.Inflate(-3f, -2f);                         /// the rounded hover highlight
                FillRounded(g, hi, row.Button == pressed ? P.SecondaryDown : SecondaryHover, 8f);
            }
            DrawGlyph(g, row.Glyph, r.Left + RowIconLeft, cy, InputGlyphSize, AccentOrange);
            float valueRight = r.Right - RowIconLeft;
            if (row.Chevron) { DrawGlyph(g, MaterialIcon.ChevronRight, r.Right - 32f, cy, InputGlyphSize, Muted); valueRight = r.Right - 36f; }
            if (row.Toggle != null)
            {
                DrawSwitch(g, new RectangleF(r.Right - RowIconLeft - 36f, cy - 10f, 36f, 20f), row.Toggle());   /// the control sits where the chevron was: same rail
                valueRight = r.Right - 60f;
            }
            string label = L10n.T(row.Label);
            /// text rail: content start (glyph) + 32px, so it matches the text inputs
            float free = valueRight - r.Left - RowTextLeft;   /// what the label has left: its width first, the truncation is its consequence
            float width = Math.Min(MeasureAdvance(g, label, 15f * scale) / scale, free);  /// the label's real advance (DIPs)
            DrawText(g, label, 15f, CellText, r.Left + RowTextLeft, cy, Align.Left, "D", Room(free));
            string value = row.Value != null ? row.Value() : null;
            float valueGap = valueRight - (r.Left + RowTextLeft + width + 12f);   /// what the value has left once the label claimed its width
            if (!string.IsNullOrEmpty(value) && valueGap > 24f)
                DrawText(g, value, BubbleEm, DateColor, valueRight, cy, Align.Right, "D", Room(valueGap));   /// status next to the label; hidden when the card gets tight
        }

        private void DrawSwitch(Graphics g, RectangleF r, bool on)  /// pill toggle: accent when on, white thumb sliding to the edge
        {
            FillRounded(g, r, on ? AccentOrange : SecondaryBorder, r.Height / 2f);
            float d = r.Height - 6f;
            RectangleF thumb = new RectangleF(on ? r.Right - 3f - d : r.Left + 3f, r.Top + 3f, d, d);
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, Scale(thumb));
        }

        private List<string> Wrap(Graphics g, string text, float baseEm, float maxBaseWidth)   /// greedy whitespace wrap by measured width (CJK has no spaces: never breaks mid-word)
        {
            List<string> lines = new List<string>();
            string current = "";
            foreach (string word in text.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && MeasureAdvance(g, candidate, baseEm * scale) / scale > maxBaseWidth)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            if (current.Length > 0) lines.Add(current);
            return lines;
        }

        // ── Valoració del tiquet ────────────────────────

        private bool RateOpen { get { return rateTicketId != 0; } }

        private void InitRating()
        {
            /// the resting prompt: a link-styled button that opens the rating card
            rateLink = new PanelButton { Text = "", Click = () => OpenRating(openTicketId) };
            RectangleF card = RateCardRect;      /// vista "Valora la teva experiència"
            float btnY = card.Bottom - 62f;      /// 62px per sobre del peu de la targeta
            float x = card.Left + 24f, w = card.Width - 48f;
            rateSend = new PanelButton
            {
                Primary = true, Glyph = MaterialIcon.Send, GlyphRight = true,
                Click = OnSendRating,
                Bounds = new RectangleF(x, btnY, w * 0.62f, ButtonHeight)        /// primari 62% · secundari 38%, gap 10px
            };
            rateLater = new PanelButton
            {
                Click = CloseRating,
                Bounds = new RectangleF(x + w * 0.62f + 10f, btnY, w * 0.38f - 10f, ButtonHeight)
            };
            rateBox = CreateSupportBox(new CueTextBox { Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.None });
            rateBox.MaxLength = 2000;            /// the comment cap: aligned with the server's RATING_COMMENT_MAX_LENGTH
        }

        private void MaybePromptRating()         /// ha entrat una resposta amb la finestra oberta: el puntuador s'ofereix tot sol
        {
            if (panel != Panel.Ticket || RateOpen || agentCard != null) return;   /// no es trenca una presa de nota ni una foto pendent
            SupportDesk.Ticket ticket = SupportDesk.Get(openTicketId);
            if (ticket == null || !ticket.CanRate || ratePrompted.Contains(ticket.Id)) return;
            OpenRating(ticket.Id);               /// boca amunt: l'usuari l'ha de veure sense buscar-la al fons del tiquet
        }

        private void OpenRating(int ticketId)    /// opens (or focuses) the prompt of a resolved case
        {
            SupportDesk.Ticket t = SupportDesk.Get(ticketId);
            SupportDesk.RatingRules rules = SupportDesk.Rules;
            if (t == null || !t.CanRate || rules == null) return;
            ratePrompted.Add(ticketId);          /// offered once per case: never automatically again
            if (rateTicketId != ticketId) { rateScore = 0; rateBox.Clear(); }
            rateTicketId = ticketId;
            hint.Hide(this);                     /// the footer tooltip is gone: the card speaks for itself
            hovered = pressed = null;
            LayoutRating();
            LayoutSupportInputs();               /// a (re)opened card re-centres and re-positions its own box
            Invalidate();
        }

        private void CloseRating()
        {
            rateTicketId = 0;
            hovered = pressed = null;
            LayoutSupportInputs();               /// the ticket's footer comes back
            Invalidate();                        /// the card goes, the tail repaints
        }

        private void LayoutRating()              /// stars geometry of the prompt card (design px)
        {
            SupportDesk.RatingRules rules = SupportDesk.Rules;
            int n = rules != null ? rules.ScaleMax : 5;
            const float starSize = 42f;
            float step = n > 5 ? 30f : starSize, total = n * step + (n - 1) * RateStarGap;
            float left = RateCardRect.Left + (RateCardRect.Width - total) / 2f, top = RateCardRect.Top + 84f;
            while (rateStars.Count < n)
            {
                int score = rateStars.Count + 1;
                rateStars.Add(new PanelButton
                {
                    Text = "", Click = () => { rateScore = score; LayoutSupportInputs(); rateBox.Invalidate(); Invalidate(); }
                });
            }
            if (rateStars.Count > n) rateStars.RemoveRange(n, rateStars.Count - n);
            for (int i = 0; i < n; i++)
            {
                rateStars[i].Bounds = new RectangleF(left + i * (step + RateStarGap), top, step, step);
                rateStars[i].Hint = L10n.F("rate.star", i + 1, n);
            }
        }

        private void LayoutRatingInput(bool on)  /// the comment box: shown on the prompt card (optional or required), hidden elsewhere
        {
            SupportDesk.RatingRules rules = SupportDesk.Rules;
            bool show = on && RateOpen && rules != null && rules.AllowsComment;   /// desactivat: no es puntua amb paraules
            RectangleF r = Scale(RateCommentRect);
            int pad = (int)Math.Round(12f * scale), padY = (int)Math.Round(9f * scale);
            rateBox.Font = supportFont;
            rateBox.Bounds = new Rectangle((int)r.Left + pad, (int)r.Top + padY,
                                           (int)r.Width - 2 * pad, (int)r.Height - 2 * padY);
            rateBox.Cue = L10n.T(rules != null && rateScore > 0 && rules.CommentRequired(rateScore)
                ? "rate.comment.required" : "rate.comment.optional");
            rateBox.CueColor = Muted;
            rateBox.BackColor = InputFill;
            rateBox.ForeColor = TimeColor;
            rateBox.Visible = show;
        }

        private IEnumerable<PanelButton> RatingButtons
        {
            get
            {
                List<PanelButton> buttons = new List<PanelButton>(rateStars);
                buttons.Add(rateSend);
                buttons.Add(rateLater);
                return buttons;
            }
        }

        private async void OnSendRating()        /// submit: a score in range, and a valid comment where the rule asks for one
        {
            int ticketId = rateTicketId;         /// the card's state is snapshot: reopening mid-await belongs to it
            int score = rateScore;
            string comment = rateBox.Text.Trim();
            SupportDesk.Ticket ticket = SupportDesk.Get(ticketId);
            SupportDesk.RatingRules rules = SupportDesk.Rules;
            if (rateSending || RateOpen == false || ticket == null || rules == null) return;   /// tiquet esborrat mentrestant
            if (score < 1 || score > rules.ScaleMax) return;
            if (rules.SubmitInvalid(score, comment)) { SetFooter(L10n.T("rate.comment.error"), Error); return; }  /// wording aligned with the server
            rateSending = true;                  /// un clic, una valoració
            LayoutRating();
            Invalidate();
            string err = await SupportDesk.Rate(ticketId, score, comment);
            rateSending = false;
            if (!RateOpen || rateTicketId != ticketId) return;                                 /// the card closed while answering
            if (err == null)                     /// the server stored it: close with thanks
            {
                rateTicketId = 0;
                hovered = pressed = null;
                LayoutSupportInputs();
                SetFooter(L10n.T("rate.thanks"), Success);
                Telemetry.Track("ticket_rate", "value", "done");
            }
            else                                 /// la targeta es queda, i el peu diu per què
            {
                LayoutRating();                  /// repaint the send button label
                SetFooter(L10n.T("rate.error"), Error);
                Telemetry.Track("ticket_rate", "value", "failed");
            }
            Invalidate();
        }

        private void DrawRatingCard(Graphics g)  /// the prompt card, over a dimmed ticket window
        {
            SupportDesk.Ticket ticket = SupportDesk.Get(rateTicketId);
            SupportDesk.RatingRules rules = SupportDesk.Rules;
            if (ticket == null || rules == null) return;
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(170, Background)))   /// fons fosc: la targeta s'aixeca del tiquet
                g.FillRectangle(dim, Scale(new RectangleF(0f, 294f, SupportWidth, 506f)));
            RectangleF card = RateCardRect;      /// the elevated card: solid surface, subtle border, generous radius
            FillRounded(g, card, TileFill, 16f);
            StrokeRounded(g, card, Border, 1f, 16f);
            float cx = card.Left + card.Width / 2f;
            string title = ticket.ByBot ? L10n.T("rate.bot.title") : L10n.F("rate.title", ticket.Agent);
            DrawText(g, Ellipsize(title, 18f, card.Width - 40f),
                     18f, TimeColor, cx, card.Top + 34f, Align.Center, "D", float.MaxValue);
            DrawText(g, Ellipsize("#" + ticket.Id + " · " + ticket.Subject, 12.5f, card.Width - 40f),
                     12.5f, Muted, cx, card.Top + 60f, Align.Center, "D", float.MaxValue);

            int shown = rateScore;               /// the fill follows the hovered star until the next paint
            for (int i = 0; i < rateStars.Count; i++)
                if (rateStars[i] == hovered) shown = i + 1;
            for (int i = 0; i < rateStars.Count; i++)   /// filled stars in the accent, outlined ones muted
            {
                RectangleF b = rateStars[i].Bounds;
                bool on = i < shown;
                DrawGlyph(g, on ? MaterialIcon.Star : MaterialIcon.StarBorder, b.Left, b.Top + b.Height / 2f, b.Width,
                          on ? AccentOrange : Muted);
            }
            if (rules.AllowsComment) DrawBoxFrame(g, RateCommentRect, rateBox.Focused);
            rateSend.Text = rateSending ? "..." : L10n.T("rate.send");
            rateLater.Text = L10n.T("rate.later");
            DrawButton(g, rateSend);
            DrawButton(g, rateLater);
        }

        /// The tail under the thread: the rating link while the case can be rated, or the given rating.
        private void DrawRatingTail(Graphics g, SupportDesk.Ticket t, float centerY)
        {
            if (t.CanRate)                             /// resting link: star icon + text, a rounded highlight on hover
            {
                if (rateLink == hovered) FillRounded(g, rateLink.Bounds, SecondaryHover, 8f);   /// squared 8px
                DrawGlyphText(g, MaterialIcon.Star, L10n.T("rate.link"),
                              14f, AccentOrange, SupportWidth / 2f, centerY);
            }
            else if (t.Rating > 0)                     /// already rated: the given stars and a thanks line
            {
                int starCount = Math.Max(t.Rating, SupportDesk.Rules != null ? SupportDesk.Rules.ScaleMax : 5);
                const float glyph = 18f;
                float left = SupportWidth / 2f - starCount * glyph / 2f;
                for (int i = 0; i < starCount; i++)       /// the given stars in the accent, the rest of the scale muted
                    DrawGlyph(g, i < t.Rating ? MaterialIcon.Star : MaterialIcon.StarBorder, left + i * glyph, centerY, glyph,
                              i < t.Rating ? AccentOrange : Muted);
                DrawText(g, L10n.T("rate.thanks"), 12f, Muted, SupportWidth / 2f, centerY + 20f, Align.Center, "D", float.MaxValue);
            }
        }
    }
}
