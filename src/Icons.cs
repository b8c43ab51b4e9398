/*
 * Provides the window icon in two styles: the embedded Nush.ico, or a line drawing of a two-pane
 * window in a chosen color. Both RenderBitmap methods return a new bitmap that the caller owns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>標準色のアイコン（埋め込みの Nush.ico）</summary>
    static class NushIcon
    {
        static Icon Load(int size)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Nush.Nush.ico"))
                return s == null ? null : new Icon(s, size, size);
        }

        /// <summary>
        /// When the resource is missing, the form keeps its current icon.
        /// </summary>
        public static void Apply(Form f) { Icon ic = Load(32); if (ic != null) f.Icon = ic; }

        public static Bitmap RenderBitmap(int size)
        {
            using (Icon ic = Load(size))
            {
                var bmp = new Bitmap(size, size);
                // Without the resource, the bitmap stays blank rather than null.
                if (ic != null) using (Graphics g = Graphics.FromImage(bmp)) g.DrawIcon(ic, new Rectangle(0, 0, size, size));
                return bmp;
            }
        }
    }

    /// <summary>指定の色で線だけで描くアイコン（2 ペインの窓の形）</summary>
    static class MonoIcon
    {
        public static void Apply(Form f, Color c)
        {
            using (Bitmap b = RenderBitmap(c, 32)) f.Icon = Icon.FromHandle(b.GetHicon());
        }

        public static Bitmap RenderBitmap(Color c, int size)
        {
            var bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var pen = new Pen(c, System.Math.Max(1f, size / 12f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // At size 32 the margin is 4, the frame is 24 wide, the pen is about 2.7 pixels,
                // the title line sits at y 10 and the divider at x 16.
                float m = size / 8f, w = size - 2 * m;
                g.DrawRectangle(pen, m, m, w, w);
                g.DrawLine(pen, m, m + w / 4, m + w, m + w / 4);       // タイトルの線
                g.DrawLine(pen, size / 2f, m + w / 4, size / 2f, m + w); // 2 ペインの仕切り
            }
            return bmp;
        }
    }
}
