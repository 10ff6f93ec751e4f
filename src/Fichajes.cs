using System;
using System.Collections.Generic;
using System.Globalization;

namespace RallaVan
{
    // Dades de fitxatges en memòria: una llista de punts per dia (entrada NULL
    // = sense comptar). És l'única font per al tauler, el mes i l'any, que
    // sempre es pinten de la caché i es refresquen en segon pla.
    internal static class Fichajes
    {
        // Generació per descartar respostes antigues si l'usuari canvia abans
        // d'acabar la càrrega (p.ex. Tancar sessió).
        private static int generation;

        // Un fitxatge en un mateix acte no ha de perdre's encara que el
        // refresc de fons que el duia a terme porti la resposta vella;
        // així es recorda si n'hi havien arribat de nous durant la càrrega.
        private static int todayVersion;
        public static event EventHandler Changed;

        private static Dictionary<DateTime, DayInfo> days = new Dictionary<DateTime, DayInfo>();

        // Hi ha un fitxatge / desfitxatge en curs.
        public static bool Busy { get; private set; }

        public static void LoadFor(Dictionary<string, object> profile)
        {
            // Bumping the generation makes every fetch still in flight discard its result.
            generation++;
            days = new Dictionary<DateTime, DayInfo>();
            if (profile != null)
            {
                // Els punts d'avui venen ja al perfil; els de la resta
                // s'obtenen en segon terme.
                Today().Punches = ParsePunches(DateTime.Today, Api.List(profile, "avui"));
            }
            RaiseChanged();
        }

        public static void Clear()
        {
            generation++;
            days = new Dictionary<DateTime, DayInfo>();
            RaiseChanged();
        }

        // Actualitza els punts d'avui a partir de la resposta de fitxar /
        // desfitxar (que també porta la llista del dia).
        public static void SetToday(Dictionary<string, object> response)
        {
            // Bumped before the update so any fetch already in flight keeps these punches when it
            // merges.
            todayVersion++;
            Today().Punches = ParsePunches(DateTime.Today, Api.List(response, "avui"));
            RaiseChanged();
        }

        public static bool IsWorking
        {
            get { return WorkingSince != null; }
        }

        // Si avui hi ha un fitxatge d'entrada sense desfitxar, la seva hora;
        // null si no.
        public static DateTime? WorkingSince
        {
            get
            {
                DayInfo d;
                if (!days.TryGetValue(DateTime.Today, out d) || d.Punches.Count == 0) return null;
                Punch last = d.Punches[d.Punches.Count - 1];
                // Only the last punch decides: it is open when it has no exit.
                return last.Out == null ? last.In : (DateTime?)null;
            }
        }

        // Registra un fitxatge d'aquell mateix moment i refresca avui segons
        // el servidor. Llança ApiException si falla.
        public static async System.Threading.Tasks.Task<DateTime> RegisterAsync(string source)
        {
            var token = Session.Token;
            int gen = generation;
            Busy = true;
            try
            {
                Dictionary<string, object> res;
                try { res = await Api.PostAsync("fitxar.php", token); }
                catch (ApiException ex) { Telemetry.Track("punch", "source", source, "ok", false, "status", ex.Status); if (ex.Status == 401) Session.Expired(token); throw; }
                DateTime punchedAt;
                if (!DateTime.TryParseExact(Api.Str(res, "data") + " " + Api.Str(res, "hora"),
                        "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out punchedAt))
                {
                    // If the server's date and time don't parse, the local clock is used for the
                    // returned time.
                    punchedAt = DateTime.Now;
                }
                // Skipped after a logout during the await; the punch time is still returned.
                if (gen == generation) SetToday(res);
                Telemetry.Track("punch", "action", Api.Str(res, "accio") == "S" ? "out" : "in", "source", source, "ok", true);
                return punchedAt;
            }
            finally { Busy = false; }
        }

        // Descarrega un mes sencer (fitxatges.php).
        public static async System.Threading.Tasks.Task<MonthData> FetchMonthAsync(int year, int month)
        {
            await FetchAsync(year, month);
            return GetMonth(year, month);
        }

        // Descarrega un any sencer (fitxatges.php).
        public static async System.Threading.Tasks.Task<YearData> FetchYearAsync(int year)
        {
            await FetchAsync(year, null);
            return GetYear(year);
        }

        public static void Load(int year, int? month)
        {
            // Passing the current todayVersion means today's punches are always taken from this
            // response.
            Merge(Api.Get("fitxatges.php", Session.Token, Query(year, month)), todayVersion);
        }

        private static async System.Threading.Tasks.Task FetchAsync(int year, int? month)
        {
            var token = Session.Token;
            // Both counters are read before the request so that a logout or a punch during the
            // await can be detected afterwards.
            int gen = generation, version = todayVersion;
            try
            {
                var res = await Api.GetAsync("fitxatges.php", token, Query(year, month));
                // A result that arrives after LoadFor or Clear has run is dropped, so one
                // session's days never land in another.
                if (gen == generation) Merge(res, version);
            }
            catch (ApiException ex) { if (ex.Status == 401) Session.Expired(token); throw; }
        }

        private static string[] Query(int year, int? month)
        {
            return new[]
            {
                "any", year.ToString(),
                "mes", month != null ? month.Value.ToString() : null,
                "lang", L10n.Code
            };
        }

        private static void Merge(Dictionary<string, object> response, int version)
        {
            foreach (var day in Api.List(response, "dies"))
            {
                DateTime date;
                if (!DateTime.TryParseExact(Api.Str(day, "data"), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    continue;
                DayInfo info = new DayInfo
                {
                    Holiday = Api.Str(day, "festiu"),
                    Expected = TimeSpan.FromMinutes(Api.Int(day, "previst")),
                    Punches = ParsePunches(date, Api.List(day, "fitxatges"))
                };
                // Els fitxatges d'avui no es perden si el seu propi refresc de
                // fons porta la resposta vella.
                DayInfo old;
                // If a punch was stored after this request started, the response predates it, so
                // today's existing punches are kept rather than replaced by the older list.
                if (date == DateTime.Today && version != todayVersion && days.TryGetValue(date, out old))
                    info.Punches = old.Punches;
                days[date] = info;
            }
        }

        private static List<Punch> ParsePunches(DateTime date, List<Dictionary<string, object>> list)
        {
            var ps = new List<Punch>();
            foreach (var item in list)
            {
                TimeSpan inTime;
                // An entry whose entry time doesn't parse is skipped; an exit that is missing or
                // doesn't parse leaves the punch open.
                if (!TimeSpan.TryParse(Api.Str(item, "e"), CultureInfo.InvariantCulture, out inTime)) continue;
                TimeSpan outTime;
                string outText = Api.Str(item, "s");
                ps.Add(new Punch
                {
                    In = date + inTime,
                    Out = outText != null && TimeSpan.TryParse(outText, CultureInfo.InvariantCulture, out outTime) ? (DateTime?)(date + outTime) : null
                });
            }
            return ps;
        }

        private static DayInfo Today()
        {
            DayInfo d;
            // Creates today's entry if it is absent, so callers can always assign Punches.
            if (!days.TryGetValue(DateTime.Today, out d)) days[DateTime.Today] = d = new DayInfo();
            return d;
        }

        public static YearData GetYear(int year)
        {
            YearData y = new YearData { Year = year };
            for (int m = 1; m <= 12; m++)
            {
                MonthData md = GetMonth(year, m);
                y.Months.Add(md);
                y.Stats.Add(md.Stats);
            }
            return y;
        }

        public static MonthData GetMonth(int year, int month)
        {
            MonthData m = new MonthData { Year = year, Month = month };
            int daysInMonth = DateTime.DaysInMonth(year, month);
            for (int d = 1; d <= daysInMonth; d++)
            {
                DayRecord r = BuildRecord(new DateTime(year, month, d));
                m.Days.Add(r);
                m.Stats.Add(r);
            }
            return m;
        }

        private sealed class DayInfo
        {
            public string Holiday;
            public TimeSpan Expected;
            public List<Punch> Punches = new List<Punch>();
        }

        private static DayRecord BuildRecord(DateTime date)
        {
            DateTime now = DateTime.Now;
            bool weekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
            DayInfo d;
            if (!days.TryGetValue(date, out d)) d = new DayInfo();
            DayRecord r = new DayRecord
            {
                Date = date,
                Holiday = HolidayName(date, d.Holiday),
                // Els dies pendents no s'inventen punts.
                Punches = date > now.Date ? new List<Punch>() : d.Punches,
                Expected = d.Expected
            };
            bool open = false;
            foreach (Punch p in r.Punches)
            {
                if (p.Out != null) r.Worked += p.Out.Value - p.In;
                else
                {
                    open = true;
                    // An open punch adds the time elapsed up to now only on today; on past days it
                    // adds nothing.
                    if (date == now.Date) r.Worked += now - p.In;
                }
            }
            if (date > now.Date) r.Kind = DayKind.Future;
            else if (r.Punches.Count > 0) r.Kind = open ? (date == now.Date ? DayKind.Working : DayKind.Incident) : (r.Worked >= r.Expected - TimeSpan.FromMinutes(15) ? DayKind.Complete : DayKind.Partial);
            else if (r.Holiday != null) r.Kind = DayKind.Holiday;
            else if (weekend || r.Expected == TimeSpan.Zero) r.Kind = DayKind.Weekend;
            else r.Kind = date == now.Date ? DayKind.Pending : DayKind.Missing;
            return r;
        }

        // Nom del festiu (null si no ho és): la traducció de l'app per al
        // codi del dia si n'hi ha; si no, el nom que dona el servidor.
        private static string HolidayName(DateTime d, string server)
        {
            if (server == null) return null;
            // The key uses month then day, two digits each: 25 December gives "holiday.1225".
            string key = "holiday." + d.Month.ToString("00") + d.Day.ToString("00");
            string t = L10n.T(key);
            // A result equal to the key means there is no translation, so the server's name is
            // used.
            return t != key ? t : server;
        }

        private static void RaiseChanged() { if (Changed != null) Changed(null, EventArgs.Empty); }
    }

    internal static class AppSettings
    {
        private const string AppKey = @"Software\RallaVan";

        public const string LanguageValue = "Language";
        public const string PdfFolderValue = "PdfFolder";
        public const string ThemeValue = "Theme";

        public const string ApiBaseValue = "ApiBase";

        public static string Read(string name)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppKey))
                    return key == null ? null : key.GetValue(name) as string;
            }
            catch (Exception) { return null; }  // sense permís de lectura al registre
        }

        public static void Write(string name, string value)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppKey))
                {
                    // A null value removes the setting; removing one that isn't there doesn't
                    // throw.
                    if (value == null) key.DeleteValue(name, false);
                    else key.SetValue(name, value);
                }
            }
            catch (Exception) { }  // no s'ha pogut desar
        }
    }
}
