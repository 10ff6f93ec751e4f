using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RallaVan
{
 // Windows tucks new notification icons into the "^" overflow flyout.
 // To show ours, find its entry under NotifyIconSettings (matched by
 // our executable's file name) and set IsPromoted on it. Done once;
 // a flag under our own key records that it happened.
 //
 // The shell may not have created the entry yet when this runs, so it
 // retries on a timer until it finds the entry.
  internal static class TrayPromoter
  {
    const string SettingsKey = @"Control Panel\NotifyIconSettings";
    const string AppKey = @"Software\RallaVan";
    const string DoneValue = "TrayPromoted";
    const int MaxAttempts = 20;

    // Start it on a timer and keep re-checking until the shell has
    // created OUR entry or the attempts run out.
    public static void Schedule()
    {
      if (IsDone())
        return;
      int attempts = 0;
      // A Forms timer ticks on the UI thread, so this needs the message loop running.
      var t = new Timer();
      // 3 s times 20 attempts gives about one minute of retries.
      t.Interval = 3000;
      t.Tick += delegate(object s, EventArgs e)
      {
        attempts++;
        if (TryPromote() || attempts >= MaxAttempts)
        {
          t.Stop();
          t.Dispose();
        }
      };
      t.Start();
    }

    static bool IsDone()
    {
      using (var k = Registry.CurrentUser.OpenSubKey(AppKey))
        return k != null && k.GetValue(DoneValue) != null;
    }

    // True once the entry has been found and written, or retrying is
    // pointless.
    static bool TryPromote()
    {
      try
      {
        using (var root = Registry.CurrentUser.OpenSubKey(SettingsKey))
        {
          if (root == null)
            return true;
          // The leading backslash keeps "App.exe" from matching "C:\MyApp.exe".
          string self = "\\" + Path.GetFileName(Application.ExecutablePath);
          foreach (string name in root.GetSubKeyNames())
          {
            // Opened writable because IsPromoted is set on this entry.
            using (var entry = root.OpenSubKey(name, true))
            {
              string path = entry == null
               ? null : entry.GetValue("ExecutablePath") as string;
              // EndsWith rather than the full path: only our file name
              // is matched.
              if (path == null
               || !path.EndsWith(self,
                StringComparison.OrdinalIgnoreCase))
                continue;
              entry.SetValue("IsPromoted", 1,
               RegistryValueKind.DWord);
              // The flag is written only after a successful promotion, so a run that fails or
              // times out retries on the next launch.
              using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
                key.SetValue(DoneValue, 1, RegistryValueKind.DWord);
              return true;
            }
          }
        }
      }
      catch (Exception)
      {
        // One check must never break the app; treat a failure as final.
        return true;
      }
      // No matching entry yet, so the timer tries again.
      return false;
    }
  }
}
