/*
 * Wraps Windows calls for shell icons, window dragging and dark title bars. Each call catches
 * failures, so it does nothing where the calls are unavailable. CompareNatural is a pure name
 * comparison for sorting, and Edge lets borderless windows pass hit tests near their edges on to
 * the window beneath.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>Windows の呼び出し。Windows でない所（Mono）では何もしない</summary>
    static class Native
    {
        const int WM_NCLBUTTONDOWN = 0xA1;
        const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;
        const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// The layout must match the shell structure, with the fixed-length name buffers marshalled
        /// inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);


        /// <summary>名前の比較。数字の並びは値で、ほかは大文字小文字を無視（エクスプローラーと同じ順）</summary>
        public static int CompareNatural(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Whole digit runs are compared by value, so "file2" sorts before "file10".
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are dropped, and then a shorter run is smaller; "007" and "7"
                    // compare equal, and the loop continues after both runs.
                    string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                    if (x.Length != y.Length) return x.Length < y.Length ? -1 : 1;
                    int c = string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    // Other characters compare one at a time, ignoring case.
                    int c = string.Compare(a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one name is a prefix of the other, the shorter name sorts first.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>シェルの小さいアイコン。useAttrs なら名前だけで（isDir ならフォルダとして）。無ければ null</summary>
        public static Bitmap GetSmallIcon(string path, bool isDir, bool useAttrs)
        {
            try
            {
                var info = new SHFILEINFO();
                // With SHGFI_USEFILEATTRIBUTES the path need not exist; the icon follows its name
                // and attrs.
                uint flags = SHGFI_ICON | SHGFI_SMALLICON | (useAttrs ? SHGFI_USEFILEATTRIBUTES : 0);
                uint attrs = isDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
                if (SHGetFileInfo(path, attrs, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
                // ToBitmap copies the pixels, so the shell icon handle can be destroyed in
                // finally.
                try { using (var ic = Icon.FromHandle(info.hIcon)) return ic.ToBitmap(); }
                finally { DestroyIcon(info.hIcon); }
            }
            catch { return null; }
        }

        /// <summary>タイトルバーをつかんだのと同じに窓を動かす（hit: 2 = HTCAPTION）</summary>
        public static void StartDrag(IntPtr hwnd, int hit)
        {
            // Releasing mouse capture first lets the sent non-client press start the system move
            // loop.
            try { ReleaseCapture(); SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)hit, IntPtr.Zero); }
            catch { }
        }

        /// <summary>DWM の暗いタイトルバー</summary>
        public static void SetDarkTitleBar(IntPtr hwnd, bool dark)
        {
            int v = dark ? 1 : 0;
            // 20 は DWMWA_USE_IMMERSIVE_DARK_MODE。古い Windows 10 は 19
            try { if (DwmSetWindowAttribute(hwnd, 20, ref v, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref v, 4); }
            catch { }
        }
    }

    /// <summary>タイトルバー無しの窓で、端のつかみしろに来たヒットテストを親の窓へ通す</summary>
    static class Edge
    {
        const int WM_NCHITTEST = 0x84, HTTRANSPARENT = -1, Grip = 6;

        public static bool Transparent(Control c, ref Message m)
        {
            if (m.Msg != WM_NCHITTEST) return false;
            Form f = c.FindForm();
            if (f == null || f.FormBorderStyle != FormBorderStyle.None) return false;
            // LParam holds screen coordinates as signed 16-bit halves; the casts keep positions
            // negative on monitors to the left or above.
            var pt = new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF));
            Rectangle r = f.Bounds;
            if (!r.Contains(pt)) return false;
            // Points more than Grip pixels inside every edge are left to normal handling.
            if (pt.X >= r.Left + Grip && pt.X < r.Right - Grip && pt.Y >= r.Top + Grip && pt.Y < r.Bottom - Grip) return false;
            // HTTRANSPARENT lets the hit test fall through to the window beneath, so the form's
            // edge band handles it.
            m.Result = (IntPtr)HTTRANSPARENT;
            return true;
        }
    }
}
