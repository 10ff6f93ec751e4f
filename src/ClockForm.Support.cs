/*
 * Builds, lays out and draws the support area of the form, and renders the form into a PNG for a
 * named view. SaveScreenshot turns a view name into form state, loads calendar or desk data, lays
 * everything out, then paints the form and any visible text boxes into a bitmap. InitSupport
 * creates the support buttons and text boxes once. LayoutSupport then places them from shared
 * fields such as panel, wizStep, openTicketId and the scroll offsets, going through the review,
 * ticket-list or thread layout. Thread layout sizes the bubbles, chips and click spots, and clips
 * each button to the visible thread area. Agent actions lead to a reply, a solve or a phone call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RallaVan
{
    internal sealed partial class ClockForm : Form
    {
        // Saves a PNG of the widget in the given view, with a sample person logged in
        // unless the view is the login screen.
        public void SaveScreenshot(string path, string view)
        {
            // A null view means the main view, and lowercasing makes every later comparison
            // case-insensitive.
            view = (view ?? "main").ToLowerInvariant();
            if (view != "login")
            {
                // The sample session is set before anything else reads Session, so the login check
                // near the end sees a logged-in user in every view except "login".
                Session.PreviewAs("preview.user@sample.example");
            }
            // Reading Handle forces the native window to exist, so the child text boxes can be
            // drawn later even though the form was never shown.
            IntPtr handle = Handle; // creates the window handle
            // Turning splashing off means the capture shows the real content rather than a
            // start-up state.
            splashing = false;
            // "about@<ms>" shows the about panel that many milliseconds into its intro
            double aboutAt;
            // "about@" is six characters long, so Substring(6) is the millisecond count. For
            // example, "about@1200" starts the about intro 1200 ms in the past. A suffix that does
            // not parse leaves the view unchanged and matches no panel.
            if (view.StartsWith("about@") &&
                double.TryParse(view.Substring(6), out aboutAt))
            {
                view = "about";
                aboutIntro = true;
                aboutStart = DateTime.UtcNow.AddMilliseconds(-aboutAt);
            }
            // Tick runs here, before the panel and calendar fields are set below.
            Tick(true);
            // "monthload" and "yearload" open the details panel in its loading state, with no data
            // fetched.
            bool calendarLoading = view == "monthload" || view == "yearload";
            if (view == "month" || view == "hover" || view == "year" || calendarLoading)
            {
                panel = Panel.Details;
            }
            else
            {
                // Any view not listed falls back to Panel.None. The support, agent, rate and
                // ticket branches below can still override this.
                panel = view == "profile" ? Panel.Profile
                    : view == "settings" ? Panel.Settings
                    : view == "help" ? Panel.Help
                    : view == "about" ? Panel.About
                    : Panel.None;
            }
            // The desk shows its sample data; a "+api" suffix loads it from the server instead.
            bool useApi = view.EndsWith("+api");
            if (useApi)
            {
                // Four characters are stripped, which is the length of "+api". This runs after the
                // panel choice above, and before the support and ticket branches read the view.
                view = view.Substring(0, view.Length - 4);
            }
            // Preview mode stays on unless "+api" was given. In that case the desk is loaded at
            // once, so the ticket branch below can pick the first real ticket.
            SupportDesk.Preview = !useApi;
            if (useApi)
            {
                SupportDesk.LoadNow();
            }
            if (view.StartsWith("support"))
            {
                panel = Panel.Support;
                // "support2" maps to step 1 (writing) and "support3" to step 2 (review); any other
                // support view stays on step 0.
                wizStep = view == "support2" ? 1 : view == "support3" ? 2 : 0;
                if (wizStep > 0)
                {
                    // Later steps need a category and some text, so the first category and the
                    // localized sample subject and message are filled in.
                    wizCategory = 0;
                    subjectBox.Text = L10n.T("shot.subject");
                    messageBox.Text = L10n.T("shot.message");
                }
            }
            else if (view.StartsWith("agent@"))
            {
                // A name in the route opens that card, Alba by default
                string agent = view.Substring(6);
                // The route name's first letter is uppercased so it matches the card names. An
                // empty name after "agent@" falls back to the default card.
                agent = agent.Length > 0
                    ? char.ToUpperInvariant(agent[0]) + agent.Substring(1) : "Alba";
                panel = Panel.Ticket;
                // Each known agent name opens a fixed ticket id; any other name opens the default
                // ticket.
                openTicketId = agent == "Marc" ? 1038 : agent == "Ravi" ? 1044 : 1041;
                // threadToEnd makes the next thread layout scroll to the bottom, so the latest
                // messages show.
                threadToEnd = true;
                agentCard = agent;
            }
            else if (view == "rate" || view == "rated")
            {
                panel = Panel.Ticket;
                openTicketId = 1038;
                threadToEnd = true;
                // "rated" shows the ticket already rated, "rate" the rating form open
                // with four stars chosen.
                SupportDesk.PreviewRating(view == "rated");
                if (view == "rate")
                {
                    rateTicketId = 1038;
                    rateScore = 4;
                    // The rating layout runs at once so the rating form's controls have bounds
                    // before painting.
                    LayoutRating();
                }
            }
            else if (view.StartsWith("ticket"))
            {
                panel = Panel.Ticket;
                List<SupportDesk.Ticket> desk = SupportDesk.All();
                int pick;
                // "ticket@" is seven characters, so "ticket@1044" opens ticket 1044. Without a
                // valid number, the first desk ticket is used when data came from the API, and the
                // default id otherwise.
                openTicketId = view.StartsWith("ticket@") &&
                    int.TryParse(view.Substring(7), out pick)
                    ? pick : useApi && desk.Count > 0 ? desk[0].Id : 1041;
                threadToEnd = true;
            }
            // Only "year" and "yearload" select the year view; every other view uses the month
            // view.
            calView = view == "year" || view == "yearload" ? CalView.Year : CalView.Month;
            // On the month's tenth itself the window already opens on that month
            DateTime now = DateTime.Today.Day < 10
                && calView == CalView.Month
                ? DateTime.Today.AddMonths(-1) : DateTime.Today;
            viewYear = now.Year;
            viewMonth = now.Month;
            // Both data fields are cleared so that nothing from an earlier capture is drawn. In
            // the loading views they stay empty.
            loading = calendarLoading;
            monthData = null;
            yearData = null;
            if (DetailsOpen && !calendarLoading)
            {
                // The load reports its own errors; here they are only kept from escaping
                try
                {
                    // A null month asks for the whole year. After the load, only the matching year
                    // or month data is read back.
                    Fichajes.Load(viewYear, calView == CalView.Year ? (int?)null : viewMonth);
                }
                catch (ApiException) { }
                if (calView == CalView.Year)
                {
                    yearData = Fichajes.GetYear(viewYear);
                }
                else
                {
                    monthData = Fichajes.GetMonth(viewYear, viewMonth);
                }
            }
            if (view == "hover" && monthData != null)
            {
                // The first holiday, otherwise the last day with activity
                DayRecord pick = null;
                // The first loop keeps only the first holiday. The second loop runs only if there
                // was none, and it overwrites pick on each match, so it ends with the last
                // complete or partial day.
                foreach (DayRecord day in monthData.Days)
                {
                    if (day.Kind == DayKind.Holiday && pick == null) pick = day;
                }
                if (pick == null)
                {
                    foreach (DayRecord day in monthData.Days)
                    {
                        if (day.Kind == DayKind.Complete || day.Kind == DayKind.Partial) pick = day;
                    }
                }
                if (pick != null)
                {
                    hoverDay = pick;
                    // hoverCell is derived from the chosen day's date, so the hover state is drawn
                    // on that cell.
                    hoverCell = MonthCell(pick.Date);
                }
            }
            // The ad animation is set 5400 ms into its run, so the capture shows it at a fixed
            // point.
            adStart = DateTime.UtcNow.AddMilliseconds(-5400);
            scale = ShotScale;
            LayoutButtons();
            // The bounds are scaled and rounded from the base size. For example, a scale of 1.5 on
            // a base width of 800 gives 1200.
            Bounds = new Rectangle(0, 0, (int)Math.Round(FormWidth * scale),
                (int)Math.Round(FormHeight * scale));
            LayoutInputs();
            if (!Session.IsLoggedIn)
            {
                // Without a session, the login boxes are forced visible so that DrawToBitmap below
                // has something to draw.
                userBox.Visible = passBox.Visible = true;
            }
            using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics gfx = Graphics.FromImage(bmp))
                {
                    // OnPaint is called directly with a Graphics on the bitmap. The whole client
                    // area is painted off screen with the normal paint code.
                    OnPaint(new PaintEventArgs(gfx, ClientRectangle));
                }
                // The text fields are child controls: draw them on top
                List<TextBox> fields = new List<TextBox>();
                // Only one group of text boxes is drawn, chosen by the same state the live form
                // uses. Login comes first, then the writing step, then an open rating form, then
                // the reply box when no agent card covers the thread.
                if (!Session.IsLoggedIn) fields.AddRange(new TextBox[] { userBox, passBox });
                else if (panel == Panel.Support && wizStep == 1)
                    fields.AddRange(new TextBox[] { subjectBox, messageBox });
                else if (panel == Panel.Ticket && RateOpen) fields.Add(rateBox);
                else if (panel == Panel.Ticket && agentCard == null) fields.Add(replyBox);
                foreach (TextBox field in fields)
                {
                    // Each box is drawn at its own bounds, which are client coordinates, so it
                    // lands where it sits on the form.
                    field.DrawToBitmap(bmp, field.Bounds);
                }
                // The full path is resolved first so that a bare file name gives the current
                // directory. CreateDirectory does nothing when the folder already exists.
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(folder);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        #region Support

        // The Support panel has two views: the wizard for opening tickets (step 0 for
        // choosing, step 1 to write, step 2 to review) and the list of tickets with their threads.
        private bool SupportOpen
        {
            // Both the wizard/list panel and the open-ticket panel count as support, so code that
            // checks SupportOpen treats them alike.
            get { return panel == Panel.Support || panel == Panel.Ticket; }
        }

        private void InitSupport()
        {
            supportBack = new PanelButton
            {
                Text = "",
                Ghost = true,
                Glyph = '\uE5CB',
                Click = () => OpenPanel(Panel.Help),
            };
            ticketBack = new PanelButton
            {
                Text = "",
                Ghost = true,
                Glyph = '\uE5CB',
                Click = () => OpenPanel(Panel.Support),
            };
            // Both back buttons share one spot. They differ only in where they lead: Help from the
            // wizard, the support panel from a ticket.
            supportBack.Bounds = ticketBack.Bounds = new RectangleF(SidePadding, 305, 30, 30);
            categoryButtons = new PanelButton[SupportDesk.Categories.Length];
            for (int i = 0; i < categoryButtons.Length; i++)
            {
                // Copying i into cat gives each lambda its own index. Capturing the loop variable
                // itself would leave every button with the final value.
                int cat = i;
                categoryButtons[i] = new PanelButton
                {
                    Text = "",
                    Click = () =>
                    {
                        wizCategory = cat;
                        ShowWizardStep(1);
                    },
                    Bounds = new RectangleF(SupportLeftX, WizPageTop + i * (CategoryH + CategoryGap), SupportColW, CategoryH),
                };
            }
            chipButton = new PanelButton
            {
                Text = "",
                Click = () => ShowWizardStep(0),
            };
            // The next and send buttons take the same rectangle below the wizard column.
            RectangleF below = new RectangleF(SupportLeftX, SupportButtonTop, SupportColW, ButtonHeight);
            nextStepButton = new PanelButton
            {
                Primary = true,
                Glyph = '\uE5C8',
                GlyphRight = true,
                Click = OnWizardNext,
                Bounds = below,
            };
            sendTicketButton = new PanelButton
            {
                Primary = true,
                Glyph = '\uE163',
                GlyphRight = true,
                Click = OnSendTicket,
                Bounds = below,
            };
            editButtons = new PanelButton[3];
            for (int i = 0; i < editButtons.Length; i++)
            {
                // Edit button 0 belongs to the category line and returns to step 0. Buttons 1 and
                // 2 (subject and message) both return to the writing step.
                int step = i == 0 ? 0 : 1;
                editButtons[i] = new PanelButton
                {
                    Text = "",
                    Click = () => ShowWizardStep(step),
                };
            }
            attachButton = new PanelButton
            {
                Text = "",
                Click = () => { attachDevice = !attachDevice; Invalidate(); },
            };
            solveButton = new PanelButton
            {
                Text = "",
                Click = OnSolveTicket,
            };
            replyButton = new PanelButton
            {
                Text = "",
                Click = OnSendReply,
                Bounds = new RectangleF(758, ReplyTop, ReplyH, ReplyH),
            };
            subjectBox = CreateSupportBox(new TextBox(), "ticket.subject.hint");
            messageBox = CreateSupportBox(new CueTextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
            }, null);
            replyBox = CreateSupportBox(new TextBox(), "write.reply");
            // The other party sees that a reply is being written without being sent yet
            replyBox.TextChanged += (s, e) =>
            {
                // Typing is reported only while there is text and a ticket is open. Clearing the
                // box sends nothing.
                if (replyBox.TextLength > 0 && openTicketId > 0)
                {
                    SupportDesk.Typing(openTicketId);
                }
            };
            ApplySupportPalette();
            InitAgentCard();
            InitRating();
            // Desk changes arrive through OnSupportChanged. InitSupport subscribes once, as it
            // creates all these controls.
            SupportDesk.Changed += OnSupportChanged;
            // Repaints the typing dots while the agent is writing and stops once nobody is.
            typingTimer = new Timer { Interval = 40 };
            typingTimer.Tick += (s, e) =>
            {
                bool busy = false;
                // On a ticket, only that ticket's typing flag counts. On the list, any typing
                // ticket keeps the timer going, and a hidden form lets it stop.
                if (Visible && panel == Panel.Ticket)
                {
                    SupportDesk.Ticket t = SupportDesk.Get(openTicketId);
                    busy = t != null && t.Typing;
                }
                else if (Visible && panel == Panel.Support)
                {
                    busy = SupportDesk.AnyTyping;
                }
                if (busy)
                {
                    Invalidate();
                }
                else
                {
                    typingTimer.Stop();
                }
            };
        }

        private void ApplySupportLanguage()
        {
            nextStepButton.Text = L10n.T("next");
            sendTicketButton.Text = L10n.T("send");
            supportBack.Hint = ticketBack.Hint = L10n.T("back");
            replyButton.Hint = L10n.T("send");
            // The cue banner is set through the native handle, so it is skipped until the handle
            // exists.
            if (subjectBox.IsHandleCreated)
            {
                NativeMethods.SetCueBanner(subjectBox.Handle, L10n.T("ticket.subject.hint"));
            }
            if (replyBox.IsHandleCreated)
            {
                NativeMethods.SetCueBanner(replyBox.Handle, L10n.T("write.reply"));
            }
            // The message box is a CueTextBox with its own Cue property, so it needs an Invalidate
            // instead of the native call.
            messageBox.Cue = L10n.T("ticket.message.hint");
            messageBox.Invalidate();
            // The cache is cleared so that text wrapped in the old language is wrapped again.
            wrapCache.Clear();
        }

        private void ApplySupportPalette()
        {
            foreach (TextBox box in new[] { subjectBox, messageBox, replyBox })
            {
                box.BackColor = InputFill;
                box.ForeColor = TimeColor;
            }
            // Only the message box gets a separate cue color, through its own property.
            messageBox.CueColor = Muted;
        }

        // Every visit to the desk starts a fresh ticket.
        private void ResetWizard()
        {
            wizStep = 0;
            // -1 means no category is chosen. The layouts check wizCategory >= 0 and show an empty
            // label in that case.
            wizCategory = -1;
            // The attach option starts switched on for each new ticket.
            attachDevice = true;
            subjectBox.Clear();
            messageBox.Clear();
            listScroll = threadScroll = 0;
        }

        private void LayoutSupport()
        {
            // If InitSupport has not run yet, the buttons do not exist and there is nothing to
            // place.
            if (categoryButtons == null) return;
            string category = wizCategory >= 0 ? L10n.T(SupportDesk.Categories[wizCategory]) : "";
            // The chip is as wide as its label at 13 px plus 28 of padding, and 28 tall.
            chipButton.Bounds = new RectangleF(SupportLeftX, WizPageTop,
                MeasureBase(category, 13f) + 28f, 28f);
            if (panel == Panel.Support)
            {
                // The review is laid out only on step 2. The ticket list is laid out whatever the
                // wizard step.
                if (wizStep == 2) LayoutReview();
                LayoutTicketList();
            }
            else if (panel == Panel.Ticket)
            {
                LayoutThread();
            }
        }

        // The review measures its lines in the width they will be drawn in and places
        // each edit button and the attach option below them.
        private void LayoutReview()
        {
            const float reviewWidth = 346;
            string[] values = new[]
            {
                wizCategory >= 0 ? L10n.T(SupportDesk.Categories[wizCategory]) : "",
                subjectBox.Text.Trim(),
                messageBox.Text.Trim(),
            };
            float editWidth = MeasureBase(L10n.T("edit"), 13f) + 16f;
            float top = 450;
            for (int i = 0; i < 3; i++)
            {
                // The message (index 2) wraps and is clipped to at most three lines. The category
                // and subject are each cut to one ellipsized line.
                reviewLines[i] = i == 2
                    ? Clip(WrapText(values[i], BubbleEm, reviewWidth),
                        3, BubbleEm, reviewWidth)
                    : new List<string> { Ellipsize(values[i], BubbleEm, reviewWidth, false) };
                reviewTops[i] = top;
                editButtons[i].Bounds = new RectangleF(390 - editWidth, top + 3, editWidth, 22);
                // Each block takes 24 plus 18 per line plus 10. Starting at 450: a one-line
                // category ends at 484 and a one-line subject at 518. A three-line message then
                // ends at 518+24+54+10 = 606, which becomes reviewBottom.
                top += 24 + reviewLines[i].Count * 18 + 10f;
            }
            reviewBottom = top;
            attachButton.Bounds = new RectangleF(SupportLeftX, reviewBottom + 8, SupportColW, 44);
        }

        // The tickets keep their height, only the offset of each one moves, and the
        // parts outside the list area can't be clicked.
        private void LayoutTicketList()
        {
            ticketCards.Clear();
            List<SupportDesk.Ticket> desk = SupportDesk.All();
            // The last card has no gap after it, so one gap is removed. Three cards give 3H+2G.
            float total = desk.Count * (TicketCardH + TicketCardGap) - TicketCardGap;
            // The scroll is clamped between 0 and the overflow past the list area. A list shorter
            // than the area gives a negative bound, which Max turns into 0.
            listScroll = Math.Max(0, Math.Min(listScroll, total - (ListBottom - ListTop)));
            RectangleF area = new RectangleF(SupportRightX, ListTop,
                SupportColW, (ListBottom - ListTop));
            for (int i = 0; i < desk.Count; i++)
            {
                SupportDesk.Ticket t = desk[i];
                RectangleF rect = new RectangleF(SupportRightX,
                    ListTop + i * (TicketCardH + TicketCardGap) - listScroll, SupportColW, TicketCardH);
                PanelButton button;
                // Buttons are cached by ticket id, so a ticket keeps the same button across
                // layouts. The click captures the id, not the loop variable.
                if (!ticketButtonById.TryGetValue(t.Id, out button))
                {
                    int id = t.Id;
                    button = new PanelButton { Text = "", Click = () => OpenTicket(id) };
                    ticketButtonById[t.Id] = button;
                }
                RectangleF visible = RectangleF.Intersect(rect, area);
                button.Bounds = visible;
                // A card scrolled almost out of view leaves a sliver no more than 4 tall, and that
                // sliver is disabled.
                button.Enabled = visible.Height > 4;
                ticketCards.Add(new TicketCard { Ticket = t, Rect = rect, Button = button });
            }
        }

        // The conversation's height is measured here and it is scrolled in Paint. Each
        // message's lines come out after wrapping them to the width of its bubble, minus
        // the column of the agent's avatar.
        private void LayoutThread()
        {
            threadItems.Clear();
            avatarSpots.Clear();
            SupportDesk.Ticket ticket = SupportDesk.Get(openTicketId);
            // Off until the thread turns out to need the solve button and the invitation
            solveButton.Enabled = rateLink.Enabled = false;
            if (ticket == null) return;
            float top = 6;
            attachSpots.Clear();
            foreach (SupportDesk.Message m in ticket.Messages)
            {
                // Agent bubbles give up AvatarSpace of text width to the avatar column.
                float width = BubbleMaxW - 2 * BubblePadX - (m.Agent ? AvatarSpace : 0);
                List<string> lines = WrapText(m.Text, BubbleEm, width);
                // The width the bubble actually asks for: it only grows as wide as its
                // longest line.
                float longest = 0;
                foreach (string l in lines) longest = Math.Max(longest, MeasureBase(l, BubbleEm));
                ThreadItem item = new ThreadItem { Message = m, Top = top, Lines = lines };
                float contentH = lines.Count * BubbleLineH;
                // A table sits below the text, each column as wide as its widest cell.
                if (m.TableCols != null && m.TableCols.Count > 0)
                {
                    int n = m.TableCols.Count;
                    item.ColW = new float[n];
                    for (int c = 0; c < n; c++)
                    {
                        float need = MeasureBase(m.TableCols[c], TableEm);
                        foreach (string[] row in m.TableRows)
                        {
                            // Short rows are allowed: a missing cell is skipped, and the header
                            // still sets the minimum width.
                            if (c < row.Length) need = Math.Max(need, MeasureBase(row[c], TableEm));
                        }
                        item.ColW[c] = need + 2 * TableCellPad;
                    }
                    // A table wider than the bubble gives up the excess from its second column
                    float tableWidth = 0;
                    foreach (float v in item.ColW) tableWidth += v;
                    if (tableWidth > width && n > 1)
                    {
                        // Example: columns of 100, 200 and 80 make 380 in a 300-wide bubble. The
                        // second column shrinks by 80 to 120, giving 300. It never goes below 60,
                        // so the table can stay wider than the bubble.
                        item.ColW[1] = Math.Max(60f, item.ColW[1] - (tableWidth - width));
                        tableWidth = 0;
                        foreach (float v in item.ColW) tableWidth += v;
                    }
                    item.TableTop = contentH + 8;
                    item.TableH = TableHeadH + m.TableRows.Count * TableRowH;
                    contentH = item.TableTop + item.TableH;
                    longest = Math.Max(longest, tableWidth);
                }
                // An attachment goes below, as wide as its name needs within the bubble.
                if (m.AttachmentName != null)
                {
                    item.AttachTop = contentH + 10f;
                    // The attachment box is at least 240 wide, or its name plus 70, and never
                    // wider than the text width.
                    float widthNeeded = Math.Min(width, Math.Max(240,
                        MeasureBase(m.AttachmentName, 13f) + 70f));
                    contentH = item.AttachTop + AttachH;
                    longest = Math.Max(longest, widthNeeded);
                    item.AttachW = widthNeeded;
                }
                // The bubble's width includes horizontal padding, its height adds the
                // vertical padding.
                item.BubbleWidth = longest + 2 * BubblePadX;
                item.BubbleH = contentH + 2 * BubblePadY;
                threadItems.Add(item);
                // Agent messages get a clickable avatar
                if (m.Agent)
                {
                    // A message with no name of its own uses the ticket's agent.
                    avatarSpots.Add(new KeyValuePair<string, RectangleF>(
                        m.Name ?? ticket.Agent, new RectangleF(24, top + 18, AvatarSize, AvatarSize)));
                }
                // A button over the attachment opens it
                if (m.AttachmentName != null)
                {
                    // Agent bubbles start at x 62. User bubbles end at 796, so their left edge
                    // depends on the bubble's width.
                    float x = m.Agent ? 62 : 796 - item.BubbleWidth;
                    // The key joins the ticket id and message index, so each attachment keeps one
                    // button across layouts.
                    string key = ticket.Id + "|" + m.Index;
                    PanelButton button;
                    if (!attachButtonByKey.TryGetValue(key, out button))
                    {
                        SupportDesk.Message msg = m;
                        int ticketId = ticket.Id;
                        button = new PanelButton
                        {
                            Text = "",
                            Click = () => OpenAttachment(ticketId, msg),
                        };
                        attachButtonByKey[key] = button;
                    }
                    attachSpots.Add(new AttachSpot
                    {
                        Message = m,
                        Button = button,
                        Rect = new RectangleF(x + BubblePadX, top + 18 + BubblePadY + item.AttachTop,
                            item.AttachW, AttachH),
                    });
                }
                // Each message takes 18 of header space above its bubble and 14 below it.
                top += 18 + item.BubbleH + 14f;
            }
            // The actions of the agent's last message go below it, and while the agent
            // is writing a row with the typing dots follows.
            actionChips.Clear();
            suggestTop = -1;
            // Chips come only from the final message, and only while it is an agent's, the agent
            // is not typing and the ticket is still open.
            SupportDesk.Message last = ticket.Messages[ticket.Messages.Count - 1];
            // Offered actions line up from the left, suggested replies from the right
            // below them. A chip that does not fit goes to the line below.
            if (last.Agent && !ticket.Typing && ticket.Status != SupportDesk.Status.Closed
                && last.Actions.Count > 0)
            {
                List<SupportDesk.Action> offered = last.Actions.FindAll(a => a.Type != SupportDesk.ActionType.Reply);
                List<SupportDesk.Action> suggested = last.Actions.FindAll(a => a.Type == SupportDesk.ActionType.Reply);
                // Suggestions are placed right to left, so the list is reversed. On a single row
                // they then read in their original order from left to right.
                suggested.Reverse();
                if (offered.Count > 0)
                {
                    float x = 62;
                    float row = top - 6;
                    foreach (SupportDesk.Action a in offered)
                    {
                        float w = MeasureBase(a.Text, 13f) + 2 * BubblePadX + 18 + 6;
                        // A chip wraps to a new row 38 lower only when it is not first on its row.
                        // That way a chip wider than the space still gets placed.
                        if (x > 62 && x + w > 796)
                        {
                            x = 62;
                            row += 38;
                        }
                        actionChips.Add(new ActionChip
                        {
                            Action = a,
                            Rect = new RectangleF(x, row, w, ActionChipH),
                            Button = ChipButton(ticket, last, a),
                        });
                        x += w + 8;
                    }
                    // The following content starts below the last chip row.
                    top = row + ActionChipH + 14f;
                }
                if (suggested.Count > 0)
                {
                    suggestTop = top;
                    float row = top + 20f;
                    float right = 796;
                    float x = right;
                    foreach (SupportDesk.Action a in suggested)
                    {
                        float w = MeasureBase(a.Text, 13f) + 2 * BubblePadX + 18 + 6;
                        // Right-aligned chips wrap when their left edge would pass x 350, keeping
                        // suggestions in the right part of the thread.
                        if (x < right && x - w < 350)
                        {
                            x = right;
                            row += 38;
                        }
                        actionChips.Add(new ActionChip
                        {
                            Action = a,
                            Suggested = true,
                            Rect = new RectangleF(x - w, row, w, ActionChipH),
                            Button = ChipButton(ticket, last, a),
                        });
                        x -= w + 8;
                    }
                    top = row + ActionChipH + 14f;
                }
            }
            threadTypingTop = top;
            if (ticket.Typing)
            {
                avatarSpots.Add(new KeyValuePair<string, RectangleF>(
                    ticket.Agent, new RectangleF(24, top + 4, AvatarSize, AvatarSize)));
                // The typing row gets an avatar spot and 52 of height. Starting the timer keeps
                // the dots moving.
                top += 52;
                typingTimer.Start();
            }
            // The space left under the conversation: the solve button goes there.
            threadTailTop = top;
            top += RowHeight;
            // A closed ticket that can be or has been rated leaves room for the rating.
            bool ratable = ticket.Status == SupportDesk.Status.Closed
                && (ticket.CanRate || ticket.Rating > 0);
            if (ratable) top += RateTailH;
            threadContentH = top;
            // Jump to the end when asked, otherwise keep the scroll within range.
            float maxScroll = Math.Max(0, threadContentH - (ThreadBottom - ThreadTop));
            // threadToEnd is used once and then cleared, so later layouts keep the user's scroll
            // within range.
            threadScroll = threadToEnd ? maxScroll : Math.Max(0, Math.Min(threadScroll, maxScroll));
            threadToEnd = false;
            float solveWidth = MeasureBase(L10n.T("mark.solved"), 14f) + 28f;
            // The solve button is centered at the thread's tail, shifted by the scroll and clipped
            // to the visible thread area.
            RectangleF solved = new RectangleF((SupportWidth - solveWidth) / 2,
                ThreadTop + threadTailTop - threadScroll + 4,
                solveWidth, 30);
            solveButton.Bounds = RectangleF.Intersect(solved,
                new RectangleF(0, ThreadTop, SupportWidth, (ThreadBottom - ThreadTop)));
            closeOffered = actionChips.Exists(c => c.Action.Type == SupportDesk.ActionType.Close);
            // When the agent already offers a Close chip, the solve button is turned off so the
            // two do not both show.
            solveButton.Enabled = ticket.Status != SupportDesk.Status.Closed && !closeOffered
                && solveButton.Bounds.Height > 4;
            float rateWidth = MeasureBase(L10n.T("rate.link"), 14f) + 50;
            // The rating link shares the solve button's row, but it is only enabled on a closed
            // ticket, so the two are not active together.
            RectangleF rate = RectangleF.Intersect(new RectangleF((SupportWidth - rateWidth) / 2,
                    solved.Top, rateWidth, 30),
                new RectangleF(0, ThreadTop, SupportWidth, (ThreadBottom - ThreadTop)));
            rateLink.Bounds = rate;
            rateLink.Enabled = ratable && ticket.CanRate && rate.Height > 4;
            RectangleF view = new RectangleF(0, ThreadTop, SupportWidth, (ThreadBottom - ThreadTop));
            LayoutAvatarButtons(view);
            // Attachment buttons, clipped to the visible part of the conversation.
            foreach (AttachSpot spot in attachSpots)
            {
                RectangleF bounds = spot.Rect;
                // Spots are stored in thread coordinates. They are moved to screen position by
                // ThreadTop minus the scroll before clipping.
                bounds.Offset(0, ThreadTop - threadScroll);
                spot.Button.Bounds = RectangleF.Intersect(bounds, view);
                spot.Button.Enabled = spot.Button.Bounds.Height > 4;
            }
            // The offered answers, on the same logic as the conversation to know
            // whether there is space to press on them.
            foreach (ActionChip chip in actionChips)
            {
                RectangleF bounds = chip.Rect;
                bounds.Offset(0, ThreadTop - threadScroll);
                chip.Button.Bounds = RectangleF.Intersect(bounds, view);
                chip.Button.Enabled = chip.Button.Bounds.Height > 4;
            }
        }

        #region Agent card

        private void InitAgentCard()
        {
            float cardY = AgentCardRect.Bottom - 54f;
            float left = AgentCardRect.Left + 24;
            // The call button's click looks up agentCard when it fires, so one button serves
            // whichever card is open.
            cardCall = new PanelButton
            {
                Primary = true,
                Glyph = '\uE0B0',
                Click = () => CallSupport(SupportDesk.Agent(agentCard).Phone),
                Bounds = new RectangleF(left, cardY, 196, ButtonHeight),
            };
            cardClose = new PanelButton
            {
                Click = CloseAgentCard,
                Bounds = new RectangleF(left + 196 + 12, cardY,
                    AgentCardRect.Width - 2 * SidePadding - 208, ButtonHeight),
            };
        }

        private void OpenAgentCard(string name)
        {
            Telemetry.Track("agent_card", "agent", name);
            hint.Hide(this);
            agentCard = name;
            // Hover and press state are cleared, so a button under the card does not stay
            // highlighted.
            hovered = pressed = null;
            LayoutSupportInputs();
            Invalidate();
        }

        private void CloseAgentCard()
        {
            // A null agentCard means no card is open. SaveScreenshot uses this to decide whether
            // to draw the reply box.
            agentCard = null;
            hovered = pressed = null;
            LayoutSupportInputs();
            Invalidate();
        }

        // Each visible avatar of the conversation gets a spot to click (at the avatar's
        // current position, which moves as the thread is scrolled).
        private void LayoutAvatarButtons(RectangleF view)
        {
            for (int i = 0; i < avatarSpots.Count; i++)
            {
                if (i >= avatarButtons.Count)
                {
                    // Buttons are reused by position and only added when there are more spots than
                    // before.
                    avatarButtons.Add(new PanelButton { Text = "" });
                }
                PanelButton button = avatarButtons[i];
                string name = avatarSpots[i].Key;
                // The click and hint are set again on every layout, because a reused button may
                // now sit on a different agent's avatar.
                button.Click = () => OpenAgentCard(name);
                button.Hint = L10n.F("agent.hint", name);
                RectangleF bounds = avatarSpots[i].Value;
                bounds.Offset(0, ThreadTop - threadScroll);
                button.Bounds = RectangleF.Intersect(bounds, view);
                button.Enabled = button.Bounds.Height > 4;
            }
            if (avatarButtons.Count > avatarSpots.Count)
            {
                // Buttons left over from a longer thread are removed, so there is exactly one per
                // spot.
                avatarButtons.RemoveRange(avatarSpots.Count, avatarButtons.Count - avatarSpots.Count);
            }
        }

        // The card dims the conversation beneath it.
        private void DrawAgentCard(Graphics g)
        {
            // An alpha of 170 over the background dims the thread area behind the card without
            // hiding it.
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(170, Background)))
            {
                g.FillRectangle(dim, Scale(new RectangleF(0, 294, SupportWidth, 506)));
            }
            RectangleF card = AgentCardRect;
            FillRounded(g, card, TileFill, 16f);
            StrokeRounded(g, card, Border, 1, 16f);
            SupportDesk.AgentInfo info = SupportDesk.Agent(agentCard);
            float cx = card.Left + card.Width / 2;
            DrawAgentAvatar(g, agentCard, new RectangleF(cx - 46,
                card.Top + 20f, 92, 92));
            DrawText(g, agentCard, 22, TimeColor, cx, card.Top + 134,
                Align.Center, "D", float.MaxValue);
            DrawText(g, info.Role, 13f, Muted, cx, card.Top + 158,
                Align.Center, "D", float.MaxValue);
            int tickets = SupportDesk.TicketsWith(agentCard);
            List<KeyValuePair<char, string>> rows = new List<KeyValuePair<char, string>>
            {
                new KeyValuePair<char, string>('\uE8F9', info.Specialty),
                new KeyValuePair<char, string>('\uE894', info.Languages),
                new KeyValuePair<char, string>('\uE8B5', info.Hours),
                new KeyValuePair<char, string>('\uE0BF',
                    tickets == 1 ? L10n.T("agent.tickets1") : L10n.F("agent.tickets", tickets)),
            };
            float rowTop = card.Top + 192;
            float left = card.Left + 30;
            float width = card.Width - 60f - 28f;
            foreach (KeyValuePair<char, string> row in rows)
            {
                DrawGlyph(g, row.Key, left, rowTop, 18, AccentOrange);
                // Each row is ellipsized to the card width minus the margins and the 28 glyph
                // column, and rows are spaced 27 apart.
                DrawText(g, Ellipsize(row.Value, BubbleEm, width, false), BubbleEm, CellText,
                    left + 28f, rowTop, Align.Left, "D", float.MaxValue);
                rowTop += 27;
            }
            cardCall.Text = L10n.T("a.call");
            cardClose.Text = L10n.T("agent.close");
            DrawButton(g, cardCall);
            DrawButton(g, cardClose);
        }
        #endregion
        #endregion
    
        #region Support actions

        private PanelButton ChipButton(SupportDesk.Ticket t, SupportDesk.Message m, SupportDesk.Action a)
        {
            // The key joins the ticket id, message index and action position. The cached button
            // keeps the Action captured when it was first made.
            string key = t.Id + "|" + m.Index + "|" + m.Actions.IndexOf(a);
            PanelButton button;
            if (!actionButtonByKey.TryGetValue(key, out button))
            {
                button = new PanelButton { Text = "", Click = () => OnAgentAction(a) };
                actionButtonByKey[key] = button;
            }
            return button;
        }

        // Replies are sent, a close marks the ticket solved, anything else is a number
        // to call.
        private void OnAgentAction(SupportDesk.Action a)
        {
            Telemetry.Track("support_action", "type", a.Type.ToString().ToLowerInvariant());
            if (a.Type == SupportDesk.ActionType.Reply)
            {
                SendReply(a.Text);
            }
            else if (a.Type == SupportDesk.ActionType.Close)
            {
                OnSolveTicket();
            }
            else
            {
                // Actions that are neither a reply nor a close carry a phone number in Value.
                CallSupport(a.Value);
            }
        }

        private void CallSupport(string number)
        {
            // A null or empty number does nothing, so FormatPhone never receives null from here.
            if (string.IsNullOrEmpty(number)) return;
            string shown = FormatPhone(number);
            try
            {
                // The tel: URI is handed to whatever program the system links to it. Any failure
                // falls through to the clipboard.
                Process.Start("tel:" + number);
                ShowStatus(L10n.F("support.calling", shown), Success);
            }
            catch (Exception)
            {
                // No program associated with tel: (not the usual thing on a PC): at
                // least copy the number and say so.
                try
                {
                    Clipboard.SetText(shown);
                    ShowStatus(L10n.F("support.phone.copied", shown), Success);
                }
                catch (Exception) { ShowStatus(shown, DateColor); }
            }
        }

        // +34612345678 -> +34 612 345 678, anything not of the national form goes as is.
        private static string FormatPhone(string n)
        {
            // Only a "+34" prefix with exactly nine more characters is grouped: Substring(3,3),
            // (6,3) and (9) give three groups of three. Any other length is returned unchanged.
            if (n.StartsWith("+34") && n.Length == 12)
            {
                return "+34 " + n.Substring(3, 3) + " " + n.Substring(6, 3) + " " + n.Substring(9);
            }
            return n;
        }
        #endregion
    }

}
