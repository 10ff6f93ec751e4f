/*
 * Holds two fixed colour sets plus a logo file name, and tracks which set is current. Load reads
 * the saved theme, SetMode changes and saves it, and Override sets a mode that is never saved but
 * takes precedence. All three end in Refresh. Refresh resolves System mode through the OS
 * light-theme query, swaps current, and raises the static Changed event only when the resolved
 * palette actually differs. Listeners redraw on Changed; because current starts as Dark, a first
 * Refresh that also resolves to dark raises nothing.
 */
using System;
using System.Drawing;

namespace RallaVan {
    /// <summary>The app's two palettes. One field per colour the code uses, so switching theme
    /// is reading another set rather than touching a switch statement per colour.</summary>
    sealed class Palette {
        /// <summary>
        /// Lets callers branch on the palette's direction without comparing colours; startup passes
        /// it to the menu theming.
        /// </summary>
        public bool IsLight;

        public Color Background, Date, Time, Border;
        public Color AccentYellow, AccentOrange, AccentText, Success, Error, Partial, Holiday;

        public Color SecondaryFill, SecondaryHover, SecondaryDown, SecondaryBorder, ButtonText;
        public Color Muted, Disabled, CellText, InputFill;

        // The year heat map.
        public Color CellFill, CellFillDim, TileFill, HeatPending;

        // Loading skeletons.
        public Color SkeletonBase, SkeletonShine;

        // The day popover (and the tooltips), and the popover's shadow.
        public Color PopoverFill, PopoverBorder, Shadow;

        public Color AdFill, AdFillWarm;
        public Color BubbleFill, BubbleBorder;
        /// <summary>
        /// The logo image matching the background: the white one on dark, the colour one on light.
        /// </summary>
        public string LogoName;

        /// <summary>
        /// Static, so it is raised with a null sender, and only from Refresh when the current
        /// palette is replaced.
        /// </summary>
        public static event EventHandler Changed;
        // Built once, so Refresh can tell the palettes apart by reference.
        public static readonly Palette Dark = new Palette {
            IsLight = false,
            Background = Color.FromArgb(22, 22, 22), Date = Color.FromArgb(150, 150, 150),
            Time = Color.FromArgb(235, 235, 235), Border = Color.FromArgb(58, 58, 58),
            AccentYellow = Color.FromArgb(251, 176, 59), AccentOrange = Color.FromArgb(241, 90, 36),
            AccentText = Color.FromArgb(251, 176, 59),
            Success = Color.FromArgb(120, 200, 130), Error = Color.FromArgb(220, 80, 60),
            Partial = Color.FromArgb(251, 176, 59), Holiday = Color.FromArgb(110, 140, 200),
            SecondaryFill = Color.FromArgb(40, 40, 40), SecondaryHover = Color.FromArgb(54, 54, 54),
            SecondaryDown = Color.FromArgb(34, 34, 34), SecondaryBorder = Color.FromArgb(66, 66, 66),
            ButtonText = Color.FromArgb(225, 225, 225),
            Muted = Color.FromArgb(110, 110, 110), Disabled = Color.FromArgb(62, 62, 62),
            CellText = Color.FromArgb(200, 200, 200), InputFill = Color.FromArgb(34, 34, 34),
            CellFill = Color.FromArgb(32, 32, 32), CellFillDim = Color.FromArgb(26, 26, 26), TileFill = Color.FromArgb(30, 30, 30),
            HeatPending = Color.FromArgb(44, 44, 44),
            SkeletonBase = Color.FromArgb(36, 36, 36), SkeletonShine = Color.FromArgb(58, 58, 58),
            PopoverFill = Color.FromArgb(44, 44, 44), PopoverBorder = Color.FromArgb(74, 74, 74),
            Shadow = Color.FromArgb(120, 0, 0, 0),
            AdFill = Color.FromArgb(30, 30, 30), AdFillWarm = Color.FromArgb(38, 34, 30),
            BubbleFill = Color.FromArgb(44, 44, 44), BubbleBorder = Color.FromArgb(70, 70, 70),
            LogoName = "logo_white.png",
        };

        // Near-white surfaces, with the border as the visible edge.
        public static readonly Palette Light = new Palette {
            IsLight = true,
            Background = Color.FromArgb(250, 250, 249), Date = Color.FromArgb(104, 104, 104),
            Time = Color.FromArgb(28, 28, 28), Border = Color.FromArgb(214, 214, 214),
            AccentYellow = Color.FromArgb(251, 176, 59), AccentOrange = Color.FromArgb(241, 90, 36),
            AccentText = Color.FromArgb(196, 118, 8),
            Success = Color.FromArgb(38, 145, 66), Error = Color.FromArgb(204, 58, 38),
            Partial = Color.FromArgb(214, 138, 16), Holiday = Color.FromArgb(66, 104, 184),
            SecondaryFill = Color.FromArgb(238, 238, 237), SecondaryHover = Color.FromArgb(226, 226, 225),
            SecondaryDown = Color.FromArgb(214, 214, 213), SecondaryBorder = Color.FromArgb(206, 206, 205),
            ButtonText = Color.FromArgb(40, 40, 40),
            Muted = Color.FromArgb(118, 118, 118), Disabled = Color.FromArgb(196, 196, 196),
            CellText = Color.FromArgb(58, 58, 58), InputFill = Color.FromArgb(255, 255, 255),
            CellFill = Color.FromArgb(240, 240, 239), CellFillDim = Color.FromArgb(246, 246, 245),
            TileFill = Color.FromArgb(242, 242, 241),
            HeatPending = Color.FromArgb(222, 222, 221),
            SkeletonBase = Color.FromArgb(234, 234, 233), SkeletonShine = Color.FromArgb(247, 247, 246),
            PopoverFill = Color.FromArgb(255, 255, 255), PopoverBorder = Color.FromArgb(212, 212, 211),
            Shadow = Color.FromArgb(38, 0, 0, 0),
            AdFill = Color.FromArgb(243, 243, 242), AdFillWarm = Color.FromArgb(252, 243, 234),
            BubbleFill = Color.FromArgb(255, 255, 255), BubbleBorder = Color.FromArgb(214, 214, 213),
            LogoName = "logo_color.png",
        };

        /// <summary>
        /// The saved preference. It stays System until Load reads the setting.
        /// </summary>
        static ThemeMode mode = ThemeMode.System;
        /// <summary>
        /// Starts as Dark, so a Refresh that resolves to dark keeps this instance and raises no
        /// Changed.
        /// </summary>
        static Palette current = Palette.Dark;
        /// <summary>
        /// Null until Override is called. When set, Mode returns it instead of the saved mode.
        /// </summary>
        static ThemeMode? overrideMode;

        public static Palette Current { get { return current; } }

        /// <summary>
        /// The override wins over the saved mode, so SetMode during an override saves a value that
        /// Refresh does not use.
        /// </summary>
        public static ThemeMode Mode { get { return overrideMode ?? mode; } }

        public static void Load() {
            string v = AppSettings.Read(AppSettings.ThemeValue);
            // Anything other than "light" or "dark", including a missing setting, falls back to
            // System.
            mode = v == "light" ? ThemeMode.Light : v == "dark" ? ThemeMode.Dark : ThemeMode.System;
            Refresh();
        }

        public static void SetMode(ThemeMode value) {
            // Tracked against the saved mode, not the override, and only on a real change. Saving
            // and refreshing still happen for a repeated value.
            if (value != mode) Telemetry.Track("setting", "name", "theme",
                "value", value.ToString().ToLowerInvariant());
            mode = value;
            // System is written as null, which Load reads back as System.
            AppSettings.Write(AppSettings.ThemeValue, value == ThemeMode.Dark ? "dark" : value == ThemeMode.Light ? "light" : null);
            Refresh();
        }

        /// <summary>Screenshots only, never persisted: lets one picture of each view show both themes
        /// without switching the machine's setting.</summary>
        public static void Override(ThemeMode value) {
            overrideMode = value;
            Refresh();
        }

        public static void Refresh() {
            ThemeMode effective = Mode;
            // System asks the OS on every call, so calling Refresh again picks up an OS theme
            // switch.
            bool light = effective == ThemeMode.Light ||
                         (effective == ThemeMode.System && Theme.AppsUseLightTheme());
            var next = light ? Palette.Light : Palette.Dark;
            // Dark and Light are single instances, so reference equality is enough, and an
            // unchanged result skips the redraws Changed would trigger.
            if (ReferenceEquals(next, current)) return;
            current = next;
            if (Changed != null) Changed(null, EventArgs.Empty);
        }
    }
}
