/*
 * Holds the version string and helpers for the application icon and for images embedded as
 * manifest resources under the "Nush." prefix.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Nush
{
    static class Res
    {
        public const string Version = "0.19.3";

        public static readonly Color DefaultIconColor = Color.FromArgb(20, 160, 160);

        /// <summary>
        /// Alpha is masked off. Besides DefaultIconColor, the old default blue 3B78C8 counts too.
        /// </summary>
        public static bool IsStandardIcon(Color c) { long argb = c.ToArgb() & 0xFFFFFF; return argb == (DefaultIconColor.ToArgb() & 0xFFFFFF) || argb == 0x3B78C8; }
        /// <summary>
        /// Standard colors use NushIcon's rendering; any other color is passed to MonoIcon.
        /// </summary>
        public static Bitmap IconBitmap(Color c, int size) { return IsStandardIcon(c) ? NushIcon.RenderBitmap(size) : MonoIcon.RenderBitmap(c, size); }

        static Stream Open(string name)
        {
            try { return Assembly.GetExecutingAssembly().GetManifestResourceStream("Nush." + name); }
            catch { return null; }
        }

        public static Image Image(string name)
        {
            using (Stream s = Open(name))
            {
                if (s == null) return null;
                // The decoded image is copied into a new Bitmap because a GDI+ image loaded from a
                // stream needs that stream kept open. Undecodable data returns null.
                try { using (Image img = System.Drawing.Image.FromStream(s)) { return new Bitmap(img); } }
                catch { return null; }
            }
        }
    }
}
