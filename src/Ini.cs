/*
 * Reads and writes a settings file of [section] headers and key=value lines, held in
 * case-insensitive dictionaries keyed first by section and then by key. Load decodes the file
 * through ReadAllLinesAuto and passes each pair to Set. Get and GetInt read values back with a
 * default. Save rebuilds the whole text and hands it to WriteAtomic.
 */
namespace Nush
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    class Ini
    {
        public Dictionary<string, Dictionary<string, string>> Data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public Ini() { }

        public static Ini Load(string path)
        {
            Ini ini = new Ini();
            // A missing file is not an error: the caller gets an empty Ini.
            if (!File.Exists(path)) return ini;
            // Keys that appear before any header land in the section named by the empty string.
            string sec = "";
            foreach (string line in ReadAllLinesAuto(path))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith(";")) continue;
                if (t.StartsWith("[") && t.EndsWith("]")) { sec = t.Substring(1, t.Length - 2); continue; }
                // The split is at the first '=', so values may themselves contain '='; the value
                // is not trimmed, so any spaces after '=' are kept.
                int eq = line.IndexOf('=');
                if (eq > 0) ini.Set(sec, line.Substring(0, eq).Trim(), line.Substring(eq + 1));
            }
            return ini;
        }

        // Decodes as strict UTF-8 first; the decoder throws on Shift-JIS bytes,
        // and the file is then read as code page 932.
        public static string[] ReadAllLinesAuto(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            try
            {
                var utf8 = new UTF8Encoding(false, true);
                string s = utf8.GetString(b);
                // Strips a leading byte-order mark, such as the one WriteAtomic writes, so it does
                // not stick to the first key.
                if (s.Length > 0 && s[0] == '\ufeff') s = s.Substring(1);
                return s.Replace("\r\n", "\n").Split('\n');
            }
            catch (DecoderFallbackException)
            {
                // If code page 932 can't be obtained, the system default encoding is the last
                // resort.
                try { return Encoding.GetEncoding(932).GetString(b).Replace("\r\n", "\n").Split('\n'); }
                catch { return Encoding.Default.GetString(b).Replace("\r\n", "\n").Split('\n'); }
            }
        }

        public string Get(string sec, string key, string def = null)
        {
            Dictionary<string, string> d;
            string v;
            return Data.TryGetValue(sec, out d) && d.TryGetValue(key, out v) ? v : def;
        }

        public int GetInt(string sec, string key, int def)
        {
            // A missing key yields an empty string, which fails to parse, so def is returned; text
            // like "abc" returns def the same way.
            int v; return int.TryParse(Get(sec, key, ""), out v) ? v : def;
        }

        public void Set(string sec, string key, string val)
        {
            Dictionary<string, string> d;
            if (!Data.TryGetValue(sec, out d)) { d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Data[sec] = d; }
            d[key] = val;
        }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var sec in Data)
            {
                // Keys from the empty section are written under "[]", which Load reads back as
                // that same empty section.
                sb.Append("[").Append(sec.Key).Append("]\r\n");
                foreach (var kv in sec.Value) sb.Append(kv.Key).Append("=").Append(kv.Value).Append("\r\n");
                sb.Append("\r\n");
            }
            WriteAtomic(path, sb.ToString());
        }

        // Writes via a temp file and swaps it in, so an interruption can't leave the file half-written.
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(true));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }

    class RegDir
    {
        public string Label, Path;
    }
}
