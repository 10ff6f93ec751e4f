/*
 * Paints the open support ticket as a scrolling conversation and moves the calendar one period at
 * a time by drag, horizontal wheel or arrow keys. DrawTicket lays out the header, message bubbles,
 * attachments, action chips, typing indicator, footer and reply box. Thread items are positioned
 * in content coordinates, shifted by threadScroll and clipped to the thread band. Text helpers
 * measure at base resolution on the shared measureBitmap and cache wrapped lines. For swipes,
 * mouse down arms tracking, move commits to a drag, and up either navigates or animates back. A 15
 * ms timer repaints while DrawSwipePages slides the current page and its neighbour by SwipeOffset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RallaVan
{
    // === support thread
    internal sealed partial class ClockForm : Form
    {
        /// <summary>
        /// Positions are in base units and are multiplied by scale at draw time. The back button
        /// and ticket number are drawn first, so they still appear when the ticket lookup fails.
        /// </summary>
        private void DrawTicket(Graphics g)
        {
            DrawButton(g, ticketBack);
            DrawText(g, "#" + openTicketId, 18, TimeColor, 410, HeaderCenter, Align.Center, "D", 400);

            // If the ticket can't be found, drawing stops after the header, so the thread, footer
            // and reply box are not drawn.
            SupportDesk.Ticket t = SupportDesk.Get(openTicketId);
            if (t == null) return;
            // The chip is right-aligned at 796 and returns its width, which leaves the subject 772
            // - chipW - 16 units. For example, an 80-unit chip leaves the subject 676 units.
            float chipW = DrawStatusChip(g, t.Status, 796, 358);
            DrawText(g, Ellipsize(t.Subject, 19, 772 - chipW - 16, false),
                19, TimeColor, 26, 358, Align.Left, "D");
            DrawText(g, L10n.T(SupportDesk.Categories[t.Category]), TableEm, DateColor, 26, 381, Align.Left, "D", 400);
            using (Pen p = new Pen(Border, Math.Max(1f, scale))) g.DrawLine(p, 24 * scale, 394 * scale, 796 * scale, 394 * scale);

            // The state is saved so the clip to the thread band can be undone before the scroll
            // hint and reply box are drawn outside it.
            var state = g.Save();
            g.SetClip(Scale(new RectangleF(0, ThreadTop, SupportWidth, 338)));
            foreach (ThreadItem it in threadItems)
            {
                // it.Top is relative to the thread content, so subtracting threadScroll gives its
                // on-screen position.
                float top = ThreadTop + it.Top - threadScroll;
                float h = it.BubbleH;
                // The bubble starts 18 units below the item top, under the meta line. An item is
                // skipped only when it lies wholly above or below the visible band.
                if (top + 18 + h < ThreadTop || top > ThreadBottom) continue;

                SupportDesk.Message m = it.Message;
                // Bot is tested first, so a message flagged both bot and agent gets the bot label.
                // A null sender name falls back to the ticket's agent.
                string persona = m.Bot ? (m.Name ?? t.Agent) + " · " + SupportDesk.BotLabel
                    : m.Agent ? L10n.F("support.agent", m.Name ?? t.Agent) : L10n.T("you");
                string meta = persona + " · " + WhenText(m.At);
                // Agent meta starts beside the avatar. The user's meta is right-aligned to match
                // their right-hand bubble.
                if (m.Agent) DrawText(g, meta, 11.5f, Muted, 68, top + 7, Align.Left, "D");
                else DrawText(g, meta, 11.5f, Muted, 790, top + 7, Align.Right, "D");

                // Agent bubbles start right of the 24-unit avatar column. User bubbles end at 796.
                float left = m.Agent ? 62 : 796 - it.BubbleWidth;
                if (m.Agent) DrawAgentAvatar(g, m.Name ?? t.Agent, new RectangleF(24, top + 18, AvatarSize, AvatarSize));
                RectangleF br = new RectangleF(left, top + 18, it.BubbleWidth, h);
                // sharpLeft is m.Agent, so the small corner points left toward the agent avatar
                // for agent messages and right for the user's.
                using (GraphicsPath gp = BubblePath(Scale(br), 16f * scale, 4 * scale, m.Agent))
                {
                    // User bubbles are tinted orange, more strongly in dark themes (0.28 against
                    // 0.2). Only agent bubbles get a border.
                    using (SolidBrush sb = new SolidBrush(m.Agent ? TileFill
                        : Blend(Background, AccentOrange, P.IsLight ? 0.2f : 0.28f))) g.FillPath(sb, gp);
                    if (m.Agent) using (Pen pn = new Pen(Border, Math.Max(1f, scale))) g.DrawPath(pn, gp);
                }
                // Each line is drawn at its vertical centre: top padding, plus half a line, plus i
                // whole lines.
                for (int i = 0; i < it.Lines.Count; i++)
                    DrawText(g, it.Lines[i], BubbleEm, TimeColor, left + BubblePadX, br.Top + BubblePadY + BubbleLineH / 2 + i * BubbleLineH, Align.Left, "D");
                // A non-null ColW means a table was laid out for this message. It sits TableTop
                // below the bubble's inner top.
                if (it.ColW != null) DrawMessageTable(g, m, it, left + BubblePadX, br.Top + BubblePadY + it.TableTop);
            }
            // Attachments and chips keep their own content-space rectangles and rely on the thread
            // clip set above.
            foreach (AttachSpot s in attachSpots) DrawAttachment(g, s);

            // A negative suggestTop means no suggestion caption is shown.
            if (suggestTop >= 0)
            {
                float top = ThreadTop + suggestTop - threadScroll + 8, edge = 796;
                string cap = L10n.T("suggest.caption");
                float capW = MeasureBase(cap, 11.5f);
                // The bulb glyph sits 20 units left of the right-aligned caption, whose measured
                // width decides where it starts.
                DrawGlyph(g, MaterialIcon.Lightbulb, edge - capW - 20, top, 15, Muted);
                DrawText(g, cap, 11.5f, Muted, edge, top, Align.Right, "D");
            }

            foreach (ActionChip ch in actionChips) DrawActionChip(g, ch);

            // The typing indicator is placed at threadTypingTop, in the same scrolled coordinates
            // as the messages.
            if (t.Typing)
            {
                float top = ThreadTop + threadTypingTop - threadScroll + 4;
                DrawAgentAvatar(g, t.Agent, new RectangleF(24, top, AvatarSize, AvatarSize));
                RectangleF b = new RectangleF(62, top, TypingBubbleW, TypingBubbleH);
                using (GraphicsPath gp = BubblePath(Scale(b), 16f * scale, 4 * scale, true))
                {
                    using (SolidBrush sb = new SolidBrush(TileFill)) g.FillPath(sb, gp);
                    using (Pen pn = new Pen(Border, Math.Max(1f, scale))) g.DrawPath(pn, gp);
                }
                // Three 7-unit dots start 17 units inside the bubble, 13 units apart.
                DrawTypingDots(g, b.Left + 17, b.Top + b.Height / 2f, 7, 13);
                DrawText(g, L10n.F("agent.typing", t.Agent), 12, Muted, b.Right + 10, b.Top + b.Height / 2f, Align.Left, "D");
            }

            // footer shows either the inline rating or the state action
            float tail = ThreadTop + threadTailTop - threadScroll + 19;
            // While the ticket is open and no close has been offered, the footer offers "mark
            // solved". A closed ticket shows a rating row when it can be rated or already has a
            // rating, with the hint pushed down by RateTailH. An open ticket with closeOffered set
            // shows no footer.
            if (t.Status != SupportDesk.Status.Closed && !closeOffered)
            {
                if (solveButton == hovered) FillRounded(g, solveButton.Bounds, SecondaryHover, 8);
                DrawText(g, L10n.T("mark.solved"), 14, AccentOrange, 410, tail, Align.Center, "D");
            }
            else if (t.Status == SupportDesk.Status.Closed)
            {
                bool row = t.CanRate || t.Rating > 0;
                if (row) DrawRatingTail(g, t, tail);
                DrawText(g, L10n.T("ticket.closed.hint"), TableEm, Muted, 410, tail + (row ? RateTailH : 0), Align.Center, "D");
            }
            // The clip is dropped here so the scroll hint at x 810 and the reply area are drawn at
            // full extent.
            g.Restore(state);
            DrawScrollHint(g, 810, ThreadTop, ThreadBottom, threadScroll, threadContentH);

            DrawBoxFrame(g, ReplyRect, replyBox.Focused);
            RectangleF rb = replyButton.Bounds;
            bool replyHot = replyButton == hovered;
            // Pressed while hovered gives the darker shade, hovered alone the lighter shade,
            // otherwise the accent colour.
            using (SolidBrush sb = new SolidBrush(replyHot && replyButton == pressed ? Color.FromArgb(214, 76, 28) : replyHot ? Color.FromArgb(250, 112, 60) : AccentOrange))
                g.FillEllipse(sb, Scale(rb));
            DrawGlyph(g, MaterialIcon.Send, rb.Left + (rb.Width - InputGlyphSize) / 2f + 1, rb.Top + rb.Height / 2f, InputGlyphSize, Color.White);
            // The agent card takes precedence over the rating card. Both are drawn last so they
            // cover the thread.
            if (agentCard != null) DrawAgentCard(g);
            else if (RateOpen) DrawRatingCard(g);
        }

        // === attachments ===
        private void DrawMessageTable(Graphics g, SupportDesk.Message m, ThreadItem item, float left, float top)
        {
            // The table's width is the sum of its column widths.
            float innerW = 0;
            foreach (float w in item.ColW) innerW += w;
            RectangleF box = new RectangleF(left, top, innerW, item.TableH);
            FillRounded(g, box, Background, 6);
            // The tinted header band is filled over the box, and the border is stroked afterwards
            // so it stays on top.
            FillRounded(g, new RectangleF(left, top, innerW, TableHeadH), Blend(Background, AccentOrange, 0.14f), 6);
            StrokeRounded(g, box, Border, 1, 6);
            float cx = left;
            for (int c = 0; c < item.ColW.Length; c++)
            {
                // Header labels are cut to the column width less the padding on both sides.
                DrawText(g, Ellipsize(m.TableCols[c], 11.5f, item.ColW[c] - 2 * TableCellPad, false),
                    11.5f, AccentOrange, cx + TableCellPad, top + 12, Align.Left, "D");
                cx += item.ColW[c];
            }
            float rowY = top + TableHeadH;
            using (Pen p = new Pen(Border, Math.Max(1f, scale)))
            {
                // Each row draws a separator at its top edge, then its cells, then advances one
                // TableRowH.
                foreach (string[] r in m.TableRows)
                {
                    g.DrawLine(p, left * scale, rowY * scale, (left + innerW) * scale, rowY * scale);
                    cx = left;
                    // Cells past the column count are ignored, and a short row leaves its trailing
                    // columns blank.
                    for (int c = 0; c < item.ColW.Length && c < r.Length; c++)
                    {
                        // The first column uses DateColor and the others use TimeColor.
                        DrawText(g, Ellipsize(r[c], TableEm, item.ColW[c] - 2 * TableCellPad, false),
                            TableEm, c == 0 ? DateColor : TimeColor, cx + TableCellPad, rowY + 11, Align.Left, "D");
                        cx += item.ColW[c];
                    }
                    rowY += TableRowH;
                }
            }
        }

        private void DrawAttachment(Graphics g, AttachSpot s)
        {
            // The stored rectangle is in content space, so it is shifted by scroll and culled
            // against the visible band.
            RectangleF r = s.Rect;
            r.Offset(0, ThreadTop - threadScroll);
            if (r.Bottom < ThreadTop || r.Top > ThreadBottom) return;
            bool h = s.Button == hovered;
            FillRounded(g, r, h ? Blend(Background, AccentOrange, 0.12f) : Background, 8);
            StrokeRounded(g, r, h ? AccentOrange : Border, 1, 8);
            RectangleF icon = new RectangleF(r.Left + 8, r.Top + 7, 30, 30);
            FillRounded(g, icon, Color.FromArgb(220, 60, 50), 6);
            DrawGlyph(g, MaterialIcon.PictureAsPdf, icon.Left + 5, icon.Top + 15, InputGlyphSize, Color.White);
            float tx = icon.Right + 10;
            // The name width leaves 34 units at the right for the download glyph.
            float nameW = r.Right - tx - 34;
            DrawText(g, Ellipsize(s.Message.AttachmentName, 13, nameW, false), 13, TimeColor, tx, r.Top + 15, Align.Left, "D");
            // The size is shown in whole kilobytes, rounded to nearest with integer division and
            // at least 1. For example, 1536 bytes gives 2048/1024 = 2, and 100 bytes gives 0,
            // which is raised to 1.
            DrawText(g, L10n.F("attach.size", Math.Max(1, (s.Message.AttachmentSize + 512) / 1024)), 11, Muted, tx, r.Top + 31, Align.Left, "D");
            DrawGlyph(g, MaterialIcon.Download, r.Right - 28, r.Top + r.Height / 2f, InputGlyphSize, h ? AccentOrange : Muted);
        }

        /// <summary>
        /// Call chips are solid accent with hover and press shades. Close chips are a success tint.
        /// Every other type is a background pill with a dashed accent outline.
        /// </summary>
        private void DrawActionChip(Graphics g, ActionChip c)
        {
            RectangleF r = c.Rect;
            r.Offset(0, ThreadTop - threadScroll);
            bool h = c.Button == hovered;
            bool pr = h && c.Button == pressed;
            SupportDesk.ActionType type = c.Action.Type;
            Color fill, ink;
            Color outline = Color.Empty;
            char glyph = '\0';
            if (type == SupportDesk.ActionType.Call)
            {
                fill = pr ? Color.FromArgb(214, 76, 28) : h ? Color.FromArgb(250, 112, 60) : AccentOrange;
                ink = Color.White;
                glyph = MaterialIcon.Call;
            }
            else if (type == SupportDesk.ActionType.Close)
            {
                fill = Blend(Background, Success, h ? 0.28f : 0.16f);
                ink = Success;
                glyph = MaterialIcon.Check;
            }
            else
            {
                fill = h ? Blend(Background, AccentOrange, pr ? 0.24f : 0.14f) : Background;
                ink = AccentOrange;
                outline = AccentOrange;
                glyph = MaterialIcon.Reply;
            }
            // A radius of half the height gives a pill shape.
            FillRounded(g, r, fill, r.Height / 2);
            if (!outline.IsEmpty)
            {
                // Only the third style sets outline, so only it gets the dashed border.
                using (GraphicsPath gp = RoundedRect(Scale(r), r.Height / 2 * scale))
                using (Pen pn = new Pen(outline, 1.3f * scale) { DashStyle = DashStyle.Dash })
                    g.DrawPath(pn, gp);
            }
            // When a glyph is present, the text shifts 22 units right of it.
            float x = r.Left + BubblePadX;
            float cy = r.Top + r.Height / 2f;
            if (glyph != 0)
            {
                DrawGlyph(g, glyph, x - 2, cy, 18, ink);
                x += 22;
            }
            DrawText(g, c.Action.Text, 13, ink, x, cy, Align.Left, "D");
        }

        /// <summary>
        /// Each dot lags the previous one by 0.16 of a cycle. It rises along a sine arch during the
        /// first 40% of its cycle and rests for the remainder.
        /// </summary>
        private void DrawTypingDots(Graphics g, float left, float cy, float size, float step)
        {
            double now = (DateTime.UtcNow - typingStart).TotalMilliseconds;
            for (int i = 0; i < 3; i++)
            {
                // C# % keeps the sign of its dividend, so a dot that hasn't started yet gets a
                // negative phase, which the next line wraps into 0..1.
                double phase = ((now / TypingCycleMs) - i * 0.16) % 1.0;
                if (phase < 0) phase += 1;
                // For example, phase 0.2 gives sin(0.5π) = 1, full lift, and the dot rises by 0.7
                // × size.
                float lift = phase < 0.4 ? (float)Math.Sin(phase / 0.4 * Math.PI) : 0;
                float dy = cy - lift * size * 0.7f;
                // brighten only while the dot is up so the rest reads as a plain grey
                using (SolidBrush sb = new SolidBrush(Blend(Muted, AccentOrange, lift)))
                    g.FillEllipse(sb, Scale(new RectangleF(left + i * step, dy - size / 2, size, size)));
            }
        }

        /// <summary>
        /// Nothing is drawn when the content fits the view, with one unit of tolerance.
        /// </summary>
        private void DrawScrollHint(Graphics g, float x, float top, float bottom, float offset, float content)
        {
            if (content <= bottom - top + 1) return;
            float view = bottom - top;
            // The thumb length is view²/content, at least 24. For example, a view of 300 over
            // content of 900 gives 100.
            float hint = Math.Max(24, view * view / content);
            // The offset is taken as a fraction of the scrollable range. Continuing the example,
            // an offset of 300 of 600 places the thumb at top + 200 × 0.5 = top + 100.
            float y = top + (view - hint) * (offset / (content - view));
            FillRounded(g, new RectangleF(x - 1.5f, y, 3, hint), SecondaryBorder, 1.5f);
        }

        private float DrawStatusChip(Graphics g, SupportDesk.Status s, float right, float cy)
        {
            // Answered is green and Waiting is yellow. Any other status is muted and labelled
            // closed.
            Color col = s == SupportDesk.Status.Answered ? Success
                     : s == SupportDesk.Status.Waiting ? AccentYellow : Muted;
            string text = L10n.T(s == SupportDesk.Status.Answered ? "status.answered"
                                : s == SupportDesk.Status.Waiting ? "status.waiting" : "status.closed");
            // Nine units of padding on each side. The width is returned so the caller can fit the
            // subject beside the chip.
            float w = MeasureBase(text, 11.5f) + 18;
            RectangleF r = new RectangleF(right - w, cy - 10, w, 20);
            FillRounded(g, r, Blend(TileFill, col, 0.18f), CardRadius);
            DrawText(g, text, 11.5f, col, r.Left + 9, cy, Align.Left, "D");
            return w;
        }
        #region support drawing

        // the card-style frame behind a textbox
        private void DrawBoxFrame(Graphics g, RectangleF r, bool focused)
        {
            using (GraphicsPath gp = RoundedRect(Scale(r), 8 * scale))
            {
                using (SolidBrush sb = new SolidBrush(InputFill)) g.FillPath(sb, gp);
                // A focused frame uses the accent colour and a 1.5× thicker pen.
                using (Pen p = new Pen(focused ? AccentOrange : SecondaryBorder, Math.Max(1f, scale * (focused ? 1.5f : 1f))))
                    g.DrawPath(p, gp);
            }
        }
        // one top corner is kept small so the bubble points at its sender
        private static GraphicsPath BubblePath(RectangleF r, float radius, float small, bool sharpLeft)
        {
            // AddArc takes diameters, so radius 16 gives 32, capped to the rect's shorter side.
            // small 4 gives 8. Only one top corner uses the small diameter, and both bottom
            // corners use the large one.
            float large = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            float pin = small * 2;
            float tl = sharpLeft ? pin : large, tr = sharpLeft ? large : pin;
            GraphicsPath p = new GraphicsPath();
            p.AddArc(r.Left, r.Top, tl, tl, 180, 90);
            p.AddArc(r.Right - tr, r.Top, tr, tr, 270, 90);
            p.AddArc(r.Right - large, r.Bottom - large, large, large, 0, 90);
            p.AddArc(r.Left, r.Bottom - large, large, large, 90, 90);
            p.CloseFigure();
            return p;
        }

        private static string WhenText(DateTime t)
        {
            // Today's messages show only the time. Older ones add the day and month in the app's
            // culture.
            if (t.Date == DateTime.Today) return t.ToString("HH:mm");
            return t.ToString("d MMM", L10n.Culture) + " " + t.ToString("HH:mm");
        }

        private static float Room(float width) { return width + 48f; }

        // base-resolution wrap, cached
        private List<string> WrapText(string text, float em, float maxWidth)
        {
            // The key joins size, width and text, so the same text wrapped at another width gets
            // its own entry. The cached list itself is returned, so callers must not modify it
            // (Clip copies with GetRange).
            string key = em + "|" + maxWidth + "|" + text;
            List<string> cached;
            if (wrapCache.TryGetValue(key, out cached)) return cached;
            List<string> lines = new List<string>();
            using (Graphics measure = Graphics.FromImage(measureBitmap))
            {
                // Carriage returns are removed and each newline starts a paragraph. An empty
                // paragraph yields one empty line.
                foreach (string para in (text ?? "").Replace("\r", "").Split('\n'))
                {
                    string line = "";
                    foreach (string word in para.Split(' '))
                    {
                        string trial = line.Length == 0 ? word : line + " " + word;
                        // Greedy fill: the first word of a line is always accepted, so a word
                        // wider than maxWidth stays unbroken on its own line.
                        if (line.Length > 0 && MeasureAdvance(measure, trial, em) > maxWidth)
                        {
                            lines.Add(line);
                            line = word;
                        }
                        else line = trial;
                    }
                    lines.Add(line);
                }
            }
            // Once past 400 entries, the whole cache is cleared rather than evicting single
            // entries.
            if (wrapCache.Count > 400) wrapCache.Clear();
            wrapCache[key] = lines;
            return lines;
        }

        private List<string> Clip(List<string> lines, int maxLines, float em, float maxWidth)
        {
            // maxLines must be at least 1 when lines exceed it, because the last kept index is
            // maxLines - 1.
            if (lines.Count <= maxLines) return lines;
            List<string> shown = lines.GetRange(0, maxLines);
            // The next hidden line is appended before a forced ellipsis, so the cut shows there is
            // more text even if the kept line fits.
            shown[maxLines - 1] = Ellipsize(shown[maxLines - 1] + " " + lines[maxLines], em, maxWidth, true);
            return shown;
        }

        private string Ellipsize(string text, float em, float maxWidth, bool force = false)
        {
            text = text ?? "";
            // Text that fits is returned untouched unless force asks for an ellipsis anyway.
            if (!force && MeasureBase(text, em) <= maxWidth) return text;
            using (Graphics measure = Graphics.FromImage(measureBitmap))
            {
                int keep = text.Length;
                while (keep > 0 && MeasureAdvance(measure, text.Substring(0, keep).TrimEnd(' ', ',', '.', ':', ';') + "...", em) > maxWidth) keep--;
                return text.Substring(0, keep).TrimEnd(' ', ',', '.', ':', ';') + "...";
            }
        }
        #endregion

        #region navigation
        // === month swipe (touch trackpad / mouse wheel / arrow keys)
        private bool CanSwipe { get { return DetailsOpen && Session.IsLoggedIn && !splashing; } }
        // the body under the stats row, stopping above the legend footer
        private RectangleF SwipeArea
        {
            // The area runs from y 342 down to 34 units above the calendar's bottom.
            get { return new RectangleF(0, 342, FormWidth, CalTop + CalendarHeight - 34 - 342); }
        }

        private void SwipeMouseDown(Point p)
        {
            // Tracking arms only when the press lands inside the swipe area. The start point stays
            // in pixels and is divided by scale when moved.
            swipeTracking = CanSwipe && SwipeArea.Contains(ToBase(p));
            swipeDragging = false;
            swipeStart = p;
            swipeDrag = 0;
        }

        // true while a swipe owns the mouse
        private bool SwipeMouseMove(MouseEventArgs e)
        {
            // Returning false leaves the move to normal hover and click handling.
            if (!swipeTracking || (e.Button & MouseButtons.Left) == 0) return false;
            float dx = (e.X - swipeStart.X) / scale, dy = (e.Y - swipeStart.Y) / scale;
            if (!swipeDragging)
            {
                // A drag commits only after the pointer moves at least SwipeStart horizontally,
                // and more horizontally than vertically. Vertical or tiny moves never start one.
                if (Math.Abs(dx) < SwipeStart || Math.Abs(dx) < Math.Abs(dy)) return false;
                swipeDragging = true;
                // Committing cancels any running settle animation, which also disposes its
                // snapshot, clears day hover and starts repaint ticks.
                StopSwipeAnim();
                hoverDay = null;
                Cursor = Cursors.SizeWE;
                StartSwipeTimer();
            }
            // Dragging left (dx < 0) reveals the next period, +1.
            int sign = dx < 0 ? 1 : -1; // finger right = the earlier month
            // The neighbour is preloaded while dragging toward an allowed period.
            if (SwipeAllowed(sign)) RequestNeighbor(sign);
            // In an allowed direction, the page follows the finger, clamped to one form width. In
            // a blocked direction, it moves at 20% as resistance: a 100-unit drag shows 20.
            swipeDrag = SwipeAllowed(sign) ? Math.Max(-FormWidth, Math.Min(FormWidth, dx)) : dx * 0.2f;
            Invalidate();
            return true;
        }

        private bool SwipeMouseUp()
        {
            // The result is true only if a drag had committed, so a plain click still falls
            // through to click handling.
            bool was = swipeDragging;
            swipeTracking = swipeDragging = false;
            if (!was) return false;
            Cursor = Cursors.Default;
            // Navigating needs a release past SwipeTrigger or 18% of the form width, whichever is
            // larger, in an allowed direction. Otherwise the page eases back and other pending
            // requests are dropped.
            if (Math.Abs(swipeDrag) >= Math.Max(SwipeTrigger, FormWidth * 0.18f) && SwipeAllowed(swipeDrag < 0 ? 1 : -1))
                SwipeNavigate(swipeDrag < 0 ? 1 : -1, swipeDrag);
            else
            {
                StartSwipeAnim(swipeDrag);
                ForgetOtherRequests();
            }
            swipeDrag = 0;
            return true;
        }

        private void SwipeNavigate(int delta, float from)
        {
            StopSwipeAnim();
            hoverDay = null;
            // The current body is captured before Navigate swaps the data, and it sits on the side
            // opposite the move.
            swipeOld = CaptureCalendarBody();
            swipeOldSide = -delta;
            Navigate(delta);
            // The new page starts one form width further out plus any drag so far, then eases to
            // 0. For example, a drag of -200 toward +1 starts it at FormWidth - 200.
            StartSwipeAnim(from + delta * FormWidth);
        }

        private void StartSwipeAnim(float from)
        {
            swipeAnimFrom = from;
            swipeAnimStart = Environment.TickCount;
            StartSwipeTimer();
        }

        private void StartSwipeTimer()
        {
            // A single timer is created lazily and reused.
            if (swipeTimer == null)
            {
                swipeTimer = new System.Windows.Forms.Timer { Interval = 15 };
                swipeTimer.Tick += (s, e) =>
                {
                    // The timer stops once no drag is active and the animation is absent or has
                    // run SwipeAnimMs. The unchecked int difference stays correct when TickCount
                    // wraps. Every tick repaints.
                    if (!swipeDragging && (swipeAnimStart == null
                        || unchecked((int)(Environment.TickCount - swipeAnimStart)) >= SwipeAnimMs)) StopSwipeAnim();
                    Invalidate();
                };
            }
            swipeTimer.Start();
        }

        private bool SwipeAllowed(int delta)
        {
            // A zero or negative delta follows the previous button's enabled state. A positive
            // delta follows the next button's.
            return delta <= 0 ? prevButton.Enabled : nextButton.Enabled;
        }

        private void NeighborPeriod(int delta, out int year, out int month)
        {
            year = viewYear;
            month = viewMonth;
            // In year view, only the year shifts and the month is left as is.
            if (calView == CalView.Year) { year += delta; return; }
            // AddMonths crosses year ends, so January with -1 gives December of the year before.
            DateTime n = new DateTime(viewYear, viewMonth, 1).AddMonths(delta);
            year = n.Year;
            month = n.Month;
        }

        private void RequestNeighbor(int delta)
        {
            int year, month;
            NeighborPeriod(delta, out year, out month);
            // Month keys are "year-month" and year keys are the year alone. The check keeps
            // repeated mouse moves from issuing the same preload again.
            bool cached = calView == CalView.Month ? monthRequests.ContainsKey(year + "-" + month) : yearRequests.ContainsKey(year);
            if (!cached) Preload(calView, year, month);
        }

        private void StopSwipeAnim()
        {
            swipeAnimStart = null;
            if (swipeTimer != null) swipeTimer.Stop();
            // The snapshot belongs to the form and is disposed here.
            if (swipeOld != null) { swipeOld.Dispose(); swipeOld = null; }
        }

        private float SwipeOffset()
        {
            if (swipeDragging) return swipeDrag;
            if (swipeAnimStart == null) return 0;
            // Elapsed time is normalised to 0..1 and capped at 1, after which the offset stays at
            // 0.
            float t = Math.Min(1f, unchecked((int)(Environment.TickCount - swipeAnimStart)) / (float)SwipeAnimMs);
            // For example, t = 0.5 gives ease = 1 - 0.125 = 0.875, leaving 12.5% of the start
            // offset.
            float ease = 1 - (1 - t) * (1 - t) * (1 - t); // cubic out: quick start, settles gently
            return swipeAnimFrom * (1 - ease);
        }

        // horizontal wheel (WM_MOUSEHWHEEL) flips the period
        private bool SwipeWheel(ref Message m)
        {
            if (m.Msg != WM_MOUSEHWHEEL || !CanSwipe) return false;
            // The high word of wParam, read as a signed short, is the wheel delta. Positive values
            // move forward.
            int delta = unchecked((short)((long)m.WParam >> 16));
            // The message is marked handled even while input is in cooldown.
            m.Result = IntPtr.Zero;
            // During the cooldown, wheel input is swallowed and not accumulated.
            if (unchecked(Environment.TickCount - wheelBlockedUntil) < 0) return true;
            wheelAccum += delta;
            // The accumulator and cooldown reset after every full step, even when the move is
            // blocked.
            if (Math.Abs(wheelAccum) >= WheelStep)
            {
                if (SwipeAllowed(wheelAccum > 0 ? 1 : -1)) SwipeNavigate(wheelAccum > 0 ? 1 : -1, 0);
                wheelAccum = 0;
                wheelBlockedUntil = Environment.TickCount + WheelCooldownMs;
            }
            return true;
        }

        private bool SwipeKey(Keys keyData)
        {
            if (!CanSwipe || (keyData != Keys.Left && keyData != Keys.Right)) return false;
            // Arrows are left to a visible focused TextBox so its caret still moves.
            if (ActiveControl is TextBox && ActiveControl.Visible) return false;
            int delta = keyData == Keys.Right ? 1 : -1;
            if (SwipeAllowed(delta)) SwipeNavigate(delta, 0);
            // The key is consumed even when the move is blocked.
            return true;
        }

        private void DrawCalendarBody(Graphics g)
        {
            // Loading shows a skeleton. Month data wins over year data, and with neither, nothing
            // is drawn.
            if (loading) { DrawSkeleton(g); return; }
            if (monthData != null)
            {
                DrawStats(g, monthData.Stats, L10n.T("stats.days"));
                DrawMonth(g, monthData);
            }
            else if (yearData != null)
            {
                DrawStats(g, yearData.Stats, L10n.T("stats.days"));
                foreach (MonthData m in yearData.Months) DrawMiniMonth(g, m);
            }
        }

        // swiping shows a page sliding in from the side you came from
        private void DrawSwipePages(Graphics g)
        {
            float off = SwipeOffset();
            // At offset 0, only the current page is drawn, with no clip.
            if (off == 0) { DrawCalendarBody(g); return; }
            var state = g.Save();
            g.SetClip(Scale(SwipeArea));
            var inner = g.Save();
            g.TranslateTransform(off * scale, 0);
            DrawCalendarBody(g);
            g.Restore(inner);
            // The neighbour fills the gap the page leaves: sliding left exposes the next period
            // one form width to the right.
            int side = off < 0 ? 1 : -1;
            float oldShift = off + side * FormWidth;
            // With no snapshot and a blocked direction, the gap is left as background.
            if (swipeOld == null && !SwipeAllowed(side)) { g.Restore(state); return; }
            // The snapshot is a client-sized pixel image, so it is drawn at a rounded pixel shift
            // without any transform. It is used only when it lies on the gap's side.
            if (swipeOld != null && swipeOldSide == side)
                g.DrawImage(swipeOld, new Rectangle((int)Math.Round(oldShift * scale), 0, swipeOld.Width, swipeOld.Height));
            else
            {
                inner = g.Save();
                g.TranslateTransform(oldShift * scale, 0);
                DrawNeighbor(g, side);
                g.Restore(inner);
            }
            g.Restore(state);
        }

        // the period before/after the one on screen, skeleton while it still loads
        private void DrawNeighbor(Graphics g, int delta)
        {
            int year, month;
            NeighborPeriod(delta, out year, out month);
            if (calView == CalView.Month)
            {
                MonthData m = ReadyMonth(year, month);
                if (m != null) { DrawStats(g, m.Stats, L10n.T("stats.days")); DrawMonth(g, m); return; }
            }
            else
            {
                YearData y = ReadyYear(year);
                if (y != null)
                {
                    DrawStats(g, y.Stats, L10n.T("stats.days"));
                    foreach (MonthData m in y.Months) DrawMiniMonth(g, m);
                    return;
                }
            }
            // When the neighbour's data isn't ready, the view period is swapped so DrawSkeleton
            // sees the neighbour. The finally block restores the period even if drawing throws.
            int keepYear = viewYear, keepMonth = viewMonth;
            viewYear = year;
            viewMonth = month;
            try { DrawSkeleton(g); }
            finally { viewYear = keepYear; viewMonth = keepMonth; }
        }

        private Bitmap CaptureCalendarBody()
        {
            // The client size is used with a minimum of 1×1, since a zero-size Bitmap can't be
            // created. The caller owns the bitmap, and StopSwipeAnim disposes it.
            Bitmap b = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Background);
                DrawCalendarBody(g);
            }
            return b;
        }
        #endregion


        #region drawing helpers
        /// <summary>
        /// An event handler that repaints the whole form.
        /// </summary>
        private void RepaintOnBox(object s, EventArgs e) { Invalidate(); }
        #endregion
    }
}
