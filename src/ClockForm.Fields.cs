/*
 * Holds the layout constants, timing constants and per-instance state of the borderless clock
 * form. It also implements two animations: the intro that plays when the About view opens, and the
 * rotating advertisement card on the login screen. The About intro runs on a 16 ms timer that
 * repaints until IntroTotalMs, while PaintAboutIntro builds the new view offscreen under a fading
 * veil and DrawIntroLogo edits the logo pixel by pixel. InitAd creates the ad card, LoadAds loads
 * its images on first paint, ReleaseAds frees them, and UpdateAdTimer keeps the 33 ms repaint
 * timer running only while the form is visible and nobody is logged in. DrawAd picks the current
 * ad from a cyclic timeline in AdNow and cross-fades through a reused offscreen bitmap near the
 * end of each ad.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RallaVan
{
    // Ventana flotante sin bordes que muestra fecha, hora y estado del marcaje.
    internal sealed partial class ClockForm : Form
    {

        /// <summary>
        /// Intro phases in milliseconds from aboutStart: wipe 0–750, shine 600–1200, move 1400–1880
        /// and reveal 1500–1950. IntroTotalMs equals the end of the reveal, so the timer stops only
        /// after the last phase has finished.
        /// </summary>
        const double IntroWipeMs = 750;
        const double IntroShineAt = 600;
        const double IntroShineMs = 600;
        const double IntroMoveAt = 1400;
        const double IntroMoveMs = 480;
        const double IntroRevealAt = 1500;
        const double IntroRevealMs = 450;
        const double IntroTotalMs = 1950;
        /// <summary>
        /// Both values are in base units and are multiplied by scale when painted.
        /// </summary>
        const float IntroRise = 28f;
        const float IntroLogoMax = 360f;
        /// <summary>
        /// Opened with Process.Start by OpenAdUrl when the card is clicked.
        /// </summary>
        const string AdUrl = "https://timeclock.example";
        /// <summary>
        /// Card geometry in base units, used by AdRect. AdVisualHeight is the offset from the card
        /// top where the headline text begins, below the art.
        /// </summary>
        const float AdTop = 396f;
        const float AdHeight = 300f;
        const float AdRadius = 12f;
        const float AdVisualHeight = 200f;
        /// <summary>
        /// Length of the cross-fade at the end of each ad, used by DrawAd.
        /// </summary>
        const double AdFadeMs = 450;
        const double BoxLength = 12000;
        const double BoxSpinMs = 2300;
        const double BoxMoveMs = 800;
        const double BoxReturnMs = 11000;
        const double BoxTextIn = 2900;
        const double BoxTextOut = 10900;
        const double BoxFobIn = 3700;
        const double BoxFobArrive = 4700;
        const double BoxFobOut = 6300;
        const double BoxFobGone = 7100;
        const double BoxOkUntil = 7600;
        const double BoxBubbleIn = 4900;
        const double BoxBubbleOut = 10400;
        const string BoxTime = "08:02";
        const int BoxSpinFrames = 48;
        const int BoxSpinCols = 8;
        const float BoxImageSize = 600f;
        const float BoxSpinSize = 214f;
        const float BoxFinalSize = 190f;
        const float BoxFobHeight = 82f;
        const double TabletLength = 10000;
        const double TabletTextIn = 1600;
        const double TabletTextOut = 8800;
        const double TabletFobIn = 2300;
        const double TabletFobArrive = 3200;
        const double TabletFobOut = 4600;
        const double TabletFobGone = 5400;
        const double TabletOkUntil = 7400;
        const float TabletFobScreens = 0.19f;
        const double WatchLength = 10000;
        const double WatchTextIn = 1600;
        const double WatchTextOut = 8800;
        const double WatchPauseL = 2300;
        const double WatchPauseR = 3100;
        const double WatchResumeL = 6300;
        const double WatchResumeR = 7100;
        const float CalTop = 300f;
        const float HeaderCenter = 320f;
        const float StatsTop = 344f;
        const float StatsHeight = 54f;
        const float StatsGap = 8f;
        const float MonthWeekdaysCenter = 419f;
        const float MonthGridTop = 430f;
        const float MonthCellH = 38f;
        const float MonthGap = 4f;
        const float MonthCalendarHeight = 422f;
        const float MiniCell = 22f;
        const float MiniCellH = 18f;
        const float MiniGap = 2f;
        const float MiniW = 166f;
        const float MiniH = 156f;
        const float MiniColGap = 18f;
        const float MiniRowGap = 16f;
        const float YearMonthsTop = 412f;
        const float YearWidth = 1134f;
        const float YearCalendarHeight = 480f;
        const int BaseWidth = 420;
        const int BaseMargin = 12;
        const float LogoTop = 26f;
        const float LogoHeight = 34f;
        const float DateEm = 24f;
        const float DateCenterY = 104f;
        const float TimeEm = 88f;
        const float TimeCenterY = 170f;
        const float StatusEm = 15f;
        const float StatusCenterY = 224f;
        const float ButtonsTop = 242f;
        const float ButtonHeight = 36f;
        const float ButtonEm = 18f;
        const float ButtonRadius = 8f;
        const float CompactHeight = 300f;
        const float LoginUserTop = 222f;
        const float LoginPassTop = 268f;
        const float InputHeight = 38f;
        const float InputEm = 15f;
        const float LoginMsgCenterY = 326f;
        const float LoginButtonTop = 344f;
        const float LoginHeight = 716f;
        const float LogoutSize = 30f;
        const float LogoutInset = 12f;
        const float AccentHeight = 4f;
        const float SidePadding = 24f;
        const float GlyphSize = 18f;
        const float GlyphGap = 6f;
        const float InputGlyphSize = 20f;
        const float InputTextLeft = 44f;
        const float SplashLogoHeight = 64f;
        const int WM_DPICHANGED = 0x02E0;
        const int CS_DROPSHADOW = 0x00020000;
        const int WS_EX_TOOLWINDOW = 0x80;
        const float PanelTop = 300f;
        const float RowHeight = 40f;
        const float CardRadius = 10f;
        const float RowIconLeft = 14f;
        const float RowTextLeft = 46f;
        const float ProfileHeight = 414f;
        const float SettingsHeight = 268f;
        const float HelpHeight = 434f;
        const float AboutHeight = 432f;
        const float AboutLineHeight = 19f;
        const string WebUrl = "https://timeclock.example";
        const string PrivacyUrl = "https://timeclock.example/privacidad";
        const string SupportMail = "soporte@timeclock.example";
        const string Licenses = "Logisoso: SIL Open Font License 1.1 · Material Icons: Apache 2.0";
        const float HelpContactTop = 476f;
        const float RateStarGap = 4f;
        const float ShotScale = 1.5f;
        const float SupportWidth = 820f;
        const float SupportHeight = 500f;
        const float SupportColGap = 24f;
        const float SupportColW = 374f;
        const float SupportLeftX = 24f;
        const float SupportRightX = 422f;
        const float ColTitleY = 360f;
        const float WizBarsTop = 380f;
        const float WizStepY = 400f;
        const float WizQuestionY = 422f;
        const float WizPageTop = 446f;
        const float CategoryH = 64f;
        const float CategoryGap = 8f;
        const float SubjectCaptionY = 492f;
        const float MessageCaptionY = 556f;
        const float SupportButtonTop = 750f;
        const float ListTop = 384f;
        const float ListBottom = 786f;
        const float TicketCardH = 110f;
        const float TicketCardGap = 8f;
        const float ThreadTop = 398f;
        const float ThreadBottom = 736f;
        const float ReplyTop = 748f;
        const float ReplyH = 38f;
        const float BubbleMaxW = 520f;
        const float BubblePadX = 13f;
        const float BubblePadY = 9f;
        const float BubbleLineH = 18f;
        const float BubbleEm = 13.5f;
        const float SupportWheelStep = 48f;
        const float AvatarSize = 30f;
        const float AvatarSpace = 38f;
        const int SupportPollMs = 4000;
        const int SupportTypingPollMs = 1500;
        const int WizardSteps = 3;
        const float TableEm = 12.5f;
        const float TableCellPad = 8f;
        const float TableHeadH = 24f;
        const float TableRowH = 22f;
        const float AttachH = 44f;
        const float ActionChipH = 30f;
        const float RateTailH = 46f;
        const float TypingBubbleW = 70f;
        const float TypingBubbleH = 36f;
        const double TypingCycleMs = 1200;
        const float SwipeStart = 8f;
        const float SwipeTrigger = 60f;
        const int SwipeAnimMs = 260;
        const int WheelStep = 240;
        const int WheelCooldownMs = 450;
        const int WM_MOUSEHWHEEL = 0x020E;

        /// <summary>
        /// aboutTimer is created lazily and reused. aboutIntro is true only between StartAboutIntro
        /// and EndAboutIntro.
        /// </summary>
        Timer aboutTimer;
        bool aboutIntro;
        DateTime aboutStart;
        /// <summary>
        /// adStart can lie in the future after a delayed StartAd. adFade caches the cross-fade
        /// bitmap, and adsLoaded guards LoadAds and ReleaseAds against repeating.
        /// </summary>
        Timer adTimer;
        PanelButton adButton;
        DateTime adStart;
        Bitmap adFade;
        bool adsLoaded;
        Image boxSpin;
        Image boxImage;
        Image boxFob;
        Bitmap boxScreen;
        Image tabletA;
        Image tabletB;
        Image watchA;
        Image watchB;
        Timer animTimer;
        PanelButton prevButton;
        PanelButton nextButton;
        PanelButton monthTab;
        PanelButton yearTab;
        List<PanelButton> calendarButtons;
        CalView calView;
        int viewYear;
        int viewMonth;
        MonthData monthData;
        YearData yearData;
        bool loading;
        int loadRequest;
        DayRecord hoverDay;
        RectangleF hoverCell;
        int hoverMonthTitle;
        readonly Timer timer;
        bool loggingIn;
        readonly Image logoWhite;
        readonly Image logoColor;
        readonly FontFamily logisoso;
        readonly PanelButton punchButton;
        readonly PanelButton detailsButton;
        readonly PanelButton pdfButton;
        readonly PanelButton profileButton;
        readonly PanelButton loginButton;
        readonly PanelButton minimizeButton;
        readonly PanelButton settingsButton;
        readonly PanelButton helpButton;
        readonly List<PanelButton> sessionButtons;
        readonly List<PanelButton> loginButtons;
        readonly TextBox userBox;
        readonly TextBox passBox;
        readonly ToolTip hint;
        readonly SettingsMenu settingsMenu;
        bool menuOpen;
        bool dialogOpen;
        string pdfPath;
        Font inputFont;
        string loginError;
        Point anchor;
        Panel panel;
        string statusText;
        Color statusColor;
        DateTime statusUntil;
        PanelButton hovered;
        PanelButton pressed;
        readonly Timer splashTimer;
        bool splashing;
        DateTime splashStart;
        PanelCard[] profileCards;
        PanelCard[] settingsCards;
        PanelCard[] helpCards;
        PanelCard[] aboutCards;
        PanelButton logoutButton;
        PanelButton backButton;
        PanelButton[] themeButtons;
        PanelRow languageRow;
        PanelRow themeRow;
        int rateTicketId;
        int rateScore;
        bool rateSending;
        PanelButton rateLink;
        PanelButton rateSend;
        PanelButton rateLater;
        CueTextBox rateBox;
        int wizStep;
        int openTicketId;
        float listScroll;
        float threadScroll;
        bool threadToEnd;
        PanelButton supportBack;
        PanelButton ticketBack;
        PanelButton chipButton;
        PanelButton nextStepButton;
        PanelButton sendTicketButton;
        PanelButton attachButton;
        PanelButton solveButton;
        PanelButton replyButton;
        PanelButton[] categoryButtons;
        PanelButton[] editButtons;
        float threadTypingTop;
        float threadTailTop;
        float threadContentH;
        float reviewBottom;
        TextBox subjectBox;
        TextBox replyBox;
        CueTextBox messageBox;
        Font supportFont;
        bool supportSending;
        string threadSignature;
        string agentCard;
        PanelButton cardCall;
        PanelButton cardClose;
        Timer typingTimer;
        bool closeOffered;
        bool swipeTracking;
        bool swipeDragging;
        Point swipeStart;
        float swipeDrag;
        float swipeAnimFrom;
        Bitmap swipeOld;
        int swipeOldSide;
        int wheelAccum;
        int wheelBlockedUntil;
        Timer swipeTimer;

        /// <summary>
        /// Measured against UtcNow, so a local time-zone or daylight-saving change cannot make the
        /// animation jump.
        /// </summary>
        double AboutElapsed { get { return (DateTime.UtcNow - aboutStart).TotalMilliseconds; } }

        void StartAboutIntro()
        {
            // With system UI effects off, the intro never starts and aboutIntro stays false.
            if (!SystemInformation.UIEffectsEnabled) return;
            if (aboutTimer == null)
            {
                // Created only on the first call. The tick handler ends the intro once time is up,
                // then still invalidates, so the frame after the intro is painted normally.
                aboutTimer = new Timer();
                aboutTimer.Interval = 16;
                aboutTimer.Tick += delegate
                {
                    if (AboutElapsed >= IntroTotalMs) EndAboutIntro();
                    Invalidate();
                };
            }
            // Calling again while the intro is running restarts it from zero.
            aboutIntro = true;
            aboutStart = DateTime.UtcNow;
            aboutTimer.Start();
        }

        void EndAboutIntro()
        {
            // Makes the method do nothing on a second call. It also returns before touching
            // aboutTimer when the intro never started and the timer may still be null.
            if (!aboutIntro) return;
            aboutIntro = false;
            aboutTimer.Stop();
            Invalidate();
        }

        /// <summary>
        /// Final resting place of the intro logo: 36 units high, width taken from the image's
        /// aspect ratio, centred in the 420-unit width at y 350. For example, a 400×100 logo gives
        /// w=144 and x=210−72=138 before scaling.
        /// </summary>
        RectangleF AboutLogoRect
        {
            get
            {
                var logo = Logo;
                float h = 36f, w = logo.Width * h / logo.Height;
                return Scale(new RectangleF(BaseWidth / 2f - w / 2f, 350f, w, h));
            }
        }

        // Cortina: el logo aparece de izquierda a derecha sobre el fondo.
        // Luego brilla y se mueve a su sitio; al llegar, la vista 'Acerca de'
        // se funde debajo mientras el velo de fondo se retira.
        void PaintAboutIntro(Graphics g, RectangleF topLogo)
        {
            // Every progress value comes from Phase with a start and a length, as the constants
            // pair them. color runs over a window that starts at 200 ms and lasts 800 ms.
            double t = AboutElapsed;
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            float wipe = Ease(Phase(t, 0, IntroWipeMs));
            float color = Smooth(Phase(t, 200, 800));
            float move = EaseInOut(Phase(t, IntroMoveAt, IntroMoveMs));
            float reveal = Phase(t, IntroRevealAt, IntroRevealMs);

            // La vista nueva se prepara fuera de pantalla y se descubre con la cortina.
            if (reveal > 0f)
            {
                // Allocated fresh on every reveal frame at the current client size. The graphics
                // settings are copied so the offscreen view matches the quality of the on-screen
                // one.
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    using (var bg = Graphics.FromImage(bmp))
                    {
                        bg.SmoothingMode = g.SmoothingMode;
                        bg.InterpolationMode = g.InterpolationMode;
                        bg.PixelOffsetMode = g.PixelOffsetMode;
                        // The top logo is drawn at its final spot so the composed frame matches
                        // the finished About view.
                        bg.Clear(Background);
                        bg.DrawImage(Logo, topLogo);
                        PaintContent(bg);
                    }
                    float mix = Ease(reveal);
                    // Everything above 292 base units is drawn in place; only the part below this
                    // line slides up.
                    float logoH = 292f * scale;
                    var full = new RectangleF(0, 0, bmp.Width, bmp.Height);
                    var oldState = g.Save();
                    // La franja superior entra fija; lo demás sube mientras aparece.
                    g.SetClip(new RectangleF(0, 0, w, logoH));
                    DrawFaded(g, bmp, full, mix, 1f);
                    g.SetClip(new RectangleF(0, logoH, w, h - logoH));
                    // The lower part starts IntroRise·scale lower and rises as mix grows. At scale
                    // 1 and mix 0.5 it sits 14 px low.
                    full.Offset(0, IntroRise * scale * (1f - mix));
                    DrawFaded(g, bmp, full, mix, 1f);
                    // Restoring the saved state removes both clips before the veil and the logo
                    // are painted.
                    g.Restore(oldState);
                }
            }

            // The veil is fully opaque until the reveal begins and hides everything under it. It
            // thins with reveal, for example alpha 127 at reveal 0.5.
            using (var veil = new SolidBrush(Color.FromArgb((int)(255 * (1f - reveal)), Background)))
                g.FillRectangle(veil, 0, 0, w, h);

            // Halo naranja que late detrás del logo y se apaga mientras vuela a su sitio.
            var logo = Logo;
            // Start width is the smaller of 80% of the client width and the scaled 360-unit cap,
            // and it shrinks from 1.12× to 1× as the wipe completes. At w=420 and scale 1 it is
            // 336, or 376.32 at wipe 0.
            float startW = Math.Min(w * 0.8f, IntroLogoMax * scale) * (1.12f - 0.12f * wipe);
            // Height follows the logo's aspect ratio.
            float startH = startW * logo.Height / logo.Width;
            float scx = w / 2f, scy = h / 2f;
            // A half sine over its window makes the halo rise and fall, peaking at the window's
            // midpoint. The (1−move) factor dims it while the logo flies to its place.
            float haloAlpha = (float)Math.Sin(Math.PI * Phase(t, 500, 1100)) * (1f - move);
            if (haloAlpha > 0f)
            {
                // Halo radius is three quarters of the starting logo width, centred on the client
                // area.
                float haloR = startW * 0.75f;
                using (var halo = new GraphicsPath())
                {
                    halo.AddEllipse(scx - haloR, scy - haloR, 2 * haloR, 2 * haloR);
                    using (var haloBrush = new PathGradientBrush(halo))
                    {
                        // The centre alpha peaks at 70 and fades to fully transparent at the rim.
                        haloBrush.CenterColor = Color.FromArgb((int)(70 * haloAlpha), AccentOrange);
                        haloBrush.SurroundColors = new[] { Color.FromArgb(0, AccentOrange) };
                        g.FillPath(haloBrush, halo);
                    }
                }
            }
            // move blends the logo from its centred start rectangle to AboutLogoRect: position and
            // size at move 0, then at move 1.
            var r = AboutLogoRect;
            var logoRect = new RectangleF(Lerp(scx - startW / 2f, r.X, move), Lerp(scy - startH / 2f, r.Y, move),
                                        Lerp(startW, r.Width, move), Lerp(startH, r.Height, move));
            DrawIntroLogo(g, logo, logoRect, wipe, color, Phase(t, IntroShineAt, IntroShineMs));
        }

        /// <summary>
        /// Renders the logo into a private ARGB bitmap, applies the wipe and shine per pixel, then
        /// draws the result at r.
        /// </summary>
        static void DrawIntroLogo(Graphics g, Image logo, RectangleF r, float wipe, float color, float shine)
        {
            // Rounding up with a floor of 1 keeps the bitmap at least one pixel in each dimension,
            // because a zero-sized Bitmap cannot be created.
            int wPx = Math.Max(1, (int)Math.Ceiling(r.Width));
            int hPx = Math.Max(1, (int)Math.Ceiling(r.Height));
            using (var bmp = new Bitmap(wPx, hPx, PixelFormat.Format32bppArgb))
            {
                using (var lg = Graphics.FromImage(bmp))
                {
                    lg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    lg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    DrawFaded(lg, logo, new RectangleF(0, 0, r.Width, r.Height), 1f, color);
                }
                // The shine is applied only while its phase is strictly between 0 and 1.
                bool flash = shine > 0f && shine < 1f;
                // When the wipe has finished and no shine is active, the logo is drawn as
                // rendered, with no LockBits or pixel loop.
                if (wipe < 1f || flash)
                {
                    // In 32bpp ARGB each pixel is one int with alpha in the top byte. The pixels
                    // are copied into a managed array, edited, then copied back.
                    var data = bmp.LockBits(new Rectangle(0, 0, wPx, hPx), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    var px = new int[wPx * hPx];
                    Marshal.Copy(data.Scan0, px, 0, px.Length);
                    // The feathered edge moves from −feather at wipe 0 to width+feather at wipe 1.
                    // With width 100 and wipe 0.5 the edge is at 50, so x=20 is opaque, x=35 is
                    // half faded and x≥50 is hidden.
                    float feather = r.Width * 0.3f;                        // filo de la cortina
                    float edge = -feather + (r.Width + 2f * feather) * wipe;
                    float band = r.Height * 0.9f;                          // ancho de brillo,
                    // The band centre sweeps from two bands left of the logo to two bands past its
                    // right edge.
                    float bcx = Lerp(-band * 2, r.Width + band * 2, EaseInOut(shine)); // ...diagonal...
                    // c projects each pixel, taken from the corner (bcx−band, height), onto the
                    // direction (2·band, −height) and divides by its squared length. This gives
                    // 0..1 across a diagonal stripe.
                    float bx = 2f * band, by = -r.Height;                  // ...descendente...
                    float blen = bx * bx + by * by;
                    for (int y = 0; y < hPx; y++)
                        for (int x = 0; x < wPx; x++)
                        {
                            int i = y * wPx + x;
                            // Fully transparent pixels are skipped, so the logo's holes never
                            // receive colour.
                            int v = px[i], a = (v >> 24) & 0xff;
                            if (a == 0) continue;                          // hueco del logo
                            int R = (v >> 16) & 0xff, G = (v >> 8) & 0xff, B = v & 0xff;
                            if (flash)
                            {
                                float c = ((x - (bcx - band)) * bx + (y - r.Height) * by) / blen;
                                if (c > 0f && c < 1f) // ...que aclara el logo a su paso.
                                {
                                    // The boost is a triangle that peaks at 0.8 when c=0.5 and
                                    // moves each channel that fraction of the way toward white. At
                                    // the peak, R=100 becomes 100+124=224.
                                    float boost = 0.8f * (1f - Math.Abs(2f * c - 1f));
                                    R += (int)((255 - R) * boost);
                                    G += (int)((255 - G) * boost);
                                    B += (int)((255 - B) * boost);
                                }
                            }
                            // Alpha is scaled by the clamped distance to the wipe edge computed
                            // above.
                            if (wipe < 1f) a = (int)(a * Math.Max(0f, Math.Min(1f, (edge - x) / feather)));
                            // Channels stay within 0..255 because the boost never exceeds 0.8. An
                            // alpha of 128 or more simply sets the int's sign bit, which is the
                            // expected ARGB layout.
                            px[i] = (a << 24) | (R << 16) | (G << 8) | B;
                        }
                    Marshal.Copy(px, 0, data.Scan0, px.Length);
                    bmp.UnlockBits(data);
                }
                // Drawn at the rounded-up pixel size, so it can be up to one pixel larger than r.
                g.DrawImage(bmp, r.X, r.Y, wPx, hPx);
            }
        }

        private static Color AdFill { get { return P.AdFill; } }

        // La tarjeta publicitaria de la pantalla de login: un PanelButton que abre la web
        // y un temporizador que repinta su recuadro.
        void InitAd()
        {
            // The button has no text of its own; DrawAd paints the card. Its bounds are in base
            // units, and it joins loginButtons with the other login controls.
            adButton = new PanelButton { Text = "", Click = OpenAdUrl };
            adButton.Bounds = AdRect;
            loginButtons.Add(adButton);
            adTimer = new Timer();
            // About 30 frames a second. Only the scaled card is invalidated, inflated by 2 px so
            // the thicker hover border is repainted too.
            adTimer.Interval = 33;
            adTimer.Tick += delegate { Invalidate(Rectangle.Inflate(Rectangle.Round(Scale(AdRect)), 2, 2)); };
        }

        void DisposeAd() { adTimer.Dispose(); ReleaseAds(); }

        // Las imágenes se cargan la primera vez que se pinta el anuncio y se sueltan con ReleaseAds.
        void LoadAds()
        {
            // The flag is set before the images load, so a nested call cannot load them twice.
            if (adsLoaded) return;
            adsLoaded = true;
            InitAdBox();
            InitAdWatch();
            InitAdTablet();
            // Cuando llegan imágenes nuevas, los anuncios se recargan en el hilo de la interfaz.
            AdImages.Refresh(delegate { BeginInvoke((Action)ReloadAds); });
        }

        // Campaña actualizada: suelta las imágenes y, con el login a la vista, vuelve a arrancar.
        void ReloadAds()
        {
            // Ignored once the ads have been released, for example after login.
            if (!adsLoaded) return;
            ReleaseAds();
            // ReleaseAds cleared adsLoaded, so StartAd loads again through LoadAds and the
            // timeline restarts at the first ad.
            if (Visible && !Session.IsLoggedIn) StartAd(0);
            Invalidate();
        }

        /// <summary>
        /// Takes the field by ref and nulls it, so a second call does nothing.
        /// </summary>
        static void DisposeImage<T>(ref T image) where T : Image
        {
            if (image != null) image.Dispose();
            image = null;
        }

        void ReleaseAds()
        {
            // Clearing ads makes DrawAd and OpenAdUrl return early until the next load.
            if (!adsLoaded) return;
            adsLoaded = false;
            adTimer.Stop();
            ads.Clear();
            DisposeAdBox();
            DisposeAdWatch();
            DisposeAdTablet();
            if (adFade != null) { adFade.Dispose(); adFade = null; }
        }

        static RectangleF AdRect
        {
            // Base-unit rectangle 24 units from the left and 372 wide, which centres it in the
            // 420-unit width.
            get { return new RectangleF(24f, AdTop, 372f, AdHeight); }
        }

        // Arranca la línea de tiempo del anuncio; con la sesión abierta no se anima.
        void StartAd(double delayMs)
        {
            // A positive delay puts adStart in the future; AdNow clamps the elapsed time to 0, so
            // the first ad holds its opening frame until then.
            adStart = DateTime.UtcNow.AddMilliseconds(delayMs);
            // With a session open, only adStart changes; no images are loaded and the timer is not
            // started.
            if (!Session.IsLoggedIn) { LoadAds(); adTimer.Start(); }
        }

        // El animador solo corre con el login a la vista; al iniciar sesión se sueltan las imágenes.
        void UpdateAdTimer()
        {
            // The timeline starts only if the timer is stopped, so repeated calls do not reset an
            // ad that is already playing.
            if (Visible && !Session.IsLoggedIn) { if (!adTimer.Enabled) StartAd(0); }
            else { adTimer.Stop(); if (Session.IsLoggedIn) ReleaseAds(); }
        }

        void OpenAdUrl()
        {
            // With no ads loaded, a click does nothing.
            if (ads.Count == 0) return;
            // The ad on screen at click time is the one reported to telemetry.
            int index; double t; AdNow(out index, out t);
            Telemetry.Track("ad_click", "ad", index);
            HideClock();
            try { Process.Start(AdUrl); }
            catch (Exception)
            {
                // Sin navegador asociado: se ignora.
            }
        }

        // El anuncio actual y su tiempo local salen de una línea de tiempo cíclica.
        void AdNow(out int index, out double t)
        {
            // Callers check that ads is non-empty first. The cycle length is the sum of all ad
            // lengths.
            double total = 0;
            foreach (var a in ads) total += a.Length;
            // With lengths 12000, 10000 and 10000 the total is 32000. An elapsed time of 45000
            // gives t=13000, and the loop then skips the first ad, leaving index 1 and t=1000.
            t = Math.Max(0, (DateTime.UtcNow - adStart).TotalMilliseconds) % total;
            index = 0;
            // The loop stops inside the list because t is always below the total.
            while (t >= ads[index].Length) { t -= ads[index].Length; index++; }
        }

        void DrawAd(Graphics g)
        {
            // Las imágenes se cargan en el primer pintado del login.
            LoadAds();
            // Nothing is drawn, not even the card, while the ad list is empty.
            if (ads.Count == 0) return;
            int index; double t; AdNow(out index, out t);
            var r = Scale(AdRect);
            bool hot = hovered == adButton;
            // The state is saved before clipping so the restore below removes the clip and the
            // border is not cut in half by it.
            var state = g.Save();
            using (var clip = RoundedRect(r, AdRadius * scale))
            {
                using (var fill = new LinearGradientBrush(r, P.AdFillWarm, AdFill, LinearGradientMode.ForwardDiagonal))
                    g.FillPath(fill, clip);
                // El arte se recorta a la tarjeta.
                g.SetClip(clip, CombineMode.Intersect);
                // En los últimos 450 ms de cada anuncio se funde con el siguiente.
                double remaining = ads[index].Length - t;
                // With a single ad there is no fade; it simply wraps back to its own start.
                if (ads.Count > 1 && remaining < AdFadeMs)
                {
                    // The next ad wraps to the first after the last one.
                    Ad incoming = ads[(index + 1) % ads.Count];
                    // mix runs from 0 to 1 across the final AdFadeMs. With 225 ms remaining, the
                    // raw value is 0.5 before smoothing.
                    DrawAdFade(g, r, ads[index], t, incoming, Smooth(1f - (float)(remaining / AdFadeMs)));
                }
                else ads[index].Draw(g, t);
                // Drawn inside the clip, so the footer stays within the rounded card.
                DrawAdFooter(g, index, hot);
                g.Restore(state);
                // Borde de la tarjeta: naranja y más grueso bajo el cursor.
                using (var border = new Pen(hot ? AccentOrange : SecondaryBorder, Math.Max(1f, scale * (hot ? 1.5f : 1f))))
                    g.DrawPath(border, clip);
            }
        }

        // Fundido entre dos anuncios: la capa se pinta fuera de pantalla y se dibuja con opacidad.
        void DrawAdFade(Graphics g, RectangleF card, Ad from, double t, Ad to, float mix)
        {
            // The bitmap is kept while the scaled card size is unchanged and rebuilt when scaling
            // alters it.
            int w = (int)Math.Ceiling(card.Width), h = (int)Math.Ceiling(card.Height);
            if (adFade == null || adFade.Width != w || adFade.Height != h)
            {
                if (adFade != null) adFade.Dispose();
                adFade = new Bitmap(w, h);
            }
            // The first half of the fade shows the outgoing ad at its current time; the second
            // half shows the incoming ad at its first frame.
            if (mix < 0.5f) PaintAdLayer(adFade, card, from, t); else PaintAdLayer(adFade, card, to, 0);
            // Opacity |1−2·mix| is 1 at the start, 0 at the midpoint and 1 at the end, so the card
            // dips to its gradient fill between ads. mix 0.25 gives 0.5.
            DrawFaded(g, adFade, new RectangleF(card.Left, card.Top, w, h), Math.Abs(1f - 2f * mix), 1f);
        }

        void PaintAdLayer(Bitmap bmp, RectangleF card, Ad ad, double t)
        {
            using (var bg = Graphics.FromImage(bmp))
            {
                bg.SmoothingMode = SmoothingMode.AntiAlias;
                bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                bg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // A transparent clear lets the card's gradient show through wherever the ad draws
                // nothing.
                bg.Clear(Color.Transparent);
                // The shift makes the ad's own drawing coordinates, which include the card offset,
                // land at the bitmap's origin.
                bg.TranslateTransform(-card.Left, -card.Top);
                ad.Draw(bg, t);
            }
        }

        /// <summary>
        /// Paging dots are right-aligned, 10 units apart and 6 wide. With three ads the last dot
        /// starts at Right−22 and ends 16 units from the right edge.
        /// </summary>
        void DrawAdFooter(Graphics g, int index, bool hot)
        {
            // DrawText and DrawGlyph take base units, while MeasureAdvance works in pixels; the
            // text is therefore measured at 13·scale and divided back by scale.
            float x = AdRect.Left + 16f, y = AdRect.Bottom - 20f;
            var accent = hot ? AccentText : AccentOrange;
            var cta = L10n.T("ad.cta");
            float w = MeasureAdvance(g, cta, 13f * scale) / scale;
            DrawText(g, cta, 13f, accent, x, y, Align.Left, "D", 420);
            // The arrow follows the call-to-action text and slides 3 units further right while the
            // card is hovered.
            DrawGlyph(g, MaterialIcon.ArrowForward, x + w + 3 + (hot ? 3 : 0), y, 15, accent);
            // Puntos de paginación, uno por anuncio.
            if (ads.Count > 1)
                for (int i = 0; i < ads.Count; i++)
                    using (var dot = new SolidBrush(i == index ? AccentOrange : SecondaryBorder))
                        g.FillEllipse(dot, Scale(new RectangleF(AdRect.Right - 16f - (ads.Count - i) * 10f + 4f, y - 3, 6, 6)));
        }

        /// <summary>
        /// The title sits 24 units and the subtitle 50 units below the art area. dy shifts both,
        /// and alpha ≤ 0 skips drawing.
        /// </summary>
        void DrawAdText(Graphics g, string title, string subtitle, float alpha, float dy)
        {
            if (alpha <= 0) return;
            float x = AdRect.Left + 16f, w = AdRect.Width - 32f;
            float y = AdRect.Top + AdVisualHeight;
            DrawText(g, title, 20f, Color.FromArgb((int)(255 * alpha), TimeColor), x, y + 24 + dy, Align.Left, "D", w);
            DrawText(g, subtitle, 13.5f, Color.FromArgb((int)(255 * alpha), DateColor), x, y + 50 + dy, Align.Left, "D", w);
        }

        // Texto del anuncio: fuera de [start, end) se muestra la entradilla; dentro, los mensajes
        // uno a uno. Cada bloque sube al entrar y se desvanece al irse.
        void DrawAdCopy(Graphics g, double t, string[] intro, string[][] messages, double start, double end)
        {
            // Before start the intro text fades out over the last 320 ms. After end it fades back
            // in over 380 ms.
            if (t < start || t >= end)
            {
                float a = t < start ? 1f - Phase(t, start - 320, 320) : Ease(Phase(t, end, 380));
                // Before the window, the intro drifts up to −10 as it fades. After the window, it
                // rises from +10 to its place.
                DrawAdText(g, intro[0], intro[1], a, t < start ? -10f * (1f - a) : 10f * (1f - a));
                return;
            }
            // The window is split evenly among the messages. With start 1000, end 9000 and four
            // messages, step is 2000, so t=4500 gives i=1 and rel=1500.
            double step = (end - start) / messages.Length;
            // The clamp keeps rounding at the very end of the window from indexing past the last
            // message.
            int i = Math.Min(messages.Length - 1, (int)((t - start) / step));
            double rel = t - start - i * step;
            // Each message fades in over its first 380 ms while rising from +10, then fades out
            // over its last 320 ms while moving up to −10.
            float inP = Ease(Phase(rel, 0, 380));
            float outP = Phase(rel, step - 320, 320);
            DrawAdText(g, messages[i][0], messages[i][1],
                       inP * (1f - outP), 10f * (1f - inP) - 10f * outP);
        }
    }
}
