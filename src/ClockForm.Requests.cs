using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaVan
{
    internal sealed partial class ClockForm : Form
    {
        // Geometría de la caja: esquinas de la pantalla, posición del lector y colores del LCD.
        private static readonly PointF BoxScreenTL = new PointF(129.4f, 114.5f);
        /// <summary>
        /// The four points form a quadrilateral, not a rectangle, because the sides are not
        /// parallel.
        /// </summary>
        private static readonly PointF BoxScreenTR = new PointF(477.3f, 118f);
        private static readonly PointF BoxScreenBL = new PointF(132.5f, 360.2f);
        private static readonly PointF BoxScreenBR = new PointF(474.4f, 340.9f);
        private static readonly PointF BoxReader = new PointF(305.7f, 414.3f);
        private static readonly Color BoxLcd = Color.FromArgb(16, 16, 16);
        private static readonly Color BoxLcdOk = Color.FromArgb(22, 40, 26);

        // Plano de tableta: esquinas de la pantalla a cada lado y centro del lector.
        private static readonly PointF[] TabletScreenL =
        {
            new PointF(111.7f, 52.7f), new PointF(432.7f, 61.4f),
            new PointF(120.7f, 295.5f), new PointF(437.1f, 272.1f),
        };
        /// <summary>
        /// Same corner order as the box: top-left, top-right, bottom-left, bottom-right.
        /// </summary>
        private static readonly PointF[] TabletScreenR =
        {
            new PointF(300f, 95.9f), new PointF(686f, 92.6f),
            new PointF(296.5f, 319.5f), new PointF(677.2f, 348.4f),
        };
        /// <summary>
        /// Fractions from 0 to 1 within the screen quadrilateral, not pixels.
        /// </summary>
        private static readonly PointF TabletReaderUv = new PointF(0.628f, 0.230f); // centro del lector

        // Plano de reloj de muñeca: esquinas de la pantalla a cada lado y puntos de pausa y reanudación.
        private static readonly PointF[] WatchScreenL =
        {
            new PointF(181.4f, 118f), new PointF(325.3f, 107.0f),
            new PointF(197.0f, 294.3f), new PointF(337.8f, 278.3f),
        };
        private static readonly PointF[] WatchScreenR =
        {
            new PointF(419.1f, 115.5f), new PointF(571.9f, 127.5f),
            new PointF(408.2f, 264.3f), new PointF(558.2f, 281f),
        };
        private static readonly PointF WatchPauseUvL = new PointF(0.500f, 0.814f);
        private static readonly PointF WatchResumeUvL = new PointF(0.500f, 0.612f);
        private static readonly PointF WatchPauseUvR = new PointF(0.760f, 0.700f);
        private static readonly PointF WatchResumeUvR = new PointF(0.390f, 0.710f);
        private static readonly Bitmap measureBitmap = new Bitmap(1, 1);
        private static readonly Color AvatarText = Color.FromArgb(0x2A, 0x14, 0x08);
        private static readonly ThemeMode[] ThemeModes = { ThemeMode.System, ThemeMode.Light, ThemeMode.Dark };
        /// <summary>
        /// Parallel to ThemeModes: the same index gives the mode and its text key.
        /// </summary>
        private static readonly string[] ThemeKeys = { "theme.system", "theme.light", "theme.dark" };
        private static readonly RectangleF RateCardRect = new RectangleF(200f, 370f, 420f, 330f);
        /// <summary>
        /// Inset 24 on each side and 156 from the top of the card: x 224, y 526, width 372, height
        /// 86.
        /// </summary>
        private static readonly RectangleF RateCommentRect = new RectangleF(
            RateCardRect.Left + 24f,
            RateCardRect.Top + 156f,
            RateCardRect.Width - 48f,
            86f);
        private static readonly RectangleF SubjectRect = new RectangleF(SupportLeftX, 502f, SupportColW, 36f);
        private static readonly RectangleF MessageRect = new RectangleF(SupportLeftX, 566f, SupportColW, 170f);
        private static readonly RectangleF ReplyRect = new RectangleF(24f, ReplyTop, 724f, ReplyH);
        // Iconos de categoría del ticket (Material Icons).
        private static readonly char[] CategoryGlyphs = { MaterialIcon.Schedule, MaterialIcon.Person, MaterialIcon.Widgets, MaterialIcon.Forum };
        private static readonly RectangleF AgentCardRect = new RectangleF(220f, 356f, 380f, 356f);

        // Un anuncio de la pantalla de login: cuánto dura y cómo se dibuja.
        private sealed class Ad
        {
            public double Length;                 // milisegundos que dura
            public Action<Graphics, double> Draw; // t = ms desde el inicio del anuncio
        }

        // Botón dibujado a mano de la ventana.
        private sealed class PanelButton
        {
            public RectangleF Bounds;
            public string Text;
            public bool Primary, Ghost, Selected;
            public bool Enabled = true;
            public Action Click;
            public char Glyph;   // glifo Material Icons opcional
            public bool GlyphRight;  // el glifo va a la derecha del botón
            public string Hint;  // ayuda al dejar el cursor encima
        }

        // Fila de una tarjeta del detalle: dato informativo, selector cíclico o accionador.
        private sealed class PanelRow
        {
            public char Glyph;
            public string Label;
            public Func<string> Value;
            public bool Chevron;
            public Func<bool> Toggle;
            public PanelButton Button;
        }

        // Tarjeta agrupada del detalle, con sus filas.
        private sealed class PanelCard
        {
            public string Title;
            public float Top;
            public PanelRow[] Rows;
            public RectangleF Bounds
            {
                // Computed on each access, so the height follows the current row count; for
                // example, 3 rows give 3 * RowHeight.
                get { return new RectangleF(24f, Top, 372f, Rows.Length * RowHeight); }
            }
        }

        // Tarjeta de un ticket en la lista, con su botón.
        private sealed class TicketCard
        {
            public SupportDesk.Ticket Ticket;
            public RectangleF Rect;
            public PanelButton Button;
        }

        // Un mensaje del hilo precalculado: líneas ajustadas y dimensiones del globo o la respuesta.
        private sealed class ThreadItem
        {
            public SupportDesk.Message Message;
            public float Top;
            public List<string> Lines;
            public float BubbleWidth, BubbleH;          // globo de conversación
            public float[] ColW;                        // anchos de las columnas
            public float TableTop, TableH;              // tabla del mensaje
            public float AttachTop, AttachW;            // pastilla del archivo adjunto
        }

        // Botón del archivo adjunto de un mensaje del hilo.
        private sealed class AttachSpot
        {
            public SupportDesk.Message Message;
            public RectangleF Rect;
            public PanelButton Button;
        }

        // Botón de acción rápida del soporte, sugerida o no.
        private sealed class ActionChip
        {
            public bool Suggested;
            public SupportDesk.Action Action;
            public RectangleF Rect;
            public PanelButton Button;
        }

        // ——— Ventana de calendario ———

        // Cada día cargado con el rectángulo de su celda, en la vista mensual y en la anual.
        private IEnumerable<KeyValuePair<DayRecord, RectangleF>> CalendarCells()
        {
            // If both month and year data are loaded, cells from both views are yielded;
            // BeginViewLoad keeps only one of them non-null once a load completes.
            if (monthData != null)
                foreach (var day in monthData.Days)
                    yield return new KeyValuePair<DayRecord, RectangleF>(day, MonthCell(day.Date));
            if (yearData != null)
                foreach (var month in yearData.Months)
                    foreach (var day in month.Days)
                        yield return new KeyValuePair<DayRecord, RectangleF>(day, MiniCellRect(day.Date));
        }

        // Rectángulos de las cuatro tarjetas de estadísticas.
        private IEnumerable<RectangleF> StatsCells()
        {
            // Four cards share the width with three gaps between them. For example, with 736 of
            // usable width and a gap of 16, each card is (736 - 48) / 4 = 172 wide.
            float width = (ContentRight - SidePadding - 3 * StatsGap) / 4f;
            for (int i = 0; i < 4; i++)
                yield return new RectangleF(SidePadding + i * (width + StatsGap), StatsTop, width, StatsHeight);
        }

        // Carga por adelantado un mes o un año, sin avisar de errores.
        private async void Preload(CalView view, int year, int month)
        {
            try
            {
                // Failures are ignored and the window is only repainted when the load succeeds;
                // since the method is async void, nothing can await it.
                if (view == CalView.Month)
                    await MonthRequest(year, month);
                else
                    await YearRequest(year);
                Invalidate();
            }
            catch (Exception) { }
        }

        private async void BeginViewLoad()
        {
            // Las cargas vuelan en paralelo y puede haber varias en curso: se numeran para que de verdad gane
            // la última navegación (cambio de mes o de año) y no acabe pisándola una más rezagada.
            int request = ++loadRequest;
            // The number is taken before anything else so that a load which finishes after a newer
            // navigation is discarded at the check further down instead of overwriting the newer
            // view.
            var view = calView;
            ForgetOtherRequests();
            hoverDay = null;
            hoverMonthTitle = 0;
            var monthLoad = view == CalView.Month ? MonthRequest(viewYear, viewMonth) : null;
            var yearLoad = view == CalView.Year ? YearRequest(viewYear) : null;
            Task load = monthLoad ?? (Task)yearLoad;
            // An already completed task (for example, data that is already loaded) skips the
            // loading state, so the current view is not cleared and does not flicker; only a
            // pending load blanks both views and starts the animation.
            if (load.Status != TaskStatus.RanToCompletion)
            {
                loading = true;
                monthData = null;
                yearData = null;
                animTimer.Start();
                Invalidate();
            }
            // Errors are swallowed here and inspected through the task afterwards. A canceled load
            // is neither faulted nor completed, so it leaves the data null and shows no message.
            try { await load; } catch (Exception) { }
            if (request != loadRequest) return; // llegó antes una navegación más reciente
            // A failure is only reported while the session is open, so a load cut short by a
            // logout stays silent.
            if (load.IsFaulted && Session.IsLoggedIn)
                ShowStatus(L10n.F("load.error", Api.Message(load.Exception)), Error);
            if (load.Status == TaskStatus.RanToCompletion)
            {
                // Both fields are assigned, so the view that was not requested always ends up null
                // and CalendarCells only yields cells for one of them.
                monthData = monthLoad != null ? monthLoad.Result : null;
                yearData = yearLoad != null ? yearLoad.Result : null;
            }
            loading = false;
            animTimer.Stop();
            Invalidate();
        }

        private async void PunchAsync()
        {
            // Prevents a second punch while one is still being registered.
            if (Fichajes.Busy) return;
            ShowStatus(L10n.T("punch.busy"), DateColor);
            try
            {
                DateTime now = await Fichajes.RegisterAsync("window");
                // IsWorking is read after the registration, so it reflects the new state: in after
                // clocking in, out after clocking out.
                ShowStatus(L10n.F(Fichajes.IsWorking ? "punched.in" : "punched.out",
                                  now.ToString("HH:mm:ss")), Success);
            }
            catch (Exception ex)
            {
                ShowStatus(L10n.F("punch.error", Api.Message(ex)), Error);
            }
        }

        private async void SubmitLoginAsync()
        {
            if (loggingIn) return;
            // The user name is trimmed but the password is not, so a password made only of spaces
            // is accepted and sent as typed.
            if (userBox.Text.Trim().Length == 0 || passBox.TextLength == 0)
            {
                loginError = L10n.T("login.missing");
                Invalidate();
                return;
            }
            loginError = null;
            loginButton.Enabled = false;
            loginButton.Text = L10n.T("login.busy");
            userBox.Enabled = passBox.Enabled = false;
            Invalidate();
            // The flag is set before the await so that another Enter or click during the login
            // returns at the top.
            loggingIn = true;
            string error = await Session.LoginAsync(userBox.Text, passBox.Text);
            loggingIn = false;
            loginButton.Enabled = true;
            loginButton.Text = L10n.T("login");
            userBox.Enabled = passBox.Enabled = true;
            // A null result means the login succeeded. The password is only cleared on success,
            // and the controls are re-enabled in both cases.
            if (error != null)
            {
                loginError = error;
                Invalidate();
            }
            else
            {
                passBox.Clear();
                ShowStatus(L10n.F("hello", Session.DisplayName), Success);
            }
        }

        private async void DownloadPdfAsync()
        {
            // Mientras el diálogo de guardar está abierto, "dialogOpen" lo indica al resto de la ventana.
            hint.Hide(this);
            using (var save = new SaveFileDialog())
            {
                save.Title = L10n.T("pdf.save.title");
                save.Filter = L10n.T("pdf.filter");
                save.DefaultExt = "pdf";
                save.AddExtension = true;
                save.OverwritePrompt = true;
                save.FileName = PdfFileName();
                string last = AppSettings.Read(AppSettings.PdfFolderValue);
                save.InitialDirectory = !string.IsNullOrEmpty(last) && Directory.Exists(last) ? last : PdfReport.DownloadsFolder();
                dialogOpen = true;
                // Returning here, including on cancel, still runs the finally block and disposes
                // the dialog. Hover and pressed state are reset because the mouse moved while the
                // modal dialog was open.
                try { if (save.ShowDialog(this) != DialogResult.OK) return; }
                finally { dialogOpen = false; hovered = pressed = null; Invalidate(); }
                pdfPath = save.FileName;
                // The folder is only remembered after the user confirms, and it is reused next
                // time only if it still exists.
                AppSettings.Write(AppSettings.PdfFolderValue, Path.GetDirectoryName(pdfPath));
            }
            pdfButton.Enabled = false;
            pdfButton.Text = "...";
            ShowStatus(L10n.F("pdf.busy", PdfPeriod()), DateColor);
            try
            {
                // Con el detalle abierto en la vista anual se carga el año; si no, el mes a la vista o el actual.
                if (DetailsOpen && calView == CalView.Year)
                    await Fichajes.FetchYearAsync(viewYear);
                else
                    await Fichajes.FetchMonthAsync(DetailsOpen ? viewYear : DateTime.Today.Year,
                                                   DetailsOpen ? viewMonth : DateTime.Today.Month);
            }
            catch (Exception ex)
            {
                pdfButton.Enabled = true;
                pdfButton.Text = "PDF";
                Telemetry.Track("pdf", "period", PdfKind(), "ok", false);
                ShowStatus(L10n.F("pdf.error", Api.Message(ex)), Error);
                return;
            }
            pdfButton.Enabled = true;
            pdfButton.Text = "PDF";
            // If the session ended during the fetch, no PDF is built and no message is shown.
            if (!Session.IsLoggedIn) return;
            try
            {
                BuildPdf().Save(pdfPath);
                Telemetry.Track("pdf", "period", PdfKind(), "ok", true);
                ShowStatus(L10n.F("pdf.saved", Path.GetFileName(pdfPath)), Success);
            }
            catch (Exception ex)
            {
                Telemetry.Track("pdf", "period", PdfKind(), "ok", false);
                // Errors while building or writing the file are local, so the exception's own
                // message is shown rather than Api.Message.
                ShowStatus(L10n.F("pdf.error", ex.Message), Error);
            }
        }
    }
}
