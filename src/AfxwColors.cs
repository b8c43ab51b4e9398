/*
 * Reads colors from AFXW.INI and AFXW.DEF and converts them to Color values. Read and ReadExt each
 * fetch one section through Section and parse its values with TryRef. Read maps fixed [COL] keys
 * to theme item names and reports problems into the caller's list. ReadExt pairs each EXT_nn key
 * with its COL_nn key and silently drops incomplete entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Nush
{
    /// <summary>あふw（AFXW.INI の [COL]・AFXW.DEF の [REG_COL]）の色を読む</summary>
    static class AfxwColors
    {
        // AFXW.INI [COL] のキー → Theme.Items の名前（Theme.Items の順）
        static readonly string[][] Map = {
            new[] {"BGFL","Bg"}, new[] {"NORMAL","Text"}, new[] {"DIR","TextDir"}, new[] {"PT","HeaderAct"},
            new[] {"BAR","CursorAct"}, new[] {"SELECT","MarkBar"}, new[] {"WAKU","Border"}, new[] {"BGMB","BgLog"},
            new[] {"MB","Info"}, new[] {"BGVW","ViewerBg"}, new[] {"VW","ViewerText"}, new[] {"LNVW","ViewerLineNo"}
        };

        /// <summary>dir\AFXW.INI の色（Theme の項目名 → 色）。見つからない・読めないものは warnings へ</summary>
        public static Dictionary<string, Color> Read(string dir, List<string> warnings)
        {
            var res = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            var col = Section(dir, "AFXW.INI", "COL", warnings);
            // The missing file or section has already left its reason in warnings, so no summary
            // warning follows.
            if (col == null) return res;
            foreach (var m in Map)
            {
                string s; Color c;
                if (!col.TryGetValue(m[0], out s)) continue;
                if (TryRef(s, out c)) res[m[1]] = c;
                else warnings.Add(m[0] + " の値を読めません: " + s.Trim());
            }
            if (res.Count == 0) warnings.Add("AFXW.INI の [COL] に取り込める色がありません");
            return res;
        }

        /// <summary>dir\AFXW.DEF [REG_COL] の拡張子の色（EXT_nn の拡張子をスペース区切りにしたもの, COL_nn の色）</summary>
        public static List<KeyValuePair<string, Color>> ReadExt(string dir)
        {
            var res = new List<KeyValuePair<string, Color>>();
            var sec = Section(dir, "AFXW.DEF", "REG_COL", null);
            if (sec == null) return res;
            foreach (var kv in sec)
            {
                string s; Color c;
                if (!kv.Key.StartsWith("EXT_", StringComparison.OrdinalIgnoreCase)
                    || !sec.TryGetValue("COL_" + kv.Key.Substring(4), out s) || !TryRef(s, out c)) continue;
                var exts = new List<string>();
                // Dots and asterisks also split, so "*.TXT *.log" becomes "txt log" after
                // lowercasing and removing duplicates.
                foreach (var e in kv.Value.Split(new[] { ' ', '\t', ',', '.', '*', '\u3000' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!exts.Contains(e.ToLowerInvariant())) exts.Add(e.ToLowerInvariant());
                if (exts.Count > 0) res.Add(new KeyValuePair<string, Color>(string.Join(" ", exts), c));
            }
            return res;
        }

        // ファイルの 1 セクション。ファイルもセクションもなければ null（warnings があればそこへ理由）
        static Dictionary<string, string> Section(string dir, string file, string name, List<string> warnings)
        {
            string path = Path.Combine(dir ?? "", file);
            Dictionary<string, string> d = null;
            string why = null;
            try
            {
                if (!File.Exists(path)) why = file + " がありません: " + path;
                else if (!Ini.Load(path).Data.TryGetValue(name, out d)) why = file + " に [" + name + "] がありません";
            }
            catch (Exception ex) { why = file + " を読めません: " + ex.Message; }
            // ReadExt passes null here, so its failures stay silent.
            if (why != null && warnings != null) warnings.Add(why);
            return d;
        }

        // 10 進の COLORREF（0x00BBGGRR）
        static bool TryRef(string s, out Color c)
        {
            int v;
            // The range check keeps v >> 16 within 0 to 255, so FromArgb never throws; 255 yields
            // pure red and 65280 pure green.
            bool ok = int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0 && v <= 0xFFFFFF;
            c = ok ? Color.FromArgb(v & 0xFF, (v >> 8) & 0xFF, v >> 16) : Color.Empty;
            return ok;
        }
    }
}
