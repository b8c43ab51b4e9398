/*
 * Creates .zip archives from files and folders and extracts them, whole or by entry name, straight
 * to disk. Each extracted file is then restamped with the archive's Zone.Identifier stream and the
 * entry's timestamp. Compression, and each extracted file, is written to a temporary sibling file
 * that replaces the target only once writing has finished, so a cancel or failure leaves any
 * earlier file in place. Extract and ExtractTo read the zone once per call and pass one running
 * byte total through CopyEntry, which enforces MaxBytes across all entries. Cancellation is polled
 * through a callback and surfaces as OperationCanceledException. Per-process temp folders are
 * removed on demand, and leftovers from other runs are swept by age and a process check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Nush {

/// <summary>書庫（.zip）を開く・作る。</summary>
internal static class Archive {

    // ---------------------------------------------------------------
    // Zone.Identifier（書庫から来たファイルにMotW/ZoneIdを付け直す）
    //
    // NTFSの代替データストリームを知らないアプリは普通に開いてしまうので、
    // Windows本体が行うMark of the Webの付け直しをここで代行する。
    // ---------------------------------------------------------------

    const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    /// <summary>
    /// OPEN_EXISTING fails when the stream is absent, and CREATE_ALWAYS replaces it. Reading shares
    /// read access; writing passes 0, for exclusive access.
    /// </summary>
    const uint OPEN_EXISTING = 3, CREATE_ALWAYS = 2, FILE_SHARE_READ = 1;

    /// <summary>
    /// Takes a path of the form file:Zone.Identifier, which names an NTFS alternate data stream.
    /// The returned handle is wrapped in a FileStream.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr sec, uint disposition, uint flags, IntPtr template);

    /// <summary>展開サイズの上限（書庫爆弾対策）。0で無制限</summary>
    public static long MaxBytes = 21474836480L; // 20GB

    /// <summary>ファイル名に使えない文字を_に置き換える</summary>
    public static string SafeName(string name) {
        // Example: "a:b. " becomes "a_b", because ':' is invalid and trailing spaces and dots are
        // trimmed. ".." trims to empty and returns "_", so in ExtractTo a ".." segment cannot
        // climb out of the target folder.
        if (string.IsNullOrEmpty(name)) return "_";
        char[] bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (char c in name) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
        string s = sb.ToString().TrimEnd(' ', '.');
        return s.Length == 0 ? "_" : s;
    }

    /// <summary>
    /// Returns the zone rebuilt as a fresh [ZoneTransfer] block. The first ZoneId= line is kept,
    /// ZoneId=3 is used if "ZoneId" appears only in some other form, and ReferrerUrl is set to the
    /// archive path. Returns null when there is no stream, no ZoneId or any error, and WriteZone
    /// then writes nothing.
    /// </summary>
    public static string ReadZone(string path) {
        try {
            SafeFileHandle h = CreateFileW(path + ":Zone.Identifier", GENERIC_READ,
                FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h.IsInvalid) { h.Dispose(); return null; }
            using (var fs = new FileStream(h, FileAccess.Read))
            using (var sr = new StreamReader(fs, Encoding.Default)) {
                string body = sr.ReadToEnd();
                if (body.IndexOf("ZoneId", StringComparison.OrdinalIgnoreCase) < 0) return null;
                string line = body.Split('\n').Select(l => l.Trim())
                    .FirstOrDefault(l => l.StartsWith("ZoneId=", StringComparison.OrdinalIgnoreCase));
                return "[ZoneTransfer]\r\n" + (line ?? "ZoneId=3") + "\r\nReferrerUrl=" + path + "\r\n";
            }
        } catch { return null; }
    }

    /// <summary>
    /// Overwrites any Zone.Identifier already on the target. All failures are swallowed, so a zone
    /// that cannot be written does not stop extraction.
    /// </summary>
    public static void WriteZone(string path, string zone) {
        if (string.IsNullOrEmpty(zone)) return;
        try {
            SafeFileHandle h = CreateFileW(path + ":Zone.Identifier", GENERIC_WRITE,
                0, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
            if (h.IsInvalid) { h.Dispose(); return; }
            using (var fs = new FileStream(h, FileAccess.Write)) {
                byte[] b = Encoding.Default.GetBytes(zone);
                fs.Write(b, 0, b.Length);
            }
        } catch { }
    }

    public static bool IsZip(string name) {
        return string.Equals(Path.GetExtension(name), ".zip", StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------
    // 圧縮
    // ---------------------------------------------------------------

    static bool IsLink(FileSystemInfo i) {
        // An attribute that cannot be read counts as a link, so Compress skips and counts the item
        // instead of following it.
        try { return (i.Attributes & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }
    }

    /// <summary>
    /// Returns the number of files added. skipped counts reparse points left out, including whole
    /// linked folders. Entry names are relative to each selected item's parent, so a selected
    /// folder appears as a top-level folder in the archive.
    /// </summary>
    public static int Compress(List<string> paths, string zipPath, Func<bool> cancelled, Action<string> progress, out int skipped) {
        int n = 0, sk = 0;
        // The archive is built in zipPath + ".nush-tmp" and moved over zipPath only after the
        // ZipArchive is disposed and has finished writing. A cancel or failure leaves an existing
        // zipPath untouched, and the finally removes the temp file.
        string tmp = zipPath + ".nush-tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        try {
            // 一時ファイルへ書いて終えてから差し替える
            using (var fs = new FileStream(tmp, FileMode.CreateNew))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, false, Encoding.UTF8)) {
                Action<DirectoryInfo, string> walk = null;
                walk = (DirectoryInfo dir, string baseDir) => {
                    // Every folder, empty ones included, gets its own entry ending in '/'.
                    zip.CreateEntry(Rel(baseDir, dir.FullName) + "/");
                    foreach (var e in dir.EnumerateFileSystemInfos()) {
                        if (cancelled()) throw new OperationCanceledException();
                        if (IsLink(e)) { sk++; continue; }
                        if (e is DirectoryInfo) walk((DirectoryInfo)e, baseDir);
                        else {
                            zip.CreateEntryFromFile(e.FullName, Rel(baseDir, e.FullName), CompressionLevel.Optimal);
                            n++;
                            // Progress is reported every 50 files; top-level files, added by the loop
                            // below, do not report.
                            if (n % 50 == 0) progress(n + " ファイル");
                        }
                    }
                };
                foreach (string p in paths) {
                    if (cancelled()) throw new OperationCanceledException();
                    string full = p.TrimEnd('\\', '/');
                    string baseDir = Path.GetDirectoryName(full);
                    if (Directory.Exists(full)) {
                        var di = new DirectoryInfo(full);
                        if (IsLink(di)) { sk++; continue; }
                        walk(di, baseDir);
                    } else {
                        var fi = new FileInfo(full);
                        if (IsLink(fi)) { sk++; continue; }
                        // A selected top-level file is stored under its bare name.
                        zip.CreateEntryFromFile(full, Path.GetFileName(full), CompressionLevel.Optimal);
                        n++;
                    }
                }
            }
            if (File.Exists(zipPath)) File.Delete(zipPath);
            File.Move(tmp, zipPath);
        } finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        skipped = sk;
        return n;
    }

    /// <summary>
    /// Example: baseDir "C:\data" and full "C:\data\docs\a.txt" give "docs/a.txt". With a null or
    /// empty baseDir the full path is kept, with '\' turned into '/'.
    /// </summary>
    static string Rel(string baseDir, string full) {
        string rel = string.IsNullOrEmpty(baseDir) ? full : full.Substring(baseDir.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
        return rel.Replace('\\', '/');
    }

    // ---------------------------------------------------------------
    // 展開（書庫の中へは決して入らず、外へ直接書き出す）
    // ---------------------------------------------------------------

    /// <summary>1エントリを一時ファイル経由で書き出し、ZoneIdと更新日時を付ける</summary>
    static void CopyEntry(ZipArchiveEntry e, string outPath, ref long total, Func<bool> cancelled, string zone) {
        // Data goes to outPath + ".nush-part", which replaces outPath only after the entry has
        // been read fully. After a limit breach, cancel or read error, the finally removes the
        // part file and any earlier file stays intact.
        string part = outPath + ".nush-part";
        byte[] buf = new byte[81920];
        try {
            using (Stream src = e.Open())
            using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write)) {
                int r;
                while ((r = src.Read(buf, 0, buf.Length)) > 0) {
                    // total is shared by reference across all entries of the call. The check comes
                    // before the write, so the chunk that crosses the limit is never written.
                    total += r;
                    if (MaxBytes > 0 && total > MaxBytes)
                        throw new IOException("展開サイズが上限（" + MaxBytes / 1024 / 1024 + " MB）を超えました。Nush.ini の [General] MaxExtractMB で変更できます");
                    dst.Write(buf, 0, r);
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                }
            }
            // Resetting the attributes lets an existing read-only file be deleted and replaced.
            if (File.Exists(outPath)) { File.SetAttributes(outPath, FileAttributes.Normal); File.Delete(outPath); }
            File.Move(part, outPath);
        } finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
        // Zone and timestamp are set on the final file after the move. A timestamp that cannot be
        // set is ignored.
        WriteZone(outPath, zone);
        try { File.SetLastWriteTime(outPath, e.LastWriteTime.LocalDateTime); } catch { }
    }

    /// <summary>
    /// Returns the folder written to: dest itself, or dest\&lt;archive name without extension&gt;
    /// when makeFolder is set. count is the number of files written; directory entries are not
    /// counted.
    /// </summary>
    public static string Extract(string zipPath, string dest, bool makeFolder, Func<bool> cancelled, Action<string> progress, out int count) {
        count = 0;
        string outDir = makeFolder ? Path.Combine(dest, Path.GetFileNameWithoutExtension(zipPath)) : dest;
        Directory.CreateDirectory(outDir);
        // root ends in a separator, so "C:\out" does not also match "C:\outside".
        string root = Path.GetFullPath(outDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        long total = 0;
        string zone = ReadZone(zipPath);
        using (var zip = OpenZip(zipPath)) {
            foreach (var e in zip.Entries) {
                if (cancelled()) throw new OperationCanceledException();
                string full;
                // An entry name that cannot form a valid path is skipped rather than ending the
                // extraction.
                try { full = Path.GetFullPath(Path.Combine(outDir, e.FullName.Replace('/', Path.DirectorySeparatorChar))); }
                catch { continue; }
                // Entries that resolve outside root are dropped. Example: with outDir C:\out,
                // "../x.txt" resolves to C:\x.txt and is skipped. The second test admits an entry
                // that resolves to outDir itself.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar != root) continue;
                // A trailing separator marks a directory entry, which is created even when nothing
                // goes into it.
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(full); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                CopyEntry(e, full, ref total, cancelled, zone);
                count++;
                if (count % 50 == 0) progress(count + " ファイル");
            }
        }
        return outDir;
    }

    // ---------------------------------------------------------------
    // 中身を見る／外へ出す
    // ---------------------------------------------------------------

    /// <summary>書庫の中身</summary>
    public class Item {
        /// <summary>
        /// Name uses '/' separators and keeps the trailing '/' of directory entries. Time is local,
        /// or DateTime.MinValue when the entry's timestamp cannot be converted.
        /// </summary>
        public string Name; public long Size; public DateTime Time;
    }

    public static List<Item> List(string zipPath) {
        var r = new List<Item>();
        using (var zip = OpenZip(zipPath)) foreach (var e in zip.Entries) {
            string nm = e.FullName.Replace('\\', '/');
            DateTime t;
            try { t = e.LastWriteTime.LocalDateTime; } catch { t = DateTime.MinValue; }
            r.Add(new Item { Name = nm, Size = e.Length, Time = t });
        }
        return r;
    }

    /// <summary>書庫の arcName をディスク上の dest へ書き出す。
    /// arcName が "/" で終わればディレクトリごとその下へ、さもなくば単一ファイルを
    /// dest というファイル名で書き出す。
    /// 戻り値は書き出した件数</summary>
    public static int ExtractTo(string zipPath, string arcName, string dest, Func<bool> cancelled) {
        int n = 0;
        long total = 0;
        string zone = ReadZone(zipPath);
        using (var zip = OpenZip(zipPath)) {
            // Single file: arcName must equal an entry name exactly and case-sensitively, after
            // '\' becomes '/'. dest is the output file path itself.
            if (!arcName.EndsWith("/")) {
                var one = zip.Entries.FirstOrDefault(x => x.FullName.Replace('\\', '/') == arcName);
                if (one == null) throw new FileNotFoundException("書庫の中に見つかりません: " + arcName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                CopyEntry(one, dest, ref total, cancelled, zone);
                return 1;
            }
            Directory.CreateDirectory(dest);
            string root = Path.GetFullPath(dest).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries) {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                string nm = e.FullName.Replace('\\', '/');
                // Folder: every entry under the arcName prefix, matched case-insensitively, is
                // written below dest, and the folder entry itself is skipped. Example: arcName
                // "a/" and entry "a/b/../c.txt" give the segments b, _ and c.txt, because SafeName
                // turns ".." into "_".
                if (!nm.StartsWith(arcName, StringComparison.OrdinalIgnoreCase) || nm.Length == arcName.Length) continue;
                string rel = string.Join(Path.DirectorySeparatorChar.ToString(),
                    nm.Substring(arcName.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(SafeName));
                string outPath;
                try { outPath = Path.GetFullPath(Path.Combine(dest, rel)); } catch { continue; }
                // After sanitising, this check drops anything that still resolves outside dest.
                if (!outPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (nm.EndsWith("/")) { Directory.CreateDirectory(outPath); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                CopyEntry(e, outPath, ref total, cancelled, zone);
                n++;
            }
        }
        return n;
    }

    /// <summary>書庫から取り出して作る一時ディレクトリ。プロセス別。</summary>
    public static string TempRoot {
        // Example: %TEMP%\Nush\1234 for process id 1234. CleanStaleTemp reads this folder name
        // back as a process id.
        get { return Path.Combine(Path.GetTempPath(), "Nush", Process.GetCurrentProcess().Id.ToString()); }
    }

    public static void CleanTemp() {
        try { if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true); }
        catch { /* 開いているファイル等。次回起動時の掃除が拾う */ }
    }

    /// <summary>残されたぶんを拾う。2日より古い、かつそのPIDのNushが動いていないもの。</summary>
    public static void CleanStaleTemp() {
        try {
            string parent = Path.Combine(Path.GetTempPath(), "Nush");
            if (!Directory.Exists(parent)) return;
            // A folder is deleted only if it is older than two days and no live process with that
            // id has "Nush" in its name. A folder name that is not a number counts as not running.
            // An error on one folder leaves it for a later run.
            foreach (string d in Directory.GetDirectories(parent)) {
                try {
                    // 2日より新しいものは、別ウインドウが使っているかもしれない
                    if ((DateTime.Now - Directory.GetLastWriteTime(d)).TotalDays <= 2) continue;
                    if (IsRunningNush(Path.GetFileName(d))) continue;
                    Directory.Delete(d, true);
                } catch { }
            }
        } catch { }
    }

    static bool IsRunningNush(string pidText) {
        int pid;
        if (!int.TryParse(pidText, out pid)) return false;
        try {
            using (var p = Process.GetProcessById(pid)) {
                // The name is checked as well as the id, so a process id since reused by another
                // program does not keep the folder.
                return !p.HasExited && p.ProcessName.IndexOf("Nush", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        } catch { return false; } // 動いていない
    }

    static ZipArchive OpenZip(string path) {
        // 書庫内の名前はShift_JIS(932)で読む。使えなければ既定のエンコーディング
        Encoding enc;
        try { enc = Encoding.GetEncoding(932); } catch { enc = Encoding.Default; }
        // The archive owns the file stream (leaveOpen is false) and closes it on dispose; a file
        // it cannot read as a ZIP is closed here.
        var fs = File.OpenRead(path);
        try { return new ZipArchive(fs, ZipArchiveMode.Read, false, enc); }
        catch { fs.Dispose(); throw; }
    }
}
}
