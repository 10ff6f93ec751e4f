using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RallaVan
{
  /// <summary>
  /// Each wrapper catches its own exceptions, so a missing DLL or export on an older Windows leaves
  /// the default behaviour instead of crashing.
  /// </summary>
  internal static class NativeMethods
  {
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    static extern bool SetForegroundWindowNative(IntPtr hWnd);

    public static void SetForegroundWindow(IntPtr hWnd)
    {
      // A missing library or entry point only throws here, at the first call, which is why the
      // call sits inside the try.
      try { SetForegroundWindowNative(hWnd); }
      catch (Exception) {} // not supported: treat as default
    }

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    static extern bool DestroyIconNative(IntPtr hIcon);

    // Frees an icon handle made by GetHicon; an Icon made from it does not.
    public static void DestroyIcon(IntPtr hIcon)
    {
      try { DestroyIconNative(hIcon); }
      catch (Exception) {} // not supported: treat as default
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT
    {
      public int X;
      public int Y;
    }

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static void SetCueBanner(IntPtr hWnd, string text)
    {
      // A wParam of 1 keeps the cue text visible while the box has focus.
      try { SendMessage(hWnd, EM_SETCUEBANNER, (IntPtr)1, text); }
      catch (Exception) {} // not supported: treat as default
    }

    /// <summary>
    /// Nearest, so a point outside every screen still maps to a monitor.
    /// </summary>
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    static extern uint GetDpiForSystem();

    const int SM_CXSMICON = 49;

    [DllImport("user32.dll")]
    static extern int GetSystemMetricsForDpi(int index, uint dpi);

    // DPI of the monitor nearest to the given point; 96 when it cannot be
    // determined.
    public static uint DpiForPoint(Point p)
    {
      try
      {
        var pt = new POINT { X = p.X, Y = p.Y };
        uint dpiX, dpiY;
        // Type 0 asks for the effective DPI; only X is used. A return of 0 is S_OK, and any other
        // HRESULT falls through to 96.
        if (GetDpiForMonitor(MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST), 0, out dpiX, out dpiY) == 0)
          return dpiX;
      }
      catch (Exception) {} // not supported: treat as default
      // 96 DPI is the 100% scale baseline.
      return 96;
    }

    public static int SmallIconSize()
    {
      // Falls back to the system-wide size where the per-DPI call is not exported.
      try { return GetSystemMetricsForDpi(SM_CXSMICON, GetDpiForSystem()); }
      catch (Exception) { return SystemInformation.SmallIconSize.Width; }
    }

    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWA_BORDER_COLOR = 34;
    const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void ApplyRoundedCorners(IntPtr hwnd, Color border)
    {
      try
      {
        int round = DWMWCP_ROUND;
        // Size 4 is sizeof(int). The HRESULT is ignored, so an attribute the system lacks leaves
        // the window unchanged.
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        // COLORREF is 0x00BBGGRR, red in the low byte: pure red gives 0x000000FF and pure blue
        // gives 0x00FF0000.
        int col = border.R | (border.G << 8) | (border.B << 16);
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref col, 4);
      }
      catch (Exception) {} // not supported: treat as default
    }

    // uxtheme ordinal 135 sets the process-wide mode used to draw menus:
    // 2 = force dark, 3 = force light.
    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    static extern int SetPreferredAppMode(int mode);

    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    static extern void FlushMenuThemes();

    // Picks the light or dark theme for system-drawn menus and flushes the
    // cached menu themes so the change takes effect.
    public static void ApplyMenuTheme(bool light)
    {
      // Below Windows 10 1903 the export may not exist, so skip it.
      if (Environment.OSVersion.Version.Build < 18362)
        return;
      try
      {
        SetPreferredAppMode(light ? 3 /*ForceLight*/ : 2 /*ForceDark*/);
        FlushMenuThemes();
      }
      catch (Exception) {} // not supported: treat as default
    }
  }
}
