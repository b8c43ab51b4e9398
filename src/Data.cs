/*
 * Holds the plain data shared across the program: list rows, log lines, popup rows, the settings
 * passed to and from the settings screen, and the built-in viewer settings. Only ViewerPrefs has
 * behavior: it reads and writes its own [Viewer] section of an Ini, and it clamps values on load.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Nush
{
    /// <summary>一覧の 1 行（フォルダ・ファイル・ZIP の中の項目）</summary>
    class Entry
    {
        public string Name, FullPath, ArcName;
        public bool IsDir, IsParent, Marked;
        public long Size;
        public DateTime Time;
        public FileAttributes Attr;
        public int Order;
    }

    /// <summary>ログ欄の 1 行</summary>
    class LogEntry
    {
        public DateTime Time;
        public LogLevel Level;
        public string Text;
    }

    /// <summary>ポップアップの 1 行。Sub は右に薄く出す補足（空き容量など）</summary>
    class PopupItem
    {
        public string Label, Value, Sub;
    }

    /// <summary>設定画面とのやりとり</summary>
    class Prefs
    {
        public bool TitleBar, Light, CursorLoop, MakeDirEnter, FollowLink, RememberCursor, ExtractToFolder;
        public bool SeparateExt, ColorExtOnly, EnterViewer, ShowIcons, MoveAfterOpen, InitialKey, OpacityOn;
        public bool ConfCopy, ConfMove, ConfDelete, ConfQuit;
        public int HistoryMax, ExtChars, PopupSize10, LineSpacing, LogLines, Opacity, PopupRows, PopupCols;
        public string IconColor, CurrentPath, FontName, Editor;
        public float FontSize;
        public List<RegDir> RegDirs = new List<RegDir>();
        public List<KeyValuePair<string, string>> ExtExec = new List<KeyValuePair<string, string>>();
        public ViewerPrefs Viewer = new ViewerPrefs();
        /// <summary>
        /// Keys compare case-insensitively, so names that differ only in casing land on one entry.
        /// </summary>
        public Dictionary<string, string> Colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> ExtColors = new List<KeyValuePair<string, string>>();
    }

    /// <summary>内蔵ビュアの設定（Nush.ini の [Viewer]）</summary>
    class ViewerPrefs
    {
        const string Sec = "Viewer";
        public string FontName = "";   // 空なら一覧のフォント
        /// <summary>
        /// Field defaults equal the defaults Load passes to the Ini, so a fresh instance and one
        /// loaded from an empty section agree.
        /// </summary>
        public float FontSize = 10.5f;
        public int Tab = 4, LineSpace, MaxMB = 32;
        public bool LineNo = true, Wrap = true, CrMark, TabMark;

        public static ViewerPrefs Load(Ini ini)
        {
            var v = new ViewerPrefs();
            v.FontName = (ini.Get(Sec, "FontName", "") ?? "").Trim();
            // The size is stored in tenths so the INI holds an integer: 105 gives 10.5, and 300 is
            // clamped to 24.
            v.FontSize = Math.Max(7f, Math.Min(24f, ini.GetInt(Sec, "FontSize10", 105) / 10f));
            int tab = ini.GetInt(Sec, "Tab", 4);
            // Any value other than 2 or 8, including 0 or a typo, falls back to 4.
            v.Tab = tab == 2 || tab == 8 ? tab : 4;
            v.LineSpace = Math.Max(-8, Math.Min(20, ini.GetInt(Sec, "LineSpace", 0)));
            v.MaxMB = Math.Max(1, Math.Min(512, ini.GetInt(Sec, "MaxMB", 32)));
            // Only the exact value 1 counts as on; 2 or -1 read as off.
            v.LineNo = ini.GetInt(Sec, "LineNo", 1) == 1;
            v.Wrap = ini.GetInt(Sec, "Wrap", 1) == 1;
            v.CrMark = ini.GetInt(Sec, "CrMark", 0) == 1;
            v.TabMark = ini.GetInt(Sec, "TabMark", 0) == 1;
            return v;
        }

        /// <summary>
        /// Writes the values without clamping; Load clamps them again when they are read back.
        /// </summary>
        public void Save(Ini ini)
        {
            ini.Set(Sec, "FontName", FontName ?? "");
            // Rounds to tenths, so 10.5 is written as 105 and reads back unchanged.
            ini.Set(Sec, "FontSize10", ((int)Math.Round(FontSize * 10)).ToString());
            ini.Set(Sec, "Tab", Tab.ToString());
            ini.Set(Sec, "LineSpace", LineSpace.ToString());
            ini.Set(Sec, "MaxMB", MaxMB.ToString());
            ini.Set(Sec, "LineNo", LineNo ? "1" : "0");
            ini.Set(Sec, "Wrap", Wrap ? "1" : "0");
            ini.Set(Sec, "CrMark", CrMark ? "1" : "0");
            ini.Set(Sec, "TabMark", TabMark ? "1" : "0");
        }
    }
}
