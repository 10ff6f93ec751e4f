/*
 * Lays out, runs and paints the form's support screens: a three-page wizard for new support
 * tickets, a list of existing tickets, and a ticket thread. Text boxes are placed over rectangles
 * drawn in base layout coordinates, and each rectangle is scaled by `scale`. Input handlers move
 * between `panel` and `wizStep`, clear hover state, and rerun `LayoutSupport` and then
 * `LayoutSupportInputs` before calling `Invalidate`. Calls to SupportDesk are awaited on the UI
 * thread and are ignored if support was closed while they ran. `OnSupportChanged` turns
 * SupportDesk changes into scrolling, closing the rating dialog and repainting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaVan {
    internal sealed partial class ClockForm : Form {
        /// <summary>
        /// Places the text boxes over the painted support layout and decides which are visible. The
        /// subject and message boxes show only on wizard step 1. The reply box shows only in a
        /// ticket thread with no agent card or rating dialog on top.
        /// </summary>
        private void LayoutSupportInputs() {
            // Returns early when the text boxes have not been created yet.
            if (subjectBox == null) return;
            bool any = Session.IsLoggedIn && !splashing;
            bool wizard = any && panel == Panel.Support && wizStep == 1;
            bool thread = any && panel == Panel.Ticket && agentCard == null && !RateOpen;
            float fontSize = 14f * scale;
            // Builds a new font only when the scaled pixel size changes by more than 0.01, for
            // example scale 1.5 gives 21 px. The old font is disposed only after all three boxes
            // use the new one.
            if (supportFont == null ||
                Math.Abs(supportFont.Size - fontSize) > 0.01f) {
                Font old = supportFont;
                supportFont = new Font("Segoe UI", fontSize,
                    FontStyle.Regular, GraphicsUnit.Pixel);
                subjectBox.Font = messageBox.Font = replyBox.Font = supportFont;
                if (old != null) old.Dispose();
            }
            // The single-line boxes are centered vertically by their PreferredHeight, while the
            // message box fills its padded rectangle.
            PlaceLineBox(subjectBox, SubjectRect);
            PlaceLineBox(replyBox, ReplyRect);
            RectangleF cr = Scale(MessageRect);
            int padX = (int)Math.Round(12 * scale);
            int padY = (int)Math.Round(9 * scale);
            // At scale 2 the padding is 24 px sideways and 18 px vertically, so the box is 48 px
            // narrower and 36 px shorter than the scaled rectangle.
            messageBox.Bounds = new Rectangle(
                (int)cr.Left + padX, (int)cr.Top + padY,
                (int)cr.Width - 2 * padX, (int)cr.Height - 2 * padY);
            subjectBox.Visible = messageBox.Visible = wizard;
            replyBox.Visible = thread;
            // Uses the thread condition without the RateOpen test, because the rating input
            // belongs to the rating dialog itself.
            LayoutRatingInput(any && panel == Panel.Ticket && agentCard == null);
            // Drops focus from a box that was just hidden, so keystrokes do not go to an invisible
            // control.
            if (ActiveControl != null && !ActiveControl.Visible)
                ActiveControl = null;
        }
        /// <summary>
        /// Scales the base rectangle and fits the box inside it with 12 base units of side padding.
        /// The box is centered vertically and truncated to int, so a 50 px rectangle with a 23 px
        /// box puts the box 13 px from the top.
        /// </summary>
        private void PlaceLineBox(TextBox box, RectangleF baseRect) {
            RectangleF r = Scale(baseRect);
            int padX = (int)Math.Round(12 * scale);
            box.Bounds = new Rectangle((int)r.Left + padX,
                (int)(r.Top + (r.Height - box.PreferredHeight) / 2f),
                (int)r.Width - 2 * padX, box.PreferredHeight);
        }
        /// <summary>
        /// Returns a new list on each call, holding the buttons that can react in the current
        /// support view.
        /// </summary>
        private IEnumerable<PanelButton> SupportButtons {
            get {
                var list = new List<PanelButton>();
                if (panel == Panel.Support) {
                    list.Add(supportBack);
                    if (wizStep == 0) list.AddRange(categoryButtons);
                    else if (wizStep == 1) { list.Add(chipButton); list.Add(nextStepButton); }
                    else { list.AddRange(editButtons); list.Add(attachButton); list.Add(sendTicketButton); }
                    // Ticket cards in the right-hand list stay clickable on every wizard step.
                    foreach (TicketCard c in ticketCards) list.Add(c.Button);
                } else if (panel == Panel.Ticket) {
                    // An open agent card or rating dialog acts as modal, because only its own
                    // buttons are returned and nothing behind it responds.
                    if (agentCard != null) { list.Add(cardCall); list.Add(cardClose); return list; }
                    if (RateOpen) { list.AddRange(RatingButtons); return list; }
                    list.Add(ticketBack); list.Add(solveButton); list.Add(rateLink); list.AddRange(avatarButtons);
                    foreach (AttachSpot s in attachSpots) list.Add(s.Button);
                    foreach (ActionChip c in actionChips) list.Add(c.Button);
                    list.Add(replyButton);
                }
                return list;
            }
        }
        /// <summary>
        /// Clears hover and pressed state because those buttons may not exist on the new step. It
        /// then lays out buttons and text boxes before moving focus.
        /// </summary>
        private void ShowWizardStep(int step) {
            wizStep = step;
            hovered = pressed = null;
            LayoutSupport();
            LayoutSupportInputs();
            // On the details step, focus goes to the subject box when it is empty and to the
            // message box otherwise.
            if (step == 1) (subjectBox.TextLength == 0 ? subjectBox : messageBox).Focus();
            Invalidate();
        }
        /// <summary>
        /// Closes the topmost layer first, in this order: agent card, rating dialog, ticket back to
        /// the list, previous wizard step, then step 0 to the help panel. Returns false when no
        /// support view is open, so the caller can handle the key.
        /// </summary>
        private bool SupportBack() {
            if (agentCard != null) { CloseAgentCard(); return true; }
            if (RateOpen) { CloseRating(); return true; }
            if (panel == Panel.Ticket) OpenPanel(Panel.Support);
            else if (panel == Panel.Support && wizStep > 0) ShowWizardStep(wizStep - 1);
            else if (panel == Panel.Support) OpenPanel(Panel.Help);
            else return false;
            return true;
        }
        private void OnWizardNext() {
            // Blocks leaving the details step while the subject or the message is blank after
            // trimming.
            if (subjectBox.Text.Trim().Length == 0 || messageBox.Text.Trim().Length == 0) {
                ShowStatus(L10n.T("ticket.missing"), Error);
                return;
            }
            ShowWizardStep(2);
        }
        private async void OnSendTicket() {
            // The supportSending flag drops repeated clicks while a send is running.
            if (supportSending) return;
            // Repeats the blank check at send time, using the same trimmed text that is sent.
            if (subjectBox.Text.Trim().Length == 0 || messageBox.Text.Trim().Length == 0) {
                ShowStatus(L10n.T("ticket.missing"), Error);
                return;
            }
            supportSending = true;
            // Awaits the attachment and the create call on the UI context, so the flag is reset on
            // the UI thread.
            SupportDesk.Attachment att = await BuildAttachment();
            string err = await SupportDesk.Create(wizCategory,
                subjectBox.Text.Trim(), messageBox.Text.Trim(), att);
            supportSending = false;
            // If the user left support during the request, the result is dropped with no status or
            // navigation.
            if (!SupportOpen) return;
            if (err != null) ShowStatus(L10n.T(err), Error);
            else OpenTicket(SupportDesk.Tickets[SupportDesk.Tickets.Count - 1].Id);
        }
        /// <summary>
        /// Runs SupportDesk.Refresh only while support or help is open and the user is logged in.
        /// The minimum gap is SupportTypingPollMs while any agent is typing and SupportPollMs
        /// otherwise.
        /// </summary>
        private void PollSupport() {
            if (!(SupportOpen || panel == Panel.Help) || !Session.IsLoggedIn) return;
            int interval = SupportDesk.AnyTyping
                ? SupportTypingPollMs : SupportPollMs;
            // With an interval of 3000 ms and a last poll 1200 ms ago, the call returns without
            // refreshing.
            if ((DateTime.UtcNow - lastSupportPoll).TotalMilliseconds < interval)
                return;
            lastSupportPoll = DateTime.UtcNow;
            SupportDesk.Refresh();
        }
        /// <summary>
        /// Draws an avatar from the first source that has an image: a cached remote photo, then a
        /// bundled asset named after the lowercased agent name. Without either, it draws a gradient
        /// circle with the name's initial. An empty name becomes "?".
        /// </summary>
        private void DrawAgentAvatar(Graphics g, string name, RectangleF baseRect) {
            name = string.IsNullOrEmpty(name) ? "?" : name;
            Image photo = RemoteAgentPhoto(SupportDesk.PhotoUrl(name));
            // Failed asset loads are stored as null in agentPhotos, so each name's asset is tried
            // only once.
            if (photo == null && !agentPhotos.TryGetValue(name, out photo)) {
                try { photo = Assets.LoadImage("agent_" + name.ToLowerInvariant() + ".png"); }
                catch (Exception) { photo = null; }
                agentPhotos[name] = photo;
            }
            RectangleF dst = Scale(baseRect);
            if (photo == null) {
                using (var brush = new LinearGradientBrush(dst, AccentYellow, AccentOrange,
                        LinearGradientMode.ForwardDiagonal))
                    g.FillEllipse(brush, dst);
                DrawText(g, name.Substring(0, 1).ToUpper(L10n.Culture),
                    baseRect.Height * 0.45f, AvatarText,
                    baseRect.Left + baseRect.Width / 2f,
                    baseRect.Top + baseRect.Height / 2f, Align.Center);
                return;
            }
            // Saves the graphics state so the elliptical clip is removed before the rim is drawn
            // over the photo's edge.
            GraphicsState state = g.Save();
            using (var clip = new GraphicsPath()) {
                clip.AddEllipse(dst);
                g.SetClip(clip, CombineMode.Intersect);
                g.DrawImage(photo, dst);
            }
            g.Restore(state);
            using (var rim = new Pen(Border, Math.Max(1f, scale)))
                g.DrawEllipse(rim, dst);
        }
        /// <summary>
        /// Returns a cached photo, or null while none is available yet. The first request for a URL
        /// starts one background download, and remotePending keeps a URL from being fetched twice
        /// at once.
        /// </summary>
        private Image RemoteAgentPhoto(string url) {
            if (url == null) return null;
            Image cached;
            if (remotePhotos.TryGetValue(url, out cached)) return cached;
            DateTime retryAt;
            // After a failed download, the URL is not requested again until one minute has passed.
            if (remoteRetryAt.TryGetValue(url, out retryAt) &&
                DateTime.UtcNow < retryAt) return null;
            if (remotePending.Add(url))
                Task.Run(() => {
                    Image loaded = null;
                    try {
                        using (var wc = new System.Net.WebClient()) {
                            byte[] data = wc.DownloadData(url);
                            // Copies the decoded image into a new Bitmap, because an image from
                            // Image.FromStream needs its stream to stay open.
                            using (var ms = new System.IO.MemoryStream(data))
                            using (var img = Image.FromStream(ms))
                                loaded = new Bitmap(img);
                        }
                    } catch (Exception) { }
                    try {
                        // Applies the result on the UI thread, the same thread that reads the
                        // three photo dictionaries.
                        BeginInvoke((MethodInvoker)delegate {
                            remotePending.Remove(url);
                            if (loaded == null) {
                                remoteRetryAt[url] = DateTime.UtcNow.AddMinutes(1);
                                return;
                            }
                            remotePhotos[url] = loaded;
                            Invalidate();
                        });
                    } catch (InvalidOperationException) { }
                });
            return null;
        }
        /// <summary>
        /// Setting threadToEnd scrolls the thread to the latest message. A rating prompt may appear
        /// as soon as the ticket opens.
        /// </summary>
        private void OpenTicket(int id) {
            openTicketId = id;
            threadToEnd = true;
            OpenPanel(Panel.Ticket);
            replyBox.Focus();
            MaybePromptRating();
        }
        private async void OnSolveTicket() {
            string err = await SupportDesk.Resolve(openTicketId);
            // Shows an error only if support is still open when the request finishes.
            if (!SupportOpen || err == null) return;
            ShowStatus(L10n.T(err), Error);
        }
        /// <summary>
        /// Clears the box before the request, so a second Enter cannot send the same text again.
        /// </summary>
        private void OnSendReply() {
            string text = replyBox.Text.Trim();
            if (text.Length == 0) return;
            replyBox.Clear();
            SendReply(text);
        }
        private async void SendReply(string text) {
            string err = await SupportDesk.Reply(openTicketId, text);
            if (!SupportOpen) return;
            if (err != null) {
                ShowStatus(L10n.T(err), Error);
                // Restores the failed text only if the user has not typed something new in the
                // meantime.
                if (replyBox.TextLength == 0) replyBox.Text = text;
            }
        }
        /// <summary>
        /// Builds a signature from ticket id, message count, typing flag and status. If ticket 12
        /// goes from 5 to 6 messages, the signature changes and the thread scrolls to the end.
        /// </summary>
        private void OnSupportChanged(object sender, EventArgs e) {
            if (!SupportOpen) return;
            SupportDesk.Ticket open = panel == Panel.Ticket ? SupportDesk.Get(openTicketId) : null;
            string sig = open == null ? "" :
                open.Id + "|" + open.Messages.Count + "|" + open.Typing + "|" + open.Status;
            if (sig != threadSignature) threadToEnd = true;
            threadSignature = sig;
            // Starts typingTimer whenever any ticket shows an agent typing.
            if (SupportDesk.AnyTyping) typingTimer.Start();
            SupportDesk.Ticket rated = RateOpen ? SupportDesk.Get(rateTicketId) : null;
            // Closes the rating dialog if its ticket is gone or can no longer be rated, but not
            // while a rating is being sent.
            if (RateOpen && (rated == null || !rated.CanRate) && !rateSending)
                CloseRating();
            LayoutSupport();
            MaybePromptRating();
            Invalidate();
        }
        /// <summary>
        /// Takes a point in base coordinates. Clicks on painted input frames focus the text box
        /// placed over them.
        /// </summary>
        private void SupportMouseDown(PointF bp) {
            if (agentCard != null) {
                // The return is unconditional, so clicks inside the agent card are consumed and
                // clicks outside close it.
                if (!AgentCardRect.Contains(bp)) CloseAgentCard(); return;
            }
            if (RateOpen) {
                // The rating dialog follows the same pattern: a click outside closes it, and a
                // click on the comment area focuses its box.
                if (!RateCardRect.Contains(bp)) { CloseRating(); return; }
                if (RateCommentRect.Contains(bp) && rateBox.Visible) rateBox.Focus();
                return;
            }
            if (panel == Panel.Support && wizStep == 1) {
                if (SubjectRect.Contains(bp)) { subjectBox.Focus(); return; }
                if (MessageRect.Contains(bp)) { messageBox.Focus(); return; }
            } else if (panel == Panel.Ticket) {
                if (ReplyRect.Contains(bp)) replyBox.Focus();
            }
        }
        /// <summary>
        /// The wheel scrolls the ticket list in the support view and the thread in the ticket view.
        /// One 120-unit notch moves SupportWheelStep, and wheel down increases the scroll offset.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            if (!Session.IsLoggedIn || !SupportOpen || agentCard != null || RateOpen) return;
            float delta = -(e.Delta / 120f) * SupportWheelStep;
            if (panel == Panel.Support) {
                // Left of x 410 in base coordinates is the wizard column, which does not scroll.
                if (ToBase(e.Location).X < 410f) return;
                listScroll += delta;
            } else {
                threadScroll += delta;
            }
            LayoutSupport();
            // Recomputes hover because the buttons moved under the cursor.
            hovered = ButtonAt(e.Location);
            Invalidate();
        }
        private void DrawSupport(Graphics g) {
            DrawButton(g, supportBack);
            DrawText(g, L10n.T("support"), 18f, TimeColor, 410f, HeaderCenter,
                Align.Center, "D", 400f);
            DrawText(g, L10n.T("new.ticket"), 20f, TimeColor, 26f, ColTitleY, Align.Left, "D", Room(SupportColW));
            // Progress bars split the column width minus 12 across the steps with 6-unit gaps.
            // With width 372 and 3 steps, each bar is 120 wide, and bars up to and including the
            // current step are orange.
            float barW = (SupportColW - 12) / WizardSteps;
            for (int i = 0; i < WizardSteps; i++)
                FillRounded(g, new RectangleF(SupportLeftX + i * (barW + 6), WizBarsTop, barW, 4),
                    i <= wizStep ? AccentOrange : SecondaryBorder, 2);
            // The step number is shown 1-based.
            DrawText(g, L10n.F("wizard.step", wizStep + 1, WizardSteps), 12.5f, DateColor,
                26f, WizStepY, Align.Left, "D", Room(SupportColW));
            DrawText(g, L10n.T("wizard.q" + (wizStep + 1)), 18f, TimeColor,
                26f, WizQuestionY, Align.Left, "D", Room(SupportColW));
            if (wizStep == 0) DrawCategoryPage(g);
            else if (wizStep == 1) DrawDetailsPage(g);
            else DrawReviewPage(g);
            float divX = 410f;
            using (var divider = new Pen(Border, Math.Max(1f, scale)))
                g.DrawLine(divider, divX * scale, (ListTop - 36) * scale,
                    divX * scale, ListBottom * scale);
            DrawText(g, L10n.T("my.tickets"), 20f, TimeColor, 424f, ColTitleY, Align.Left, "D", Room(SupportColW));
            DrawTicketList(g);
        }
        private void DrawCategoryPage(Graphics g) {
            // Indexed alongside categoryButtons and CategoryGlyphs, so it needs as many entries as
            // categoryButtons.
            string[] desc = { "cat.punches.desc", "cat.account.desc", "cat.app.desc",
                "cat.other.desc" };
            for (int i = 0; i < categoryButtons.Length; i++) {
                PanelButton b = categoryButtons[i];
                RectangleF r = b.Bounds;
                bool selected = i == wizCategory;
                // The pressed color shows only while the button is also hovered.
                FillRounded(g, r, b == hovered
                    ? (b == pressed ? P.SecondaryDown : SecondaryHover) : TileFill, 12);
                StrokeRounded(g, r, selected ? AccentOrange : Border,
                    selected ? 2 : 1, 12);
                float cy = r.Top + r.Height / 2f;
                RectangleF iconR = new RectangleF(r.Left + 12, cy - 19f, 38, 38);
                using (var tint = new SolidBrush(Blend(TileFill, AccentOrange, 0.20f)))
                    g.FillEllipse(tint, Scale(iconR));
                DrawGlyph(g, CategoryGlyphs[i], iconR.Left + 9, cy,
                    InputGlyphSize, AccentOrange);
                float textLeft = r.Left + 64;
                // Text starts 64 units in, after the icon, and leaves 36 units on the right for
                // the trailing glyph.
                float maxW = r.Width - 64 - 36;
                DrawText(g, L10n.T(SupportDesk.Categories[i]), 15f, TimeColor,
                    textLeft, cy - 9, Align.Left, "D", Room(maxW));
                DrawText(g, Ellipsize(L10n.T(desc[i]), 12, maxW), 12f, DateColor,
                    textLeft, cy + 11f, Align.Left, "D", Room(maxW));
                DrawGlyph(g, '\uE5CC', r.Right - 32, cy, 20f, Muted);
            }
        }
        private void DrawDetailsPage(Graphics g) {
            RectangleF chip = chipButton.Bounds;
            FillRounded(g, chip, Blend(TileFill, AccentOrange,
                chipButton == hovered ? 0.30f : 0.18f), 14f);
            // A negative wizCategory shows the first category.
            DrawText(g, L10n.T(SupportDesk.Categories[Math.Max(0, wizCategory)]),
                13f, AccentOrange, chip.Left + RowIconLeft,
                chip.Top + chip.Height / 2f, Align.Left, "D", float.MaxValue);
            DrawText(g, L10n.T("ticket.subject"), 12.5f, DateColor, 28,
                SubjectCaptionY, Align.Left, "D", Room(SupportColW));
            DrawBoxFrame(g, SubjectRect, subjectBox.Focused);
            DrawText(g, L10n.T("ticket.message"), 12.5f, DateColor, 28,
                MessageCaptionY, Align.Left, "D", Room(SupportColW));
            DrawBoxFrame(g, MessageRect, messageBox.Focused);
            DrawButton(g, nextStepButton);
        }
        private void DrawReviewPage(Graphics g) {
            // The card runs from WizPageTop to reviewBottom. reviewTops and reviewLines hold one
            // entry each for the category, subject and message rows.
            RectangleF card = new RectangleF(SupportLeftX, WizPageTop, SupportColW, reviewBottom - WizPageTop);
            FillRounded(g, card, TileFill, 12);
            StrokeRounded(g, card, Border, 1, 12);
            string[] labels = { "ticket.category", "ticket.subject", "ticket.message" };
            float textLeft = 38;
            for (int i = 0; i < 3; i++) {
                float labelY = reviewTops[i];
                // Draws a divider above every row except the first.
                if (i > 0)
                    using (var divider = new Pen(Border, Math.Max(1f, scale)))
                        g.DrawLine(divider, textLeft * scale, (labelY - 2) * scale,
                            (card.Right - RowIconLeft) * scale, (labelY - 2) * scale);
                DrawText(g, L10n.T(labels[i]).ToUpper(L10n.Culture),
                    11f, DateColor, textLeft, labelY + 14,
                    Align.Left, "D", Room(274));
                PanelButton edit = editButtons[i];
                if (edit == hovered) FillRounded(g, edit.Bounds, SecondaryHover, 6);
                DrawText(g, L10n.T("edit"), 13f, AccentOrange,
                    edit.Bounds.Left + edit.Bounds.Width / 2f,
                    edit.Bounds.Top + edit.Bounds.Height / 2f, Align.Center);
                // Value lines start 33 units below the row top and are spaced 18 units apart.
                for (int j = 0; j < reviewLines[i].Count; j++)
                    DrawText(g, reviewLines[i][j], BubbleEm, TimeColor, textLeft,
                        labelY + 33 + j * 18, Align.Left, "D", float.MaxValue);
            }
            RectangleF sw = attachButton.Bounds;
            if (attachButton == hovered) FillRounded(g, sw, SecondaryFill, 8);
            DrawText(g, L10n.T("attach.device"), 14f, CellText,
                sw.Left + 6, sw.Top + 14, Align.Left, "D",
                Room(sw.Width - 60));
            DrawText(g, SupportDesk.DeviceInfo(AppVersion), 11.5f, Muted,
                sw.Left + 6, sw.Top + 31, Align.Left, "D",
                Room(sw.Width - 60));
            // The switch sits 44 units in from the attach button's right edge and shows
            // attachDevice.
            DrawSwitch(g, new RectangleF(sw.Right - 44, sw.Top + sw.Height / 2f - 10, 36, 20),
                attachDevice);
            var hintLines = WrapText(L10n.T("ticket.note"), 12f,
                SupportColW - 8);
            for (int i = 0; i < hintLines.Count; i++)
                DrawText(g, hintLines[i], 12f, Muted, 30, sw.Bottom + 14 + i * 16,
                    Align.Left, "D", float.MaxValue);
            DrawButton(g, sendTicketButton);
        }
        private void DrawTicketList(Graphics g) {
            // With no cards, shows the desk's error or a loading note until SupportDesk.Loaded is
            // set, and a no-tickets note afterwards. The error color is used only while not
            // loaded.
            if (ticketCards.Count == 0) {
                string emptyText = !SupportDesk.Loaded ? (SupportDesk.Error ?? L10n.T("support.loading"))
                    : L10n.T("no.tickets");
                DrawText(g, emptyText, 14, SupportDesk.Error != null && !SupportDesk.Loaded
                    ? Error : Muted, 428, 398f, Align.Left, "D", Room(SupportColW));
                return;
            }
            GraphicsState state = g.Save();
            // Clips drawing so cards scrolled partly out of view are cut at ListTop and
            // ListBottom.
            g.SetClip(Scale(new RectangleF(420, ListTop, 362 + 16, ListBottom - ListTop)));
            foreach (TicketCard card in ticketCards) {
                RectangleF r = card.Rect;
                // Skips cards that lie entirely outside the visible band.
                if (r.Bottom < ListTop || r.Top > ListBottom) continue;
                SupportDesk.Ticket t = card.Ticket;
                bool hov = card.Button == hovered;
                FillRounded(g, r, hov ? (card.Button == pressed ? P.SecondaryDown : SecondaryHover) : TileFill, 12);
                StrokeRounded(g, r, Border, 1, 12);
                float tx = r.Left + 16f;
                float w = r.Width - 32;
                // The status chip is right-aligned, and its returned width is taken from the room
                // left for the header text.
                float chipW = DrawStatusChip(g, t.Status, r.Right - 14f,
                    r.Top + 20f);
                DrawText(g, Ellipsize("#" + t.Id + " · " + L10n.T(SupportDesk.Categories[t.Category]),
                    12, w - chipW - 10), 12, DateColor, tx, r.Top + 20f,
                    Align.Left, "D", float.MaxValue);
                DrawText(g, Ellipsize(t.Subject, 15, w), 15, TimeColor,
                    tx, r.Top + 44, Align.Left, "D", float.MaxValue);
                // Each listed ticket needs at least one message, because the last one is
                // previewed.
                SupportDesk.Message last = t.Messages[t.Messages.Count - 1];
                if (t.Typing) {
                    DrawAgentAvatar(g, t.Agent, new RectangleF(tx, r.Top + 60, 20, 20));
                    DrawTypingDots(g, tx + 28, r.Top + 70, 4f, 9f);
                    DrawText(g, L10n.F("agent.typing", t.Agent), 12.5f, AccentOrange,
                        tx + 62, r.Top + 70, Align.Left, "D", float.MaxValue);
                } else {
                    string who = last.Agent ? (last.Name ?? t.Agent) : L10n.T("you");
                    // The preview turns newlines into spaces and is clipped to two wrapped lines.
                    var preview = Clip(WrapText(who + ": " + last.Text.Replace("\n", " "), 12.5f, w),
                        2, 12.5f, w);
                    for (int i = 0; i < preview.Count; i++)
                        DrawText(g, preview[i], 12.5f, DateColor, tx, r.Top + 64 + i * 16,
                            Align.Left, "D", float.MaxValue);
                }
                DrawText(g, WhenText(t.Updated), 11.5f, Muted, r.Right - 16,
                    r.Top + 96, Align.Right, "D", float.MaxValue);
            }
            g.Restore(state);
            // Content height has gaps only between cards, so 4 cards of 110 with a gap of 12 give
            // 476.
            DrawScrollHint(g, 802f, ListTop, ListBottom, listScroll,
                ticketCards.Count * (TicketCardH + TicketCardGap) - TicketCardGap);
        }
    }
}
