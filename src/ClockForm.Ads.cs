/*
 * Animates the three login-card adverts. Each Init method loads its photos and appends an Ad whose
 * Draw callback receives the elapsed time t, and each Dispose method frees what it loaded. On
 * every frame a Draw method fits its photo into the visual area and repaints each device screen
 * into an off-screen bitmap through PaintScreen. It then maps that bitmap onto the photo as the
 * parallelogram ScreenFit returns, and overlays the fob, ripples and copy. The watch and tablet
 * adverts share the adScreenL and adScreenR bitmaps. The tablet advert draws the box advert's fob
 * image, but only when it has been loaded. Drawing is in base units turned into window pixels by
 * Scale and the scale field, which PaintScreen swaps while a screen is painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace RallaVan
{
    // Los tres anuncios de la tarjeta del login: la caja de pared, el reloj y la tableta.
    internal sealed partial class ClockForm : Form
    {
        /// <summary>
        /// Counter value at t = 0, shared by both watches; PaintWatch adds t minus each watch's own
        /// paused span to it.
        /// </summary>
        const double WatchWorkedMs = 12247000;   // 3:24:07 trabajadas al empezar el anuncio
        /// <summary>
        /// Lifetime of a tap ripple in ms: DrawRipple draws nothing outside 0 ≤ since &lt; 600 and
        /// fades linearly across that span.
        /// </summary>
        const double RippleMs = 600;
        /// <summary>
        /// Drawn through DrawGlyph like the MaterialIcon values; PaintWatch uses PauseGlyph both as
        /// the paused indicator and on the pause button, and PlayGlyph on the resume button.
        /// </summary>
        const char PauseGlyph = '\uE034';
        const char PlayGlyph = '\uE037';
        /// <summary>
        /// LcdText is for live readings and LcdDim for frozen or inactive ones, such as a paused
        /// watch counter or the dashboard counter before the fob arrives.
        /// </summary>
        static readonly Color LcdText = Color.FromArgb(236, 236, 236);
        static readonly Color LcdDim = Color.FromArgb(140, 140, 140);

        /// <summary>
        /// The state the cached box screen was last painted for; PaintBoxScreen repaints only when
        /// this, or the bitmap width, no longer matches.
        /// </summary>
        bool boxScreenOk;
        /// <summary>
        /// Screen bitmaps reused from frame to frame by whichever of the watch and tablet adverts
        /// is drawing, which is why both of their Dispose methods release them.
        /// </summary>
        Bitmap adScreenL;
        Bitmap adScreenR;

        // ——— Carga y liberación ———

        void InitAdBox()
        {
            // Painting the idle screen up front gives boxScreen a bitmap before the first
            // DrawBoxAd call maps it.
            boxSpin = AdImages.Load("ad_spin.png");
            boxImage = AdImages.Load("ad_box.png");
            boxFob = AdImages.Load("ad_fob.png");
            PaintBoxScreen(false);
            ads.Add(new Ad { Length = BoxLength, Draw = DrawBoxAd });
        }

        void InitAdWatch()
        {
            watchA = AdImages.Load("ad_watch_a.png");
            watchB = AdImages.Load("ad_watch_b.png");
            ads.Add(new Ad { Length = WatchLength, Draw = DrawWatchAd });
        }

        void InitAdTablet()
        {
            tabletA = AdImages.Load("ad_tablet_a.png");
            tabletB = AdImages.Load("ad_tablet_b.png");
            ads.Add(new Ad { Length = TabletLength, Draw = DrawTabletAd });
        }

        /// <summary>
        /// boxScreen is created by PaintBoxScreen rather than loaded, but it is released here
        /// together with the photos.
        /// </summary>
        void DisposeAdBox()
        {
            DisposeImage(ref boxSpin);
            DisposeImage(ref boxImage);
            DisposeImage(ref boxFob);
            DisposeImage(ref boxScreen);
        }

        /// <summary>
        /// adScreenL and adScreenR are also released by DisposeAdTablet, because both adverts paint
        /// into the same two fields.
        /// </summary>
        void DisposeAdWatch()
        {
            DisposeImage(ref watchA);
            DisposeImage(ref watchB);
            DisposeImage(ref adScreenL);
            DisposeImage(ref adScreenR);
        }

        void DisposeAdTablet()
        {
            DisposeImage(ref tabletA);
            DisposeImage(ref tabletB);
            DisposeImage(ref adScreenL);
            DisposeImage(ref adScreenR);
        }

        // ——— Caja de pared ———

        // Gira desde la hoja de fotogramas, se coloca a la izquierda, el llavero ficha en el lector,
        // la pantalla confirma y llega el aviso al móvil; al final vuelve al centro.
        void DrawBoxAd(Graphics g, double t)
        {
            var v = AdVisual;
            var centre = new PointF(v.Left + v.Width / 2f, v.Top + v.Height / 2f);
            // During the spin the box comes only from the sprite sheet, growing from 0.55 to 1 of
            // BoxSpinSize. After it, the still photo takes over at BoxSpinSize and can move.
            if (t < BoxSpinMs)
            {
                float p = Ease(Phase(t, 0, BoxSpinMs));
                if (boxSpin != null)
                {
                    // Frames are square cells of side fs in a grid BoxSpinCols wide. i is the
                    // eased progress times the frame count, clamped so that p = 1 still picks the
                    // last frame. With 6 columns, i = 8 reads column 2, row 1, at (2·fs, fs).
                    int fs = boxSpin.Width / BoxSpinCols;
                    int i = Math.Min(BoxSpinFrames - 1, (int)(p * BoxSpinFrames));
                    var src = new RectangleF(i % BoxSpinCols * fs, i / BoxSpinCols * fs, fs, fs);
                    g.DrawImage(boxSpin, Scale(Around(centre, BoxSpinSize * Lerp(0.55f, 1f, p))), src, GraphicsUnit.Pixel);
                }
            }
            else
            {
                // k is 0 at the centre and 1 at the left resting place. The first factor rises
                // over BoxMoveMs after the spin and the second falls over BoxMoveMs from
                // BoxReturnMs, so their product carries the box out, holds it there and brings it
                // back.
                float k = EaseInOut(Phase(t, BoxSpinMs, BoxMoveMs)) * (1f - EaseInOut(Phase(t, BoxReturnMs, BoxMoveMs)));
                // finalX centres the final-size box so that its left edge sits 4 units inside the
                // visual area.
                float finalX = v.Left + BoxFinalSize / 2f + 4f;
                var box = Scale(Around(new PointF(Lerp(centre.X, finalX, k), centre.Y), Lerp(BoxSpinSize, BoxFinalSize, k)));
                // Screen corners and the reader are given in the box photo's own coordinates, a
                // BoxImageSize square, so AdAt maps them into whatever rectangle the box occupies
                // on this frame.
                var sq = new SizeF(BoxImageSize, BoxImageSize);
                var q = BoxScreenFit;
                if (boxImage != null) g.DrawImage(boxImage, box);
                // The confirmation shows from the fob's arrival until BoxOkUntil; on other frames
                // PaintBoxScreen returns early when neither the state nor the width changed.
                PaintBoxScreen(t >= BoxFobArrive && t < BoxOkUntil);
                // Drawn after the photo and before the fob, so the fob covers the screen.
                MapScreen(g, boxScreen, AdAt(box, sq, q[0]), AdAt(box, sq, q[1]), AdAt(box, sq, q[2]));
                // The fob height is multiplied by scale here because DrawFob works in window
                // pixels, unlike the base-unit helpers.
                if (boxFob != null)
                    DrawFob(g, t, AdAt(box, sq, BoxReader), BoxFobHeight * scale, BoxFobIn, BoxFobArrive, BoxFobOut, BoxFobGone);
            }
            // Bubble and copy are drawn on every frame, outside both branches and after the box,
            // so they always lie above it.
            DrawBoxBubble(g, t);
            DrawAdCopy(g, t, AdPair("ad.box.title", "ad.box.sub"),
                       new[] { AdPair("ad.box.m1", "ad.box.m1s"), AdPair("ad.box.m2", "ad.box.m2s"), AdPair("ad.legal", "ad.box.m3s") },
                       BoxTextIn, BoxTextOut);
        }

        // Rehace la pantalla de la caja solo cuando cambia su estado o la escala.
        void PaintBoxScreen(bool ok)
        {
            // k gives the bitmap the pixel density of the box at BoxSpinSize, so the cache check
            // compares the width that density yields; a scale change alters that width and forces
            // a repaint.
            var q = BoxScreenFit;
            var size = QuadSize(q[0], q[1], q[2]);
            float k = BoxSpinSize * scale / BoxImageSize;
            if (boxScreen != null && ok == boxScreenOk && boxScreen.Width == Math.Max(1, (int)Math.Ceiling(size.Width * k))) return;
            // boxScreenOk is updated before painting, and PaintScreen returns either the reused
            // bitmap or a new one, which replaces the field.
            boxScreenOk = ok;
            boxScreen = PaintScreen(boxScreen, size, k, (bg, s) => PaintBoxLcd(bg, s, ok));
        }

        void PaintBoxLcd(Graphics g, SizeF s, bool ok)
        {
            // The idle state shows only the large time. The confirmed state shrinks the time and
            // stacks a check mark, the time and the localised confirmation at 26%, 56% and 80% of
            // the height.
            FillScreen(g, s, ok ? BoxLcdOk : BoxLcd);
            if (!ok)
            {
                DrawText(g, BoxTime, s.Height * 0.36f, LcdText, s.Width / 2f, s.Height / 2f, Align.Center, "0");
                return;
            }
            float em = s.Height * 0.22f;
            // DrawGlyph takes a left edge, so subtracting half the em centres the icon
            // horizontally.
            DrawGlyph(g, MaterialIcon.CheckCircle, s.Width / 2f - em / 2f, s.Height * 0.26f, em, Success);
            DrawText(g, BoxTime, s.Height * 0.2f, LcdText, s.Width / 2f, s.Height * 0.56f, Align.Center, "0");
            DrawText(g, L10n.T("ad.box.screen"), s.Height * 0.1f, Success, s.Width / 2f, s.Height * 0.8f, Align.Center, "D", s.Width * 0.9f);
        }

        // Aviso del fichaje en el móvil: cae desde arriba a la derecha de la caja y se desvanece.
        void DrawBoxBubble(Graphics g, double t)
        {
            // The bubble eases in over 350 ms from BoxBubbleIn, and its alpha also falls over 300
            // ms from BoxBubbleOut. The product a drives every colour, so fill, border, icon and
            // text fade together.
            float inP = Ease(Phase(t, BoxBubbleIn, 350));
            float a = inP * (1f - Phase(t, BoxBubbleOut, 300));
            // Nothing is drawn before the bubble's start or once it has fully faded.
            if (t < BoxBubbleIn || a <= 0f) return;
            var v = AdVisual;
            // The card is 190 by 50 units and sits 10 units from the right edge. It slides down 10
            // units as it eases in, so its top goes from v.Top + 4 to v.Top + 14.
            var b = new RectangleF(v.Right - 200f, v.Top + 14f - 10f * (1f - inP), 190f, 50f);
            FillRounded(g, b, Alpha(P.BubbleFill, a), CardRadius);
            StrokeRounded(g, b, Alpha(P.BubbleBorder, a), 1f, CardRadius);
            DrawGlyph(g, MaterialIcon.CheckCircle, b.Left + 10f, b.Top + b.Height / 2f, 22f, Alpha(Success, a));
            DrawText(g, L10n.T("ad.box.bubble"), 13f, Alpha(TimeColor, a), b.Left + 40f, b.Top + 17f, Align.Left, "D", b.Width - 48f);
            DrawText(g, L10n.F("ad.box.place", BoxTime), 11.5f, Alpha(DateColor, a), b.Left + 40f, b.Top + 34f, Align.Left, "D", b.Width - 48f);
        }

        // ——— Reloj ———

        // Dos relojes con el contador de la jornada: cada uno pausa con un toque y luego reanuda.
        void DrawWatchAd(Graphics g, double t)
        {
            // Without photos, AdCanvas derives a canvas from the screen corners, so the screens
            // still get a place and a density.
            var canvas = AdCanvas(watchA, watchB, WatchScreenL, WatchScreenR);
            var pic = Scale(AdFit(canvas));
            // Each screen is painted right after its photo, so watchB covers the left screen where
            // they overlap, and the right screen lies on top of everything.
            if (watchA != null) g.DrawImage(watchA, pic);
            // The painter closes over t, so the screen bitmap is fully repainted on each frame
            // with the current counter.
            DrawScreen(g, ref adScreenL, pic, canvas, WatchScreenL,
                       (bg, s) => PaintWatch(bg, s, t, WatchPauseL, WatchResumeL, WatchPauseUvL, WatchResumeUvL));
            if (watchB != null) g.DrawImage(watchB, pic);
            DrawScreen(g, ref adScreenR, pic, canvas, WatchScreenR,
                       (bg, s) => PaintWatch(bg, s, t, WatchPauseR, WatchResumeR, WatchPauseUvR, WatchResumeUvR));
            DrawAdCopy(g, t, AdPair("ad.watch.title", "ad.watch.sub"),
                       new[] { AdPair("ad.watch.m1", "ad.watch.m1s"), AdPair("ad.watch.m2", "ad.watch.m2s"), AdPair("ad.watch.m3", "ad.watch.m3s") },
                       WatchTextIn, WatchTextOut);
        }

        // Esfera: contador (parado durante la pausa) y el botón de pausa o de reanudar, con su toque.
        void PaintWatch(Graphics g, SizeF s, double t, double pause, double resume, PointF pauseUv, PointF resumeUv)
        {
            // The rounded black face is drawn on a transparent bitmap, so its corners stay
            // see-through once the bitmap is mapped onto the photo.
            FillRounded(g, new RectangleF(PointF.Empty, s), Color.Black, Math.Min(s.Width, s.Height) * 0.22f);
            bool paused = t >= pause && t < resume;
            // The paused span is clamped. Before the pause it would be negative and counts as 0;
            // during the pause it grows with t, so the counter freezes; after resume it stays at
            // resume − pause. With pause 2000 and resume 5000, t = 3000 subtracts 1000 and t =
            // 6000 subtracts 3000.
            double worked = WatchWorkedMs + t - Math.Max(0, Math.Min(t, resume) - pause);
            float em = s.Height * 0.13f;
            DrawGlyph(g, paused ? PauseGlyph : MaterialIcon.Work, s.Width / 2f - em / 2f, s.Height * 0.17f, em, paused ? AccentYellow : AccentOrange);
            DrawText(g, WorkedText(worked), s.Width * 0.19f, paused ? LcdDim : LcdText, s.Width / 2f, s.Height * 0.4f, Align.Center, "0", s.Width * 0.92f);
            // The button sits at the pause position until the tap and at the resume position while
            // paused; both positions are fractions of the screen size.
            var b = paused ? resumeUv : pauseUv;
            float r = s.Width * 0.13f, cx = b.X * s.Width, cy = b.Y * s.Height;
            using (var fill = new SolidBrush(paused ? Success : AccentOrange))
                g.FillEllipse(fill, Scale(Circle(new PointF(cx, cy), r)));
            DrawGlyph(g, paused ? PlayGlyph : PauseGlyph, cx - r * 0.6f, cy, r * 1.2f, Color.White);
            // Both ripples are requested on every frame; DrawRipple shows each one only within
            // RippleMs after its own tap time.
            DrawRipple(g, new PointF(pauseUv.X * s.Width, pauseUv.Y * s.Height), s.Width * 0.3f, t - pause);
            DrawRipple(g, new PointF(resumeUv.X * s.Width, resumeUv.Y * s.Height), s.Width * 0.3f, t - resume);
        }

        // ——— Tableta ———

        // Dos tabletas: a la izquierda la jornada en grande, a la derecha el quiosco donde ficha el llavero.
        void DrawTabletAd(Graphics g, double t)
        {
            var canvas = AdCanvas(tabletA, tabletB, TabletScreenL, TabletScreenR);
            var pic = Scale(AdFit(canvas));
            if (tabletA != null) g.DrawImage(tabletA, pic);
            DrawScreen(g, ref adScreenL, pic, canvas, TabletScreenL, (bg, s) => PaintDashboard(bg, s, t));
            if (tabletB != null) g.DrawImage(tabletB, pic);
            DrawScreen(g, ref adScreenR, pic, canvas, TabletScreenR, (bg, s) => PaintKiosk(bg, s, t));
            // The fob width is TabletFobScreens times the right screen's width, converted from
            // photo units to pixels by pic.Width / canvas.Width, and its height keeps the image's
            // aspect ratio.
            if (boxFob != null)
            {
                var q = ScreenFit(TabletScreenR);
                float fobW = TabletFobScreens * QuadSize(q[0], q[1], q[2]).Width * pic.Width / canvas.Width;
                // The target is TabletReaderUv mapped through the fitted quad, the same uv
                // PaintKiosk uses for its reader, so the fob lands on the drawn reader.
                DrawFob(g, t, AdAt(pic, canvas, AdUv(q, TabletReaderUv)), fobW * boxFob.Height / boxFob.Width,
                        TabletFobIn, TabletFobArrive, TabletFobOut, TabletFobGone);
            }
            DrawAdCopy(g, t, AdPair("ad.tablet.title", "ad.tablet.sub"),
                       new[] { AdPair("ad.tablet.m1", "ad.tablet.m1s"), AdPair("ad.tablet.m2", "ad.tablet.m2s"), AdPair("ad.legal", "ad.tablet.m3s") },
                       TabletTextIn, TabletTextOut);
        }

        // Panel de la jornada, a la izquierda (el quiosco tapa la derecha): el contador arranca con
        // el fichaje del quiosco y la barra de hoy crece.
        void PaintDashboard(Graphics g, SizeF s, double t)
        {
            FillScreen(g, s, BoxLcd);
            var logo = logoWhite;
            if (logo != null)
            {
                float h = s.Height * 0.07f;
                g.DrawImage(logo, Scale(new RectangleF(s.Width * 0.05f, s.Height * 0.06f, h * logo.Width / logo.Height, h)));
            }
            // The counter reads 0:00:00 in LcdDim until the fob arrives on the kiosk, then counts
            // t − TabletFobArrive in AccentOrange.
            bool on = t >= TabletFobArrive;
            DrawText(g, WorkedText(on ? t - TabletFobArrive : 0), s.Height * 0.15f, on ? AccentOrange : LcdDim,
                     s.Width * 0.05f, s.Height * 0.36f, Align.Left, "0", s.Width * 0.42f);
            // La semana: cuatro días completos y hoy.
            float[] days = { 0.92f, 1f, 0.85f, 0.97f, 0.06f + 0.2f * Phase(t, TabletFobArrive, 4000) };
            // Bars stand on a baseline at 88% of the height and are at most 30% tall. Bar i starts
            // at left + i·(bw + gap), so the fifth starts at 0.05 + 4·0.08 = 0.37 of the width.
            // Today's bar goes from 0.06 to 0.26 of max as its 4000 ms phase from the fob's
            // arrival runs from 0 to 1.
            float bw = s.Width * 0.05f, gap = s.Width * 0.03f, max = s.Height * 0.3f, bottom = s.Height * 0.88f;
            float left = s.Width * 0.05f;
            // Only the last bar, today, uses AccentOrange; the finished days use Success.
            for (int i = 0; i < days.Length; i++)
                FillRounded(g, new RectangleF(left + i * (bw + gap), bottom - max * days[i], bw, max * days[i]),
                            i == days.Length - 1 ? AccentOrange : Success, bw * 0.25f);
        }

        // Quiosco: hora y lector esperando; con el llavero, la entrada registrada.
        void PaintKiosk(Graphics g, SizeF s, double t)
        {
            // The confirmed view lasts from TabletFobArrive to TabletOkUntil; the idle view with
            // the pulsing reader shows before and after it.
            bool ok = t >= TabletFobArrive && t < TabletOkUntil;
            FillScreen(g, s, ok ? BoxLcdOk : BoxLcd);
            var c = new PointF(TabletReaderUv.X * s.Width, TabletReaderUv.Y * s.Height);
            // Text is centred at 30% of the width, leaving the right-hand part to the reader.
            float cx = s.Width * 0.3f;
            if (ok)
            {
                float em = s.Height * 0.24f;
                DrawGlyph(g, MaterialIcon.CheckCircle, cx - em / 2f, s.Height * 0.34f, em, Success);
                DrawText(g, L10n.T("ad.box.screen"), s.Height * 0.075f, LcdText, cx, s.Height * 0.64f, Align.Center, "D", s.Width * 0.56f);
                DrawText(g, BoxTime, s.Height * 0.1f, LcdDim, cx, s.Height * 0.8f, Align.Center, "0");
            }
            else
            {
                DrawText(g, BoxTime, s.Height * 0.26f, LcdText, cx, s.Height * 0.45f, Align.Center, "0");
                // Lector: anillo naranja que late esperando el llavero.
                float r = s.Width * 0.075f, pulse = (float)(t % 1400 / 1400);
                // pulse repeats from 0 to 1 every 1400 ms. The outer ring grows from r to 1.5r and
                // fades out with it, while the inner ring stays at r.
                using (var ring = new Pen(Alpha(AccentOrange, 1f - pulse), 2f * scale))
                    g.DrawEllipse(ring, Scale(Circle(c, r * (1f + 0.5f * pulse))));
                using (var ring = new Pen(AccentOrange, 2f * scale))
                    g.DrawEllipse(ring, Scale(Circle(c, r)));
                DrawGlyph(g, MaterialIcon.Nfc, c.X - r * 0.6f, c.Y, r * 1.2f, AccentOrange);
            }
            // The reader ripple is requested in both views and only appears in the RippleMs after
            // the fob arrives.
            DrawRipple(g, c, s.Width * 0.2f, t - TabletFobArrive);
        }

        // ——— Ayudantes comunes ———

        // Zona de las imágenes: la parte superior de la tarjeta.
        static RectangleF AdVisual
        {
            get { return new RectangleF(AdRect.Left, AdRect.Top, AdRect.Width, AdVisualHeight); }
        }

        // Encaja un lienzo de la foto en la zona visual, centrado (unidades base).
        static RectangleF AdFit(SizeF canvas)
        {
            var v = AdVisual;
            // A single factor k keeps the aspect ratio, and the free space is split equally. A
            // 1000×400 canvas in a 400×200 area gives k = 0.4, a 400×160 picture placed 20 units
            // below the top.
            float k = Math.Min(v.Width / canvas.Width, v.Height / canvas.Height);
            float w = canvas.Width * k, h = canvas.Height * k;
            return new RectangleF(v.Left + (v.Width - w) / 2f, v.Top + (v.Height - h) / 2f, w, h);
        }

        // Tamaño del lienzo: el de la foto o, sin ella, el que envuelve las dos pantallas con márgenes iguales.
        static SizeF AdCanvas(Image a, Image b, PointF[] l, PointF[] r)
        {
            // With no photos, the canvas width is max X + min X, so the right margin equals the
            // left: screens spanning X 40 to 300 give a width of 340.
            if (a != null) return a.Size;
            if (b != null) return b.Size;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = 0, y1 = 0;
            foreach (var p in l) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            foreach (var p in r) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            return new SizeF(x1 + x0, y1 + y0);
        }

        // Punto de la foto (coordenadas de imagen) en píxeles de la ventana.
        static PointF AdAt(RectangleF pic, SizeF canvas, PointF p)
        {
            // A linear map from canvas coordinates onto the fitted picture, used both for screen
            // corners and for fob targets.
            return new PointF(pic.Left + p.X * pic.Width / canvas.Width, pic.Top + p.Y * pic.Height / canvas.Height);
        }

        static PointF[] BoxScreenFit
        {
            // Recomputed on each access from the four box screen corners.
            get { return ScreenFit(new[] { BoxScreenTL, BoxScreenTR, BoxScreenBL, BoxScreenBR }); }
        }

        // Paralelogramo (TL, TR, BL) que mejor se ajusta a las cuatro esquinas TL, TR, BL, BR:
        // el error de la perspectiva se reparte entre ellas en vez de caer todo en BR.
        static PointF[] ScreenFit(PointF[] q)
        {
            // a averages the top and bottom edge vectors and b the left and right ones, and o
            // places the parallelogram so its centre equals the centroid of the four corners. TL
            // (0,0), TR (10,0), BL (0,10), BR (12,12) gives a = (11,1), b = (1,11) and o =
            // (−0.5,−0.5).
            var a = new PointF((q[1].X - q[0].X + q[3].X - q[2].X) / 2f, (q[1].Y - q[0].Y + q[3].Y - q[2].Y) / 2f);
            var b = new PointF((q[2].X - q[0].X + q[3].X - q[1].X) / 2f, (q[2].Y - q[0].Y + q[3].Y - q[1].Y) / 2f);
            var o = new PointF((q[0].X + q[1].X + q[2].X + q[3].X) / 4f - (a.X + b.X) / 2f,
                               (q[0].Y + q[1].Y + q[2].Y + q[3].Y) / 4f - (a.Y + b.Y) / 2f);
            return new[] { o, new PointF(o.X + a.X, o.Y + a.Y), new PointF(o.X + b.X, o.Y + b.Y) };
        }

        // Punto uv dentro del paralelogramo TL, TR, BL de una pantalla.
        static PointF AdUv(PointF[] q, PointF uv)
        {
            // u moves along TL→TR and v along TL→BL, so (0,0) is TL, (1,0) TR, (0,1) BL and (1,1)
            // the fourth corner.
            return new PointF(q[0].X + uv.X * (q[1].X - q[0].X) + uv.Y * (q[2].X - q[0].X),
                              q[0].Y + uv.X * (q[1].Y - q[0].Y) + uv.Y * (q[2].Y - q[0].Y));
        }

        static SizeF QuadSize(PointF tl, PointF tr, PointF bl)
        {
            // Width is the length of the top edge and height the length of the left edge, so a
            // tilted screen keeps its true proportions in the bitmap.
            return new SizeF((float)Math.Sqrt((tr.X - tl.X) * (tr.X - tl.X) + (tr.Y - tl.Y) * (tr.Y - tl.Y)),
                             (float)Math.Sqrt((bl.X - tl.X) * (bl.X - tl.X) + (bl.Y - tl.Y) * (bl.Y - tl.Y)));
        }

        static RectangleF Around(PointF c, float size)
        {
            return new RectangleF(c.X - size / 2f, c.Y - size / 2f, size, size);
        }

        static RectangleF Circle(PointF c, float r)
        {
            return new RectangleF(c.X - r, c.Y - r, 2f * r, 2f * r);
        }

        void FillScreen(Graphics g, SizeF s, Color c)
        {
            using (var fill = new SolidBrush(c)) g.FillRectangle(fill, Scale(new RectangleF(PointF.Empty, s)));
        }

        static Color Alpha(Color c, float a)
        {
            // The factor is clamped to 0…1 and multiplies the colour's own alpha, so a translucent
            // colour stays proportionally translucent.
            return Color.FromArgb((int)(c.A * Math.Max(0f, Math.Min(1f, a))), c);
        }

        static string[] AdPair(string title, string sub)
        {
            return new[] { L10n.T(title), L10n.T(sub) };
        }

        static string WorkedText(double ms)
        {
            var s = TimeSpan.FromMilliseconds(ms);
            // Hours come from TotalHours and are not wrapped at 24, while minutes and seconds are
            // zero-padded: 12247000 ms gives 3:24:07.
            return (int)s.TotalHours + ":" + s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00");
        }

        // Pinta una pantalla en un mapa de bits: los ayudantes dibujan en unidades de la foto,
        // a k píxeles por unidad, cambiando la escala mientras tanto.
        Bitmap PaintScreen(Bitmap bmp, SizeF size, float k, Action<Graphics, SizeF> paint)
        {
            // The size is rounded up and kept at least 1×1 pixel. A bitmap of the same size is
            // reused and any other is disposed and replaced, so callers must store the returned
            // bitmap.
            int w = Math.Max(1, (int)Math.Ceiling(size.Width * k)), h = Math.Max(1, (int)Math.Ceiling(size.Height * k));
            if (bmp == null || bmp.Width != w || bmp.Height != h)
            {
                if (bmp != null) bmp.Dispose();
                bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            }
            float old = scale;
            using (var bg = Graphics.FromImage(bmp))
            {
                bg.SmoothingMode = SmoothingMode.AntiAlias;
                bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Clearing to transparent drops the previous frame's pixels and leaves unpainted
                // areas see-through.
                bg.Clear(Color.Transparent);
                // scale is set to k only while paint runs, so Scale inside the painter yields
                // bitmap pixels; the finally block restores it even if the painter throws.
                scale = k;
                try { paint(bg, size); }
                finally { scale = old; }
            }
            return bmp;
        }

        // La pantalla se lleva a su sitio como paralelogramo (TL, TR, BL), sin deformación por píxel.
        static void MapScreen(Graphics g, Image screen, PointF tl, PointF tr, PointF bl)
        {
            // The three points are the destination's upper-left, upper-right and lower-left
            // corners, as GDI+ expects, and the fourth corner follows from the parallelogram.
            if (screen != null) g.DrawImage(screen, new[] { tl, tr, bl });
        }

        void DrawScreen(Graphics g, ref Bitmap bmp, RectangleF pic, SizeF canvas, PointF[] corners, Action<Graphics, SizeF> paint)
        {
            // The bitmap is painted at pic.Width / canvas.Width pixels per photo unit, the density
            // the photo is drawn at, and it is repainted on every call.
            var quad = ScreenFit(corners);
            bmp = PaintScreen(bmp, QuadSize(quad[0], quad[1], quad[2]), pic.Width / canvas.Width, paint);
            MapScreen(g, bmp, AdAt(pic, canvas, quad[0]), AdAt(pic, canvas, quad[1]), AdAt(pic, canvas, quad[2]));
        }

        // Llavero (píxeles): entra por la derecha, se apoya en el lector y sale por donde vino.
        void DrawFob(Graphics g, double t, PointF target, float height, double fobIn, double arrive, double fobOut, double gone)
        {
            // Precondition: boxFob is loaded, since its proportions set the width. Nothing is
            // drawn before fobIn or from gone onward.
            if (t < fobIn || t >= gone) return;
            float w = height * boxFob.Width / boxFob.Height;
            // away moves the fob's centre one fob width past the card's right edge; f = 1 places
            // it there and f = 0 places it on the target.
            float away = Scale(AdRect).Right + w - target.X;
            float o = Phase(t, fobOut, gone - fobOut);
            // f falls from 1 to 0 as the entry eases in, then rises with o², so the fob leaves
            // slowly at first while fading with 1 − o. The 0.35 factor on Y makes the path
            // diagonal.
            float f = 1f - Ease(Phase(t, fobIn, arrive - fobIn)) + o * o;
            var r = new RectangleF(target.X - w / 2f + away * f, target.Y - height / 2f + away * 0.35f * f, w, height);
            DrawFaded(g, boxFob, r, 1f - o, 1f);
        }

        // Onda de un toque (unidades de la pantalla) que se abre y se apaga.
        void DrawRipple(Graphics g, PointF c, float radius, double since)
        {
            // A negative since means the tap has not happened yet. Alpha falls linearly from 140
            // to 0, and the radius eases from 30% to the full radius.
            if (since < 0 || since >= RippleMs) return;
            float p = (float)(since / RippleMs);
            using (var fill = new SolidBrush(Color.FromArgb((int)(140 * (1f - p)), Color.White)))
                g.FillEllipse(fill, Scale(Circle(c, radius * Lerp(0.3f, 1f, Ease(p)))));
        }
    }
}
