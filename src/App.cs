/*
 * Shared enumerations for theme and day state, plus one constant key.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RallaVan
{
    /// <summary>
    /// System is listed first, so an unset ThemeMode defaults to it as value zero.
    /// </summary>
    internal enum ThemeMode { System, Light, Dark }

    internal enum DayKind
    {
        Future,
        Weekend,
        Holiday,
        Pending,
        Working,
        Complete,
        Partial,
        Missing,
        Incident,
    }

    internal static class SupportKey
    {
        public const string Value = "YOUR_SUPPORT_KEY";
    }
}
