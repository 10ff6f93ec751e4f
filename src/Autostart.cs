using System.Windows.Forms;
using Microsoft.Win32;
namespace RallaVan
{
 // Per-USER autostart on login (HKCU, no admin needed). Launches with
 // --tray so it comes up quietly in the tray rather than popping a
 // window.
    internal static class Autostart
 {
  const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  const string ValueName = "RallaVan";
  static string Command
  {
    // Quoting keeps an install path with spaces as one argument, so --tray is not read as part of
    // it.
    get { return "\"" + Application.ExecutablePath + "\" --tray"; }
  }

  public static bool IsEnabled()
  {
   using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
    return k != null && k.GetValue(ValueName) != null;
  }

  public static void SetEnabled(bool enabled)
  {
   // Records the toggle as a feature-usage event, then writes the
   // HKCU Run key.
   Telemetry.Track("setting",
    "name", "autostart", "value", enabled);
   using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
   {
    // DeleteValue gets false so turning off a setting that is already off does not throw.
    if (enabled)
     k.SetValue(ValueName, Command);
    else
     k.DeleteValue(ValueName, false);
   }
  }
 }
}
