/*
 * Queues usage events as JSON lines in a per-user file and ships them in batches to a server
 * endpoint. Track serializes each event with its own uid and UTC timestamp, appends it under a
 * named mutex, and asks for a flush. RequestFlush coalesces requests so at most one FlushLoop runs
 * at a time, and SendQueue posts up to 200 of the oldest lines, then rewrites the file without
 * exactly those lines. A failed send sets a 30-second back-off that Track honours, while Start's
 * UI timer and network-availability events keep retrying. Context gathers OS, runtime, locale,
 * theme, display and hardware details, and each step is isolated so that one failure leaves the
 * rest intact.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RallaVan
{
  // Install-scoped telemetry. A local JSON-lines queue is the source of truth; delivery is
  // at-least-once and every event carries its own uid.
  internal static class Telemetry
  {
    /// <summary>
    /// Key under HKEY_CURRENT_USER that holds the install id.
    /// </summary>
    private const string AppKey = @"Software\RallaVan";
    private const string IdValue = "TelemetryId";
    private const int BatchSize = 200;
    /// <summary>
    /// Upper bound on queued lines; ReadQueue keeps only the newest, so 5300 queued lines lose the
    /// oldest 300.
    /// </summary>
    private const int MaxQueued = 5000;
    /// <summary>
    /// Used both as the retry timer interval and as the back-off after a failed send.
    /// </summary>
    private const int RetryMs = 30000;

    private static readonly string QueueFile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "RallaVan", "telemetry.jsonl");
    /// <summary>
    /// The Local\ name makes the mutex shared by every process in the same session, so appends and
    /// rewrites of the queue file never interleave.
    /// </summary>
    private static readonly Mutex fileMutex = new Mutex(false, @"Local\RallaVan.Telemetry");
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    /// <summary>
    /// Checked on entry to Track, Start, RequestFlush and FlushNow; a FlushLoop that is already
    /// running is not stopped by it.
    /// </summary>
    public static bool Disabled;

    private static System.Windows.Forms.Timer retryTimer;
    private static int flushing;      // 0 idle, 1 flushing
    private static int requested;     // marks that a flush is wanted (coalesced)
    /// <summary>
    /// MinValue means no back-off. While it lies in the future, Track skips RequestFlush, but timer
    /// ticks and network events still call it.
    /// </summary>
    private static DateTime retryAfterUtc = DateTime.MinValue;
    /// <summary>
    /// Last context JSON the server accepted; it is null in a new process, so that process's first
    /// batch always carries the context.
    /// </summary>
    private static string sentContext;

    public static string AppVersion
    {
      get
      {
        var v = typeof(Telemetry).Assembly.GetName().Version;
        return v.Major + "." + v.Minor + "." + v.Build;
      }
    }

    public static string InstallId
    {
      get
      {
        if (installId != null) return installId;
        try
        {
          // CreateSubKey opens or creates the key; a stored value that does not parse as a Guid is
          // replaced and written back.
          using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
          {
            installId = key.GetValue(IdValue) as string;
            Guid parsed;
            if (installId == null || !Guid.TryParse(installId, out parsed))
            {
              installId = Guid.NewGuid().ToString();
              key.SetValue(IdValue, installId);
            }
          }
        }
        catch (Exception) { installId = installId ?? Guid.NewGuid().ToString(); }
        return installId;
      }
    }
    private static string installId;

    // key/value pairs -> optional ones vanish instead of becoming null.
    public static void Track(string type, params object[] pairs)
    {
      if (Disabled) return;
      try
      {
        var data = new Dictionary<string, object>();
        // Reads pairs as alternating name/value; a trailing odd element is ignored and a repeated
        // name keeps the last value. A non-string name throws, and the outer catch then drops the
        // whole event.
        for (int i = 0; i + 1 < pairs.Length; i += 2)
          if (pairs[i + 1] != null) data[(string)pairs[i]] = pairs[i + 1];
        var ev = new Dictionary<string, object>
        {
          { "uid", Guid.NewGuid().ToString() },
          { "type", type },
          { "t", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) },
          { "data", data }
        };
        // Serialized before taking the mutex, so the lock is held only for the append itself.
        string line = json.Serialize(ev);
        WithFile(() =>
        {
          Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
          // If the mutex is not obtained within 3 seconds, WithFile skips the append and the event
          // is lost.
          File.AppendAllText(QueueFile, line + "\n", System.Text.Encoding.UTF8);
        });
        if (DateTime.UtcNow >= retryAfterUtc) RequestFlush();
      }
      catch (Exception) { }
    }

    public static void Start()
    {
      // A second call is a no-op because retryTimer is already set.
      if (Disabled || retryTimer != null) return;
      // A Windows Forms timer ticks on the thread that created it, so Start needs a thread running
      // a message loop.
      retryTimer = new System.Windows.Forms.Timer();
      retryTimer.Interval = RetryMs;
      retryTimer.Tick += (s, e) => { if (File.Exists(QueueFile)) RequestFlush(); };
      retryTimer.Start();
      System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (s, e) =>
      {
        if (e.IsAvailable) RequestFlush();
      };
      RequestFlush();
    }

    // Runs its own loop. Every call -- including ones that arrive while a flush is in progress --
    // sets `requested`, and the finally re-checks it, so nothing queued mid-flush can be stranded
    // waiting for the low-frequency timer.
    private static void RequestFlush()
    {
      if (Disabled) return;
      // Set before claiming flushing, so a loop that is already running sees the request on its
      // next check.
      Interlocked.Exchange(ref requested, 1);
      // Only the caller that moves flushing from 0 to 1 starts a loop; the rest rely on the
      // requested flag.
      if (Interlocked.CompareExchange(ref flushing, 1, 0) != 0) return;
      Task.Run(() => FlushLoop());
    }

    private static void FlushLoop()
    {
      try
      {
        // Each pass consumes the flag; the loop ends once no new request arrived during SendQueue.
        while (Interlocked.Exchange(ref requested, 0) == 1)
        {
          if (!SendQueue())
          {
            // On failure, the pending request was already consumed and the finally check finds
            // retryAfterUtc in the future, so the next attempt waits for the timer or a network
            // event.
            retryAfterUtc = DateTime.UtcNow.AddMilliseconds(RetryMs);
            return;
          }
        }
        retryAfterUtc = DateTime.MinValue;
      }
      finally
      {
        Interlocked.Exchange(ref flushing, 0);
        // Covers a request that lands between the last loop check and the release of flushing,
        // unless a back-off is active.
        if (Volatile.Read(ref requested) == 1 && DateTime.UtcNow >= retryAfterUtc) RequestFlush();
      }
    }

    // Bounded best-effort flush for exit / logout paths. Bounded = never blocks shutdown.
    public static void FlushNow(int timeoutMs)
    {
      if (Disabled) return;
      // RequestFlush claims flushing synchronously, so the poll sees 1 while a loop runs. Wait
      // gives up after timeoutMs, but the flush itself keeps running in the background.
      try { Task.Run(() => { RequestFlush(); do Thread.Sleep(50); while (Volatile.Read(ref flushing) == 1); }).Wait(timeoutMs); }
      catch (Exception) { }
    }

    // ---- transmit --------------------------------------------------------------------------
    private static bool SendQueue()
    {
      try
      {
        // No network counts as a failure and triggers the back-off.
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;
        // Drains the queue chunk by chunk; any failure stops and reports false.
        for (int safety = 0; safety < 25; safety++)
        {
          var lines = ReadQueue();
          if (lines.Count == 0) return true;
          // The oldest lines in file order, at most BatchSize of them.
          var chunk = lines.GetRange(0, Math.Min(BatchSize, lines.Count));

          var events = new List<object>();
          foreach (var line in chunk)
          {
            // Unparseable lines are left out of the payload but remain in chunk, so they are
            // removed from the file with the rest.
            try { var ev = json.DeserializeObject(line) as Dictionary<string, object>; if (ev != null) events.Add(ev); }
            catch (Exception) { /* malformed line: drop, never wedge the queue */ }
          }

          var context = Context();
          string ctxJson = json.Serialize(context);
          var batch = new Dictionary<string, object>
          {
            { "install_id", InstallId },
            { "version", AppVersion },
            { "events", events }
          };
          // The environment is sent only when it actually changed (version bump, theme, monitor, language, ...).
          if (ctxJson != sentContext) batch["context"] = context;

          // If this throws, neither sentContext nor the file changes, so the same chunk is resent
          // later (at-least-once).
          Api.PostJson("telemetria.php", json.Serialize(batch)); // throws on failure
          sentContext = ctxJson;

          // Remove only what was actually sent; events queued meanwhile stay.
          var sent = new HashSet<string>(chunk);
          // Re-reads under the mutex because events may have been appended since ReadQueue.
          // Removal matches exact line text, and each line is unique through its uid.
          WithFile(() =>
          {
            var remaining = new List<string>();
            foreach (var line in ReadLines()) if (!sent.Contains(line)) remaining.Add(line);
            WriteLines(remaining);
          });
        }
        // After 25 chunks (25 × 200 = 5000 = MaxQueued lines) it reports success even if later
        // appends remain; the next request continues the drain.
        return true;
      }
      catch (Exception) { return false; }
    }

    private static List<string> ReadQueue()
    {
      List<string> lines = null;
      WithFile(() =>
      {
        lines = ReadLines();
        if (lines.Count > MaxQueued) // bound disk/payload: keep the newest
        {
          lines = lines.GetRange(lines.Count - MaxQueued, MaxQueued);
          WriteLines(lines);
        }
      });
      // lines stays null when the mutex was not obtained, and SendQueue then treats the queue as
      // empty.
      return lines ?? new List<string>();
    }

    private static List<string> ReadLines()
    {
      var result = new List<string>();
      // Blank or whitespace-only lines are skipped.
      if (File.Exists(QueueFile))
        foreach (var l in File.ReadAllLines(QueueFile, System.Text.Encoding.UTF8))
          if (l.Trim().Length > 0) result.Add(l);
      return result;
    }

    private static void WriteLines(List<string> lines)
    {
      // Deleting the empty queue also stops timer ticks from requesting flushes, since they check
      // File.Exists.
      if (lines.Count == 0) File.Delete(QueueFile);
      else File.WriteAllText(QueueFile, string.Join("\n", lines) + "\n", System.Text.Encoding.UTF8);
    }

    private static void WithFile(Action action)
    {
      bool held = false;
      try
      {
        // An abandoned mutex is still granted to this thread, so it is treated as held and
        // released in the finally.
        try { held = fileMutex.WaitOne(3000); } catch (AbandonedMutexException) { held = true; }
        // Exceptions from action are swallowed; the mutex is still released in the finally.
        if (held) action();
      }
      catch (Exception) { }
      finally { if (held) fileMutex.ReleaseMutex(); }
    }

    // ---- slow-changing context --------------------------------------------------------------
    private static Dictionary<string, object> Context()
    {
      // A key appears only if its step succeeds; a failure midway keeps any keys already set.
      var c = new Dictionary<string, object>();
      Safe(() =>
      {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
          // A missing CurrentBuild leaves build at 0, which reports "Windows 10"; builds at or
          // above 22000 report "Windows 11".
          int build; int.TryParse(key.GetValue("CurrentBuild") as string, out build);
          c["os"] = build >= 22000 ? "Windows 11" : "Windows 10";
          c["os_version"] = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
          // For example, build 22631 with UBR 3007 gives "22631.3007".
          c["os_build"] = build + "." + Convert.ToString(key.GetValue("UBR") ?? 0);
          c["os_edition"] = key.GetValue("EditionID") as string;
        }
      });
      Safe(() =>
      {
        // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on a 64-bit OS, and it names the
        // native architecture.
        string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                      Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        c["os_arch"] = arch.ToUpperInvariant() == "ARM64" ? "arm64"
                     : Environment.Is64BitOperatingSystem ? "x64" : "x86";
      });
      Safe(() =>
      {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
          // A missing key value gives 0, which maps to "< 4.7.2".
          int release = Convert.ToInt32(key.GetValue("Release") ?? 0);
          c["dotnet"] = release >= 533320 ? "4.8.1" : release >= 528040 ? "4.8" : release >= 461808 ? "4.7.2" : "< 4.7.2";
        }
      });
      Safe(() =>
      {
        c["os_lang"] = System.Globalization.CultureInfo.InstalledUICulture.Name;
        c["region"] = System.Globalization.CultureInfo.CurrentCulture.Name;
        c["timezone"] = TimeZoneInfo.Local.Id;
      });
      Safe(() =>
      {
        c["app_lang"] = RallaVan.L10n.Code;                       // the SELECTED language (may differ from OS)
        c["app_theme"] = RallaVan.Palette.Mode.ToString().ToLowerInvariant();
        c["system_theme"] = RallaVan.Theme.AppsUseLightTheme() ? "light" : "dark";
        c["autostart"] = RallaVan.Autostart.IsEnabled();
      });
      // Stores null when no matching tray record exists, which serializes as a JSON null.
      Safe(() => { c["tray_promoted"] = TrayPromoted(); });
      Safe(() =>
      {
        var screens = new List<object>();
        // Each monitor gets its own entry; the primary one also fills the top-level resolution,
        // scale and taskbar keys.
        foreach (var s in Screen.AllScreens)
        {
          var scr = new Dictionary<string, object>
          { { "w", s.Bounds.Width }, { "h", s.Bounds.Height }, { "scale", ScalePercent(s) }, { "primary", s.Primary } };
          screens.Add(scr);
          if (s.Primary)
          {
            c["resolution"] = s.Bounds.Width + "x" + s.Bounds.Height;
            c["scale"] = scr["scale"];
            c["taskbar"] = TaskbarEdge(s);
          }
        }
        c["monitors"] = screens.Count;
        c["screens"] = screens;
      });
      // Hardware: desktop vs laptop, cores, RAM rounded to whole GB.
      Safe(() =>
      {
        // A laptop is any machine whose status lacks the NoSystemBattery flag.
        c["form"] = (SystemInformation.PowerStatus.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) != 0 ? "desktop" : "laptop";
        c["cpu_cores"] = Environment.ProcessorCount;
        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
        // For example, 17,029,177,344 bytes is about 15.86 GB, which rounds to 16.
        if (GlobalMemoryStatusEx(ref mem)) c["ram_gb"] = (int)Math.Round(mem.TotalPhys / (1024.0 * 1024.0 * 1024.0));
      });

      return c;
    }

    private static void Safe(Action a) { try { a(); } catch (Exception) { } }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    // Effective DPI of the monitor, as a scale percentage.
    private const int MDT_EFFECTIVE_DPI = 0; // MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point pt, uint flags);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    private static int ScalePercent(Screen s)
    {
      try
      {
        // Finds the monitor at the screen's centre point, and the flag falls back to the nearest
        // monitor.
        IntPtr mon = MonitorFromPoint(new Point(s.Bounds.Left + s.Bounds.Width / 2, s.Bounds.Top + s.Bounds.Height / 2), 2 /* MONITOR_DEFAULTTONEAREST */);
        uint dx, dy;
        // 96 DPI is 100%, so 144 DPI gives 150. A failed call, or a missing shcore.dll (caught),
        // falls back to 100.
        if (GetDpiForMonitor(mon, MDT_EFFECTIVE_DPI, out dx, out dy) == 0) return (int)Math.Round(dx * 100.0 / 96.0);
      }
      catch (Exception) { }
      return 100;
    }

    private static string TaskbarEdge(Screen s)
    {
      var bounds = s.Bounds; var work = s.WorkingArea;
      // The first edge where the working area is inset wins, checked top, left, right, then
      // bottom; "hidden" means the working area equals the bounds.
      if (work.Top > bounds.Top) return "top";
      if (work.Left > bounds.Left) return "left";
      if (work.Right < bounds.Right) return "right";
      if (work.Bottom < bounds.Bottom) return "bottom";
      return "hidden";
    }

    // Is our tray icon actually visible on the taskbar (vs hidden in overflow)? Windows persists
    // "IsPromoted" per executable here; read-only. null if the record doesn't exist yet.
    private static object TrayPromoted()
    {
      using (var root = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings"))
      {
        if (root == null) return null;
        // The leading backslash stops a longer file name that merely ends with the same text from
        // matching; the first matching subkey decides.
        string ours = "\\" + System.IO.Path.GetFileName(Application.ExecutablePath);
        foreach (var name in root.GetSubKeyNames())
        {
          using (var sub = root.OpenSubKey(name))
          {
            string path = sub == null ? null : sub.GetValue("ExecutablePath") as string;
            if (path != null && path.EndsWith(ours, StringComparison.OrdinalIgnoreCase))
              return Convert.ToInt32(sub.GetValue("IsPromoted") ?? 0) != 0;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Field order mirrors the native MEMORYSTATUSEX layout; Length must be set before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
      public uint Length, MemoryLoad;
      public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
  }
}
