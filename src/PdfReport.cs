/*
 * Builds a small PDF in memory. Text, Line, Rect and Image append content-stream operators to the
 * current page's buffer, flipping y so callers measure from the top. NewPage starts a fresh
 * buffer; the constructor makes the first. ToBytes assembles the catalog, the page tree, two
 * Helvetica fonts, one shared image and a page/content pair per page. It records each object's
 * byte offset and ends with the cross-reference table and trailer. Only the first bitmap given to
 * Image is encoded; later calls place that same image again.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Interop = System.Runtime.InteropServices;

namespace RallaVan {
    /// <summary>Hand-rolled PDF for a simple report. Coordinates are PDF points with a top-left origin.</summary>
    sealed class PdfReport {
        /// <summary>
        /// A4 in points; every y conversion subtracts from PageHeight.
        /// </summary>
        public const float PageWidth = 595, PageHeight = 842;

        /// <summary>
        /// One buffer per page, in order; page always refers to the last one added.
        /// </summary>
        readonly System.Collections.Generic.List<StringBuilder> pages =
            new System.Collections.Generic.List<StringBuilder>();
        StringBuilder page;
        byte[] image;
        int imageWidth, imageHeight;

        public PdfReport() { NewPage(); }

        public void NewPage() { page = new StringBuilder(); pages.Add(page); }

        /// <summary>
        /// Gray runs from 0 (black) to 1 (white). y becomes the baseline height from the bottom, so
        /// y=100 gives 742. F1 and F2 are the regular and bold fonts declared in ToBytes.
        /// </summary>
        public void Text(float x, float y, string text, float size, bool bold = false, float gray = 0) {
            page.AppendFormat(CultureInfo.InvariantCulture,
                "{0:0.###} g BT /{1} {2:0.#} Tf {3:0.##} {4:0.##} Td ({5}) Tj ET\n",
                gray, bold ? "F2" : "F1", size, x, PageHeight - y, Escape(text));
        }

        /// <summary>
        /// G and w set the stroke gray and line width before the path is stroked.
        /// </summary>
        public void Line(float x1, float y1, float x2, float y2, float gray = 0.75f, float width = 0.5f) {
            page.AppendFormat(CultureInfo.InvariantCulture,
                "{0:0.###} G {1:0.##} w {2:0.##} {3:0.##} m {4:0.##} {5:0.##} l S\n",
                gray, width, x1, PageHeight - y1, x2, PageHeight - y2);
        }

        public void Rect(float x, float y, float w, float h, float r, float g, float b) {
            // PDF rectangles start at their bottom-left corner, hence the extra h: y=100, h=20
            // gives 722. Colour components run from 0 to 1.
            page.AppendFormat(CultureInfo.InvariantCulture,
                "{0:0.###} {1:0.###} {2:0.###} rg {3:0.##} {4:0.##} {5:0.##} {6:0.##} re f\n",
                r, g, b, x, PageHeight - y - h, w, h);
        }

        // Backslashes and parentheses are escaped inside PDF string literals.
        static string Escape(string s) {
            // Backslashes are doubled first, so the backslashes added before parentheses are not
            // doubled again.
            return s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        public void Image(Bitmap bmp, float x, float y, float w, float h) {
            // Pixels are read once; a later call ignores its bitmap and reuses the stored one.
            if (image == null) {
                imageWidth = bmp.Width;
                imageHeight = bmp.Height;
                var rgb = new byte[imageWidth * imageHeight * 3];
                int i = 0;
                // Flattened against white, so no SMask stream is needed for the transparency.
                for (int py = 0; py < imageHeight; py++) {
                    for (int px = 0; px < imageWidth; px++) {
                        var c = bmp.GetPixel(px, py);
                        // Each channel moves toward white by the missing alpha. For R=0, A=128:
                        // 255*128/255 = 128, and 255-128 = 127.
                        rgb[i++] = (byte)(255 - ((255 - c.R) * c.A / 255));
                        rgb[i++] = (byte)(255 - ((255 - c.G) * c.A / 255));
                        rgb[i++] = (byte)(255 - ((255 - c.B) * c.A / 255));
                    }
                }
                image = Zlib(rgb);
            }
            // cm stretches the unit-square image to w by h and moves its bottom-left corner to x,
            // PageHeight-y-h.
            page.AppendFormat(CultureInfo.InvariantCulture,
                "q {0:0.##} 0 0 {1:0.##} {2:0.##} {3:0.##} cm /Im1 Do Q\n",
                w, h, x, PageHeight - y - h);
        }

        // RFC 1950 framing around a raw deflate stream: header, body, Adler-32.
        static byte[] Zlib(byte[] data) {
            using (var ms = new MemoryStream()) {
                // Standard zlib header bytes: deflate with a 32K window and default compression.
                ms.WriteByte(0x78); ms.WriteByte(0x9c);
                // leaveOpen keeps ms alive, and disposing the deflate stream flushes its body
                // before the checksum is appended.
                using (var def = new DeflateStream(ms, CompressionMode.Compress, true))
                    def.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                // Adler-32 runs over the uncompressed bytes, modulo 65521, and is written
                // big-endian below.
                foreach (byte v in data) { a = (a + v) % 65521; b = (b + a) % 65521; }
                uint adler = (b << 16) | a;
                ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }

        public byte[] ToBytes() {
            // Object numbers: 1 catalog, 2 pages, 3-4 fonts, 5 image, then a page/content pair per page.
            Func<string, byte[]> winAnsi = Encoding.GetEncoding(1252).GetBytes;
            var content = new System.Collections.Generic.List<byte[]>();
            var kids = new StringBuilder();
            // Page objects are numbered 6, 8, 10, and so on, with each content stream right after;
            // two pages give "6 0 R 8 0 R".
            for (int i = 0; i < pages.Count; i++) kids.Append(6 + i * 2).Append(" 0 R ");
            content.Add(winAnsi("<< /Type /Catalog /Pages 2 0 R >>"));
            content.Add(winAnsi("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>"));
            content.Add(winAnsi("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            content.Add(winAnsi("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            // With no image, a 1x1 white pixel fills object 5, so every page's /Im1 reference
            // still resolves.
            byte[] imgData = image ?? Zlib(new byte[] { 255, 255, 255 });
            content.Add(Concat(
                winAnsi("<< /Type /XObject /Subtype /Image /Width " + (image == null ? 1 : imageWidth) +
                      " /Height " + (image == null ? 1 : imageHeight) +
                      " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " +
                      imgData.Length + " >>\nstream\n"),
                imgData, winAnsi("\nendstream")));
            for (int i = 0; i < pages.Count; i++) {
                // Length must count bytes, so it is taken after encoding.
                var s = winAnsi(pages[i].ToString());
                content.Add(winAnsi("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] " +
                    "/Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << /Im1 5 0 R >> >> /Contents " +
                    (7 + i * 2) + " 0 R >>"));
                content.Add(Concat(winAnsi("<< /Length " + s.Length + " >>\nstream\n"), s, winAnsi("endstream")));
            }
            using (var ms = new MemoryStream()) {
                var offsets = new System.Collections.Generic.List<long>();
                Action<byte[]> w = b => ms.Write(b, 0, b.Length);
                w(winAnsi("%PDF-1.4\n"));
                // A comment line of bytes above 127 marks the file as binary for readers.
                w(new byte[] { 37, 0xE2, 0xE3, 0xCF, 0xD3, 10 });
                for (int i = 0; i < content.Count; i++) {
                    // Offsets are taken before each write. Object i+1 sits at offsets[i], matching
                    // the numbering above.
                    offsets.Add(ms.Position);
                    w(Concat(winAnsi((i + 1) + " 0 obj\n"), content[i], winAnsi("\nendobj\n")));
                }
                long xref = ms.Position;
                var xrefText = new StringBuilder();
                // Entry 0 is the free-list head, so the count and /Size are one more than the
                // objects.
                xrefText.Append("xref\n0 ").Append(content.Count + 1).Append("\n0000000000 65535 f \n");
                // Each entry is exactly 20 bytes: a 10-digit offset, generation, n, and a space
                // plus newline.
                foreach (var o in offsets) xrefText.Append(o.ToString("0000000000")).Append(" 00000 n \n");
                xrefText.Append("trailer\n<< /Size ").Append(content.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
                    .Append(xref).Append("\n%%EOF\n");
                w(winAnsi(xrefText.ToString()));
                return ms.ToArray();
            }
        }

        static byte[] Concat(params byte[][] parts) {
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        public void Save(string path) { File.WriteAllBytes(path, ToBytes()); }

        // The Downloads known folder, which has no Environment.SpecialFolder of its own.
        static readonly Guid FolderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Returns an HRESULT and hands back a string buffer that the caller must free with
        /// CoTaskMem.
        /// </summary>
        [Interop.DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [Interop.MarshalAs(Interop.UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        public static string DownloadsFolder() {
            IntPtr p;
            int hr;
            try { hr = SHGetKnownFolderPath(FolderDownloads, 0, IntPtr.Zero, out p); }
            catch (Exception) { hr = -1; p = IntPtr.Zero; } // not supported: treat as default
            // Any failure falls back to a Downloads folder under the user profile.
            if (hr != 0)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // The buffer is freed in finally, after it has been copied into a managed string.
            try { return Interop.Marshal.PtrToStringUni(p); }
            finally { Interop.Marshal.FreeCoTaskMem(p); }
        }
    }
}
