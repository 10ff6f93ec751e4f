/*
 * Wraps HttpWebRequest calls to a JSON API. Get, Post and PostJson go through Send, which times
 * each call and records telemetry, and then through SendCore. SendCore builds the request, writes
 * any body and parses the reply into a dictionary. Every HTTP or parse failure there becomes an
 * ApiException carrying the status, or 0 when no response arrived, and the server's "error" text
 * or a localized generic message. GetBytes handles binary downloads on its own path. The async
 * variants run the sync ones on the thread pool, and Str, Int and List read typed fields from
 * parsed replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RallaVan
{
    /// <summary>
    /// Status holds the HTTP status code of the failed reply, or 0 when the request never got a
    /// response.
    /// </summary>
    sealed class ApiException : Exception
    {
        public readonly int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>Client of the JSON web API.</summary>
    static class Api
    {
        public const string DefaultBase = "https://service.example/api_test_windows/";
        const int TimeoutMs = 12000;

        static Api()
        {
            // The OR adds TLS 1.2 to the protocols already enabled process-wide without removing
            // any of them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// API base: the RALLAVAN_API environment variable wins, then the
        /// ApiBase setting, then the default.
        /// </summary>
        public static string Base
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("RALLAVAN_API");
                if (string.IsNullOrEmpty(v))
                    v = AppSettings.Read(AppSettings.ApiBaseValue);
                if (!string.IsNullOrEmpty(v))
                    return v.TrimEnd('/') + "/";
                return DefaultBase;
            }
        }

        // ---- public surface --------------------------------------------------
        public static Dictionary<string, object> Get(string path, string token, params string[] pairs)
        {
            string q = Encode(pairs);
            // For example, Get("x.php", t, "id", "5", "q", null) requests "x.php?id=5", and with
            // no pairs at all the "?" is omitted.
            return Send("GET", path + (q.Length > 0 ? "?" + q : ""), token, null);
        }

        public static Dictionary<string, object> Post(string path, string token, params string[] pairs)
        {
            return Send("POST", path, token, Encode(pairs));
        }

        /// <summary>JSON POST.</summary>
        public static Dictionary<string, object> PostJson(string path, string body)
        {
            // No token is passed, so JSON posts never carry an Authorization header.
            return Send("POST", path, null, body,
                        "application/json; charset=utf-8");
        }

        public static Task<Dictionary<string, object>> GetAsync(string path, string token, params string[] pairs)
        {
            // Awaiting the task rethrows the ApiException itself, while .Result or Wait wraps it
            // in an AggregateException, which Message unwraps.
            return Task.Run(() => Get(path, token, pairs));
        }

        public static Task<Dictionary<string, object>> PostAsync(string path, string token, params string[] pairs)
        {
            return Task.Run(() => Post(path, token, pairs));
        }

        /// <summary>Binary GET.</summary>
        public static byte[] GetBytes(string path, string token, params string[] pairs)
        {
            string q = Encode(pairs);
            // This path skips Send, so binary downloads are not tracked and send no Accept or
            // Cache-Control header. An error reply is still parsed as JSON for its "error"
            // message.
            var request = (HttpWebRequest)WebRequest.Create(Base + path + (q.Length > 0 ? "?" + q : ""));
            request.Timeout = request.ReadWriteTimeout = TimeoutMs;
            request.UserAgent = "RallaVan-Desktop/" + typeof(Api).Assembly.GetName().Version;
            if (token != null)
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException wex)
            {
                var response = wex.Response as HttpWebResponse;
                if (response == null)
                    throw new ApiException(0, L10n.T("net.error"));
                using (response)
                {
                    var o = Parse(ReadBody(response));
                    throw new ApiException((int)response.StatusCode, (o != null ? Str(o, "error") : null) ?? L10n.T("net.error"));
                }
            }
        }

        public static string Message(Exception ex)
        {
            var agg = ex as AggregateException;
            // Only one level of wrapping is removed, which covers the exceptions thrown by the
            // Task.Run variants.
            if (agg != null && agg.InnerException != null) ex = agg.InnerException;
            return ex is ApiException ? ex.Message : L10n.T("net.error");
        }

        // ---- transport -------------------------------------------------------
        static Dictionary<string, object> Send(string method, string path,
                                               string token, string form,
                                               string contentType = "application/x-www-form-urlencoded; charset=utf-8")
        {
            // status stays 0 if something other than an ApiException escapes SendCore.
            var sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                var o = SendCore(method, path, token, form, contentType);
                // Any successful reply is recorded as 200, whatever 2xx code the server actually
                // sent.
                status = 200;
                return o;
            }
            catch (ApiException aex)
            {
                status = aex.Status;
                throw;
            }
            finally
            {
                // The endpoint is logged without its query string, so "x.php?id=5" is recorded as
                // "x.php". Calls to telemetria.php are not tracked themselves.
                string ep = path.Split('?')[0];
                if (ep != "telemetria.php")
                    Telemetry.Track("api_call", "endpoint", ep, "status", status,
                                    "ms", (int)sw.ElapsedMilliseconds);
            }
        }

        static Dictionary<string, object> SendCore(string method, string path,
                                               string token, string form,
                                               string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(Base + path);
            request.Method = method;
            request.Timeout = request.ReadWriteTimeout = TimeoutMs;
            request.Accept = "application/json";
            request.UserAgent = "RallaVan-Desktop/" + typeof(Api).Assembly.GetName().Version;
            // Bypass intermediary HTTP caches.
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            if (token != null)
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;

            try
            {
                // Get passes null and sends no body. Post with no pairs passes an empty string, so
                // it still writes a zero-length form body.
                if (form != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(form);
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var o = Parse(ReadBody(response));
                    // A success reply whose body is empty, invalid JSON or a JSON array is turned
                    // into an ApiException with the real status code.
                    if (o == null)
                        throw new ApiException((int)response.StatusCode, L10n.T("net.error"));
                    return o;
                }
            }
            catch (WebException wex)
            {
                // A WebException without a response, such as a timeout or an unreachable host,
                // maps to status 0. A 4xx or 5xx reply keeps its code and, if present, its JSON
                // "error" text.
                var response = wex.Response as HttpWebResponse;
                if (response == null)
                    throw new ApiException(0, L10n.T("net.error"));
                using (response)
                {
                    var o = Parse(ReadBody(response));
                    string msg = o != null ? Str(o, "error") : null;
                    throw new ApiException((int)response.StatusCode, msg ?? L10n.T("net.error"));
                }
            }
        }

        static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        static Dictionary<string, object> Parse(string body)
        {
            try
            {
                // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and
                // arrays as object[], so the cast gives null for anything but an object. Malformed
                // text also yields null.
                return new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        static string Encode(string[] pairs)
        {
            var sb = new StringBuilder();
            // The condition i + 1 < pairs.Length drops an odd trailing key, and a null value skips
            // its pair. For example, {"a", "1", "b", null, "c"} encodes as "a=1", while an empty
            // value is kept as "a=".
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i + 1] == null) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(pairs[i])).Append('=')
                  .Append(Uri.EscapeDataString(pairs[i + 1]));
            }
            return sb.ToString();
        }

        // ---- typed field access ---------------------------------------------
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            // Invariant culture keeps numbers locale-independent, so 1.5 becomes "1.5" everywhere.
            // A missing key or a JSON null gives null.
            return (o != null && o.TryGetValue(key, out v) && v != null)
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public static int Int(Dictionary<string, object> o, string key)
        {
            int v;
            // "12" parses to 12, while "12.5", a missing key or an out-of-range value all give 0.
            return int.TryParse(Str(o, key), out v) ? v : 0;
        }

        public static List<Dictionary<string, object>> List(Dictionary<string, object> o, string key)
        {
            var list = new List<Dictionary<string, object>>();
            object v;
            // Strings are excluded even though they are enumerable, and items that are not JSON
            // objects are dropped. The result is never null, only possibly empty.
            if (o != null && o.TryGetValue(key, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object item in (System.Collections.IEnumerable)v)
                {
                    var d = item as Dictionary<string, object>;
                    if (d != null) list.Add(d);
                }
            return list;
        }
    }
}
