/*
 * Private enumerations for the form; each starts at its zero-valued member, so unset fields read
 * as Left, None or Month.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RallaVan
{
    internal sealed partial class ClockForm : Form
    {
        private enum Align
        {
            Left,
            Center,
            Right
        }

        /// <summary>
        /// Inside ClockForm this name hides the Windows Forms Panel control, so that type needs
        /// full qualification here.
        /// </summary>
        private enum Panel
        {
            None,
            Details,
            Profile,
            Settings,
            Help,
            About,
            Support,
            Ticket
        }

        private enum CalView
        {
            Month,
            Year
        }
    }
}
