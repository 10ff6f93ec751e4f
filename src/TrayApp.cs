using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RallaVan
{
  // Tray icon with a minimal menu: open, punch in/out, profile, settings, help, session,
  // autostart, language, theme, exit.
  internal sealed class TrayApp : ApplicationContext
  {
    private static readonly Color WorkingColor = Color.FromArgb(76, 195, 100);
    private static readonly Color IdleColor = Color.FromArgb(150, 150, 150);

    private readonly NotifyIcon tray;
    private readonly ClockForm clock;
    private readonly MenuItem autostartItem;
    private readonly MenuItem punchItem;
    private readonly MenuItem sessionItem;
    private readonly MenuItem profileItem;
    private readonly SettingsMenu settingsMenu;
    private readonly System.Windows.Forms.Timer tooltipTimer;
    private readonly EventWaitHandle showEvent;
    private readonly RegisteredWaitHandle showWait;
    private readonly EventWaitHandle exitEvent;
    private readonly RegisteredWaitHandle exitWait;
    private Icon trayIcon;
    private string tooltip;

    /// <summary>
    /// Session.Restore runs before anything reads Session. The form's handle is forced so that
    /// BeginInvoke from pool threads always has a target.
    /// </summary>
    public TrayApp(bool showOnStart)
    {
      Session.Restore();

      clock = new ClockForm();
      clock.CreateControl();
      IntPtr ignored = clock.Handle; // must exist before it is Invoked

      // Every text here is set in Popup each time the menu opens, so a language change shows
      // without rebuilding the menu.
      var showItem = new MenuItem("x", (s, e) => clock.ShowClock());
      showItem.DefaultItem = true;
      punchItem = new MenuItem("x", OnPunch);
      sessionItem = new MenuItem("x", OnSessionItem);
      profileItem = new MenuItem("x", (s, e) => clock.ShowProfile());
      var settingsItem = new MenuItem("x", (s, e) => clock.ShowSettings());
      var helpItem = new MenuItem("x", (s, e) => clock.ShowHelp());
      autostartItem = new MenuItem("x", OnToggleAutostart);
      settingsMenu = new SettingsMenu(); // language / theme
      var exitItem = new MenuItem("x", (s, e) => ExitThread());

      tray = new NotifyIcon();
      tray.ContextMenu = new ContextMenu(new MenuItem[]
      {
        showItem, punchItem, new MenuItem("-"),
        profileItem, settingsItem, helpItem, sessionItem,
        autostartItem, settingsMenu.LanguageItem, settingsMenu.ThemeItem, new MenuItem("-"), exitItem
      });
      tray.ContextMenu.Popup += (s, e) =>
      {
        showItem.Text = L10n.T("tray.show");
        punchItem.Visible = Session.IsLoggedIn;
        punchItem.Text = L10n.T(Fichajes.IsWorking ? "punch.out" : "punch.in");
        profileItem.Visible = settingsItem.Visible = helpItem.Visible = Session.IsLoggedIn;
        profileItem.Text = L10n.T("tray.profile");
        settingsItem.Text = L10n.T("tray.settings");
        helpItem.Text = L10n.T("help");
        sessionItem.Text = Session.IsLoggedIn ? L10n.F("tray.logout", Session.DisplayName) : L10n.T("tray.login");
        autostartItem.Text = L10n.T("tray.autostart");
        autostartItem.Checked = Autostart.IsEnabled();
        exitItem.Text = L10n.T("tray.exit");
        settingsMenu.Update();
      };
      tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) clock.Toggle(); };
      UpdateTrayIcon();
      UpdateTooltip();
      tray.Visible = true;
      SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
      Fichajes.Changed += OnStateChanged;
      Session.Changed += OnStateChanged;
      L10n.Changed += OnStateChanged;
      Palette.Changed += OnPaletteChanged;
      tooltipTimer = new System.Windows.Forms.Timer();
      tooltipTimer.Interval = 1000;
      tooltipTimer.Tick += (s, e) => UpdateTooltip();
      tooltipTimer.Start();

      // A second launch signals us to show the clock instead of starting a duplicate tray.
      showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
      // With AutoReset and executeOnlyOnce false, each relaunch signal wakes this once and the
      // wait stays armed for the next. The callback runs on a pool thread, so it posts to the
      // form.
      showWait = ThreadPool.RegisterWaitForSingleObject(showEvent, (state, timedOut) =>
        clock.BeginInvoke((Action)(() => clock.ShowClock("relaunch"))), null, -1, false);

      // The installer (silent update or uninstall) signals this so the old binary releases its file locks.
      exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ExitEventName);
      // executeOnlyOnce is true because one exit signal is enough. The wait is still unregistered
      // in ExitThreadCore.
      exitWait = ThreadPool.RegisterWaitForSingleObject(exitEvent, (state, timedOut) =>
        clock.BeginInvoke((Action)ExitThread), null, -1, true);

      TrayPromoter.Schedule(); // fire-and-forget

      // This is posted rather than called, so the clock opens only once the message loop is
      // running.
      if (showOnStart) clock.BeginInvoke((Action)(() => clock.ShowClock("start")));
    }

    private void OnSessionItem(object sender, EventArgs e)
    {
      if (Session.IsLoggedIn) Session.Logout("user");
      else clock.ShowClock();
    }

    private async void OnPunch(object sender, EventArgs e)
    {
      // Busy drops a second click while a punch is in flight. The catch below keeps failures from
      // escaping this async void handler.
      if (!Session.IsLoggedIn || Fichajes.Busy) return;
      try
      {
        DateTime at = await Fichajes.RegisterAsync("tray");
        // IsWorking is read after the await, so it names the state this punch just produced.
        tray.ShowBalloonTip(4000, "RallaVan",
          L10n.F(Fichajes.IsWorking ? "punched.in" : "punched.out", at.ToString("HH:mm:ss")),
          ToolTipIcon.Info);
      }
      catch (Exception err)
      {
        tray.ShowBalloonTip(4000, "RallaVan", L10n.F("punch.error", Api.Message(err)), ToolTipIcon.Error);
      }
    }

    private void OnToggleAutostart(object sender, EventArgs e)
    {
      Autostart.SetEnabled(!Autostart.IsEnabled());
    }

    // Taskbar theme switches (dark <-> light). The tray icon is pre-baked per theme, so it must
    // be re-applied explicitly; arrives on a worker thread, Invoke onto the UI thread.
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
      // Only General changes are followed, so other preference changes don't reload the icon.
      if (e.Category != UserPreferenceCategory.General) return;
      clock.BeginInvoke((Action)(() => { Palette.Refresh(); UpdateTrayIcon(); }));
    }

    private static void OnPaletteChanged(object sender, EventArgs e)
    {
      // Menus follow the app's light/dark palette.
      NativeMethods.ApplyMenuTheme(Palette.Current.IsLight);
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
      UpdateTrayIcon();
      UpdateTooltip();
    }

    // The icon is pre-baked per taskbar theme (tray_dark/tray_light: contrast for the empty state);
    // when logged in, a green (working) or grey (idle) badge is overlaid on that base.
    private void UpdateTrayIcon()
    {
      int size = NativeMethods.SmallIconSize(); // the tray is small-icon-sized regardless of DPI
      string name = Theme.TaskbarIsLight() ? "tray_light.ico" : "tray_dark.ico";
      if (!Session.IsLoggedIn)
      {
        // Logged out: the themed icon as-is, no punch state to show.
        Icon themed = Assets.LoadIcon(name, size);
        tray.Icon = themed;
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed Icon.
        if (trayIcon != null) trayIcon.Dispose();
        trayIcon = themed;
        return;
      }

      // The bitmap only lives for this block. The Icon built from it is what stays in trayIcon
      // until the next update replaces it.
      using (Bitmap bmp = Assets.LoadIconBitmap(name, size))
      {
        DrawBadge(bmp, Fichajes.IsWorking ? WorkingColor : IdleColor);
        Icon icon = Assets.IconFromBitmap(bmp);
        tray.Icon = icon;
        if (trayIcon != null) trayIcon.Dispose();
        trayIcon = icon;
      }
    }

    private static void DrawBadge(Bitmap bmp, Color fill)
    {
      int size = bmp.Width;
      // At 16 px, d = 7.36 and gap = 1, so the badge spans 8.64 to 16. At 32 px, d = 14.72 and gap
      // = 2.
      float d = size * 0.46f;           // badge diameter
      float gap = Math.Max(1F, size / 16F); // transparent ring between the mark and the badge
      var rect = new RectangleF(size - d, size - d, d, d); // bottom-right
      using (var g = Graphics.FromImage(bmp))
      {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        // First clear a slightly larger circle, so a transparent ring separates the badge from the logo.
        var ringRect = rect;
        ringRect.Inflate(gap, gap);
        // SourceCopy writes the transparent pixels outright. Under SourceOver a transparent brush
        // would leave the logo untouched. The mode is restored for the badge.
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        using (var clear = new SolidBrush(Color.Transparent)) g.FillEllipse(clear, ringRect);
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

        using (var brush = new SolidBrush(fill)) g.FillEllipse(brush, rect);
      }
    }

    private static string StatusText()
    {
      if (!Session.IsLoggedIn) return L10n.T("tray.nosession");
      DateTime? since = Fichajes.WorkingSince;
      return since.HasValue ? L10n.F("tray.working", since.Value.ToString("HH:mm")) : L10n.T("tray.off");
    }

    // Hover tip: punch state plus clock and date, refreshed once a second and on every
    // state notification.
    private void UpdateTooltip()
    {
      DateTime now = DateTime.Now;
      string text = "RallaVan · " + StatusText() + "\n" + now.ToString("HH:mm") + " · " + Dates.Full(now);
      if (text == tooltip) return; // nothing changed: don't touch the tray at all
      tooltip = text;
      // NotifyIcon.Text is capped at 63 characters.
      tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    protected override void ExitThreadCore()
    {
      // Static events are unhooked first, so they no longer call into a tray and form disposed
      // below.
      SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
      Fichajes.Changed -= OnStateChanged;
      Session.Changed -= OnStateChanged;
      L10n.Changed -= OnStateChanged;
      Palette.Changed -= OnPaletteChanged;
      tooltipTimer.Stop();
      // Each wait is unregistered before its event handle is disposed.
      showWait.Unregister(null);
      showEvent.Dispose();
      exitWait.Unregister(null);
      exitEvent.Dispose();
      tray.Visible = false;
      tray.Dispose();
      clock.Dispose();
      base.ExitThreadCore();
    }
  }
}
