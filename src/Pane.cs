/*
 * Shows one folder, or one folder level inside a ZIP, as a custom-drawn list with a cursor, marked
 * rows, sorting, back/forward history and file drag-and-drop. Load reads a disk folder and
 * LoadArchive reads archive entries from Archive.List. Both build Entry rows, order them through
 * Sorted, replace Items, CurrentPath and the cursor, refresh Info, repaint and raise Changed, or
 * raise Error and return false. A FileSystemWatcher on the open folder restarts a short timer, so
 * a burst of changes ends in one Reload that keeps marks. The icon cache, cursor memory and
 * display options are static, so every Pane shares them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Nush
{
    class Pane : Control
    {
        /// <summary>
        /// Keys are "&lt;parent&gt;", "&lt;dir&gt;", a lower-case extension, "&lt;noext&gt;", or
        /// the full path for .exe/.ico/.lnk/.url files. A null result is cached too, and the whole
        /// cache is cleared once it holds more than 2000 entries.
        /// </summary>
        static readonly Dictionary<string, Bitmap> iconCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rows in display order. Load and LoadArchive replace the whole list, and row 0 is ".."
        /// whenever such a row exists.
        /// </summary>
        public List<Entry> Items = new List<Entry>();
        public string CurrentPath = "";
        /// <summary>
        /// CursorIndex is the highlighted row and TopIndex is the first drawn row. EnsureVisible
        /// keeps the cursor between TopIndex and TopIndex + VisibleRows - 1.
        /// </summary>
        public int CursorIndex, TopIndex;
        public bool Active;
        public Font ListFont;
        /// <summary>
        /// When true, Load puts the cursor back on the name stored in cursorMemo for the folder
        /// being entered.
        /// </summary>
        public static bool RememberCursor = true;
        /// <summary>
        /// Labels are in SortKind order, so index 0 to 6 matches the codes listed beside SortKind.
        /// </summary>
        public static readonly string[] SortNames = { "ファイル名（番号）", "拡張子", "サイズ", "日付", "ソートなし", "属性", "ファイル名" };
        public static bool ShowIcons = true;
        /// <summary>
        /// Width of the separate extension column, counted in 'm' characters and never less than
        /// one.
        /// </summary>
        public static int ExtChars = 4;

        /// <summary>
        /// Recreated by Watch for every disk folder, and disposed while an archive is shown.
        /// </summary>
        FileSystemWatcher watcher;
        /// <summary>
        /// Debounce timer that is restarted on every watcher event.
        /// </summary>
        Timer reloadTimer;
        /// <summary>
        /// True while Nav or Reload call Load or LoadArchive, so those loads add nothing to
        /// history.
        /// </summary>
        bool navigating;

        // フォルダごとのカーソル記憶（Windows エクスプローラーと同じ挙動）
        static readonly Dictionary<string, string> cursorMemo =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 表示オプション（オプション画面から変更）
        public int SortKind;        // 0 名前 1 拡張子 2 サイズ 3 日付 4 無し 5 属性 6 名前(簡易)
        /// <summary>
        /// Negates the whole comparer, name tie-breaks included.
        /// </summary>
        public bool SortDesc;
        /// <summary>
        /// Static, so a change applies to every pane on its next paint.
        /// </summary>
        public static bool SeparateExt, ColorExtOnly;
        /// <summary>
        /// Extra pixels added to each row. A negative value shrinks rows, but RowHeight never goes
        /// below 8.
        /// </summary>
        public static int LineSpace;
        public string Info = "";                       // フォルダ情報（空き容量など）

        /// <summary>
        /// Measured from ListFont, so ListFont must be set before the pane is painted or clicked.
        /// </summary>
        public int HeaderHeight { get { return TextRenderer.MeasureText("Ag", ListFont).Height + 7; } }

        public int RowHeight
        {
            // Text height plus 3 plus LineSpace, at least 8. For example, a 15 px text height with
            // LineSpace 2 gives 20.
            get { return Math.Max(8, TextRenderer.MeasureText("Ag", ListFont).Height + 3 + LineSpace); }
        }
        /// <summary>
        /// Number of whole rows below the header. For example, Height 400, header 22 and rows of 18
        /// give 378 / 18 = 21.
        /// </summary>
        public int VisibleRows { get { return Math.Max(1, (Height - HeaderHeight) / RowHeight); } }
        /// <summary>
        /// Null when Items is empty or the cursor is out of range.
        /// </summary>
        public Entry Current { get { return (CursorIndex >= 0 && CursorIndex < Items.Count) ? Items[CursorIndex] : null; } }

        /// <summary>
        /// Both are used as stacks, with the most recent folder at the end.
        /// </summary>
        readonly List<string> navBack = new List<string>();
        readonly List<string> navFwd = new List<string>();

        // Alt+←→ の履歴移動（エクスプローラーと同じ。目当ての場所に着くまで読み直す）
        public bool GoBack() { return Nav(navBack, navFwd); }
        public bool GoForward() { return Nav(navFwd, navBack); }
        /// <summary>
        /// Pops folders from one stack until one still exists and loads. Folders that are missing
        /// or fail to load are dropped for good. On success the folder just left is pushed onto the
        /// other stack. Returns false once the stack is empty.
        /// </summary>
        bool Nav(List<string> from, List<string> to)
        {
            while (from.Count > 0)
            {
                string p = from[from.Count - 1]; from.RemoveAt(from.Count - 1);
                if (!Directory.Exists(p)) continue;
                string cur = CurrentPath;
                // Load catches its own exceptions, so navigating is always reset here.
                navigating = true; bool ok = Load(p); navigating = false;
                if (ok)
                {
                    // cur is read before Load, because Load overwrites CurrentPath.
                    if (!string.IsNullOrEmpty(cur)) to.Add(cur);
                    return true;
                }
            }
            return false;
        }

        // 表示オプションのコード："0"/"0d"（降順）/"0m"（フォルダ混在）等
        public string SortCode { get { return SortKind + (SortDesc ? "d" : "") + (FoldersFirst ? "" : "m"); } }
        /// <summary>
        /// Reverses SortCode. "d" and "m" are found anywhere in the string and then trimmed from
        /// the end. For example, "3dm" gives SortDesc true, FoldersFirst false and SortKind 3.
        /// </summary>
        public void SetSortCode(string v)
        {
            if (v == null) v = "0"; v = v.Trim();
            SortDesc = v.Contains("d"); FoldersFirst = !v.Contains("m");
            v = v.TrimEnd('d', 'm');
            // A non-number or a value outside 0..6 falls back to 0. For example, "7d" gives
            // descending order by kind 0.
            int k; SortKind = int.TryParse(v, out k) && k >= 0 && k <= 6 ? k : 0;
        }
        /// <summary>
        /// SortCode writes this field as the absence of "m".
        /// </summary>
        public bool FoldersFirst = true;   // 先にフォルダを並べる

        /// <summary>
        /// Raised after a successful Load or LoadArchive. Error carries a ready-made message when a
        /// load or drag fails.
        /// </summary>
        public event Action<Pane> Changed;
        public event Action<Pane, string> Error;
        public event Action<Pane, Entry> ItemDoubleClick;
        public event Action<Pane> Clicked;
        public event Action<Pane, List<string>, bool> FilesDropped; // paths, move

        public Pane()
        {
            // Everything is drawn in OnPaint through a double buffer, and ResizeRedraw repaints on
            // every resize. Turning Selectable off keeps clicks from taking focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Bg;

            // The WinForms timer ticks on the UI thread. Each watcher event restarts it, so a
            // burst of changes causes one Reload(true) 300 ms after the last event.
            reloadTimer = new Timer { Interval = 300 };
            reloadTimer.Tick += (s, e) => { reloadTimer.Stop(); Reload(true); };
        }

        /// <summary>
        /// The folder is read and sorted before any field is changed, so a read failure leaves the
        /// previous listing in place. focusName picks the row for the cursor. Without it the cursor
        /// goes to the remembered row or row 0.
        /// </summary>
        public bool Load(string path, string focusName = null)
        {
            try
            {
                // Turns a relative path into a full one. An invalid path throws here and ends in
                // Error.
                path = Path.GetFullPath(path);
                var di = new DirectoryInfo(path);
                if (!di.Exists) throw new DirectoryNotFoundException(path);
                var list = new List<Entry>();
                // There is no ".." at a drive root. Otherwise it points at the parent folder.
                if (di.Parent != null) list.Add(new Entry { Name = "..", IsParent = true, IsDir = true, FullPath = di.Parent.FullName });
                var dirs = new List<Entry>(); var files = new List<Entry>();

                foreach (var fsi in di.EnumerateFileSystemInfos())
                {
                    var a = fsi.Attributes;
                    if ((a & FileAttributes.Hidden) != 0 || (a & FileAttributes.System) != 0) continue; // 隠し属性/システムは表示しない
                    // Order is the enumeration position, shared by folders and files. It is the
                    // key used by SortKind 4.
                    var e = new Entry { Name = fsi.Name, FullPath = fsi.FullName, Time = fsi.LastWriteTime, Attr = a, Order = dirs.Count + files.Count };
                    if ((a & FileAttributes.Directory) != 0) { e.IsDir = true; dirs.Add(e); }
                    else { e.Size = ((FileInfo)fsi).Length; files.Add(e); }
                }
                // ".." is added before sorting, so it stays first.
                list.AddRange(Sorted(dirs, files));

                // 別のフォルダを開く操作はすべて履歴に残す（Alt+← で戻れる。同じ場所への
                // 再読込や履歴移動そのものでは積まない）
                bool same = path.TrimEnd('\\').Equals(CurrentPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                if (!same && !navigating && !string.IsNullOrEmpty(CurrentPath))
                {
                    navBack.Add(CurrentPath);
                    // History keeps at most 100 entries and drops the oldest.
                    if (navBack.Count > 100) navBack.RemoveAt(0);
                    // A fresh navigation discards the forward history.
                    navFwd.Clear();
                }

                // 離れるフォルダでカーソルのあった項目を覚えておく
                if (!same && !string.IsNullOrEmpty(CurrentPath) && Current != null && !Current.IsParent)
                {
                    // The memo is cleared in one go rather than trimmed once it passes 1000
                    // folders.
                    if (cursorMemo.Count > 1000) cursorMemo.Clear();
                    // This must run before Items is replaced, because Current still reads the old
                    // rows here.
                    cursorMemo[CurrentPath.TrimEnd('\\')] = Current.Name;
                }
                // 同じフォルダを再読込する（リフレッシュ）場合はマークを保つ
                if (focusName == null && !same && RememberCursor
                    && cursorMemo.TryGetValue(path.TrimEnd('\\'), out string remembered))
                    focusName = remembered;
                // Marks are matched by name, ignoring case, and only when the same path is
                // reloaded.
                HashSet<string> oldMarks = same ? new HashSet<string>(Items.Where(i => i.Marked).Select(i => i.Name), StringComparer.OrdinalIgnoreCase) : null;
                if (oldMarks != null) foreach (var i in list) i.Marked = oldMarks.Contains(i.Name);
                // Opening a disk folder leaves any archive view and clears the nested-archive
                // stack.
                Items = list; ArcFile = null; ArcDir = ""; ArcDisplay = null; ArcStack.Clear(); CurrentPath = path;
                CursorIndex = 0; TopIndex = 0;
                // If the name is not found, the cursor stays on row 0.
                if (focusName != null)
                {
                    int idx = Items.FindIndex(i => string.Equals(i.Name, focusName, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) CursorIndex = idx;
                }
                UpdateInfo();
                Watch();
                EnsureVisible();
                Invalidate();
                if (Changed != null) Changed(this);
                return true;
            }
            catch (Exception ex)
            {
                if (Error != null) Error(this, "フォルダを開けません: " + path + "（" + ex.Message + "）");
                return false;
            }
        }

        // 現在のフォルダを再読込する。keepMarks=true なら同名ファイルのマークを保つ。
        public void Reload(bool keepMarks = false)
        {
            // Saves the cursor name and indices first, because Load resets both to 0.
            string focus = Current != null ? Current.Name : null;
            int oldCursor = CursorIndex, oldTop = TopIndex;
            // Load copies marks from the current Items when reloading the same path, so clearing
            // them first makes them drop.
            if (!keepMarks) foreach (var i in Items) i.Marked = false;
            // ZIP の中を表示中は、その中身を再読込する
            if (InArchive)
            {
                var marks = new HashSet<string>(Items.Where(i => i.Marked).Select(i => i.Name),
                    StringComparer.OrdinalIgnoreCase);
                navigating = true;
                // If the ZIP file is gone, the folder that held it is shown instead. Marks are put
                // back only if the pane is still inside an archive.
                bool ok = File.Exists(ArcFile) ? LoadArchive(ArcFile, ArcDir, focus)
                                               : Load(Path.GetDirectoryName(ArcFile));
                navigating = false;   // 読み直し: 履歴に残さず、表示中の ZIP を保つ
                if (ok && InArchive)
                    foreach (var i in Items) i.Marked = marks.Contains(i.Name);
                return;
            }
            if (!Load(CurrentPath, focus)) return;
            // If the focused name is gone, the old index is used, clamped to the list. For
            // example, with the cursor at 5 on a deleted file, it returns to row 5, or to the last
            // row if fewer remain.
            if (focus == null || Current == null || Current.Name != focus)
                CursorIndex = Math.Min(oldCursor, Items.Count - 1);
            // Keeps the scroll position so the view does not jump. EnsureVisible then corrects it
            // if the cursor fell outside.
            TopIndex = Math.Min(oldTop, Math.Max(0, Items.Count - 1));
            EnsureVisible();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Exceptions from stopping the watcher are ignored so disposal always finishes.
                if (watcher != null) { try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { } watcher = null; }
                if (reloadTimer != null) { reloadTimer.Stop(); reloadTimer.Dispose(); }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Watches only the top level of CurrentPath. If the watcher cannot be created, watcher
        /// stays null and the folder simply does not refresh itself.
        /// </summary>
        void Watch()
        {
            try
            {
                if (watcher != null) { watcher.EnableRaisingEvents = false; watcher.Dispose(); }
                watcher = new FileSystemWatcher(CurrentPath) { IncludeSubdirectories = false };
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                FileSystemEventHandler trigger = (s, e) =>
                {
                    // Watcher events arrive on a worker thread, so the timer restart is sent to
                    // the UI thread. BeginInvoke throws when the control has no handle, and that
                    // case is ignored.
                    try { BeginInvoke(new Action(() => { reloadTimer.Stop(); reloadTimer.Start(); })); } catch { }
                };
                watcher.Created += trigger; watcher.Deleted += trigger; watcher.Changed += trigger;
                // RenamedEventArgs does not fit the trigger's signature, and trigger ignores its
                // arguments, so null is passed.
                watcher.Renamed += (s, e) => trigger(s, null);
                watcher.EnableRaisingEvents = true;
            }
            catch { watcher = null; }
        }

        void UpdateInfo()
        {
            // ".." is not counted as a folder.
            int dirs = Items.Count(i => i.IsDir && !i.IsParent);
            int files = Items.Count(i => !i.IsDir);
            string free = "";
            try
            {
                string root = Path.GetPathRoot(CurrentPath);
                var di = new DriveInfo(root);
                // Free space is shown only when the drive reports ready. Any exception leaves it
                // out.
                if (di.IsReady) free = "  " + FormatSize(di.AvailableFreeSpace) + " 空き";
            }
            catch { }
            Info = dirs + " フォルダ  " + files + " ファイル" + free;
        }

        /// <summary>
        /// Chooses a comparer from SortKind. Kinds 1, 2, 3 and 5 break ties by name, and kind 0 or
        /// an unknown value uses the name comparer alone. With FoldersFirst, folders and files are
        /// sorted apart and folders come first. Otherwise one combined list is sorted.
        /// </summary>
        List<Entry> Sorted(List<Entry> dirs, List<Entry> files)
        {
            Comparison<Entry> byName = (x, y) => Native.CompareNatural(x.Name, y.Name);
            Comparison<Entry> cmp = byName;
            switch (SortKind)
            {
                case 1: cmp = (x, y) => { int c = string.Compare(Path.GetExtension(x.Name), Path.GetExtension(y.Name), StringComparison.OrdinalIgnoreCase); return c != 0 ? c : byName(x, y); }; break;
                case 2: cmp = (x, y) => { int c = x.Size.CompareTo(y.Size); return c != 0 ? c : byName(x, y); }; break;
                case 3: cmp = (x, y) => { int c = x.Time.CompareTo(y.Time); return c != 0 ? c : byName(x, y); }; break;
                case 4: cmp = (x, y) => x.Order.CompareTo(y.Order); break;
                // Only the low eight attribute bits are compared, such as ReadOnly, Hidden,
                // System, Directory and Archive.
                case 5: cmp = (x, y) => { int c = ((int)x.Attr & 255).CompareTo((int)y.Attr & 255); return c != 0 ? c : byName(x, y); }; break;
                // Names are compared ignoring case, then by ordinal code. For example, "A.txt"
                // sorts before "a.txt" because 0x41 < 0x61.
                case 6: cmp = (x, y) => { int c = string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); return c != 0 ? c : string.CompareOrdinal(x.Name, y.Name); }; break;
            }
            Comparison<Entry> final = SortDesc
                ? (x, y) => -cmp(x, y) : cmp;
            var result = new List<Entry>();
            if (FoldersFirst)
            {
                // 拡張子・サイズ順ではフォルダは名前で並べる
                var dcmp = (SortKind == 1 || SortKind == 2)
                    ? (SortDesc ? (x, y) => -byName(x, y) : byName)
                    : final;
                dirs.Sort(dcmp);
                files.Sort(final);
                result.AddRange(dirs); result.AddRange(files);
            }
            else { result.AddRange(dirs); result.AddRange(files); result.Sort(final); }
            return result;
        }

        // ---- ZIP をフォルダのように眺める ----
        public string ArcFile;        // 表示中の ZIP
        public string ArcDir = "";    // ZIP 内の現在位置（"" = ZIP 直下、末尾 "/"）
        /// <summary>
        /// Path shown in place of the ZIP's own path, used when the ZIP is a temporary copy of a
        /// nested one.
        /// </summary>
        public string ArcDisplay;

        // ---- 入れ子 ZIP ----
        public class ArcFrame { public string Zip, Dir, Display, Name; }
        /// <summary>
        /// ArcStack[0] holds the outermost archive.
        /// </summary>
        public readonly List<ArcFrame> ArcStack = new List<ArcFrame>();

        public bool InArchive { get { return ArcFile != null; } }
        // 履歴などに残す「実ディスク上の場所」（ZIP の中や一時展開を指さない）
        public string RealPath
        {
            get
            {
                // When archives are nested, the folder of the outermost ZIP on disk is returned.
                // Otherwise the folder of ArcFile is returned.
                return InArchive
                    ? Path.GetDirectoryName(ArcStack.Count > 0 ? ArcStack[0].Zip : ArcFile)
                    : CurrentPath;
            }
        }

        // 一時展開 ZIP の中の ZIP を、同じ窓の中で開いたままにする
        public bool EnterNestedArchive(string tmpZip, string name)
        {
            // The header shows the nested ZIP as if it sat inside the current view, even though
            // tmpZip lives elsewhere.
            string logicalPath = Path.Combine(CurrentPath, name);

            // The frame is pushed before loading. Because display is non-null, LoadArchive keeps
            // the stack. The frame is popped again if the load fails.
            ArcStack.Add(new ArcFrame { Zip = ArcFile, Dir = ArcDir, Display = ArcDisplay, Name = name });
            if (LoadArchive(tmpZip, "", null, logicalPath)) return true;
            ArcStack.RemoveAt(ArcStack.Count - 1);
            return false;
        }

        public bool LeaveNestedArchive()
        {
            if (ArcStack.Count == 0) return false;
            var fr = ArcStack[ArcStack.Count - 1]; ArcStack.RemoveAt(ArcStack.Count - 1);
            // Reopens the outer archive at its saved folder with the cursor on the nested ZIP.
            // Display falls back to the ZIP path so that a non-null display keeps the remaining
            // frames.
            return LoadArchive(fr.Zip, fr.Dir, fr.Name, fr.Display ?? fr.Zip);
        }

        /// <summary>
        /// Only entries starting with inner are kept. Direct children become file rows, and deeper
        /// entries collapse into one folder row per first segment. For example, with inner "docs/",
        /// the entries "docs/a.txt" and "docs/img/b.png" give the file a.txt and the folder img
        /// with ArcName "docs/img/".
        /// </summary>
        public bool LoadArchive(string zip, string inner, string focusName = null, string display = null)
        {
            try
            {
                inner = inner ?? "";
                var list = new List<Entry>();
                // At the archive root, ".." leaves the archive for the ZIP's folder. Deeper
                // inside, it points at the ZIP itself.
                list.Add(new Entry { Name = "..", IsParent = true, IsDir = true,
                    FullPath = inner.Length == 0 ? Path.GetDirectoryName(zip) : zip });

                var dirs = new List<Entry>(); var files = new List<Entry>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in Archive.List(zip))
                {
                    if (!it.Name.StartsWith(inner, StringComparison.OrdinalIgnoreCase)) continue;
                    string rest = it.Name.Substring(inner.Length);
                    // An empty remainder is the entry for the inner folder itself.
                    if (rest.Length == 0) continue;
                    int slash = rest.IndexOf('/');
                    if (slash >= 0)     // さらに下の階層 → そのフォルダを一行にまとめる
                    {
                        string d = rest.Substring(0, slash);
                        // seen keeps a folder listed once, however many entries lie under it. Its
                        // time comes from the first such entry.
                        if (d.Length == 0 || !seen.Add(d)) continue;
                        dirs.Add(new Entry { Name = d, IsDir = true, ArcName = inner + d + "/",
                            FullPath = Path.Combine(zip, (inner + d).Replace('/', Path.DirectorySeparatorChar)),
                            Time = it.Time });
                    }
                    else                // このフォルダ直下のファイル
                        files.Add(new Entry { Name = rest, ArcName = it.Name, Size = it.Size, Time = it.Time,
                            FullPath = Path.Combine(zip, it.Name.Replace('/', Path.DirectorySeparatorChar)) });
                }
                // Folders are numbered before files, so SortKind 4 lists folders first here.
                int oi = 0;
                foreach (var d in dirs) d.Order = oi++;
                foreach (var f in files) f.Order = oi++;
                list.AddRange(Sorted(dirs, files));

                if (watcher != null) { try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { } watcher = null; }
                // History gets an entry only when entering an archive from a disk folder. Moving
                // within the archive adds nothing.
                if (!string.IsNullOrEmpty(CurrentPath) && !InArchive && !navigating)
                { navBack.Add(CurrentPath); navFwd.Clear(); }
                // An explicit display replaces ArcDisplay. The same ZIP without one keeps the
                // display and stack, while a different ZIP resets both.
                if (display != null) ArcDisplay = display;
                else if (!string.Equals(zip, ArcFile, StringComparison.OrdinalIgnoreCase))
                { ArcDisplay = null; ArcStack.Clear(); }
                ArcFile = zip; ArcDir = inner;
                Items = list;
                string disp = ArcDisplay ?? zip;
                // For example, disp "C:\x\a.zip" with inner "docs/img/" gives
                // "C:\x\a.zip\docs\img".
                CurrentPath = inner.Length == 0 ? disp : Path.Combine(disp, inner.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
                CursorIndex = 0; TopIndex = 0;
                if (focusName != null)
                    for (int i = 0; i < Items.Count; i++)
                        if (Items[i].Name.Equals(focusName, StringComparison.OrdinalIgnoreCase)) { CursorIndex = i; break; }
                UpdateInfo();
                Info = "[ZIP] " + Info;
                EnsureVisible();
                Invalidate();
                if (Changed != null) Changed(this);
                return true;
            }
            catch (Exception ex)
            {
                if (Error != null) Error(this, "ZIP を開けません: " + Path.GetFileName(zip) + "（" + ex.Message + "）");
                return false;
            }
        }

        /// <summary>
        /// Clamps to the list. For example, 10 rows, cursor 8 and delta +5 give 9.
        /// </summary>
        public void MoveCursor(int delta)
        {
            if (Items.Count == 0) return;
            CursorIndex = Math.Max(0, Math.Min(Items.Count - 1, CursorIndex + delta));
            EnsureVisible(); Invalidate();
        }

        public void SetCursor(int idx)
        {
            if (Items.Count == 0) return;
            CursorIndex = Math.Max(0, Math.Min(Items.Count - 1, idx));
            EnsureVisible(); Invalidate();
        }

        /// <summary>
        /// Scrolls as little as needed. For example, with 20 visible rows, top 0 and cursor 25, top
        /// becomes 6.
        /// </summary>
        public void EnsureVisible()
        {
            int vis = VisibleRows;
            if (CursorIndex < TopIndex) TopIndex = CursorIndex;
            if (CursorIndex >= TopIndex + vis) TopIndex = CursorIndex - vis + 1;
            if (TopIndex < 0) TopIndex = 0;
        }

        public IEnumerable<Entry> Marked { get { return Items.Where(i => i.Marked); } }
        /// <summary>
        /// Returns the marked rows, otherwise the cursor row unless it is "..", otherwise an empty
        /// list.
        /// </summary>
        public List<Entry> Targets()
        {
            var m = Marked.ToList();
            if (m.Count > 0) return m;
            var c = Current;
            return c != null && !c.IsParent ? new List<Entry> { c } : new List<Entry>();
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is T, with one decimal below
        /// 10. For example, 1536 gives "1.5K", 250000 gives "244K" and 5000000 gives "4.8M".
        /// </summary>
        public static string FormatSize(long s)
        {
            if (s < 1024) return s + "B";
            double v = s / 1024.0; string[] u = { "K", "M", "G", "T" }; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return (v < 10 ? v.ToString("0.0") : v.ToString("0")) + u[i];
        }

        Bitmap IconFor(Entry e)
        {
            string key; bool unique = false;
            if (e.IsParent) key = "<parent>";
            else if (e.IsDir) key = "<dir>";
            else
            {
                string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                unique = ext == ".exe" || ext == ".ico" || ext == ".lnk" || ext == ".url";
                // Files that can carry their own icon are looked up per path. Others share one
                // lookup per extension.
                key = unique ? e.FullPath : (ext.Length > 0 ? ext : "<noext>");
            }
            Bitmap bmp;
            if (iconCache.TryGetValue(key, out bmp)) return bmp;
            // ".." gets no bitmap, so OnPaint draws an arrow instead.
            if (e.IsParent) bmp = null;
            else if (e.IsDir) bmp = Native.GetSmallIcon("folder", true, true);
            else
                bmp = unique ? Native.GetSmallIcon(e.FullPath, false, false)
                             : Native.GetSmallIcon("x" + Path.GetExtension(e.Name), false, true);

            if (iconCache.Count > 2000) iconCache.Clear();
            iconCache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// Draws the header, then the visible rows, then a scroll thumb when the list overflows.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.Clear(Theme.Bg);
            int rowH = RowHeight;
            int headerH = HeaderHeight;
            int w = Width;
            int pad = 6;
            TextFormatFlags tf = TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

            // header: path left (ellipsis), free-space info right
            string info = Info;
            int infoW = TextRenderer.MeasureText(info, ListFont, Size.Empty, tf).Width;
            // Leaves room at the right for the info text, and is never narrower than 10.
            Rectangle hr = new Rectangle(pad, 0, Math.Max(10, w - infoW - pad * 3), headerH);
            TextRenderer.DrawText(g, CurrentPath, ListFont, hr, Active ? Theme.HeaderAct : Theme.Header, tf | TextFormatFlags.PathEllipsis);
            TextRenderer.DrawText(g, info, ListFont, new Rectangle(w - infoW - pad, 0, infoW, headerH), Theme.Faint, tf);
            // アクティブペインの目印（ヘッダ下端の帯）
            if (Active)
            {
                // Slanted bar up to 30 px wide and 4 px tall along the bottom of the header. The
                // smoothing mode is restored afterwards.
                int accW = Math.Min(w - pad * 2, 30);
                int th = 4, cut = 3;
                var acc = new PointF[] { new PointF(pad, headerH - th), new PointF(pad + accW - cut, headerH - th),
                                         new PointF(pad + accW, headerH), new PointF(pad + cut, headerH) };
                var sm0 = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var ab = new SolidBrush(Theme.Accent)) g.FillPolygon(ab, acc);
                g.SmoothingMode = sm0;
            }

            // rowH - 6, at least 16 but never taller than the row. For example, rowH 20 gives 16,
            // 30 gives 24 and 12 gives 12.
            int iconSz = Math.Min(Math.Max(16, rowH - 6), Math.Max(10, rowH));   // 行（フォント高）に収まる大きさ
            int dateW = TextRenderer.MeasureText("00/00/00 00:00", ListFont, Size.Empty, tf).Width;
            int sizeW = TextRenderer.MeasureText("000.0K", ListFont, Size.Empty, tf).Width;
            // Hidden columns take no width, so the name column widens. For example, w 500, dateW
            // 90 and sizeW 50 give dateX 404 and sizeX 344.
            bool showDate = w > 360, showSize = w > 240;
            int rightEdge = w - pad;
            int dateX = rightEdge - (showDate ? dateW : 0);
            int sizeX = dateX - (showSize ? sizeW + 10 : 0);
            // 拡張子カラム（名前から拡張子だけ分けて表示する指定時）
            int nameL = ShowIcons ? pad + iconSz + 6 : pad + 4;
            int extW = SeparateExt ? TextRenderer.MeasureText(new string('m', Math.Max(1, ExtChars)), ListFont, Size.Empty, tf).Width + 8 : 0;
            int extL = sizeX - 8 - extW;
            int nameW = Math.Max(10, sizeX - nameL - 8 - extW);
            // The loop runs to vis inclusive, so a partly visible last row is drawn too.
            for (int k = 0, vis = VisibleRows; k <= vis; k++)
            {
                int idx = TopIndex + k;
                if (idx >= Items.Count) break;
                Entry it = Items[idx];
                int y = headerH + k * rowH;
                Rectangle row = new Rectangle(0, y, w, rowH);

                // The cursor colour wins over the mark background. Marked rows also get a 4 px
                // bar, plus a ring when they carry the cursor.
                if (idx == CursorIndex)
                {
                    using (var b = new SolidBrush(Active ? Theme.CursorAct : Theme.CursorIna)) g.FillRectangle(b, row);
                }
                else if (it.Marked)
                {
                    using (var b = new SolidBrush(Theme.MarkBg)) g.FillRectangle(b, row);
                }
                if (it.Marked)
                {
                    using (var b = new SolidBrush(Theme.MarkBar)) g.FillRectangle(b, 0, y, 4, rowH);
                    if (idx == CursorIndex)
                        using (var p = new Pen(Theme.MarkRing)) g.DrawRectangle(p, 4, y, w - 5, rowH - 1);
                }

                Bitmap bmp = ShowIcons ? IconFor(it) : null;
                int iconY = y + (rowH - iconSz) / 2;
                if (!ShowIcons)
                {
                    // アイコン非表示 → アイコン欄を空けて文字を左に寄せる（上で反映済み）
                }
                else if (bmp != null) g.DrawImage(bmp, pad, iconY, iconSz, iconSz);
                else if (it.IsParent)
                    TextRenderer.DrawText(g, "↑", ListFont, new Rectangle(pad, y, iconSz, rowH), Theme.Dim, tf | TextFormatFlags.HorizontalCenter);
                else if (it.IsDir) using (var fb = new SolidBrush(Theme.FolderIcon)) g.FillRectangle(fb, pad + 1, iconY + 3, iconSz - 2, iconSz - 5);
                else using (var pen = new Pen(Theme.Dim)) g.DrawRectangle(pen, pad + 3, iconY + 1, iconSz - 7, iconSz - 3);

                // A name colour from Theme.NameColor is kept on the cursor row. Only the default
                // colours switch to CursorText on the active pane.
                Color? nameC = it.IsParent ? null : Theme.NameColor(it.Name, it.IsDir);
                Color nameColor = nameC.HasValue ? nameC.Value
                    : it.IsDir ? Theme.TextDir : Theme.Text;
                if (idx == CursorIndex && Active && !nameC.HasValue)
                    nameColor = Theme.CursorText;   // 色名なしはカーソル帯の上で反転
                string extPart = it.IsDir || it.IsParent ? "" : Path.GetExtension(it.Name);
                // The extension is dropped when it is just "." or the whole name, as for
                // ".gitignore".
                if (extPart.Length <= 1 || extPart.Length == it.Name.Length) extPart = "";
                // ColorExtOnly 指定時は拡張子だけ色を付ける
                Color mainC = nameColor, extC = nameColor;
                if (nameC.HasValue && ColorExtOnly && extPart.Length > 0)
                {
                    mainC = idx == CursorIndex && Active ? Theme.CursorText : Theme.Text;
                    extC = nameC.Value;
                }
                // The name is drawn in one piece, or with the extension without its dot in its own
                // column, or with the extension right after the base name in a second colour.
                if (extPart.Length == 0 || (!SeparateExt && mainC == extC))
                    TextRenderer.DrawText(g, it.Name, ListFont, new Rectangle(nameL, y, nameW, rowH), nameColor, tf | TextFormatFlags.EndEllipsis);
                else if (SeparateExt)
                {
                    TextRenderer.DrawText(g, it.Name.Substring(0, it.Name.Length - extPart.Length), ListFont,
                        new Rectangle(nameL, y, nameW, rowH), mainC, tf | TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(g, extPart.Substring(1), ListFont,
                        new Rectangle(extL, y, extW, rowH), extC, tf | TextFormatFlags.EndEllipsis);
                }
                else
                {
                    // 拡張子を名前の直後に別色で描く
                    TextFormatFlags nt = tf | TextFormatFlags.NoPadding;
                    int extW2 = TextRenderer.MeasureText(g, extPart, ListFont, Size.Empty, nt).Width;
                    string baseName = it.Name.Substring(0, it.Name.Length - extPart.Length);
                    // The base width is capped so the extension still fits. NoPadding lets the two
                    // parts abut.
                    int baseW = Math.Min(TextRenderer.MeasureText(g, baseName, ListFont, Size.Empty, nt).Width, Math.Max(10, nameW - extW2));
                    TextRenderer.DrawText(g, baseName, ListFont, new Rectangle(nameL, y, baseW, rowH), mainC, nt | TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(g, extPart, ListFont, new Rectangle(nameL + baseW, y, extW2 + 2, rowH), extC, nt);
                }

                if (!it.IsParent)
                {
                    Color sub = (idx == CursorIndex && Active) ? Theme.CursorDim : Theme.Dim;
                    if (showSize && !it.IsDir)
                        TextRenderer.DrawText(g, FormatSize(it.Size), ListFont, new Rectangle(sizeX, y, sizeW, rowH), sub, tf | TextFormatFlags.Right);
                    if (showDate)
                        TextRenderer.DrawText(g, it.Time.ToString("yy/MM/dd HH:mm"), ListFont, new Rectangle(dateX, y, dateW, rowH), sub, tf | TextFormatFlags.Right);
                }
            }

            // The thumb is proportional to the list. For example, 100 rows, 20 visible, a 400 px
            // area and top 40 give barH 80 at 160 px below the header.
            if (Items.Count > VisibleRows)
            {
                int barAreaH = Height - headerH;
                int barH = Math.Max(16, barAreaH * VisibleRows / Items.Count);
                int barY = headerH + (barAreaH - barH) * TopIndex / Math.Max(1, Items.Count - VisibleRows);
                using (var b = new SolidBrush(Theme.Scroll)) g.FillRectangle(b, w - 3, barY, 2, barH);
            }
        }

        Point dragStart;
        bool dragArmed;

        /// <summary>
        /// A left click on the header moves the whole window through Native.StartDrag. A click
        /// below the last row neither moves the cursor nor arms a drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (Clicked != null) Clicked(this);
            if (e.Y < HeaderHeight)
            {
                // ヘッダは掴みしろ＝左クリックで窓ごと動かせる
                if (e.Button == MouseButtons.Left)
                {
                    var f = FindForm();
                    if (f != null) Native.StartDrag(f.Handle, 2);
                }
                return;
            }
            int idx = TopIndex + (e.Y - HeaderHeight) / RowHeight;
            if (idx < Items.Count) SetCursor(idx);
            dragArmed = e.Button == MouseButtons.Left && idx < Items.Count;
            dragStart = e.Location;
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragArmed = false; }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A drag starts only after the pointer passes the system drag size. Archive contents
            // are refused through Error.
            if (!dragArmed || (e.Button & MouseButtons.Left) == 0) return;
            var ds = SystemInformation.DragSize;
            if (Math.Abs(e.X - dragStart.X) < ds.Width && Math.Abs(e.Y - dragStart.Y) < ds.Height) return;
            dragArmed = false;
            if (InArchive) { if (Error != null) Error(this, "ZIP の中からはドラッグできません（C で取り出してください）"); return; }
            Entry cur = Current;
            // ".." alone cannot be dragged, but marked rows can be when ".." has the cursor.
            if (cur == null || (cur.IsParent && !Items.Any(i => i.Marked))) return;
            var paths = Items.Where(i => i.Marked && !i.IsParent).Select(i => i.FullPath).ToList();
            var arr = paths.Count > 0 ? paths : new List<string> { cur.FullPath };
            var data = new DataObject(DataFormats.FileDrop, arr.ToArray());
            // DoDragDrop blocks until the drop ends. The flag makes DropEffect reject a drop back
            // onto this pane.
            dropFromSelf = true;
            try { DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
            finally { dropFromSelf = false; }
        }

        bool dropFromSelf;
        /// <summary>
        /// Checked in order: no effect inside an archive, for its own drag or without file paths.
        /// Then Ctrl copies, Shift moves, the same drive moves, and otherwise copy is preferred
        /// over move.
        /// </summary>
        DragDropEffects DropEffect(DragEventArgs e)
        {
            if (InArchive || dropFromSelf || !e.Data.GetDataPresent(DataFormats.FileDrop)) return DragDropEffects.None;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return DragDropEffects.None;
            // Modifier bits in DragEventArgs.KeyState.
            const int MK_CONTROL = 0x0008, MK_SHIFT = 0x0004;
            bool ctrl = (e.KeyState & MK_CONTROL) != 0, shift = (e.KeyState & MK_SHIFT) != 0;
            bool allowMove = (e.AllowedEffect & DragDropEffects.Move) != 0;
            bool allowCopy = (e.AllowedEffect & DragDropEffects.Copy) != 0;
            if (ctrl && allowCopy) return DragDropEffects.Copy;   // Ctrl
            if (shift && allowMove) return DragDropEffects.Move;  // Shift
            // エクスプローラーと同じく、修飾なしで同じドライブへ落とした場合は移動とする
            bool same = false;
            // Only the first path's root is compared. For example, "C:\a\b.txt" and "c:\x" count
            // as the same drive.
            try { same = string.Equals(Path.GetPathRoot(paths[0]), Path.GetPathRoot(CurrentPath), StringComparison.OrdinalIgnoreCase); } catch { }
            if (same && allowMove) return DragDropEffects.Move;
            return allowCopy ? DragDropEffects.Copy : allowMove ? DragDropEffects.Move : DragDropEffects.None;
        }
        protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); e.Effect = DropEffect(e); }
        protected override void OnDragOver(DragEventArgs e) { base.OnDragOver(e); e.Effect = DropEffect(e); }
        protected override void OnDragDrop(DragEventArgs e)
        {
            // 受け付けられないドロップは無視する
            base.OnDragDrop(e);
            // The effect is worked out again from the keys held at the moment of the drop.
            DragDropEffects eff = DropEffect(e);
            if (eff == DragDropEffects.None) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && FilesDropped != null) FilesDropped(this, paths.ToList(), eff == DragDropEffects.Move);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Y >= HeaderHeight && Current != null && ItemDoubleClick != null) ItemDoubleClick(this, Current);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One notch is a Delta of 120, so -120 scrolls down 3 lines. Smaller deltas round to
            // 0. Only the view scrolls, while the cursor stays put.
            int lines = -e.Delta / 120 * 3;   // ホイール1段で3行
            TopIndex = Math.Max(0, Math.Min(Math.Max(0, Items.Count - VisibleRows), TopIndex + lines));
            Invalidate();
        }

        /// <summary>
        /// VisibleRows changes with the height, so the cursor is kept in view.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); EnsureVisible(); }
        /// <summary>
        /// When Edge.Transparent returns true, the message is not passed on to the base control.
        /// </summary>
        protected override void WndProc(ref Message m) { if (Edge.Transparent(this, ref m)) return; base.WndProc(ref m); }
    }
}
