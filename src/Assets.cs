using System;
using System.Drawing;
using System.IO;

namespace RallaVan
{
    // The program's art, shipped in the Assets folder beside the executable.
    //
    // Stand-ins in this build: the logos and tray icons are blank placeholders of their
    // real sizes, and the Logisoso face of the clock's digits is not shipped (no package
    // serves it), so the system's sans-serif family stands in for it.
    internal static class Assets
    {
        static string Dir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"); }
        }

        public static FontFamily Logisoso
        {
            get { return FontFamily.GenericSansSerif; }
        }

        /// <summary>A Bitmap copy, so the file is never held open.</summary>
        public static Image LoadImage(string name)
        {
            // Copying into a new Bitmap lets the image outlive the stream and leaves the file
            // unlocked.
            using (var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(Dir, name)))))
                return new Bitmap(img);
        }

        /// <summary>The icon's frame nearest to the given size.</summary>
        public static Icon LoadIcon(string name, int size)
        {
            // The multi-frame icon is disposed as soon as the frame nearest size has been picked
            // out of it.
            using (var all = new Icon(Path.Combine(Dir, name)))
                return new Icon(all, size, size);
        }

        public static Bitmap LoadIconBitmap(string name, int size)
        {
            using (var icon = LoadIcon(name, size))
            using (var bmp = icon.ToBitmap())
                return new Bitmap(bmp, size, size);
        }

        public static Icon IconFromBitmap(Bitmap bmp)
        {
            // Icon.FromHandle does not own this handle, so the clone is taken before the handle is
            // destroyed.
            IntPtr h = bmp.GetHicon();
            Icon copy;
            using (var icon = Icon.FromHandle(h))
                copy = (Icon)icon.Clone();
            NativeMethods.DestroyIcon(h); // the handle is ours; the copy holds its own
            return copy;
        }
    }
}
