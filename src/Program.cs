using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RallaVan {
    static class Program {
        /// <summary>
        /// The "Local\" prefix scopes these names to the current session, so each user session can
        /// run its own instance.
        /// </summary>
        const string MutexName = "Local\\RallaVan.Desktop.SingleInstance";
        internal const string ShowEventName = "Local\\RallaVan.Desktop.Show";
        internal const string ExitEventName = "Local\\RallaVan.Desktop.Exit";

        [STAThread]
        static void Main(string[] args) {
            // The flag can appear anywhere among the arguments, in any case.
            bool tray = Array.Exists(args, a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            // Settings before anything renders, so the first window is in the chosen language
            // rather than the system's own and then re-skinned a moment later.
            L10n.Load();
            Palette.Load();
            string ev = Arg(args, "--event"); // "install" and "update" are only reported, then the launch ends
            if (ev == "install" || ev == "update") {
                Telemetry.Track(ev, "from", Arg(args, "--from"));
                // Sent before exiting, as nothing else runs in this launch.
                Telemetry.FlushNow(8000);
                return;
            }
            string shot = Arg(args, "--shot"); // screenshot mode: supports development
            if (shot != null) {
                // Screenshots send no telemetry.
                Telemetry.Disabled = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var shotLang = Arg(args, "--lang");
                var shotTheme = Arg(args, "--theme");
                if (shotLang != null) L10n.Override(shotLang);
                if (shotTheme != null) Palette.Override(
                    shotTheme == "light" ? ThemeMode.Light : shotTheme == "dark" ? ThemeMode.Dark : ThemeMode.System);
                using (ClockForm f = new ClockForm()) f.SaveScreenshot(shot, Arg(args, "--view") ?? "main");
                return;
            }

            bool createdNew;
            // Requests ownership at creation. createdNew is false when another process already
            // holds this name.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, MutexName, out createdNew)) {
                if (!createdNew) {
                    // A second launch asks the running instance to show itself, rather than sitting silently.
                    // A --tray launch at logon stays quiet: nobody asked to see a window.
                    System.Threading.EventWaitHandle show;
                    // If the running instance has not yet created its event, the open fails and
                    // this launch just ends.
                    if (!tray && System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out show)) {
                        show.Set();
                        show.Dispose();
                    }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Errors are reported before the usual exception handling.
                Application.ThreadException += OnThreadException;
                // The process is terminating here, so the report gets up to three seconds to go
                // out.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    TrackError(e.ExceptionObject as Exception, true);
                    Telemetry.FlushNow(3000);
                };
                // The tray and context menus draw in the OS theme, not the app's, so the chosen
                // look is applied to them here.
                NativeMethods.ApplyMenuTheme(Palette.Current.IsLight);
                TrayApp app = new TrayApp(!tray);
                DateTime started = DateTime.Now;
                Telemetry.Track("app_start", "mode", tray ? "autostart" : "manual",
                    "startup_ms", (int)(started - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds);
                // Started only now, so it does not weigh on the startup time just measured.
                Telemetry.Start();
                Application.Run(app);
                Telemetry.Track("app_exit", "minutes", (int)(DateTime.Now - started).TotalMinutes);
                Telemetry.FlushNow(3000);
                // Keeps the mutex referenced until Run returns, so it stays held for the whole
                // session.
                GC.KeepAlive(mutex);
            }
        }

        static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
            TrackError(e.Exception, false);
            // Only Abort ends the app. Any other choice returns to the message loop.
            using (var d = new ThreadExceptionDialog(e.Exception))
                if (d.ShowDialog() == DialogResult.Abort) Application.Exit();
        }

        // The user's profile path is masked in what is reported, and the stack is cut to six lines.
        static void TrackError(Exception ex, bool fatal) {
            if (ex == null) return;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Regex.Escape is needed because the path contains backslashes. Windows paths ignore
            // case, so the match does too.
            Func<string, string> anon = s => string.IsNullOrEmpty(profile) ? s
                : Regex.Replace(s ?? "", Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
            // A null stack becomes a single empty line. Math.Min below handles stacks shorter than
            // six lines.
            string[] lines = (ex.StackTrace ?? "").Split('\n');
            Telemetry.Track("error", "kind", ex.GetType().Name, "message", anon(ex.Message),
                "fatal", fatal, "stack", anon(string.Join("\n", lines, 0, Math.Min(6, lines.Length)).Trim()));
        }

        static string Arg(string[] args, string name) {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            // Only the first occurrence counts. If the name is absent or is the last argument, the
            // result is null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
