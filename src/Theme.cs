/*
 * Holds the program's colours as public static fields, filled by Apply from an INI. Apply picks
 * Dark or Light from [Colors] Theme, then sets every public static Color field from its [Colors]
 * key, falling back to that theme's preset when the key is missing or unparsable. It then rebuilds
 * the per-extension map from [ExtColors] and then [ExtColors.<theme>], so theme-specific entries
 * win. In Light mode those colours are darkened against Bg, so the field loop must run before
 * LoadExt. NameColor reads this map and falls back to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Reflection;

namespace Nush
{
    /// <summary>色の一元管理。INIは差分上書きのみ対応（[Colors]キー）。</summary>
    internal static class Theme
    {
        // ---- テーマ切り替え：[Colors] Theme=Dark|Light ＋ 色フィールド ----
        public static string Name = "Dark";
        /// <summary>
        /// Apply normalizes Name to exactly "Light" or "Dark", so this ordinal comparison holds
        /// after Apply has run.
        /// </summary>
        public static bool IsLight { get { return Name == "Light"; } }

        // ---- テーマ別の標準配色 ----
        private static readonly Dictionary<string, Dictionary<string, string>> Presets = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Dark", Make(
                "Bg=1C1C1C", "BgLog=191919", "Border=383838", "Divider=2A2A2A",
                "Text=D4D4D4", "TextDir=ECECEC", "Dim=808080", "Faint=5A5A5A",
                "Header=9A9A9A", "HeaderAct=E0E0E0",
                "CursorAct=23506D", "CursorIna=303030", "CursorText=FFFFFF", "CursorDim=C8D6E5",
                "MarkBg=3D3522", "MarkBar=F0B84A", "MarkRing=E0B341",
                "Accent=2BB5AE", "PopupBg=252526",
                "Ok=5CB86E", "Err=F14C4C", "Busy=E0B341", "Info=808080",
                "Scroll=444444", "FolderIcon=D9B24C",
                "ViewerBg=1C1C1C", "ViewerText=D4D4D4", "ViewerLineNo=5A5A5A") },
            { "Light", Make(
                // 紙・インク調。アクセントはティール。
                "Bg=F7F6F2", "BgLog=EFEDE7", "Border=D6D3CB", "Divider=E5E2DA",
                "Text=2E2C29", "TextDir=1E1D1B", "Dim=78746D", "Faint=A29D94",
                "Header=6B6761", "HeaderAct=1E1D1B",
                "CursorAct=D2E4EC", "CursorIna=E8E5DE", "CursorText=1E1D1B", "CursorDim=4A5868",
                "MarkBg=F5EACB", "MarkBar=C98F14", "MarkRing=B8820F",
                "Accent=0D8080", "PopupBg=FBFAF7",
                "Ok=2E8F4A", "Err=C8402F", "Busy=B8820F", "Info=78746D",
                "Scroll=CCC8BF", "FolderIcon=D1A83F",
                "ViewerBg=F7F6F2", "ViewerText=2E2C29", "ViewerLineNo=A29D94") },
        };

        private static Dictionary<string, string> Make(params string[] kv)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each entry is split at its first '='; an entry without '=' would make Substring(0,
            // -1) throw, and a repeated key keeps the later value.
            foreach (var s in kv) { int i = s.IndexOf('='); d[s.Substring(0, i)] = s.Substring(i + 1); }
            return d;
        }

        // ---- 基本色（Apply で設定される）----
        public static Color Bg;          // 背景
        /// <summary>
        /// Like Bg, this field and every other public static Color field is set by Apply through
        /// reflection, keyed by its exact field name in [Colors] and in the presets, so renaming a
        /// field changes its INI key.
        /// </summary>
        public static Color BgLog;       // ログ欄の背景
        public static Color Border;      // 枠線
        public static Color Divider;     // 区切り線
        public static Color Text;        // ファイル名の文字
        public static Color TextDir;     // フォルダ名の文字
        public static Color Dim;         // サイズ・日付
        public static Color Faint;       // ごく薄い文字（件数・処理時間など）
        public static Color Header;      // パスの文字（非操作側）
        public static Color HeaderAct;   // パスの文字（操作側）
        public static Color CursorAct;   // 操作カーソル
        public static Color CursorIna;   // 非操作カーソル
        public static Color CursorText;  // カーソル上の文字（ファイル名）
        public static Color CursorDim;   // カーソル上のサイズ・日付
        public static Color MarkBg;      // マーク行の背景
        public static Color MarkBar;     // マークの左バー・文字
        public static Color MarkRing;    // マーク＋カーソル行の枠
        public static Color Accent;      // 操作側パスの下線
        public static Color PopupBg;     // コンテキストメニュー背景
        public static Color Ok;          // ログ：成功
        public static Color Err;         // ログ：失敗
        public static Color Busy;        // ログ：処理中
        public static Color Info;        // ログ：情報
        public static Color Scroll;      // スクロールバー
        public static Color FolderIcon;  // フォルダアイコン
        public static Color ViewerBg;      // 内蔵ビュア：背景
        public static Color ViewerText;    // 内蔵ビュア：文字
        public static Color ViewerLineNo;  // 内蔵ビュア：行番号

        // 拡張子ごとの文字色（[ExtColors] セクション。{ "cs", Color } など小文字・先頭ドットなし）
        private static readonly Dictionary<string, Color> ext =
            new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

        // フォルダの文字色（[ExtColors]/[ExtColors.Light] の folder=／dir= で指定。
        // 未指定ならフォルダ名の色＝TextDir）
        private static Color? dirColor;

        /// <summary>指定テーマの配色（見つからなければ灰色）。</summary>
        public static Color Preset(string theme, string item)
        {
            Dictionary<string, string> d;
            string s;
            Color c;
            // Falls back to gray if the theme is unknown, the item is absent, or the stored text
            // is not six hex digits; the preset tables ignore case, so "dark" also matches.
            if (!Presets.TryGetValue(theme, out d) || !d.TryGetValue(item, out s) || !TryParse(s, out c)) return Color.Gray;
            return c;
        }

        /// <summary>
        /// Writes six uppercase hex digits with no '#' and drops alpha, e.g. (28, 28, 28) gives
        /// "1C1C1C", which TryParse reads back.
        /// </summary>
        public static string Hex(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>"#RRGGBB" / "RRGGBB" を Color に。失敗時は false。</summary>
        public static bool TryParse(string s, out Color c)
        {
            c = Color.Empty;
            if (s == null) return false;
            // Leading '#' characters are removed after trimming, so "#1C1C1C" and " 1C1C1C " parse
            // alike.
            s = s.Trim().TrimStart('#');
            int v;
            // Only exactly six hex digits pass; three-digit shorthand or an eight-digit ARGB value
            // is rejected.
            if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
            {
                // For example, "23506D" gives v=0x23506D, so R=0x23 (35), G=0x50 (80) and B=0x6D
                // (109); alpha is always forced to 255.
                c = Color.FromArgb(255, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
                return true;
            }
            return false;
        }

        /// <summary>[Colors] Theme= でテーマを選び、色フィールドを反映（INIは差分上書き）。</summary>
        public static void Apply(Ini ini)
        {
            string t = ini.Get("Colors", "Theme", "Dark") ?? "Dark";
            // Any value other than Light, trimmed and in any case, becomes Dark, so the Presets
            // lookup on the next line always finds its entry.
            Name = string.Equals(t.Trim(), "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
            var preset = Presets[Name];
            foreach (FieldInfo f in typeof(Theme).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                // Only Color fields are set; Name and Items are also public static fields but are
                // skipped here.
                if (f.FieldType != typeof(Color)) continue;
                Color col;
                string s = ini.Get("Colors", f.Name, null);
                // If neither the INI nor the preset parses, col keeps Color.Empty from TryParse.
                if (!TryParse(s, out col)) TryParse(preset.ContainsKey(f.Name) ? preset[f.Name] : null, out col);
                f.SetValue(null, col);
            }

            // 拡張子別の色（基本→テーマ別の順。後から読んだ側が優先）。Light モードでは
            // 背景に対するコントラストが不足しないよう、必要なら少しずつ暗くする。
            ext.Clear();
            // Both are reset so a repeated Apply, for example after a theme change, keeps no
            // entries from earlier sections.
            dirColor = null;
            LoadExt(ini, "ExtColors");
            // Loaded second, so its entries overwrite same-named ones from the base section.
            LoadExt(ini, "ExtColors." + Name);
        }

        private static void LoadExt(Ini ini, string section)
        {
            Dictionary<string, string> sec;
            if (!ini.Data.TryGetValue(section, out sec)) return;
            foreach (KeyValuePair<string, string> kv in sec)
            {
                Color c;
                // Values that are not valid hex colours are skipped silently.
                if (!TryParse(kv.Value, out c)) continue;
                // Darkening happens once, at load time, against the Bg value the field loop in
                // Apply has just set.
                if (IsLight) c = Readable(c);
                // A single key may name several extensions separated by spaces, commas or tabs,
                // e.g. "cs, .js txt", and each gets the same colour.
                foreach (string k in kv.Key.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Leading dots are removed and the key is lowercased, so ".CS" and "cs" end up
                    // as the same entry.
                    string key = k.TrimStart('.').ToLowerInvariant();
                    // These two names set the folder colour instead, so an extension literally
                    // named folder or dir cannot be coloured.
                    if (key == "folder" || key == "dir") { dirColor = c; continue; } // フォルダの色
                    ext[key] = c; // 後から読んだ側が上書き（基本→テーマ別）
                }
            }
        }

        /// <summary>現在の背景上でコントラスト比 約3.6:1 以上になるまで、Light テーマの
        /// 足りない色をわずかに暗くする（既に十分なら色は変えない）。</summary>
        private static Color Readable(Color c)
        {
            Func<Color, double> lum = x =>
            {
                // The sRGB-to-linear conversion used for relative luminance, applied to each
                // channel scaled to 0..1.
                Func<double, double> f = v => { v /= 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); };
                return 0.2126 * f(x.R) + 0.7152 * f(x.G) + 0.0722 * f(x.B);
            };
            double b = lum(Bg);
            for (int i = 0; i < 12; i++)
            {
                // This ratio assumes Bg is lighter than c, which fits the Light theme this is
                // called for.
                double l = (b + 0.05) / (lum(c) + 0.05);
                // With the Light preset background F7F6F2 (luminance about 0.92), a colour passes
                // once its own luminance is at most about 0.22.
                if (l >= 3.6) break;
                // Each pass scales every channel by 0.88 with truncation, e.g. 200 becomes 176;
                // twelve passes leave about 22% of the original values, and the loop stops there
                // even if 3.6 is not reached.
                c = Color.FromArgb((int)(c.R * 0.88), (int)(c.G * 0.88), (int)(c.B * 0.88));
            }
            return c;
        }

        /// <summary>ファイル名の色。拡張子マップにあれば返す、なければ null（呼び出し側が既定色を使う）。</summary>
        public static Color? NameColor(string fileName, bool isDir)
        {
            // Null unless a folder or dir entry was loaded.
            if (isDir) return dirColor; // 既定（null）ならフォルダ名の色＝TextDir
            // Returns only the last extension with its dot, e.g. ".gz" for "a.tar.gz", so
            // multi-part extensions are matched by their last part only.
            string e = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(e)) return null;
            Color c;
            // The dot is stripped to match the keys stored by LoadExt; the map ignores case.
            return ext.TryGetValue(e.TrimStart('.'), out c) ? c : (Color?)null;
        }

        // ---- 設定ダイアログの並び順（色名, 日本語ラベル）。ini のキーはこの順で書く ----
        public static readonly string[][] Items = new string[][] {
            new[] {"Bg","背景"}, new[] {"Text","ファイル名の文字"}, new[] {"TextDir","フォルダ名の文字"},
            new[] {"Dim","サイズ・日付の文字"}, new[] {"Faint","薄い文字（件数・時刻など）"},
            new[] {"Header","パス表示（非操作側）"}, new[] {"HeaderAct","パス表示（操作側）"},
            new[] {"CursorAct","カーソル（操作側）"}, new[] {"CursorIna","カーソル（非操作側）"},
            new[] {"CursorText","カーソル上の文字"}, new[] {"CursorDim","カーソル上のサイズ・日付"},
            new[] {"MarkBg","マーク行の背景"}, new[] {"MarkBar","マークの縦線"}, new[] {"MarkRing","マーク＋カーソルの枠"},
            new[] {"Border","外枠"}, new[] {"Divider","区切り線"}, new[] {"Accent","強調色（操作側の下線など）"},
            new[] {"BgLog","ログの背景"},
            new[] {"PopupBg","ポップアップの背景"}, new[] {"Ok","ログ：成功"}, new[] {"Err","ログ：失敗"},
            new[] {"Busy","ログ：処理中"},
            new[] {"Info","ログ：情報"}, new[] {"Scroll","スクロールバー"}, new[] {"FolderIcon","フォルダアイコン"},
            new[] {"ViewerBg","内蔵ビュア：背景"}, new[] {"ViewerText","内蔵ビュア：文字"}, new[] {"ViewerLineNo","内蔵ビュア：行番号"}
        };
    }
}
