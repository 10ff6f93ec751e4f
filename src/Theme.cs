using System;
using Microsoft.Win32;

namespace RallaVan
{
    /// <summary>The Windows personalisation values: the apps' and the taskbar's light or dark mode.</summary>
    static class Theme
    {
        /// <summary>
        /// Any nonzero value means light. A missing key or value gives the fallback, and so does a
        /// value that Convert cannot read, because it throws into the catch.
        /// </summary>
        const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        // Windows' own defaults when the value is missing: light apps, dark taskbar.
        public static bool AppsUseLightTheme() { return Read("AppsUseLightTheme", true); }

        public static bool TaskbarIsLight() { return Read("SystemUsesLightTheme", false); }

        static bool Read(string name, bool fallback)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    object v = key == null ? null : key.GetValue(name);
                    return v == null ? fallback : Convert.ToInt32(v) != 0;
                }
            }
            catch (Exception) { return fallback; }  // unreadable: the default
        }
    }
}
