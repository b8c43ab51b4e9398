/*
 * Holds the program's settings: Nush.ini parsed through Ini, the ExtExec list and editor taken
 * from it, and the registered folders read from Nush.def. Load builds everything at once, and Save
 * and SaveDef write the two files back. SaveExtExec must run before Save for ExtExec changes to
 * reach the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nush
{
    /// <summary>
    /// Nush.ini と Nush.def（Nush.exe と同じフォルダ）。
    /// Nush.def は登録フォルダを 1 行に 1 つ、「表示名 TAB パス」で持つ。
    /// </summary>
    class Settings
    {
        /// <summary>
        /// The folder of the running assembly. Both files and the AfxwDir fallback are resolved
        /// against it.
        /// </summary>
        public static string ConfigDir = Path.GetDirectoryName(typeof(Settings).Assembly.Location);

        public readonly string IniPath = Path.Combine(ConfigDir, "Nush.ini");
        public readonly string DefPath = Path.Combine(ConfigDir, "Nush.def");
        public Ini Own = new Ini();
        public DateTime SelfStamp;
        public List<RegDir> RegDirs = new List<RegDir>();
        public List<KeyValuePair<string, string>> ExtExec = new List<KeyValuePair<string, string>>();
        public string Editor = "notepad.exe";

        /// <summary>AFXW.INI のあるフォルダ（[General] AfxwDir。空なら Nush.exe のフォルダ）</summary>
        public string AfxwDir
        {
            get
            {
                string d = (Own.Get("General", "AfxwDir", "") ?? "").Trim().Trim('"');
                return d.Length > 0 ? d : ConfigDir;
            }
        }

        public static Settings Load()
        {
            var s = new Settings();
            s.Own = Ini.Load(s.IniPath);
            Dictionary<string, string> exe;
            if (s.Own.Data.TryGetValue("ExtExec", out exe))
                foreach (var kv in exe) s.ExtExec.Add(new KeyValuePair<string, string>(kv.Key.Trim(), kv.Value.Trim()));
            string ed = (s.Own.Get("General", "Editor", "") ?? "").Trim();
            if (ed.Length > 0) s.Editor = ed;
            if (File.Exists(s.DefPath))
                foreach (string line in Ini.ReadAllLinesAuto(s.DefPath))
                {
                    int tab = line.IndexOf('\t');
                    // A line needs a non-empty label before its first tab. Lines starting with a
                    // semicolon are comments, and entries with an empty path are dropped.
                    if (tab <= 0 || line.TrimStart().StartsWith(";")) continue;
                    string path = line.Substring(tab + 1).Trim();
                    if (path.Length > 0) s.RegDirs.Add(new RegDir { Label = line.Substring(0, tab).Trim(), Path = path });
                }
            return s;
        }

        /// <summary>外から書き換えられたか（最後に自分で書いた時刻と違うか）</summary>
        public bool IniChangedExternally()
        {
            // Only Save sets SelfStamp, so before the first Save any existing file counts as
            // changed. An error reading the time counts as unchanged.
            try { return File.Exists(IniPath) && File.GetLastWriteTimeUtc(IniPath) != SelfStamp; }
            catch { return false; }
        }

        public void Save()
        {
            Own.Save(IniPath);
            // The stamp is taken right after writing, so this program's own write is not later
            // reported as an outside change.
            SelfStamp = File.GetLastWriteTimeUtc(IniPath);
        }

        public bool SaveDef()
        {
            var sb = new StringBuilder();
            foreach (var r in RegDirs) sb.Append(r.Label).Append('\t').Append(r.Path).Append("\r\n");
            // Returns false instead of throwing when the write fails.
            try { Ini.WriteAtomic(DefPath, sb.ToString()); return true; }
            catch { return false; }
        }

        /// <summary>ExtExec を [ExtExec] の全体として Own へ戻す</summary>
        public void SaveExtExec()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are case-insensitive, so of two entries differing only in case, the later one
            // wins.
            foreach (var kv in ExtExec) d[kv.Key] = kv.Value;
            Own.Data["ExtExec"] = d;
        }
    }
}
