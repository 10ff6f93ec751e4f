using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections;

namespace RallaVan
{
  // Client for the support service's JSON HTTP API. One place talks to it,
  // so a change of transport or base Url is a one-line edit.
  internal static class SupportApi
  {
    public const string DefaultBase = "https://203.0.113.10/";

    public const string BaseValue = "SupportApiBase";

    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    // Overridable by environment variable, then by setting. Empty: the
    // default.
    public static string Base
    {
      get
      {
        string v = Environment.GetEnvironmentVariable("RALLAVAN_SOPORTE_API");
        // The environment variable wins over the stored setting. An empty variable counts as
        // unset.
        if (string.IsNullOrEmpty(v)) v = AppSettings.Read(BaseValue);
        return string.IsNullOrEmpty(v) ? DefaultBase : v.TrimEnd('/') + "/";
      }
    }

    const int TimeoutMs = 12000;

    // One request, returns the decoded response. Throws ApiException (the
    // server's own wording when it gave one) on a non-2xx reply or when the
    // server is unreachable. 12 s both ways.
    public static object Send(string method, string path, string token, object body,
      params string[] headers)
    {
      var req = (HttpWebRequest) WebRequest.Create(Base + path);
      req.Method = method;
      // Timeout covers connecting and getting the stream. ReadWriteTimeout covers the reads and
      // writes on it.
      req.Timeout = req.ReadWriteTimeout = TimeoutMs;
      req.Accept = "application/json";
      req.UserAgent = "RallaVan-Desktop/" + typeof(SupportApi).Assembly.GetName().Version;
      // Ask caches not to serve a stored reply.
      req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
      if (token != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
      // Extra headers come as name/value pairs. A trailing name without a value is ignored.
      for (var i = 0; i + 1 < headers.Length; i += 2) req.Headers[headers[i]] = headers[i + 1];
      try
      {
        // A POST always sends a body, "{}" when none is given.
        if (body != null || method == "POST")
        {
          byte[] data = Encoding.UTF8.GetBytes(body == null ? "{}" : json.Serialize(body));
          req.ContentType = "application/json; charset=utf-8";
          // The length must be set before GetRequestStream opens the stream.
          req.ContentLength = data.Length;
          using (var rs = req.GetRequestStream())
            rs.Write(data, 0, data.Length);
        }
        using (var response = (HttpWebResponse) req.GetResponse())
          return Parse(Read(response));
      }
      catch (WebException e)
      {
        var response = e.Response as HttpWebResponse;
        // No response means the server was never reached or timed out, reported as status 0.
        if (response == null) throw new ApiException(0, L10n.T("net.error"));
        using (response) throw new ApiException((int) response.StatusCode,
          Api.Str(Parse(Read(response)) as Dictionary<string, object>, "error") ?? L10n.T("net.error"));
      }
    }

    static string Read(HttpWebResponse response)
    {
      using (var s = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        return s.ReadToEnd();
    }

    static object Parse(string body)
    {
      // An empty or non-JSON body gives null instead of throwing, so the error path falls back to
      // the generic message.
      try { return string.IsNullOrEmpty(body) ? null : json.DeserializeObject(body); }
      catch (Exception) { return null; }
    }

    // The objects of a JSON array; anything else yields an empty list.
    public static List<Dictionary<string, object>> Objects(object value)
    {
      var result = new List<Dictionary<string, object>>();
      var list = value as IEnumerable;
      // A string enumerates its characters and a dictionary its pairs, so both are rejected as
      // non-arrays.
      if (list == null || value is string || value is Dictionary<string, object>) return result;
      foreach (var item in list) { var o = item as Dictionary<string, object>; if (o != null) result.Add(o); }
      return result;
    }

    public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
    {
      object v;
      return o != null && o.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
    }

    // Parsed round-trip and shown in local time; now when it cannot be parsed.
    public static DateTime Date(Dictionary<string, object> o, string key)
    {
      DateTime d;
      // With RoundtripKind, a value carrying Z or an offset converts correctly. One without either
      // is Unspecified, and ToLocalTime treats it as UTC.
      return DateTime.TryParse(Api.Str(o, key), CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind, out d) ? d.ToLocalTime() : DateTime.Now;
    }

  }
}
