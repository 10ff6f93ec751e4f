using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RallaVan
{
    // La sessió de l'empleat: el token i el perfil que dona login.php. Es desa a la
    // configuració (sense els punts d'avui, que es tornen a demanar) perquè sobrevisqui
    // a un reinici de l'aplicació.
    internal static class Session
    {
        private const string SessionValue = "Session";
        private const string LastUserValue = "LastUser";
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        private static Dictionary<string, object> profile;

        public static event EventHandler Changed;

        public static string User { get; private set; }
        public static string DisplayName { get; private set; }
        public static string Token { get; private set; }
        /// <summary>
        /// Depends on User, not on Token: PreviewAs gives a logged-in session with no token.
        /// </summary>
        public static bool IsLoggedIn { get { return User != null; } }
        public static string LastUser { get { return AppSettings.Read(LastUserValue); } }

        // Les inicials del nom (o del correu) per a l'avatar.
        public static string Initials
        {
            get
            {
                string initials = "";
                // At most two initials, taken from the first letters of the first two words:
                // "Preview User" gives "PU". A missing name gives "".
                foreach (string part in (DisplayName ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (initials.Length < 2) initials += char.ToUpper(part[0], L10n.Culture);
                return initials;
            }
        }

        // Un camp del perfil (empresa, centre, caixa, horari); null si no n'hi ha.
        public static string Field(string key) { return Api.Str(profile, key); }

        public static void Restore()
        {
            Dictionary<string, object> saved = null;
            // An empty or unreadable value leaves saved null, so nothing is restored.
            try { saved = json.DeserializeObject(AppSettings.Read(SessionValue) ?? "") as Dictionary<string, object>; }
            catch (Exception) { }  // desat malmès: sense sessió
            if (saved == null || Api.Str(saved, "token") == null) return;
            Start(saved);
            // Els punts d'avui (i un token caducat) es veuen en demanar el mes.
            try { Fichajes.Load(DateTime.Today.Year, DateTime.Today.Month); }
            catch (ApiException ex) { if (ex.Status == 401) Expired(Token); }
        }

        // Inicia la sessió; null si ha anat bé, si no el missatge per mostrar.
        public static async Task<string> LoginAsync(string user, string password)
        {
            user = user.Trim();
            Dictionary<string, object> res;
            try { res = await Api.PostAsync("login.php", null, "email", user, "password", password); }
            catch (Exception ex)
            {
                var api = ex as ApiException;
                Telemetry.Track("login", "ok", false, "status", api != null ? api.Status : 0);
                // A 401 gets the localized failed-login text. Anything else, including network
                // errors, gets Api.Message.
                return api != null && api.Status == 401 ? L10n.T("login.failed") : Api.Message(ex);
            }
            AppSettings.Write(LastUserValue, user);
            // Falls back to the trimmed name typed by the user, so User is set after a successful
            // login.
            if (Api.Str(res, "email") == null) res["email"] = user;
            var saved = new Dictionary<string, object>(res);
            // Today's punches stay out of the saved copy, but Start still receives them through
            // res.
            saved.Remove("avui");
            AppSettings.Write(SessionValue, json.Serialize(saved));
            Start(res);
            Telemetry.Track("login", "ok", true);
            return null;
        }

        public static void Logout(string reason)
        {
            if (!IsLoggedIn) return;
            Telemetry.Track("logout", "reason", reason);
            // Flushing before the session is cleared gives the logout event up to 2 s to be sent.
            Telemetry.FlushNow(2000);
            AppSettings.Write(SessionValue, null);
            User = DisplayName = Token = null;
            profile = null;
            Fichajes.Clear();
            RaiseChanged();
        }

        // El servidor ja no accepta el token: s'acaba la sessió que el tenia.
        public static void Expired(string token)
        {
            // Matching the token keeps a late 401 from an earlier session's request from logging
            // out a newer one.
            if (token != null && token == Token) Logout("expired");
        }

        // Mode captura: una persona d'exemple, sense token ni res desat.
        public static void PreviewAs(string user)
        {
            var sample = new Dictionary<string, object> { { "email", user } };
            Start(sample);
        }

        private static void Start(Dictionary<string, object> p)
        {
            profile = p;
            User = Api.Str(p, "email");
            Token = Api.Str(p, "token");
            DisplayName = Api.Str(p, "nom") ?? NameFrom(User);
            Fichajes.LoadFor(p);
            RaiseChanged();
        }

        // "preview.user@x" -> "Preview User"
        private static string NameFrom(string email)
        {
            // email must not be null. Without an '@' the whole string is used.
            string local = email.Split('@')[0].Replace('.', ' ').Replace('_', ' ');
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(local);
        }

        private static void RaiseChanged()
        {
            // The local copy avoids a handler unsubscribing between the null check and the call.
            var changed = Changed;
            if (changed != null) changed(null, EventArgs.Empty);
        }
    }
}
