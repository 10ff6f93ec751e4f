/*
 * Text box that paints a placeholder string over itself while empty, drawing after the normal
 * paint and forcing repaints when the text length crosses zero.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RallaVan
{
    // TextBox that paints a placeholder while it is empty.
    internal sealed class CueTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;

        public string Cue;
        public Color CueColor = Color.Gray;

        protected override void WndProc(ref Message m)
        {
            // Letting the base paint run first means the cue is drawn on top of the control's own
            // painting rather than being painted over.
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && !string.IsNullOrEmpty(Cue))
            {
                using (Graphics g = Graphics.FromHwnd(Handle))
                {
                    TextRenderer.DrawText(g, Cue, Font, ClientRectangle, CueColor,
                        BackColor, TextFormatFlags.TextBoxControl
                        | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                }
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            // Only lengths 0 and 1 need a repaint: clearing to empty must show the cue, and typing
            // the first character must erase it.
            if (TextLength <= 1) Invalidate();
        }
    }
}
