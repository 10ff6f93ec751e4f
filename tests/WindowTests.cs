/*
 * Drives the clock window as a user would, without real input: keys go through ProcessCmdKey,
 * clicks and hovers through the mouse handlers and a wheel tilt through WndProc, each called by
 * name on the UI thread. The tests cover the punch button, signing in with Enter, hiding with
 * Escape, a glyph's placement at a fractional scale, and the calendar's month and year steps, day
 * hover and horizontal wheel. Positions are worked out in base units and multiplied by the
 * window's scale field to get pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace RallaVan.Tests
{
    // The clock window driven through its own mouse and keyboard handlers.
    [Collection("app")]
    public sealed class WindowTests
    {
        readonly Harness app;
        public WindowTests(Harness app) { this.app = app; }

        bool Key(Keys key)
        {
            return app.Ui(() =>
            {
                // An empty Message is passed along with the key; the bool returned says whether
                // the window took the key.
                var msg = new Message();
                return (bool)Harness.Call(app.Clock, "ProcessCmdKey", msg, key);
            });
        }

        [Fact]
        public void AClickOnThePunchButtonReachesTheServer()
        {
            app.Login("jon@rallavan.example", "rallavan");
            // Runs the button layout first so the click lands on the button's current bounds.
            app.Ui(() => Harness.Call(app.Clock, "LayoutButtons"));
            bool was = Fichajes.IsWorking;
            app.Click("punchButton");
            app.Until(() => Fichajes.IsWorking != was);
            // The status text must then show the current hour, e.g. contain 14: during the 14th
            // hour.
            app.Until(() => ((string)app.Field("statusText") ?? "").Contains(DateTime.Now.ToString("HH:")));
        }

        // Signs in as a person does: the fields filled, Enter in the focused password box.
        void SignInWithEnter(string user, string password)
        {
            app.Logout();
            app.Ui(() =>
            {
                app.Clock.ShowClock();
                ((TextBox)app.Field("userBox")).Text = user;
                ((TextBox)app.Field("passBox")).Text = password;
            });
            // Waits out the splash, then retries until the password box truly holds focus, since
            // Enter is meant to arrive there.
            app.Until(() => !(bool)app.Field("splashing"));
            app.Until(() => ((TextBox)app.Field("passBox")).Focus() && ((TextBox)app.Field("passBox")).Focused);
            // True means ProcessCmdKey consumed Enter.
            Assert.True(Key(Keys.Enter));
            app.Until(() => Session.IsLoggedIn);
        }

        [Fact]
        public void EnterInTheLoginFieldsSignsInAndEscapeHides()
        {
            SignInWithEnter("ana@rallavan.example", "rallavan");
            Assert.True(Key(Keys.Escape));
            Assert.False(app.Ui(() => app.Clock.Visible));
        }

        [Fact]
        public void AGlyphIsDrawnInItsSquareAtAFractionalScale()
        {
            // 15 base units at 1.45: a 21.75 px glyph, centred on (9.5, 12) in base units.
            Rectangle ink = app.Ui(() =>
            {
                // The scale is saved here and restored below so other tests keep the window's own
                // value.
                float was = (float)app.Field("scale");
                Harness.Set(app.Clock, "scale", 1.45f);
                var found = Rectangle.Empty;
                using (var bmp = new Bitmap(40, 40))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        Harness.Call(app.Clock, "DrawGlyph", g, '\uE5C8', 2f, 12f, 15f, Color.Black);
                    // Grows a box around every pixel more than half opaque; the box starts empty
                    // and the first hit seeds it.
                    for (int y = 0; y < 40; y++)
                        for (int x = 0; x < 40; x++)
                            if (bmp.GetPixel(x, y).A > 128)
                                found = found.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(found, new Rectangle(x, y, 1, 1));
                }
                Harness.Set(app.Clock, "scale", was);
                return found;
            });
            Assert.False(ink.IsEmpty, "no glyph drawn");
            // The ink's centre must land within 2 px: 11.775 to 15.775 across and 15.4 to 19.4
            // down.
            Assert.InRange(ink.Left + ink.Width / 2f, 9.5f * 1.45f - 2f, 9.5f * 1.45f + 2f);
            Assert.InRange(ink.Top + ink.Height / 2f, 12f * 1.45f - 2f, 12f * 1.45f + 2f);
        }

        [Fact]
        public void TheCalendarAnswersHoverArrowsAndClicks()
        {
            // The hidden password box keeps the focus: the arrows still reach the calendar.
            SignInWithEnter("prova@rallavan.example", "prova");
            // Opens the details panel and ends the splash at once so the calendar can be used
            // straight away.
            app.Ui(() => { Harness.Call(app.Clock, "OnToggleDetails"); Harness.Call(app.Clock, "EndSplash"); });
            app.Until(() => !(bool)app.Field("loading"));
            DateTime today = DateTime.Today;
            // Never past the current month; the left arrow goes one back.
            Key(Keys.Right);
            Assert.Equal(today.Month, app.Field("viewMonth"));
            Key(Keys.Left);
            Assert.Equal(today.AddMonths(-1).Month, app.Field("viewMonth"));
            // The year view: a click on a month's title opens that month.
            app.Ui(() => Harness.Call(app.Clock, "SwitchView", Enum.Parse(app.Field("calView").GetType(), "Year")));
            app.Until(() => app.Field("yearData") != null);
            // In the year view Left steps back a whole year.
            Key(Keys.Left);
            Assert.Equal(today.Year - 1, app.Field("viewYear"));
            app.Until(() => app.Field("yearData") != null);
            app.Ui(() =>
            {
                // MiniTitle(3) gives the third month's title box in base units; 10 units in, then
                // scaled, lands a pixel inside it, and the same point goes through move, down and
                // up like a real click.
                var title = (RectangleF)Harness.Call(app.Clock.GetType(), "MiniTitle", 3);
                float scale = (float)app.Field("scale");
                var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((title.Left + 10) * scale), (int)((title.Top + 10) * scale), 0);
                Harness.Call(app.Clock, "OnMouseMove", e);
                Harness.Call(app.Clock, "OnMouseDown", e);
                Harness.Call(app.Clock, "OnMouseUp", e);
            });
            Assert.Equal("Month", app.Field("calView").ToString());
            Assert.Equal(3, app.Field("viewMonth"));
            app.Until(() => app.Field("monthData") != null);
            // Hovering a worked day shows its popover.
            app.Ui(() =>
            {
                var data = (MonthData)app.Field("monthData");
                DayRecord worked = data.Days.Find(d => d.Kind == DayKind.Complete);
                var cell = (RectangleF)Harness.Call(app.Clock, "MonthCell", worked.Date);
                float scale = (float)app.Field("scale");
                // Moves over a point 5 units inside the cell of the first Complete day; hoverDay
                // must be that very record.
                Harness.Call(app.Clock, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)((cell.Left + 5) * scale), (int)((cell.Top + 5) * scale), 0));
                Assert.Same(worked, app.Field("hoverDay"));
            });
            // A horizontal wheel turn (WM_MOUSEHWHEEL) goes to the next month.
            app.Ui(() => Harness.Call(app.Clock, "WndProc", Message.Create(app.Clock.Handle, 0x020E, (IntPtr)(240 << 16), IntPtr.Zero)));
            Assert.Equal(4, app.Field("viewMonth"));
            // Closes the details panel again so the window is left as it was found.
            app.Ui(() => Harness.Call(app.Clock, "OnToggleDetails"));
        }
    }
}
