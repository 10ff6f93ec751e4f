using System;
using System.Globalization;

namespace RallaVan {
    /// <summary>Localized date formatting on top of the app's current culture.</summary>
    static class Dates {
        /// <summary>
        /// Read on every use, so a change of L10n.Culture shows up in the next formatted date.
        /// </summary>
        static DateTimeFormatInfo Info { get { return L10n.Culture.DateTimeFormat; } }

        static string Cap(string s) {
            // An empty string comes back unchanged. Only the first character is uppercased, using
            // the app culture's casing rules.
            return s.Length == 0 ? s : char.ToUpper(s[0], L10n.Culture) + s.Substring(1);
        }

        static string Day(DateTime t) {
            // DayNames starts at Sunday, which matches DayOfWeek where Sunday is 0.
            return Info.DayNames[(int)t.DayOfWeek];
        }

        /// <summary>
        /// Takes month 1 to 12, while MonthNames is indexed from 0.
        /// </summary>
        public static string MonthName(int month) { return Info.MonthNames[month - 1]; }
        public static string MonthTitle(int month) { return Cap(MonthName(month)); }

        // Month names are lowercase everywhere. Catalan contracts "de" to "d'" only in front
        // of a vowel: "d'octubre", "de setembre", "d'octubre de 2025".
        static string CaOf(int month) {
            string n = MonthName(month);
            return "aeiouàèéíòóú".IndexOf(n[0]) >= 0 ? "d'" + n : "de " + n;
        }

        // Basque years take -ko, or -eko where the spoken number calls for it.
        static string EuYear(int year) {
            // 2025 gives 25, and 25 % 20 is 5, so "2025eko". 2000 is a whole thousand, so
            // "2000ko". 2100 gives 0 but is not a whole thousand, so "2100eko".
            int m = year % 100;
            bool eko = m == 0 ? year % 1000 != 0 : m % 20 == 1 || m % 20 == 5 || m % 20 == 10 || m % 20 == 15;
            return year + (eko ? "eko" : "ko");
        }
        /// <summary>
        /// 11 and 31 take no suffix. Every other day gets "a".
        /// </summary>
        static string EuDay(int day) { return day + (day == 11 || day == 31 ? "" : "a"); }

        public static string Full(DateTime t) {
            switch (L10n.Code) {
                case "ca": return Cap(Day(t)) + ", " + t.Day + " " + CaOf(t.Month) + " de " + t.Year;
                case "eu": return EuYear(t.Year) + " " + MonthName(t.Month) + "ren "
                                  + EuDay(t.Day) + ", " + Day(t);
                default: return Cap(Day(t)) + ", " + t.Day + " de " + MonthName(t.Month) + " de " + t.Year;
            }
        }

        /// <summary>The date without its year.</summary>
        public static string DayMonth(DateTime t) {
            switch (L10n.Code) {
                case "ca": return Cap(Day(t)) + ", " + t.Day + " " + CaOf(t.Month);
                case "eu": return Cap(MonthName(t.Month)) + "ren " + EuDay(t.Day) + ", " + Day(t);
                default: return Cap(Day(t)) + ", " + t.Day + " de " + MonthName(t.Month);
            }
        }

        /// <summary>A month with its year, capitalised where the language does that with months.</summary>
        public static string MonthYear(int month, int year) {
            switch (L10n.Code) {
                case "eu": return EuYear(year) + " " + MonthName(month);
                default: return MonthTitle(month) + " " + year;
            }
        }

        /// <summary>A month with its year, as the period a summary covers.</summary>
        public static string PeriodMonth(int month, int year) {
            switch (L10n.Code) {
                case "eu": return EuYear(year) + " " + MonthName(month);
                default: return MonthName(month) + " de " + year;
            }
        }

        /// <summary>"el año 2026", "l'any 2026": the period an hours or money summary covers.</summary>
        public static string PeriodYear(int year) {
            switch (L10n.Code) {
                case "ca": return "l'any " + year;
                case "eu": return year + ". urtea";
                default: return "el año " + year;
            }
        }

        // Monday-first order in every language.
        public static string[] WeekLetters() {
            // Spanish uses this fixed set of single letters in place of the culture's
            // abbreviations.
            if (L10n.Code == "es") return new[] { "L", "M", "X", "J", "V", "S", "D" };
            var a = new string[7];
            // Index i counts from Monday. (i + 1) % 7 turns it into DayOfWeek, so i = 6 maps to 0,
            // Sunday.
            for (int i = 0; i < 7; i++) a[i] = Info.AbbreviatedDayNames[(i + 1) % 7].TrimEnd('.');
            return a;
        }

        /// <summary>The abbreviated, capitalised day of a month cell, without a trailing period.</summary>
        public static string ShortDay(DateTime t) {
            // Spanish takes the first three letters of the full day name, which assumes every name
            // has at least three characters.
            return L10n.Code == "es" ? Cap(Day(t).Substring(0, 3))
                                     : Cap(Info.AbbreviatedDayNames[(int)t.DayOfWeek].TrimEnd('.'));
        }
    }
}
