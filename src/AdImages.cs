/*
 * Caches the ad artwork in a folder under the user's local application data and hands it out as
 * detached bitmaps. It also refreshes the files from the API in the background. Refresh runs at
 * most one pass at a time and tries each entry in Names with a conditional request. It calls back
 * only if at least one file was replaced, and the callback runs on a thread-pool thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace RallaVan
{
    /// <summary>
    /// Local cache for the login card's ad artwork, refreshed from the server
    /// and kept as the last good copy when a refresh fails.
    /// </summary>
    static class AdImages
    {
        /// <summary>
        /// Each entry serves as the local file name and as the last URL segment under
        /// recursos/anuncios/.
        /// </summary>
        public static readonly string[] Names =
        {
            "ad_spin.png", "ad_box.png", "ad_fob.png",
            "ad_watch_a.png", "ad_watch_b.png",
            "ad_tablet_a.png", "ad_tablet_b.png"
        };

        static bool refreshing;

        static string Dir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RallaVan", "anuncios");
            }
        }

        /// <summary>Bitmap copy so callers never hold the file open.</summary>
        public static Bitmap Load(string name)
        {
            string path = Path.Combine(Dir, name);
            if (!File.Exists(path)) return null;
            try
            {
                // Image.FromStream needs its stream open for as long as the image lives, so the
                // bytes are read into memory and a new Bitmap copies the pixels, which lets both
                // be disposed. A missing or undecodable file yields null.
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch (Exception) { return null; }
        }

        public static void Refresh(Action changed)
        {
            // A second call made while a pass is running returns at once, and its callback is
            // never invoked.
            if (refreshing) return;
            refreshing = true;
            Task.Run(() =>
            {
                bool any = false;
                foreach (string name in Names)
                    any |= Download(name);
                refreshing = false;
                if (any)
                    changed();                // repaint with the fresh artwork
            });
        }

        static bool Download(string name)
        {
            string local = Path.Combine(Dir, name);
            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(Api.Base + "recursos/anuncios/" + name);
                request.Timeout = request.ReadWriteTimeout = 20000;
                request.UserAgent = "RallaVan";
                if (File.Exists(local))
                    request.IfModifiedSince = File.GetLastWriteTimeUtc(local);

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    Directory.CreateDirectory(Dir);
                    // The body is written to a .tmp file first, so the cached copy is replaced
                    // only after the new one has been fully received.
                    string tmp = local + ".tmp";
                    using (var file = File.Create(tmp))
                        stream.CopyTo(file);
                    if (File.Exists(local)) File.Delete(local);
                    File.Move(tmp, local);
                    // Stamping the file with the server's Last-Modified means the next
                    // If-Modified-Since sends the server's own time rather than the local download
                    // time.
                    File.SetLastWriteTimeUtc(local, response.LastModified.ToUniversalTime());
                    return true;
                }
            }
            catch (WebException) { return false; }   // 304 or offline: keep cache
            catch (IOException) { return false; }
        }
    }
}
