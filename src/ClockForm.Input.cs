/*
 * Turns mouse and keyboard input into hover, press and click state on PanelButtons. Button bounds
 * are in base units, so window points go through ToBase and tooltip positions are multiplied by
 * scale. A click needs the left button pressed and released over the same enabled button. The
 * swipe handlers get the first look at moves, releases, wheel messages and keys, and can consume
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaVan
{
    // The mouse, the keyboard and focus: hover and pressed states, clicks, tooltips, the month swipe.
    internal sealed partial class ClockForm : Form
    {
        // The enabled button under a point, of the view on screen.
        PanelButton ButtonAt(Point p)
        {
            // No button reacts while the splash or the about intro is showing; where buttons
            // overlap, the first enabled one in ActiveButtons order wins.
            if (splashing || aboutIntro) return null;
            PointF bp = ToBase(p);
            foreach (PanelButton b in ActiveButtons)
                if (b.Enabled && b.Bounds.Contains(bp)) return b;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While a menu or dialog is open, or while the swipe consumes the move, hover state is
            // left unchanged.
            if (menuOpen || dialogOpen || SwipeMouseMove(e)) return;
            PanelButton b = ButtonAt(e.Location);
            bool repaint = UpdateHoverDay(ToBase(e.Location));
            // The tooltip changes only when the hovered button changes; it is placed 6 units below
            // the button's bottom-left corner, converted to window pixels, and shown for 3000 ms.
            if (b != hovered)
            {
                hovered = b;
                repaint = true;
                if (b != null && b.Hint != null)
                    hint.Show(b.Hint, this, (int)(b.Bounds.Left * scale), (int)((b.Bounds.Bottom + 6f) * scale), 3000);
                else hint.Hide(this);
            }
            Cursor = b != null || HoverIsClickable() ? Cursors.Hand : Cursors.Default;
            // The form repaints only when the hovered button or hovered day changed, not on every
            // move.
            if (repaint) Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // During a swipe drag the pointer may leave the window, so hover state is kept until
            // the drag ends.
            if (swipeDragging) return;
            hint.Hide(this);
            // (-1, -1) is passed so that no day stays hovered once the pointer has left.
            UpdateHoverDay(new PointF(-1f, -1f));
            hovered = null;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || splashing) return;
            if (Session.IsLoggedIn && SupportOpen) SupportMouseDown(ToBase(e.Location));
            SwipeMouseDown(e.Location);
            // The button under the press is remembered; OnMouseUp clicks it only if the release
            // lands on it too.
            pressed = ButtonAt(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            PanelButton b = pressed;
            pressed = null;
            // pressed is cleared before the swipe check, so a finished swipe never leaves a button
            // pressed.
            if (SwipeMouseUp()) return;
            // Releasing away from the pressed button cancels the click. A release with no button
            // pressed goes to the calendar only when the details panel is open.
            if (b != null && b == ButtonAt(e.Location))
            {
                hint.Hide(this);
                b.Click();
            }
            else if (b == null && DetailsOpen) CalendarClick(ToBase(e.Location));
            Invalidate();
        }

        // Enter signs in or sends the reply; Escape goes back a step, or hides the window.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter && !Session.IsLoggedIn && (userBox.Focused || passBox.Focused))
            {
                SubmitLoginAsync();
                return true;
            }
            if (keyData == Keys.Enter && replyBox.Focused)
            {
                OnSendReply();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                // When logged in, Escape first lets the support view step back. If it does not,
                // About returns to Help, any other panel closes, and with no panel open the window
                // hides. When logged out, Escape hides the window.
                if (Session.IsLoggedIn && !SupportBack())
                {
                    if (panel == Panel.None) HideClock();
                    else OpenPanel(panel == Panel.About ? Panel.Help : Panel.None);
                }
                else if (!Session.IsLoggedIn) HideClock();
                // Escape is always reported as handled.
                return true;
            }
            return SwipeKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            // Wheel messages taken by the swipe never reach the base handler; after a DPI change
            // the window is placed next to the tray again.
            if (SwipeWheel(ref m)) return;
            base.WndProc(ref m);
            if (m.Msg == WM_DPICHANGED && Visible) PlaceNearTray();
        }

        // A tray popup: it goes away when another window takes the focus, but not for its own menus and dialogs.
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (Visible && !menuOpen && !dialogOpen) HideClock();
        }
    }
}
