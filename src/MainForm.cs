/*
 * Runs the main window of a keyboard-driven two-pane file manager. The constructor reads its
 * options from st.Own, builds one to four stacked pairs of panes and picks the active pane.
 * ProcessCmdKey turns keys into actions on the active pane act and its partner Other. Copy, move,
 * delete, archive work and file search run on background threads and report through BeginInvoke
 * into Log, which feeds the status line and the log panel. The busy, arcBusy and finding flags
 * block overlapping work, and Esc raises the cancel flags. Options reach st.Own from the settings
 * dialog, from ini reloads that a file watcher notices, and from SaveAll on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>
    /// メイン画面。2ペイン構成（終了は Q）。
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Upper bound on stacked pairs. The constructor clamps the saved Groups count to
        /// 1..MaxGroups, and AddGroup refuses to insert past it, so groups.Count stays within that
        /// range.
        /// </summary>
        const int MaxGroups = 4;

        readonly Settings st;
        /// <summary>
        /// Holds one Grp per stacked pair, top to bottom, and DoLayout gives the first entry the
        /// top slot. The constructor adds at least one pair and CloseGroup refuses to remove the
        /// last, so groups[gi] has an entry to find.
        /// </summary>
        readonly List<Grp> groups = new List<Grp>();   // 上から順（Alt+↑↓ で操作）
        /// <summary>
        /// Index into groups of the pair that holds the cursor; left and right read through it. The
        /// constructor clamp, the bounds check in MoveGroup and the Math.Min in CloseGroup keep it
        /// in range. Activate rewrites it when a click lands on a pane of another pair.
        /// </summary>
        int gi;                                         // 今の番号
        /// <summary>
        /// The pane that receives keys. Activate and SwitchTo set it to a pane of groups[gi] and
        /// flip the Active flag of both the old and the new pane. CloseGroup clears it briefly so
        /// that SwitchTo does not touch a disposed pane.
        /// </summary>
        Pane act;                                       // いまカーソルのある側

        bool confirmDelete = true;
        bool confirmCopy;
        bool confirmMove;
        bool confirmQuit;
        bool cursorLoop = true;
        bool mkdirEnter = true;
        bool followLink = true;
        ViewerPrefs vprefs;
        /// <summary>
        /// AddHistory keeps this list free of case-insensitive duplicates, puts the newest folder
        /// first and cuts it to historyMax. SaveHistory writes it back under the keys D000, D001
        /// and so on.
        /// </summary>
        readonly List<string> history = new List<string>();   // 訪れたフォルダ履歴（先頭が新しい）
        bool enterViewer = true;   // Enter は内部ビューア
        int historyMax = 50;       // 履歴の保存件数
        /// <summary>
        /// TransferTo sets this for each run, and Esc sets its Cancelled flag while busy is true.
        /// It is not cleared afterwards, so the Escape case also checks busy.
        /// </summary>
        Ops curOps;                // いまのコピー・移動（中止用）
        string iconColor;          // アイコンの色（16進・空なら標準色）
        /// <summary>
        /// Tenths of a point, clamped to 0..240 when read. For example, 120 gives 12 pt popups, and
        /// 0 makes PopupFont return the list font itself.
        /// </summary>
        int popupSize10 = 0;       // ポップアップの文字の大きさ ×10（0＝画面と同じ）
        Font popupFont;            // popupSize10 から作ったフォント（キャッシュ）
        bool extractToFolder = true; // 展開先にフォルダを作る
        bool moveAfterOpen = false;  // 実行してカーソルを 1 つ送る
        bool initialKey = false;     // ポップアップを頭文字のキーで探す
        /// <summary>
        /// Read through LoadOpacity, which clamps it to 20..99. ApplyOpacity turns it into
        /// Form.Opacity, so 85 becomes 0.85 while opacityOn is true.
        /// </summary>
        int opacityLevel = 85;       // 透明度 20〜99（%）
        bool opacityOn = false;      // 効かせているか（T で切り替え）

        Font font;
        float fontSize;

        /// <summary>
        /// DoLayout places both panels by hand. status takes the bottom row of StatusH pixels, and
        /// logPanel sits directly above it when logOpen is set. Each panel paints itself through
        /// PaintStatus or PaintLog.
        /// </summary>
        readonly Control status = new BufferedPanel();
        readonly Control logPanel = new BufferedPanel();
        /// <summary>
        /// Newest entry last. Log trims the list to 1000 entries by dropping the oldest, and
        /// PaintStatus shows only the final entry.
        /// </summary>
        readonly List<LogEntry> log = new List<LogEntry>();
        int logLines = 12;
        bool logOpen;
        /// <summary>
        /// How many entries the log panel is scrolled back from the newest. Log resets it to 0, and
        /// ScrollLog clamps it so the visible window does not start before the first entry.
        /// </summary>
        int logScroll;

        /// <summary>
        /// Share of the usable width given to the left pane of every pair. The constructor and the
        /// Alt+arrow keys keep it within 0.1..0.9, and the numeric-pad plus and minus keys reset it
        /// to 0.5.
        /// </summary>
        double split = 0.5;
        /// <summary>
        /// The empty string means search mode with nothing typed yet. ProcessCmdKey tests for null,
        /// so only EndSearch leaves the mode.
        /// </summary>
        string search;           // 検索中の文字列（null で検索モードでない）
        TextBox searchBox;       // 検索文字列の編集欄（ステータス行）
        const int Grip = 6;      // タイトルバー無し時に端をつかめる幅

        /// <summary>
        /// Window message and hit-test codes of the Win32 API. WndProc uses them to let a
        /// borderless window be resized from its edges.
        /// </summary>
        const int WM_NCHITTEST = 0x84;
        const int HT_LEFT = 10, HT_RIGHT = 11, HT_TOP = 12, HT_TOPLEFT = 13, HT_TOPRIGHT = 14;
        const int HT_BOTTOM = 15, HT_BOTTOMLEFT = 16, HT_BOTTOMRIGHT = 17;

        /// <summary>
        /// The watcher only restarts iniTimer. The reload itself happens on the timer's Tick, once
        /// changes have been quiet for 500 ms.
        /// </summary>
        FileSystemWatcher iniWatcher;
        System.Windows.Forms.Timer iniTimer;
        /// <summary>
        /// The cancel flags are volatile because worker threads poll them while the UI thread sets
        /// them on Esc. The plain busy flags are read and written on the UI thread, and workers
        /// clear them only through BeginInvoke.
        /// </summary>
        volatile bool arcCancel;
        bool arcBusy;
        volatile bool findCancel;
        bool finding;
        /// <summary>
        /// The last Shift+F query. It is offered again as the default and used in the not-found
        /// message of FindDone.
        /// </summary>
        string lastFind;
        HintForm hint;
        MemoForm memo;
        /// <summary>
        /// True while a copy, move or delete thread runs. Transfer, DropFiles and DeleteSel refuse
        /// to start another, the Shift+C key checks it, and OnFormClosing asks before closing.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set by Shift+Q just before Close, so that OnFormClosing skips SaveAll.
        /// </summary>
        bool quitNoSave;
        bool forceClose;

        public MainForm()
        {
            // Settings are loaded first because the theme, opacity, icon, window bounds and fonts
            // below all read st.Own.
            st = Settings.Load();
            // Records the ini's current write time in st.SelfStamp. Any exception is ignored so
            // that startup goes on.
            try { st.SelfStamp = File.GetLastWriteTimeUtc(st.IniPath); } catch { }
            Theme.Apply(st.Own);
            LoadOpacity(st.Own);
            Text = "Nush";

            // The ?? covers a null from Get, and both paths fall back to the hex form of
            // Res.DefaultIconColor.
            iconColor = st.Own.Get("Window", "IconColor", Theme.Hex(Res.DefaultIconColor)) ?? Theme.Hex(Res.DefaultIconColor);
            // 旧版の既定（青）のままなら、今の既定色へ移す
            if (string.Equals(iconColor.TrimStart('#'), "3B78C8", StringComparison.OrdinalIgnoreCase))
                iconColor = Theme.Hex(Res.DefaultIconColor);
            // Runs only after the legacy value has been mapped, so the window gets the final
            // colour.
            ApplyIcon();

            BackColor = Theme.Border;
            Padding = new Padding(1);
            // KeyPreview lets the form see key events before the focused pane. Most keys are
            // handled earlier still, in ProcessCmdKey.
            KeyPreview = true;
            DoubleBuffered = true;
            // タイトルバーは Ini の設定に従う（既定は表示）
            bool titleBar = st.Own.GetInt("Window", "TitleBar", 1) == 1;
            // Without a border the window has no frame to grab, so WndProc answers WM_NCHITTEST
            // itself for a Grip-wide strip along each edge.
            FormBorderStyle = titleBar ? FormBorderStyle.Sizable : FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // By default the window sits 80 pixels inside the primary working area. Width and
            // height default to 1340 by 640 unless the area minus 160 is smaller; for example, a
            // 1280-wide area gives a width of 1120.
            Bounds = new Rectangle(
                st.Own.GetInt("Window", "X", wa.X + 80),
                st.Own.GetInt("Window", "Y", wa.Y + 80),
                st.Own.GetInt("Window", "W", Math.Min(1340, wa.Width - 160)),
                st.Own.GetInt("Window", "H", Math.Min(640, wa.Height - 160)));
            // A saved position on a monitor that is no longer attached would leave the window out
            // of reach. Only the location is reset, so the saved size stays.
            if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(Bounds))) // 画面外なら戻す
                Location = new Point(wa.X + 80, wa.Y + 80);
            // Split is stored as a whole percentage. For example, 30 gives 0.3, and 5 is raised to
            // 0.1 so that neither pane disappears.
            split = Math.Max(0.1, Math.Min(0.9, st.Own.GetInt("Window", "Split", 50) / 100.0));
            logOpen = st.Own.GetInt("Window", "LogOpen", 0) == 1;
            // The log panel keeps between 3 and 50 visible lines whatever the ini says.
            logLines = Math.Max(3, Math.Min(50, st.Own.GetInt("Window", "LogLines", 12)));
            // The 1024L factors make the product a long before it can overflow int. The default
            // 20480 becomes 21474836480 bytes, which is beyond int.MaxValue. Negative values are
            // lifted to 0.
            Archive.MaxBytes = Math.Max(0, st.Own.GetInt("General", "MaxExtractMB", 20480)) * 1024L * 1024L;
            Archive.CleanStaleTemp(); // 前回異常終了で残った一時フォルダを掃除

            // Size10 is in tenths of a point, so 105 gives 10.5 pt. Values outside 70..240 are
            // clamped to 7..24 pt.
            fontSize = Math.Max(7f, Math.Min(24f, st.Own.GetInt("Font", "Size10", 105) / 10f));
            font = MakeFont(st.Own.Get("Font", "Name", ""), fontSize);

            confirmDelete = st.Own.GetInt("General", "ConfirmDelete", 1) == 1;
            confirmCopy = st.Own.GetInt("General", "ConfirmCopy", 0) == 1;
            confirmMove = st.Own.GetInt("General", "ConfirmMove", 0) == 1;
            confirmQuit = st.Own.GetInt("General", "ConfirmQuit", 0) == 1;
            cursorLoop = st.Own.GetInt("General", "CursorLoop", 1) == 1;
            mkdirEnter = st.Own.GetInt("General", "MakeDirEnter", 1) == 1;
            followLink = st.Own.GetInt("General", "FollowLink", 1) == 1;
            Pane.RememberCursor = st.Own.GetInt("General", "RememberCursor", 1) == 1;
            popupSize10 = Math.Max(0, Math.Min(240, st.Own.GetInt("Popup", "FontSize10", 0)));
            Pane.SeparateExt = st.Own.GetInt("Display", "SeparateExt", 0) == 1;
            Pane.ColorExtOnly = st.Own.GetInt("Display", "ColorExtOnly", 1) == 1;
            Pane.ExtChars = Math.Max(2, Math.Min(12, st.Own.GetInt("Display", "ExtChars", 4)));
            Pane.ShowIcons = st.Own.GetInt("Display", "ShowIcons", 1) == 1;
            moveAfterOpen = st.Own.GetInt("General", "MoveAfterOpen", 0) == 1;
            initialKey = st.Own.GetInt("Popup", "InitialKey", 0) == 1;
            vprefs = ViewerPrefs.Load(st.Own);
            extractToFolder = st.Own.GetInt("General", "ExtractToFolder", 1) == 1;
            enterViewer = !string.Equals(st.Own.Get("General", "EnterAction", "Viewer"), "Assoc", StringComparison.OrdinalIgnoreCase);
            historyMax = Math.Max(5, Math.Min(200, st.Own.GetInt("History", "Max", 50)));
            // Reads slots D000 up to historyMax-1. Empty slots and paths already present (compared
            // case-insensitively) are skipped, so gaps in the numbering are harmless.
            for (int i = 0; i < historyMax; i++)
            {
                string p = NormDir(st.Own.Get("History", "D" + i.ToString("000"), null));
                if (!string.IsNullOrEmpty(p) && !history.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                    history.Add(p);
            }

            Pane.LineSpace = Math.Max(-8, Math.Min(20, st.Own.GetInt("Font", "LineSpacing", 0)));

            // The status row also works as a drag handle. A left press hands the window handle to
            // Native.StartDrag, and a double click opens or closes the log panel.
            status.Paint += (s, e) => PaintStatus(e);
            status.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Native.StartDrag(Handle, 2); };
            status.MouseDoubleClick += (s, e) => ToggleLog();
            logPanel.Paint += (s, e) => PaintLog(e);
            // Wheel up scrolls three entries back into older log lines, and wheel down scrolls
            // three towards the newest. ScrollLog clamps the result.
            logPanel.MouseWheel += (s, e) => ScrollLog(e.Delta > 0 ? 3 : -3);
            Controls.Add(status);
            Controls.Add(logPanel);

            // Used when a saved folder is empty, missing or fails to load, so every pane starts on
            // some folder.
            string localFallback = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The pair count is clamped to 1 to MaxGroups (4), and Cur after the loop is clamped to
            // the pairs actually made.
            int n = Math.Max(1, Math.Min(MaxGroups, st.Own.GetInt("Pane", "Groups", 1)));
            // For each pair, the two panes are created, their saved sort codes applied, and then
            // the saved paths loaded. For pair 0, the single-pair keys Left and Right are read
            // only when Left0 or Right0 is absent.
            for (int i = 0; i < n; i++)
            {
                var g = new Grp { L = NewPane(), R = NewPane() };
                groups.Add(g);
                string lp = st.Own.Get("Pane", "Left" + i, null);
                string rp = st.Own.Get("Pane", "Right" + i, null);
                if (i == 0) // 旧版（ペア1つ）の値と互換
                {
                    if (lp == null) lp = st.Own.Get("Pane", "Left", "");
                    if (rp == null) rp = st.Own.Get("Pane", "Right", "");
                }
                ApplySort(g.L, st.Own.Get("Pane", "SortL" + i, "0"));
                ApplySort(g.R, st.Own.Get("Pane", "SortR" + i, "0"));
                // SafeDir filters out empty and missing paths before Load is tried. If Load still
                // returns false, the pane falls back to the profile folder.
                if (!SafeDir(lp) || !g.L.Load(lp)) g.L.Load(localFallback);
                if (!SafeDir(rp) || !g.R.Load(rp)) g.R.Load(localFallback);
            }
            // Cur is clamped to the pairs just built; for example, a saved 3 with two pairs gives
            // 1.
            gi = Math.Max(0, Math.Min(n - 1, st.Own.GetInt("Pane", "Cur", 0)));
            // left reads groups[gi].L, so gi has to be set first. The cursor starts on the left
            // pane of the saved pair.
            act = left; act.Active = true;

            Log(LogLevel.Ok, "Ready : 設定読み込み完了（登録フォルダ " + st.RegDirs.Count + " 件）");
            WatchIni();
            // 前回に記録したエラーがあれば知らせる
            try
            {
                // The error file's write time, in ticks, is compared with the ErrorSeen value
                // saved earlier, so each new error record is announced once. An ErrorSeen that
                // does not parse reads as 0 and counts as unseen.
                string errPath = Path.Combine(Settings.ConfigDir, "Nush-error.txt");
                if (File.Exists(errPath))
                {
                    long stamp = File.GetLastWriteTime(errPath).Ticks;
                    long seen; long.TryParse(st.Own.Get("General", "ErrorSeen", "0"), out seen);
                    if (stamp > seen)
                    {
                        Log(LogLevel.Error, "前回のエラーの記録があります: " + errPath);
                        // Stored in st.Own only; it reaches disk when the settings are next saved.
                        st.Own.Set("General", "ErrorSeen", stamp.ToString());
                    }
                }
            }
            catch { }
            // Layout runs last, after the fonts, log settings and every pair exist, because
            // DoLayout measures with font and walks groups.
            DoLayout();
        }

        /// <summary>
        /// Both properties read the current pair, so they change whenever gi changes.
        /// </summary>
        Pane left { get { return groups[gi].L; } }
        Pane right { get { return groups[gi].R; } }

        /// <summary>ポップアップ用フォント（popupSize10 が 0 なら画面と同じ）</summary>
        Font PopupFont
        {
            get
            {
                // When popupSize10 is 0, the list font itself is shared. Otherwise the cached font
                // is rebuilt when the requested size differs by more than 0.01 pt or the list
                // font's family has changed.
                if (popupSize10 <= 0) return font;
                if (popupFont == null || Math.Abs(popupFont.SizeInPoints - popupSize10 / 10f) > 0.01f
                    || popupFont.FontFamily.Name != font.FontFamily.Name)
                    popupFont = new Font(font.FontFamily, popupSize10 / 10f);
                return popupFont;
            }
        }

        /// <summary>アイコンをいま選ばれている色で付け直す（標準色なら埋め込みを使う）</summary>
        void ApplyIcon()
        {
            Color c;
            // A colour string that does not parse falls back to the default colour instead of
            // failing.
            if (!Theme.TryParse(iconColor, out c)) c = Res.DefaultIconColor;
            // Icon errors are swallowed, so the window still opens with whatever icon it has.
            try
            {
                // 標準色は埋め込みの .ico、それ以外は線で描く
                if (Res.IsStandardIcon(c)) NushIcon.Apply(this);
                else MonoIcon.Apply(this, c);
            }
            catch { }
        }

        /// <summary>ペインを作る。Changed / Error / DoubleClick はここで Main に結ばれる</summary>
        Pane NewPane()
        {
            // Every pane gets the current list font and the same handlers. ReloadIni, ChangeFont
            // and ShowSettings later push new fonts through AllPanes.
            var p = new Pane { ListFont = font };
            // Every folder change of any pane lands in history. Only changes of the active pane
            // write the pane paths to st.Own through SaveRecent.
            p.Changed += x => { AddHistory(x.RealPath); if (x == act) SaveRecent(); };
            p.Error += (x, m) => Log(LogLevel.Error, m);
            // A double click first makes the clicked pane active, because Open works on act.
            p.ItemDoubleClick += (x, e) => { Activate(x); Open(false); };
            p.Clicked += x => Activate(x);
            p.AllowDrop = true;
            // Drops are forwarded together with the receiving pane, so DropFiles can copy or move
            // into that pane's folder.
            p.FilesDropped += (x, files, move) => DropFiles(x, files, move);
            Controls.Add(p);
            return p;
        }

        /// <summary>Nush.ini の変更を自動で取り込む（エディタで書き換え・上書き保存に対応）</summary>
        void WatchIni()
        {
            try
            {
                // One save can raise several watcher events. Each event restarts this 500 ms
                // timer, so only the quiet period after the last event reaches Tick.
                iniTimer = new System.Windows.Forms.Timer { Interval = 500 };
                iniTimer.Tick += delegate
                {
                    // The timer is stopped first so that it fires once per burst.
                    // IniChangedExternally then decides whether ReloadIni runs.
                    iniTimer.Stop();
                    if (st.IniChangedExternally()) ReloadIni();
                };
                // The watcher filters on the ini's own name in its folder. It reports name, size
                // and last-write changes, which covers both writes in place and saves that replace
                // the file.
                iniWatcher = new FileSystemWatcher(Path.GetDirectoryName(st.IniPath), "Nush.ini")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                FileSystemEventHandler changed = delegate
                {
                    // Watcher events arrive on a pool thread, so the timer is restarted on the UI
                    // thread through BeginInvoke. If BeginInvoke throws, for example once the
                    // window handle is gone, the event is dropped.
                    try { BeginInvoke(new Action(delegate { iniTimer.Stop(); iniTimer.Start(); })); }
                    catch { }
                };
                iniWatcher.Changed += changed;
                iniWatcher.Created += changed;
                // A rename is handled like a change. The handler ignores its arguments, so null is
                // passed.
                iniWatcher.Renamed += (s, e) => changed(s, null);
                iniWatcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        /// <summary>Nush.ini を読み直して、動いている画面に反映する</summary>
        void ReloadIni()
        {
            try
            {
                // The new Ini replaces st.Own entirely, so values set in memory but not yet saved
                // are dropped. The stamp is refreshed right after.
                var ini = Ini.Load(st.IniPath);
                st.Own = ini;
                st.SelfStamp = File.GetLastWriteTimeUtc(st.IniPath);
                confirmDelete = ini.GetInt("General", "ConfirmDelete", 1) == 1;
                confirmCopy = ini.GetInt("General", "ConfirmCopy", 0) == 1;
                confirmMove = ini.GetInt("General", "ConfirmMove", 0) == 1;
                confirmQuit = ini.GetInt("General", "ConfirmQuit", 0) == 1;
                cursorLoop = ini.GetInt("General", "CursorLoop", 1) == 1;
                mkdirEnter = ini.GetInt("General", "MakeDirEnter", 1) == 1;
                followLink = ini.GetInt("General", "FollowLink", 1) == 1;
                Pane.RememberCursor = ini.GetInt("General", "RememberCursor", 1) == 1;
                popupSize10 = Math.Max(0, Math.Min(240, ini.GetInt("Popup", "FontSize10", 0)));
                Pane.SeparateExt = ini.GetInt("Display", "SeparateExt", 0) == 1;
                Pane.ColorExtOnly = ini.GetInt("Display", "ColorExtOnly", 1) == 1;
                LoadOpacity(ini);
                Pane.ExtChars = Math.Max(2, Math.Min(12, ini.GetInt("Display", "ExtChars", 4)));
                Pane.ShowIcons = ini.GetInt("Display", "ShowIcons", 1) == 1;
                moveAfterOpen = ini.GetInt("General", "MoveAfterOpen", 0) == 1;
                initialKey = ini.GetInt("Popup", "InitialKey", 0) == 1;
                vprefs = ViewerPrefs.Load(ini);
                extractToFolder = ini.GetInt("General", "ExtractToFolder", 1) == 1;
                enterViewer = !string.Equals(ini.Get("General", "EnterAction", "Viewer"), "Assoc", StringComparison.OrdinalIgnoreCase);
                Archive.MaxBytes = Math.Max(0, ini.GetInt("General", "MaxExtractMB", 20480)) * 1024L * 1024L;
                logLines = Math.Max(3, Math.Min(50, ini.GetInt("Window", "LogLines", 12)));
                // The font size and name are rebuilt before DoLayout below, because StatusH and
                // LogRowH measure with font.
                fontSize = Math.Max(7f, Math.Min(24f, ini.GetInt("Font", "Size10", 105) / 10f));
                Pane.LineSpace = Math.Max(-8, Math.Min(20, ini.GetInt("Font", "LineSpacing", 0)));
                font = MakeFont(ini.Get("Font", "Name", ""), fontSize);
                // Every pane of every pair gets the new font object.
                foreach (var p in AllPanes()) p.ListFont = font;
                // アイコンの色が変わっていれば付け直す
                string newIcon = ini.Get("Window", "IconColor", Theme.Hex(Res.DefaultIconColor)) ?? Theme.Hex(Res.DefaultIconColor);
                if (!string.Equals(newIcon, iconColor, StringComparison.OrdinalIgnoreCase))
                {
                    iconColor = newIcon;
                    ApplyIcon();
                }
                // An empty Editor entry keeps the editor already in use.
                string ed = (ini.Get("General", "Editor", "") ?? "").Trim();
                if (ed.Length > 0) st.Editor = ed;
                historyMax = Math.Max(5, Math.Min(200, ini.GetInt("History", "Max", 50)));
                // A smaller Max trims the oldest entries from the end of history.
                if (history.Count > historyMax) history.RemoveRange(historyMax, history.Count - historyMax);
                // ExtExec is rebuilt from scratch with keys and values trimmed, so removed rules
                // stop applying at once.
                st.ExtExec.Clear();
                Dictionary<string, string> exe;
                if (ini.Data.TryGetValue("ExtExec", out exe))
                    foreach (var kv in exe) st.ExtExec.Add(new KeyValuePair<string, string>(kv.Key.Trim(), kv.Value.Trim()));
                // ApplyTheme re-reads the colours from the new ini. Layout and repaint follow so
                // that new fonts, line spacing and log height show.
                ApplyTheme();
                DoLayout();
                foreach (var p in AllPanes()) p.Invalidate();
                logPanel.Invalidate(); status.Invalidate();
                Log(LogLevel.Ok, "Nush.ini の変更を反映しました");
            }
            catch (Exception ex) { Log(LogLevel.Error, "Nush.ini を読み直せません: " + ex.Message); }
        }

        /// <summary>動いているすべてのペイン（3ペアなら6つ）</summary>
        IEnumerable<Pane> AllPanes()
        {
            // Yields the left and then the right pane of each pair, top pair first. The
            // enumeration is lazy, so callers see groups as it stands when they enumerate it.
            foreach (var g in groups) { yield return g.L; yield return g.R; }
        }

        /// <summary>すべてのペインを読み直す（ファイル操作の後。最新の情報に揃える）</summary>
        void ReloadAll() { foreach (var p in AllPanes()) p.Reload(); }

        static bool SafeDir(string p)
        {
            // Any exception from the check counts as "not a folder".
            try { return !string.IsNullOrEmpty(p) && Directory.Exists(p); } catch { return false; }
        }

        static Font MakeFont(string name, float size)
        {
            // Ini にフォント名が無ければ MyricaM M、入っていなければ他の等幅で
            var names = new List<string>();
            // A name from the ini is tried first, then the built-in list in order; the first
            // family actually installed wins.
            if (!string.IsNullOrEmpty(name)) names.Add(name);
            names.AddRange(new[] { "MyricaM M", "BIZ UDGothic", "BIZ UDゴシック", "Consolas", "MS Gothic" });
            foreach (var nm in names)
            {
                // The Font constructor substitutes another family when the name is not installed.
                // A Name mismatch therefore means the family is absent, and that font is disposed.
                var f = new Font(nm, size);
                if (string.Equals(f.Name, nm, StringComparison.OrdinalIgnoreCase)) return f;
                f.Dispose();
            }
            // Reached only when none of the listed names is installed.
            return new Font(FontFamily.GenericMonospace, size);
        }

        /// <summary>
        /// Both heights follow the current font: the height of a sample text plus 8 pixels for the
        /// status row, and plus 1 for each log line.
        /// </summary>
        int StatusH { get { return TextRenderer.MeasureText("Ag", font).Height + 8; } }
        int LogRowH { get { return TextRenderer.MeasureText("Ag", font).Height + 1; } }

        // ------------------------------------------------------------- レイアウト
        void DoLayout()
        {
            // Lays out from the bottom up: the status row, then the log panel when open, and the
            // rest is split among the pairs. A 1-pixel frame is left on every side, showing the
            // form's BackColor.
            Rectangle r = ClientRectangle;
            r.Inflate(-1, -1); // 枠線

            int sh = StatusH;
            // For example, 12 lines of 18 px give a 224 px log panel. A closed panel takes 0 px,
            // so the panes get that space.
            int logH = logOpen ? logLines * LogRowH + 8 : 0;
            status.SetBounds(r.X, r.Bottom - sh, r.Width, sh);
            logPanel.Visible = logOpen;
            logPanel.SetBounds(r.X, r.Bottom - sh - logH, r.Width, logH);

            int top = r.Y;
            int ph = r.Height - sh - logH;
            // The right pane starts one pixel after the left one, and OnPaint fills that gap as
            // the vertical divider.
            int lw = (int)(r.Width * split);
            int n = groups.Count;
            // ペアを縦に並べ、すき間（1dot）を引いてから均等割り
            int each = (ph - (n - 1)) / n;
            int rem = (ph - (n - 1)) - each * n; // 割り切れない分は上から順に 1dot ずつ足す
            int y = top;
            for (int i = 0; i < n; i++)
            {
                int h = each + (i < rem ? 1 : 0);
                groups[i].L.SetBounds(r.X, y, lw, h);
                groups[i].R.SetBounds(r.X + lw + 1, y, r.Width - lw - 1, h);
                // EnsureVisible after resizing keeps each pane's cursor row on screen when the
                // pane gets shorter.
                groups[i].L.EnsureVisible();
                groups[i].R.EnsureVisible();
                y += h + 1;
            }
            Invalidate();
            status.Invalidate();
            logPanel.Invalidate();
        }

        /// <summary>
        /// Resizes raised while the constructor sets Bounds come before font and the panes exist,
        /// so layout waits until both are ready.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (status != null && font != null && groups.Count > 0) DoLayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var b = new SolidBrush(Theme.Divider))
                for (int i = 0; i < groups.Count; i++)
                {
                    var g = groups[i];
                    // Dividers are painted on the form inside the 1-px gaps that DoLayout leaves:
                    // a vertical strip right of each left pane, and a horizontal strip above every
                    // pair except the first.
                    e.Graphics.FillRectangle(b, g.L.Right, g.L.Top, 1, g.L.Height); // 縦の仕切り
                    if (i > 0)
                        e.Graphics.FillRectangle(b, g.L.Left, g.L.Top - 1, g.R.Right - g.L.Left, 1); // 横の仕切り
                }
        }

        protected override void WndProc(ref Message m)
        {
            // ShellMenu gets the first look at every message. When it reports the message as
            // handled, nothing else runs.
            if (ShellMenu.HandleMessage(ref m)) return;

            if (m.Msg == WM_NCHITTEST && FormBorderStyle == FormBorderStyle.None)
            {
                // The base handler runs first, so m.Result already holds the normal answer. That
                // answer is replaced only near an edge.
                base.WndProc(ref m);
                // LParam carries screen coordinates as two signed 16-bit halves. The short casts
                // keep negative values on monitors left of or above the primary one.
                Point pt = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
                bool l = pt.X < Grip, r = pt.X >= ClientSize.Width - Grip;
                bool t = pt.Y < Grip, b = pt.Y >= ClientSize.Height - Grip;
                // Corners are tested before edges. For example, a point 3 px from the left and 2
                // px from the top gives HT_TOPLEFT, so dragging there resizes both ways.
                int hit = 0;
                if (t && l) hit = HT_TOPLEFT;
                else if (t && r) hit = HT_TOPRIGHT;
                else if (b && l) hit = HT_BOTTOMLEFT;
                else if (b && r) hit = HT_BOTTOMRIGHT;
                else if (l) hit = HT_LEFT;
                else if (r) hit = HT_RIGHT;
                else if (t) hit = HT_TOP;
                else if (b) hit = HT_BOTTOM;
                if (hit != 0) m.Result = (IntPtr)hit;
                return;
            }
            base.WndProc(ref m);
        }

        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.Style |= 0x00020000; return p; } // WS_MINIMIZEBOX
        }

        // ------------------------------------------------------------- ログ
        void Log(LogLevel lv, string text)
        {
            // Has to run on the UI thread because it touches the list and invalidates controls.
            // Worker threads reach it through BeginInvoke.
            log.Add(new LogEntry { Time = DateTime.Now, Level = lv, Text = text });
            if (log.Count > 1000) log.RemoveAt(0);
            // A new entry snaps the log panel back to the newest lines.
            logScroll = 0;
            status.Invalidate();
            logPanel.Invalidate();
        }

        /// <summary>
        /// Layout is redone because opening the log takes height from the panes.
        /// </summary>
        void ToggleLog() { logOpen = !logOpen; logScroll = 0; DoLayout(); }
        void ScrollLog(int d)
        {
            // For example, 30 entries with 12 lines shown allows a scroll of 0..18, so a request
            // of 25 is cut to 18.
            logScroll = Math.Max(0, Math.Min(Math.Max(0, log.Count - logLines), logScroll + d));
            logPanel.Invalidate();
        }

        static Color LevelColor(LogLevel lv)
        {
            switch (lv)
            {
                case LogLevel.Ok: return Theme.Ok;
                case LogLevel.Error: return Theme.Err;
                case LogLevel.Busy: return Theme.Busy;
                default: return Theme.Info;
            }
        }

        void PaintStatus(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            // These flags are shared by every text on the row. NoPrefix keeps an & in file names
            // literal, and EndEllipsis shortens long messages.
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            using (var b = new Pen(Theme.Divider))
                g.DrawLine(b, 0, 0, status.Width, 0);

            int rowh = status.Height;
            // In search mode only the label is drawn here; searchBox is a child control of status
            // and draws the typed text itself.
            if (search != null)
            {
                TextRenderer.DrawText(g, "検索:", font, new Rectangle(10, 0, status.Width - 20, rowh), Theme.Accent, f);
                return;
            }
            // 最新のログを1行だけ出す
            LogEntry last = log.Count > 0 ? log[log.Count - 1] : null;
            if (last == null) return;
            Color c = LevelColor(last.Level);
            // The level dot scales with the row: a third of its height, at least 6 px, centred
            // vertically.
            int sz = Math.Max(6, rowh / 3);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(c)) g.FillEllipse(b, 10, (rowh - sz) / 2, sz, sz);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            Color tc = last.Level == LogLevel.Error ? Theme.Err : Theme.Text;
            // The message is clipped 140 px short of the right edge, leaving room for the F1 hint
            // drawn in the last 130 px.
            TextRenderer.DrawText(g, last.Text, font, new Rectangle(16 + sz, 0, status.Width - 140 - sz, rowh), tc, f);
            string hint = logOpen ? "F1 ログを閉じる" : "F1 ログ";
            TextRenderer.DrawText(g, hint, font, new Rectangle(status.Width - 130, 0, 120, rowh), Theme.Faint, f | TextFormatFlags.Right);
        }

        void PaintLog(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgLog);
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            using (var b = new Pen(Theme.Divider))
                g.DrawLine(b, 0, 0, logPanel.Width, 0);

            int rh = LogRowH;
            int y = 4;
            // The shown window ends logScroll entries before the newest. For example, 30 entries,
            // 12 lines and a scroll of 5 give start = 13, so entries 13 to 24 are drawn.
            int start = Math.Max(0, log.Count - logLines - logScroll);
            // The time column width is measured on a sample time, so the marker and the text line
            // up under any font.
            int tw = TextRenderer.MeasureText("00:00:00", font).Width;
            for (int i = start; i < Math.Min(log.Count, start + logLines); i++)
            {
                LogEntry le = log[i];
                TextRenderer.DrawText(g, le.Time.ToString("HH:mm:ss"), font, new Rectangle(10, y, tw, rh), Theme.Faint, f);
                using (var b = new SolidBrush(LevelColor(le.Level)))
                    g.FillRectangle(b, 16 + tw, y + rh / 2 - 2, 4, 4);
                TextRenderer.DrawText(g, le.Text, font, new Rectangle(28 + tw, y, logPanel.Width - 40 - tw, rh),
                    le.Level == LogLevel.Error ? Theme.Err : Theme.Text, f);
                y += rh;
            }
        }

        // ------------------------------------------------------------- カーソル操作
        Pane Other { get { return act == left ? right : left; } }

        void Activate(Pane p)
        {
            // Clicking the pane that is already active does nothing.
            if (act == p) return;
            // gi follows the pane, so clicking a pane of another pair also switches the current
            // pair.
            for (int i = 0; i < groups.Count; i++) // 所属するペアへ切り替える
                if (groups[i].L == p || groups[i].R == p) gi = i;
            act.Active = false; act.Invalidate();
            act = p;
            act.Active = true; act.Invalidate();
        }

        void Open(bool forceEditor)
        {
            // Dispatches on the cursor entry: inside an archive it walks the archive, on the file
            // system it enters folders, and files go to OpenFile.
            Entry e = act.Current;
            if (e == null) return;
            if (act.InArchive)
            {
                if (e.IsParent) { GoParent(); return; }
                // Folders inside an archive are browsed by their ArcName without extracting
                // anything.
                if (e.IsDir) { act.LoadArchive(act.ArcFile, e.ArcName); return; }
                // A file in an archive is extracted to a temporary folder first. null means the
                // extraction failed and has already been logged.
                string t = ExtractTemp(e);
                if (t == null) return;
                // An archive inside an archive is entered from its extracted copy, unless
                // Shift+Enter asked for the editor.
                if (!forceEditor && Archive.IsZip(e.Name)) { act.EnterNestedArchive(t, e.Name); return; } // ZIP の中の ZIP
                // The extracted copy opens under its own name with inPane false, so AfterOpen
                // leaves the archive listing's cursor where it is.
                OpenFile(new Entry { Name = e.Name, FullPath = t }, forceEditor, false);
                return;
            }
            if (e.IsDir)
            {
                if (e.IsParent) GoParent();
                else act.Load(e.FullPath);
                return;
            }
            // Plain files open with inPane true, which lets AfterOpen advance the cursor.
            OpenFile(e, forceEditor, true);
        }

        /// <summary>ZIP の中では、その ZIP が置いてあるフォルダから取り出すものだけ使える</summary>
        bool ArchiveBlocked(Keys key, bool shift, bool ctrl)
        {
            // Blocks keys whose result would write into an archive listing. Returning true makes
            // ProcessCmdKey treat the key as handled.
            bool own = act.InArchive, other = Other.InArchive;
            // When neither pane is in an archive, nothing is blocked.
            if (!own && !other) return false;
            // 相手が ZIP の中: そこへは持ち込めない
            if (other && (key == Keys.C || key == Keys.M || (key == Keys.P && !shift) || (key == Keys.U && !shift))
                && !(key == Keys.C && shift)) // Shift+C は同じフォルダ内の複製
            {
                Log(LogLevel.Error, "ZIP の中へはコピー・移動できません");
                return true;
            }
            // For example, when only the partner is in an archive, plain C and M are refused
            // above. Shift+P and Shift+U pass because they work in the active folder.
            if (!own) return false;
            // Inside an archive, plain C (extract to the other side), Enter, V, Backspace and
            // plain F pass. Move, delete, new folder, rename, pack, unpack, shell menus, edit,
            // duplicate and file search are refused.
            bool blocked = key == Keys.M || key == Keys.D || key == Keys.K || key == Keys.R
                || key == Keys.P || key == Keys.U || key == Keys.OemBackslash || key == Keys.E
                || (key == Keys.C && shift) || (key == Keys.F && shift);
            if (blocked)
                Log(LogLevel.Error, "ZIP の中では使えません（C で取り出し、Enter・V で表示、BS で ZIP から出る）");
            return blocked;
        }

        void ExtractCopy() // C（ZIP の中）: 選んだものを反対側のペインへ取り出す
        {
            // Extraction targets the partner pane's folder. zip is captured now, so the worker
            // keeps the archive path even if the pane moves.
            List<Entry> sel = act.Targets();
            if (sel.Count == 0) return;
            string dest = Other.CurrentPath, zip = act.ArcFile;
            // Conflicts are checked under the same SafeName that the extraction uses, so the
            // question matches the paths that would be overwritten.
            var exist = sel.Where(x => File.Exists(Path.Combine(dest, Archive.SafeName(x.Name))) || Directory.Exists(Path.Combine(dest, Archive.SafeName(x.Name)))).ToList();
            if (exist.Count > 0)
            {
                bool ok = Dlg.Confirm(this, "取り出し", (exist.Count == 1 ? "「" + exist[0].Name + "」" : exist.Count + " 件") + " が既にあります。上書きしますか？");
                // Activate() brings the main window forward again after the dialog, whatever the
                // answer.
                Activate();
                if (!ok) return;
            }
            // Each pair holds the entry's name inside the archive and its destination path.
            var items = sel.Select(x => new KeyValuePair<string, string>(x.ArcName, Path.Combine(dest, Archive.SafeName(x.Name)))).ToList();
            RunArc("取り出し中: " + sel.Count + " 件", delegate(Func<bool> cancelled, Action<string> prog)
            {
                int files = 0;
                // ExtractTo gets the cancel callback so that Esc can stop it. Its return values
                // are summed as the file count.
                foreach (var it in items) files += Archive.ExtractTo(zip, it.Key, it.Value, cancelled);
                return "取り出し完了: " + files + " ファイル → " + dest;
            }, Other);
        }

        string ExtractTemp(Entry e)
        {
            try
            {
                // A fresh 8-character folder for each call keeps two extracts of the same name
                // from colliding.
                string tmp = Path.Combine(Archive.TempRoot, Guid.NewGuid().ToString("N").Substring(0, 8));
                string path = Path.Combine(tmp, Archive.SafeName(e.Name));
                // Passing null as the cancel callback means Esc does not stop this extraction.
                Archive.ExtractTo(act.ArcFile, e.ArcName, path, null);
                return path;
            }
            catch (Exception ex) { Log(LogLevel.Error, "取り出せません: " + e.Name + "（" + ex.Message + "）"); return null; }
        }

        void OpenFile(Entry e, bool forceEditor, bool inPane)
        {
            // The checks run in this order: shortcut to a folder, ExtExec rule, archive, image,
            // text viewer, script to editor, and finally the shell association. Shift+Enter
            // (forceEditor) goes straight to the editor.
            string ext = Path.GetExtension(e.Name).ToLowerInvariant();
            if (followLink && ext == ".lnk" && !forceEditor)
            {
                // Only shortcuts to folders are followed in the pane; a shortcut to a file falls
                // through to the later steps.
                string target = ResolveLnk(e.FullPath);
                if (!string.IsNullOrEmpty(target) && Directory.Exists(target))
                { act.Load(target); return; }
            }
            // A matching ExtExec rule ends the search here.
            if (!forceEditor && RunExtExec(e, ext)) { if (inPane) AfterOpen(); return; }
            if (!forceEditor && Archive.IsZip(e.Name)) { act.LoadArchive(e.FullPath, ""); return; }
            // The viewers can step the cursor themselves. AfterOpen is applied only if the cursor
            // index is unchanged, so the cursor does not move twice.
            if (!forceEditor && ImageViewer.IsImage(e.Name)) { int b = act.CursorIndex; ShowImage(e.FullPath, inPane); if (inPane && act.CursorIndex == b) AfterOpen(); return; }
            if (!forceEditor && enterViewer) { int b = act.CursorIndex; ShowText(e.FullPath, inPane); if (inPane && act.CursorIndex == b) AfterOpen(); return; }

            // バッチ類は関連付けに依らずエディタで開く（安全に内容を確認する）
            bool script = ext == ".bat" || ext == ".cmd" || ext == ".ps1" || ext == ".vbs";
            // Scripts go to the editor instead of being run by their association.
            if (forceEditor || script) { RunEditor(e.FullPath); if (inPane) AfterOpen(); return; }
            try
            {
                // The file's own folder becomes the working directory, so relative paths in the
                // launched program resolve next to the file.
                Process.Start(new ProcessStartInfo(e.FullPath) { UseShellExecute = true, WorkingDirectory = WorkDir(e.FullPath) });
                Log(LogLevel.Info, "開く: " + e.Name);
            }
            catch (Exception ex) { Log(LogLevel.Error, "開けません: " + e.Name + "（" + ex.Message + "）"); }
            if (inPane) AfterOpen();
        }

        /// <summary>開いた後: moveAfterOpen ならカーソルを1つ送る</summary>
        void AfterOpen()
        {
            // Without moveAfterOpen the pane is only repainted.
            if (moveAfterOpen) act.MoveCursor(1); else act.Invalidate();
        }

        // ------------------------------------------------------------- ファイル操作（ZIP）
        /// <summary>圧縮・展開を別スレッドで実行する。終わったらログへ出して読み直す（Esc で中止）</summary>
        void RunArc(string busyText, Func<Func<bool>, Action<string>, string> work, params Pane[] reload)
        {
            // Callers check arcBusy before calling, so only one archive job runs at a time. The
            // work delegate gets a cancel callback that reads arcCancel and a progress callback
            // that logs on the UI thread.
            arcBusy = true; arcCancel = false;   // Esc で arcCancel を立てる
            Log(LogLevel.Busy, busyText + "（Esc で中止）");
            var th = new Thread(() =>
            {
                string msg;
                LogLevel lv = LogLevel.Ok;
                // A work delegate stops by throwing OperationCanceledException, which is logged as
                // Info. Any other exception becomes an Error entry with its message.
                try
                {
                    msg = work(() => arcCancel, t =>
                    {
                        // Progress text appears as a Busy entry after the job's label.
                        try { BeginInvoke(new Action(() => Log(LogLevel.Busy, busyText + " " + t))); } catch { }
                    });
                }
                catch (OperationCanceledException) { msg = "中止しました"; lv = LogLevel.Info; }
                catch (Exception ex) { msg = "失敗: " + ex.Message; lv = LogLevel.Error; }
                try
                {
                    // Finishing happens on the UI thread: the flag is cleared, the message logged
                    // and the listed panes reloaded.
                    BeginInvoke(new Action(() =>
                    {
                        arcBusy = false;
                        Log(lv, msg);
                        foreach (Pane p in reload) p.Reload(true);
                    }));
                }
                catch { }
            });
            // As a background thread it does not keep the process alive once the window closes.
            th.IsBackground = true;
            th.Start();
        }

        void Compress(bool inPlace)
        {
            // Shift+P writes the archive into the active folder; plain P writes it into the
            // partner's folder.
            List<Entry> sel = act.Targets();
            if (sel.Count == 0) return;
            string dest = inPlace ? act.CurrentPath : Other.CurrentPath;
            // For the default name, a single file "notes.txt" gives "notes.zip" and a single
            // folder "docs" gives "docs.zip". Several items take the active folder's name.
            string defName = (sel.Count == 1
                ? (sel[0].IsDir ? sel[0].Name : Path.GetFileNameWithoutExtension(sel[0].Name))
                : new DirectoryInfo(act.CurrentPath).Name) + ".zip";
            string name = Dlg.Input(this, inPlace ? "圧縮（ZIP・今のフォルダに）" : "圧縮（ZIP）", "ZIP のファイル名（作成先：" + dest + "）", defName, true);
            Activate();
            if (name == null || name.Trim().Length == 0) return;
            name = name.Trim();
            // ".zip" is appended when it is missing, so "backup" becomes "backup.zip".
            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name += ".zip";
            string zip = Path.Combine(dest, name);
            if (File.Exists(zip) && !Dlg.Confirm(this, "圧縮", "「" + name + "」は既にあります。上書きしますか？"))
            { Activate(); return; }
            Activate();
            // The archive is left out of its own sources, which matters when it already sits in
            // the folder being packed.
            var src = sel.Select(x => x.FullPath).Where(x => !string.Equals(x, zip, StringComparison.OrdinalIgnoreCase)).ToList();
            if (src.Count == 0) return;
            RunArc("圧縮中: " + name, delegate(Func<bool> cancelled, Action<string> prog)
            {
                int skipped;
                // skipped counts the links that Compress did not include; they are reported after
                // the file count.
                int files = Archive.Compress(src, zip, cancelled, prog, out skipped);
                return "圧縮完了: " + name + "（" + files + " ファイル）" + (skipped > 0 ? "。リンク（ジャンクション・シンボリックリンク）" + skipped + " 件は入れていません" : "");
            }, inPlace ? act : Other);
        }

        void Extract(bool inPlace = false)
        {
            // Folders are dropped from the selection. Files that are not zips are counted and
            // reported, and the rest continue.
            List<Entry> sel = act.Targets().Where(x => !x.IsDir).ToList();
            if (sel.Count == 0) return;
            List<string> zips = sel.Where(x => Archive.IsZip(x.Name)).Select(x => x.FullPath).ToList();
            if (zips.Count < sel.Count) // LHA / RAR などは対象外。標準 ZIP だけを対象にする
                Log(LogLevel.Error, "ZIP 以外の圧縮ファイルは展開できません（" + (sel.Count - zips.Count) + " 件をスキップ）");
            if (zips.Count == 0) return;
            string dest = inPlace ? act.CurrentPath : Other.CurrentPath;
            // The folder option is copied now, so the worker uses the value in force when the job
            // started.
            bool mk = extractToFolder;
            RunArc("展開中: " + zips.Count + " 件", delegate(Func<bool> cancelled, Action<string> prog)
            {
                int files = 0;
                string target = dest;
                foreach (string a in zips)
                {
                    int n;
                    // target keeps the last folder that Extract returns. With a single archive,
                    // the message shows that folder instead of dest.
                    target = Archive.Extract(a, dest, mk, cancelled, prog, out n);
                    files += n;
                }
                return "展開完了: " + zips.Count + " 件（" + files + " ファイル）→ " + (zips.Count == 1 ? target : dest);
            }, inPlace ? act : Other);
        }

        void ExtRename()
        {
            // Bulk rename: RenameForm produces the plan, and nothing is renamed when the dialog is
            // cancelled.
            List<Entry> sel = act.Targets();
            if (sel.Count == 0) return;
            List<KeyValuePair<Entry, string>> plan;
            using (var f = new RenameForm(sel, act.CurrentPath))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { Activate(); return; }
                plan = f.Plan;
            }
            Activate();
            // 名前の入れ替えにも耐えるよう、先に仮の名前へ退避してから置く
            var staged = new List<KeyValuePair<string, string>>(); // (仮の名前, 最終の名前)
            // Two phases let names be swapped. For example, with a.txt→b.txt and b.txt→a.txt, both
            // files first move to .nush-ren- names and then to their final names, so neither
            // collides with the other's old name.
            int ok = 0;
            string last = null;
            foreach (var pr in plan)
            {
                string from = pr.Key.FullPath;
                // The temporary names sit in the same folder as the items.
                string tmp = Path.Combine(act.CurrentPath, ".nush-ren-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                try
                {
                    if (pr.Key.IsDir) Directory.Move(from, tmp); else File.Move(from, tmp);
                    staged.Add(new KeyValuePair<string, string>(tmp, Path.Combine(act.CurrentPath, pr.Value)));
                }
                catch (Exception ex) { Log(LogLevel.Error, "改名できません: " + pr.Key.Name + "（" + ex.Message + "）"); }
            }
            // Phase two uses Directory.Exists to tell folders from files, because staged keeps
            // only paths.
            foreach (var pr in staged)
                try
                {
                    if (Directory.Exists(pr.Key)) Directory.Move(pr.Key, pr.Value); else File.Move(pr.Key, pr.Value);
                    ok++; last = Path.GetFileName(pr.Value);
                }
                catch (Exception ex) { Log(LogLevel.Error, "改名できません（仮の名前のまま残っています）: " + Path.GetFileName(pr.Key) + "（" + ex.Message + "）"); }
            // Marks are cleared, and the listing reloads with the cursor on the last successfully
            // renamed item.
            foreach (var x in act.Items) x.Marked = false;
            act.Load(act.CurrentPath, last);
            Log(LogLevel.Ok, "まとめて改名: " + ok + " 件");
        }

        // ------------------------------------------------------------- 並び替え
        static void ApplySort(Pane p, string v) { p.SetSortCode(v); }
        /// <summary>
        /// Builds the label used in log messages. Kind 4 gets no direction suffix, and a further
        /// suffix is added when folders are mixed into the order.
        /// </summary>
        string SortText(Pane p) { return Pane.SortNames[p.SortKind] + (p.SortKind == 4 ? "" : (p.SortDesc ? "（降順）" : "（昇順）")) + (p.FoldersFirst ? "" : "・フォルダ混在"); }

        void ChooseSort()
        {
            // The popup title names the side of the active pane within the current pair.
            string side = groups[gi].L == act ? "左" : "右";
            using (var f = new SortPopup("並び替え（" + side + "）", PopupFont, act.SortKind, act.SortDesc, act.FoldersFirst))
            {
                PopupAt(f);
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The three choices are applied together. The pane then reloads, and
                    // SaveRecent stores the new sort code.
                    act.SortKind = f.Kind; act.SortDesc = f.Desc; act.FoldersFirst = f.FoldersFirst;
                    act.Reload(true); SaveRecent();
                    Log(LogLevel.Info, "並び替え: " + SortText(act));
                }
            }
            Activate();
        }

        void CycleSort(int d)
        {
            // Cycling covers five kinds, each ascending and descending, which gives ten positions
            // in this order.
            int[] order = { 6, 0, 1, 2, 3 };
            // The position is the kind's index times two, plus one when descending. For example,
            // kind 3 descending gives 4*2+1 = 9. An unknown kind gives index -1, which is lifted
            // to 0.
            int cur = Math.Max(0, Array.IndexOf(order, act.SortKind)) * 2 + (act.SortDesc ? 1 : 0);
            // Adding the length before the second modulo keeps negative steps in range. From 9, +1
            // gives 0 (kind 6 ascending), and from 0, -1 gives 9.
            cur = ((cur + d) % (order.Length * 2) + order.Length * 2) % (order.Length * 2);
            act.SortKind = order[cur / 2];
            act.SortDesc = cur % 2 == 1;
            act.Reload(true); SaveRecent();
            Log(LogLevel.Info, "並び替え: " + SortText(act));
        }

        void NewText() // Shift+E: いま開いているフォルダにテキスト文書を作る
        {
            // An existing name is simply opened; a new one is created empty first.
            string name = Dlg.Input(this, "新規テキスト編集", "ファイル名（既にあればそれを開きます）", "");
            Activate();
            if (name == null || name.Trim().Length == 0) return;
            name = name.Trim();
            // Names with path separators or other invalid characters are refused, which keeps the
            // new file inside the active folder.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { Log(LogLevel.Error, "ファイル名に使えない文字があります: " + name); return; }
            string path = Path.Combine(act.CurrentPath, name);
            try
            {
                // An empty byte array creates a zero-length file.
                if (!File.Exists(path)) { File.WriteAllBytes(path, new byte[0]); Log(LogLevel.Ok, "新規作成: " + name); }
                act.Reload(true);
                // After the reload, the cursor moves to the file (matched case-insensitively)
                // before the editor starts.
                int idx = act.Items.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) act.SetCursor(idx);
                RunEditor(path);
            }
            catch (Exception ex) { Log(LogLevel.Error, "作成できません: " + name + "（" + ex.Message + "）"); }
        }

        void CopyNames()
        {
            // When nothing is targeted, the cursor entry alone is used; a pane with no current
            // entry does nothing.
            List<Entry> t = act.Targets();
            if (t.Count == 0)
            {
                Entry cur = act.Current;
                if (cur == null) return;
                t = new List<Entry> { cur };
            }
            var items = new List<PopupItem> {
                new PopupItem { Label = "フルパス", Value = "full" },
                new PopupItem { Label = "ファイル名", Value = "name" },
                new PopupItem { Label = "拡張子を除いた名前", Value = "base" },
                new PopupItem { Label = "フォルダのパス", Value = "dir" },
                new PopupItem { Label = "フルパス（\" \"付き）", Value = "quoted" },
            };
            // The choices are mapped to text below. "dir" writes the folder path once, however
            // many items were chosen.
            using (var pop = new PopupList("クリップボードへ（" + t.Count + " 件）", items, PopupFont, 5, 320, int.MaxValue))
            {
                PopupAt(pop);
                if (pop.ShowDialog(this) == DialogResult.OK && pop.Result != null)
                {
                    IEnumerable<string> lines;
                    switch (pop.Result.Value)
                    {
                        case "name": lines = t.Select(x => x.Name); break;
                        case "base": lines = t.Select(x => Path.GetFileNameWithoutExtension(x.Name)); break;
                        case "dir": lines = new[] { act.CurrentPath }; break;
                        case "quoted": lines = t.Select(x => "\"" + x.FullPath + "\""); break;
                        default: lines = t.Select(x => x.FullPath); break;
                    }
                    // Lines are joined with CRLF. Clipboard errors are logged, not thrown.
                    try { Clipboard.SetText(string.Join("\r\n", lines)); Log(LogLevel.Ok, "クリップボードへ: " + pop.Result.Label + "（" + t.Count + " 件）"); }
                    catch (Exception ex) { Log(LogLevel.Error, "クリップボードに送れません: " + ex.Message); }
                }
            }
            Activate();
        }

        /// <summary>カーソル行の画面位置（指した項目のメニューを出すため）</summary>
        Point CursorScreenPoint()
        {
            // y points to the bottom edge of the cursor row. For example, with header 20, cursor
            // 5, top row 2 and row height 18: 20 + 4*18 = 92.
            int y = act.HeaderHeight + (act.CursorIndex - act.TopIndex + 1) * act.RowHeight;
            // x sits a quarter into the pane, at most 120 px. y is clamped inside the pane, so the
            // menu starts over it.
            return act.PointToScreen(new Point(Math.Min(act.Width / 4, 120), Math.Max(0, Math.Min(act.Height - 4, y))));
        }

        /// <summary>コンテキストメニューの対象（.. のときは今のフォルダ）</summary>
        List<string> ShellTargets()
        {
            List<Entry> t = act.Targets();
            // On the .. entry with nothing targeted, the menu is for the folder being shown.
            if (t.Count == 0 && act.Current != null && act.Current.IsParent)
                return new List<string> { act.CurrentPath };
            return t.Select(x => x.FullPath).ToList();
        }

        /// <summary>\: 指したもののエクスプローラーの右クリックメニューを出す</summary>
        void ContextMenuShow()
        {
            var files = ShellTargets();
            if (files.Count == 0) return;
            // Shell menu errors are logged, and focus returns to the window either way.
            try { ShellMenu.Show(this, files, CursorScreenPoint()); }
            catch (Exception ex) { Log(LogLevel.Error, "コンテキストメニューを出せません: " + ex.Message); }
            Activate();
        }

        /// <summary>Shift+\: 選んだものを反対側のフォルダへ右ドロップしたときのメニューを出す</summary>
        void RightDrop()
        {
            // Nothing can be dropped into an archive listing, so the partner has to show a real
            // folder.
            if (Other.InArchive) { Log(LogLevel.Error, "ZIP の中へはコピー・移動できません"); return; }

            List<string> files = act.Targets().Select(x => x.FullPath).ToList();
            if (files.Count == 0) return;
            try { ShellMenu.RightDrop(this, files, Other.CurrentPath, CursorScreenPoint()); }
            catch (Exception ex) { Log(LogLevel.Error, "右ドロップできません: " + ex.Message); }
            Activate();
        }

        // ------------------------------------------------------------- ファイル操作
        /// <summary>Alt+Shift+Z: 管理者として起動し直す</summary>
        void RunAsAdmin()
        {
            try
            {
                // Settings are written first so the new instance starts from the current state.
                // The runas verb asks Windows to elevate the new process.
                SaveAll(); // 今の状態を保存してから起動する
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" });
                Log(LogLevel.Info, "管理者として起動しました");
            }
            catch (Exception ex) { Log(LogLevel.Error, "管理者として起動できません: " + ex.Message); }
        }

        /// <summary>Shift+S: 選んだもののショートカットを反対側のフォルダに作る</summary>
        void MakeShortcuts()
        {
            // Shortcuts are written to the partner's folder, so both panes have to show real
            // folders.
            if (act.InArchive || Other.InArchive) { Log(LogLevel.Error, "ZIP の中ではショートカットを作れません"); return; }
            List<Entry> sel = act.Targets();
            if (sel.Count == 0) return;
            string dest = Other.CurrentPath;
            int ok = 0, ng = 0;
            try
            {
                // WScript.Shell is late-bound through its ProgID, so no COM reference is needed. A
                // null type means the component is not registered.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) { Log(LogLevel.Error, "ショートカットを作る機能（WScript.Shell）が使えません"); return; }
                object sh = Activator.CreateInstance(t);
                var call = System.Reflection.BindingFlags.InvokeMethod;
                foreach (Entry en in sel)
                {
                    try
                    {
                        // Trailing separators are removed so that a folder path still yields its
                        // last segment as a name.
                        string target = en.FullPath.TrimEnd('\\', '/');
                        string name = Path.GetFileName(target);
                        // A drive root such as C:\ has no file name, so the entry's own name is
                        // used.
                        if (string.IsNullOrEmpty(name)) name = en.Name;
                        string lnk = Path.Combine(dest, name + " - ショートカット.lnk");
                        // Existing shortcut names are not overwritten; the suffixes " (2)", " (3)"
                        // and so on are tried until a free name is found.
                        for (int n = 2; File.Exists(lnk); n++)
                            lnk = Path.Combine(dest, name + " - ショートカット (" + n + ").lnk");
                        object sc = t.InvokeMember("CreateShortcut", call, null, sh, new object[] { lnk });
                        Type scType = sc.GetType();
                        scType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                        // A folder gets itself as its working directory; a file gets its
                        // containing folder.
                        string wd = en.IsDir ? target : Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(wd))
                            scType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { wd });
                        scType.InvokeMember("Save", call, null, sc, null);
                        ok++;
                    }
                    catch (Exception ex) { ng++; Log(LogLevel.Error, "ショートカットを作れません: " + en.Name + "（" + ex.Message + "）"); }
                }
            }
            catch (Exception ex) { Log(LogLevel.Error, "ショートカットの作成に失敗: " + ex.Message); return; }
            // Any failure turns the summary into an Error entry, even when other items succeeded.
            Log(ng > 0 ? LogLevel.Error : LogLevel.Ok, "ショートカットを作成: " + ok + " 件 → " + dest);
            ReloadAll();
        }

        /// <summary>設定のエディタでファイルを開く</summary>
        void RunEditor(string file)
        {
            try
            {
                // The file path is quoted so that names with spaces arrive as one argument.
                Process.Start(new ProcessStartInfo(st.Editor, "\"" + file + "\"") { UseShellExecute = true, WorkingDirectory = WorkDir(file) });
                Log(LogLevel.Info, "エディタ: " + Path.GetFileName(file));
            }
            catch (Exception ex) { Log(LogLevel.Error, "エディタを起動できません: " + st.Editor + "（" + ex.Message + "）"); }
        }

        /// <summary>一つ上へ（ZIP の中では ZIP の中の上のフォルダ、最上位なら ZIP の外へ。ルートではドライブ一覧）</summary>
        void GoParent()
        {
            if (act.InArchive)
            {
                // Below the top level, ArcDir ends with '/', and trimming it gives the current
                // folder inside the archive. For example, "a/b/" becomes "a/b" with sl = 1, so the
                // parent "a/" loads with the cursor on "b".
                string dir = act.ArcDir.TrimEnd('/');
                // At the archive's top level, a nested archive steps back to its container.
                // Otherwise the pane returns to the folder holding the zip, with the cursor on the
                // zip.
                if (dir.Length == 0)
                {
                    if (act.LeaveNestedArchive()) return;
                    act.Load(Path.GetDirectoryName(act.ArcFile), Path.GetFileName(act.ArcFile));
                    return;
                }
                int sl = dir.LastIndexOf('/');
                act.LoadArchive(act.ArcFile, sl < 0 ? "" : dir.Substring(0, sl + 1), sl < 0 ? dir : dir.Substring(sl + 1));
                return;
            }
            var di = new DirectoryInfo(act.CurrentPath);
            // A drive root has no parent, so Backspace there opens the drive list.
            if (di.Parent == null) { ShowDrives(); return; }
            act.Load(di.Parent.FullName, di.Name);
        }

        /// <summary>ポップアップを今のペインの左上に、画面からはみ出さないように置く</summary>
        void PopupAt(Form pop)
        {
            // The right and bottom edges are pulled inside the working area; the left and top are
            // not adjusted.
            Point pt = act.PointToScreen(new Point(Math.Min(act.Width / 8, 60), act.HeaderHeight));
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            pt.X = Math.Min(pt.X, wa.Right - pop.Width);
            pt.Y = Math.Min(pt.Y, wa.Bottom - pop.Height);
            pop.Location = pt;
        }

        /// <summary>J: 登録フォルダ（Ins で今のフォルダを追加、削除で外す）</summary>
        void ShowRegDirs()
        {
            var items = st.RegDirs.Select(r => new PopupItem { Label = r.Label, Value = r.Path }).ToList();
            // The ini's row count is clamped to 3..40 and its column count to 1..6.
            int rows = Math.Max(3, Math.Min(40, st.Own.GetInt("Popup", "Rows", 12)));
            int cols = Math.Max(1, Math.Min(6, st.Own.GetInt("Popup", "Cols", 2)));
            using (var pop = new PopupList("登録フォルダ", items, PopupFont, rows, 320, cols)
            {
                InitialKey = initialKey,
                EmptyText = "登録がありません。Ins で今のフォルダを追加できます"
            })
            {
                // cur is captured before the popup opens, and Ins registers that folder.
                string cur = act.RealPath;
                pop.InsertItem = () =>
                {
                    // Duplicates are detected on normalized, case-insensitive paths, so "C:\Work\"
                    // and "c:\work" count as one. Returning null tells the popup that nothing was
                    // added.
                    if (st.RegDirs.Any(r => string.Equals(NormDir(r.Path), NormDir(cur), StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(LogLevel.Info, "すでに登録されています: " + cur);
                        return null;
                    }
                    // The label is the folder's last segment. For a drive root that segment is
                    // empty, so the full path is used.
                    string label = Path.GetFileName(NormDir(cur));
                    if (string.IsNullOrEmpty(label)) label = cur;
                    st.RegDirs.Add(new RegDir { Label = label, Path = cur });
                    st.SaveDef();
                    Log(LogLevel.Ok, "登録フォルダに追加: " + label);
                    return new PopupItem { Label = label, Value = cur };
                };
                pop.DeleteItem = it =>
                {
                    if (!Dlg.Confirm(pop, "登録フォルダ", "「" + it.Label + "」を登録フォルダから外しますか？（フォルダそのものは消えません）"))
                        return false;
                    // The entry is found by exact label and path. The popup is told to drop the
                    // item even when no match was found.
                    RegDir rd = st.RegDirs.FirstOrDefault(x => x.Label == it.Label && x.Path == it.Value);
                    if (rd != null)
                    {
                        st.RegDirs.Remove(rd);
                        st.SaveDef();
                        Log(LogLevel.Ok, "登録フォルダから外しました: " + it.Label);
                    }
                    return true;
                };
                pop.Refit();
                PopupAt(pop);
                // ToOther sends the chosen folder to the partner pane instead of the active one.
                if (pop.ShowDialog(this) == DialogResult.OK && pop.Result != null)
                    (pop.ToOther ? Other : act).Load(pop.Result.Value);
            }
            Activate();
        }

        /// <summary>末尾の区切りを外す（ドライブのルートは "C:\" のまま）</summary>
        static string NormDir(string p)
        {
            // Examples: "C:\foo\" becomes "C:\foo". "C:\" trims to "C:" and gets its backslash
            // back. A string made only of separators is returned unchanged.
            if (string.IsNullOrEmpty(p)) return p;
            string t = p.TrimEnd('\\', '/');
            if (t.Length == 2 && t[1] == ':') return t + "\\";
            return t.Length == 0 ? p : t;
        }

        void AddHistory(string path)
        {
            // Normalizing first makes "D:\x\" and "D:\x" one entry.
            path = NormDir(path);
            if (string.IsNullOrEmpty(path)) return;
            // Re-entering the newest folder changes nothing. Otherwise any older copy is removed,
            // the path moves to the front, and the tail beyond historyMax is cut.
            if (history.Count > 0 && string.Equals(history[0], path, StringComparison.OrdinalIgnoreCase)) return;
            history.RemoveAll(h => string.Equals(h, path, StringComparison.OrdinalIgnoreCase));
            history.Insert(0, path);
            if (history.Count > historyMax) history.RemoveRange(historyMax, history.Count - historyMax);
        }

        void SaveHistory()
        {
            // The whole section is replaced, so slots left over from a longer list disappear from
            // the file.
            var sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sec["Max"] = historyMax.ToString();
            for (int i = 0; i < history.Count; i++) sec["D" + i.ToString("000")] = history[i];
            st.Own.Data["History"] = sec;
        }

        /// <summary>H: フォルダ履歴</summary>
        void ShowHistory()
        {
            // The current folder is left out, since jumping there would do nothing.
            var items = history.Where(h => !string.Equals(h, act.CurrentPath, StringComparison.OrdinalIgnoreCase))
                .Select(h => new PopupItem { Label = h, Value = h }).ToList();
            if (items.Count == 0) { Log(LogLevel.Info, "フォルダ履歴はまだありません"); return; }
            using (var pop = new PopupList("フォルダ履歴", items, PopupFont, Math.Max(5, st.Own.GetInt("Popup", "HistoryRows", 15)), 900, 1))
            {
                PopupAt(pop);
                if (pop.ShowDialog(this) == DialogResult.OK && pop.Result != null)
                {
                    // ToOther loads the folder into the partner pane.
                    Pane dst = pop.ToOther ? Other : act;
                    if (!dst.Load(pop.Result.Value)) history.Remove(pop.Result.Value); // 開けないものは履歴から消す
                }
            }
            Activate();
        }

        /// <summary>Shift+C: 選んだものを同じフォルダに番号付きの名前で複製する</summary>
        void Duplicate()
        {
            // Runs through RunArc, so it shares arcBusy and Esc cancellation with archive jobs.
            // The Shift+C key checks arcBusy and busy before calling.
            List<Entry> targets = act.Targets();
            if (targets.Count == 0) return;
            Pane pane = act;
            // Marks are cleared up front on the UI thread, since the worker needs only the
            // captured targets.
            foreach (Entry x in pane.Items) x.Marked = false;
            pane.Invalidate();
            RunArc("コピー中: " + (targets.Count == 1 ? targets[0].Name : targets.Count + " 件"), delegate(Func<bool> cancelled, Action<string> prog)
            {
                int done = 0, links = 0;
                string last = null;
                var errors = new List<string>();
                foreach (Entry en in targets)
                {
                    if (cancelled()) throw new OperationCanceledException();
                    try
                    {
                        // A linked folder is counted and skipped, not copied.
                        if (en.IsDir && IsLinkPath(en.FullPath)) { links++; continue; }
                        // NextName picks a numbered sibling that does not exist yet, e.g.
                        // "img007.png" → "img008.png".
                        string to = NextName(en.FullPath, en.IsDir);
                        if (en.IsDir) CopyDir(en.FullPath, to, cancelled, ref links);
                        else File.Copy(en.FullPath, to, false);
                        done++;
                        last = Path.GetFileName(to);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { errors.Add(en.Name + "（" + ex.Message + "）"); }
                }
                // A single item gives an "old → new" message; several items give a count.
                string msg = done == 1 && targets.Count == 1 ? "コピー: " + targets[0].Name + " → " + last : "コピー完了: " + done + " 件";
                if (links > 0) msg += "。リンク（ジャンクション・シンボリックリンク）" + links + " 件はコピーしていません";
                // Per-item errors are collected and raised together at the end, so RunArc logs the
                // run as failed while the items that were copied stay.
                if (errors.Count > 0) throw new IOException(msg + "。失敗: " + string.Join("、", errors));
                return msg;
            }, pane);
        }

        static bool IsLinkPath(string p)
        {
            // An item with the reparse-point attribute counts as a link; any error counts as not a
            // link.
            try { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; } catch { return false; }
        }

        /// <summary>末尾の番号を1つ進めた、まだ無い名前（番号が無ければ 1 から付ける）</summary>
        internal static string NextName(string path, bool isDir)
        {
            // For files the number goes before the extension; for folders it goes at the end of
            // the whole name.
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            string stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
            string ext = isDir ? "" : Path.GetExtension(name);
            // A file name like ".config" has an empty stem, so the whole name is numbered and no
            // extension is kept.
            if (stem.Length == 0) { stem = name; ext = ""; }
            int start = 1, width = 0;
            // Trailing digits that follow at least one non-digit are split off, at most nine of
            // them so that int.Parse stays in range. An all-digit stem such as "123" does not
            // match and becomes "1231".
            Match m = Regex.Match(stem, @"^(.*?[^0-9])([0-9]{1,9})$");
            if (m.Success)
            {
                stem = m.Groups[1].Value;
                // width keeps the zero padding, so "img007" continues with "img008". With no
                // digits, width 0 pads to one digit, so "photo.jpg" becomes "photo1.jpg".
                width = m.Groups[2].Value.Length;
                start = int.Parse(m.Groups[2].Value) + 1;
            }
            // Up to 100000 candidates are tried before it gives up with an IOException.
            for (int i = start; i < start + 100000; i++)
            {
                string cand = Path.Combine(dir, stem + i.ToString(new string('0', Math.Max(1, width))) + ext);
                if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
            }
            throw new IOException("空き番号が見つかりません");
        }

        /// <summary>フォルダを丸ごと複写する（リンクは数えるだけで入らない）</summary>
        static void CopyDir(string src, string dst, Func<bool> cancelled, ref int links)
        {
            // Files are copied without overwrite, so an existing file at the destination raises an
            // exception.
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                if (cancelled()) throw new OperationCanceledException();
                // Links are counted through ref links, which is shared across the whole recursion.
                if (IsLinkPath(f)) links++;
                else File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                if (IsLinkPath(d)) links++;
                else CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), cancelled, ref links);
            }
            // The folder's last-write time is copied after the folder has been filled, because
            // adding entries changes that time.
            try { Directory.SetLastWriteTime(dst, Directory.GetLastWriteTime(src)); } catch { }
        }

        /// <summary>ペインへドロップされたファイルを、そのペインのフォルダへコピー・移動する</summary>
        void DropFiles(Pane pane, List<string> files, bool move)
        {
            // The drop target becomes active first, so logs and later keys refer to it.
            Activate(pane);
            if (busy) { Log(LogLevel.Info, "処理中です。終わるまでお待ちください"); return; }
            var targets = new List<Entry>();
            foreach (string f in files)
            {
                try
                {
                    // Dropped paths that are neither existing folders nor existing files are
                    // ignored.
                    if (Directory.Exists(f)) targets.Add(new Entry { Name = Path.GetFileName(f.TrimEnd('\\', '/')), FullPath = f, IsDir = true });
                    else if (File.Exists(f)) targets.Add(new Entry { Name = Path.GetFileName(f), FullPath = f });
                }
                catch { }
            }
            if (targets.Count == 0) return;
            // The source folder is taken from the first dropped item; TransferTo uses it only to
            // refuse a drop into that same folder.
            string from = Path.GetDirectoryName(targets[0].FullPath.TrimEnd('\\', '/'));
            TransferTo(targets, from, pane.CurrentPath, move, move ? confirmMove : confirmCopy);
        }

        /// <summary>C / M: 選んだものを反対側へコピー・移動する</summary>
        void Transfer(bool move)
        {
            if (busy) { Log(LogLevel.Info, "処理中です。終わるまでお待ちください"); return; }
            List<Entry> targets = act.Targets();
            if (targets.Count == 0) return;
            // Plain C and M copy or move the active pane's targets into the partner's folder,
            // asking first when the matching confirm option is on.
            TransferTo(targets, act.CurrentPath, Other.CurrentPath, move, move ? confirmMove : confirmCopy);
        }

        /// <summary>コピー・移動を別スレッドで実行する（大きなフォルダで画面が固まらないように）</summary>
        void TransferTo(List<Entry> targets, string from, string dest, bool move, bool confirm)
        {
            string verb = move ? "移動" : "コピー";
            // Paths are compared after GetFullPath, with trailing separators trimmed and case
            // ignored, so "C:\a\" and "c:\A" count as the same folder.
            if (string.Equals(Path.GetFullPath(dest).TrimEnd('\\', '/'), Path.GetFullPath(from).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            { Log(LogLevel.Error, verb + "先が同じフォルダです" + (move ? "" : "（同じフォルダにコピーするのは Shift+C）")); return; }
            if (confirm)
            {
                string what = targets.Count == 1 ? "「" + targets[0].Name + "」" : targets.Count + " 件";
                bool ok = Dlg.Confirm(this, verb, what + " を " + verb + "しますか？\n→ " + dest);
                Activate();
                if (!ok) return;
            }
            // busy is set before the thread starts, so a second C, M or D is refused until the
            // final BeginInvoke clears it.
            busy = true;
            Log(LogLevel.Busy, verb + "中: " + (targets.Count == 1 ? targets[0].Name : targets.Count + " 件") + " → " + dest);
            // Ops gets a logger that forwards to Log through BeginInvoke, so it can report from
            // the worker thread.
            var ops = new Ops(this, (lv, m) => BeginInvoke(new Action(() => Log(lv, m))));
            curOps = ops; // Esc の中止先
            // An exception escaping Run counts as one more failure. The summary is then built on
            // the UI thread from Done, Skipped, Failed and Cancelled.
            var th = new Thread(() =>
            {
                try { ops.Run(targets, dest, move); }
                catch (Exception ex) { ops.Failed++; BeginInvoke(new Action(() => Log(LogLevel.Error, verb + "中にエラー: " + ex.Message))); }
                BeginInvoke(new Action(() =>
                {
                    string done = verb + (ops.Cancelled ? "を中止" : "完了") + ": " + ops.Done + " 件"
                        + (ops.Skipped > 0 ? "、スキップ " + ops.Skipped : "")
                        + (ops.Failed > 0 ? "、失敗 " + ops.Failed : "");
                    Log(ops.Failed > 0 ? LogLevel.Error : LogLevel.Ok, done);
                    // Every pane reloads, since any pair may show the source or the destination
                    // folder.
                    ReloadAll();
                    busy = false;
                }));
            });
            th.IsBackground = true;
            th.Start();
        }

        void DeleteSel(bool permanent)
        {
            if (busy) { Log(LogLevel.Info, "処理中です。終わるまでお待ちください"); return; }
            List<Entry> targets = act.Targets();
            if (targets.Count == 0) return;
            // A single target is named in quotes; several targets are counted.
            string what = targets.Count == 1 ? "「" + targets[0].Name + "」" : targets.Count + " 件";
            if (permanent || confirmDelete) // 完全削除はいつも聞く（元に戻せない）
            {
                bool ok = Dlg.Confirm(this, permanent ? "完全に削除" : "削除",
                    permanent ? what + " を完全に削除しますか？\nごみ箱には入らず、元に戻せません。"
                              : what + " をごみ箱へ移動しますか？");
                Activate();
                if (!ok) return;
            }
            // This question is asked even with confirmDelete off when a target may be on a
            // location without a recycle bin. Agreeing continues with the same recycle call as
            // below; declining stops.
            if (!permanent && targets.Any(x => NoRecycleBin(x.FullPath)))
            {
                // LAN・USB ではごみ箱が無視されて完全に消えることがある。「送ったのに戻せない」を防ぐ
                bool ok = Dlg.Confirm(this, "ごみ箱がありません",
                    "この場所（ネットワーク・USB など）にはごみ箱が使えない可能性があります。\n" + what + " を完全に削除しますか？（元に戻せません）");
                Activate();
                if (!ok) return;
            }
            busy = true;
            Log(LogLevel.Busy, (permanent ? "完全削除中: " : "削除中: ") + what);
            var th = new Thread(() =>
            {
                // Each item is deleted on its own. Failures are logged one by one and counted in
                // the summary.
                int ok = 0, ng = 0;
                foreach (Entry ent in targets)
                {
                    try
                    {
                        if (permanent) Perm(ent.FullPath, ent.IsDir);
                        else Recycle(ent.FullPath, ent.IsDir);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        ng++;
                        string m = "削除に失敗: " + ent.Name + "（" + ex.Message + "）";
                        BeginInvoke(new Action(() => Log(LogLevel.Error, m)));
                    }
                }
                BeginInvoke(new Action(() =>
                {
                    Log(ng > 0 ? LogLevel.Error : LogLevel.Ok,
                        (permanent ? "完全削除完了: " : "削除完了（ごみ箱）: ") + ok + " 件" + (ng > 0 ? "、失敗 " + ng : ""));
                    ReloadAll();
                    busy = false;
                }));
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>ごみ箱を通さずに消す（読み取り専用でも消す）</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Perm(string path, bool isDir)
        {
            // Files are set to Normal attributes first so that a read-only file can be deleted. A
            // failure to change attributes is ignored, and File.Delete reports any remaining
            // problem.
            if (isDir) DeleteTree(path); else { try { File.SetAttributes(path, FileAttributes.Normal); } catch { } File.Delete(path); }
        }

        /// <summary>属性（隠し・読み取り専用）にかかわらず消す。リンクの中へは入らない</summary>
        static void DeleteTree(string dir)
        {
            // When Ops.IsLink returns true, only the link entry is removed with a non-recursive
            // delete, so nothing behind it is touched.
            if (Ops.IsLink(dir)) { Directory.Delete(dir, false); return; }
            foreach (string f in Directory.GetFiles(dir))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                File.Delete(f);
            }
            // Subfolders are emptied depth first. The folder's own attributes are cleared before
            // the final non-recursive delete.
            foreach (string d in Directory.GetDirectories(dir)) DeleteTree(d);
            try { File.SetAttributes(dir, FileAttributes.Normal); } catch { }
            Directory.Delete(dir, false);
        }

        /// <summary>この場所でごみ箱が使えない可能性があるか。LAN・USB では機能しないことがある</summary>
        static bool NoRecycleBin(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                // UNC paths count as network locations.
                if (full.StartsWith(@"\\")) return true;
                var drive = new DriveInfo(Path.GetPathRoot(full));
                // Network, removable and unresolved roots are flagged. An error while reading the
                // drive flags nothing.
                return drive.DriveType == DriveType.Network || drive.DriveType == DriveType.Removable
                    || drive.DriveType == DriveType.NoRootDirectory;
            }
            catch { return false; }
        }

        static void Recycle(string path, bool isDir)
        {
            // The Microsoft.VisualBasic FileIO calls send the item to the recycle bin.
            // OnlyErrorDialogs shows no progress window, only error dialogs.
            if (isDir)
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        void MakeDir()
        {
            string name = Dlg.Input(this, "フォルダ作成", "新しいフォルダの名前", "");
            Activate();
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            try
            {
                // The name is checked before any change: invalid characters or an existing file or
                // folder of that name abort with a logged message.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("使えない文字が含まれています");
                string np = Path.Combine(act.CurrentPath, name);
                if (Directory.Exists(np) || File.Exists(np)) throw new IOException("同じ名前がすでにあります");
                Directory.CreateDirectory(np);
                Log(LogLevel.Ok, "フォルダ作成: " + name);
                // With mkdirEnter, the active pane enters the new folder; otherwise it reloads
                // with the cursor on it. Either way, the partner reloads if it showed the folder
                // that changed.
                if (mkdirEnter)
                {
                    string before = act.CurrentPath;
                    act.Load(np);
                    if (Other.CurrentPath == before) Other.Reload();
                }
                else { act.Load(act.CurrentPath, name); if (Other.CurrentPath == act.CurrentPath) Other.Reload(); }
            }
            catch (Exception ex) { Log(LogLevel.Error, "フォルダを作成できません: " + name + "（" + ex.Message + "）"); }
        }

        void RenameCur()
        {
            // FileInfoForm edits the name, attributes and last-write time of the targets in one
            // dialog. Cancelling changes nothing.
            List<Entry> sel = act.Targets();
            if (sel.Count == 0) return;
            FileInfoForm f;
            using (f = new FileInfoForm(sel))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { Activate(); return; }
            }
            Activate();

            int ok = 0, ng = 0;
            // keep holds the name for the cursor after reloading; a rename replaces it.
            string keep = act.Current != null ? act.Current.Name : null;
            foreach (Entry it in sel)
            {
                try
                {
                    // 属性（先に。RO を付けた後では時刻が変えられない）
                    if (f.NewAttrs.Count > 0)
                    {
                        // Only the attributes the dialog set are changed: true adds the flag,
                        // false removes it, and the others stay.
                        FileAttributes fa = File.GetAttributes(it.FullPath);
                        foreach (var kv in f.NewAttrs)
                            fa = kv.Value == true ? (fa | kv.Key) : (fa & ~kv.Key);
                        File.SetAttributes(it.FullPath, fa);
                    }
                    // 時刻（更新日時だけ）
                    if (f.NewTime != null)
                    {
                        // On a read-only item, the flag is lifted for the timestamp write and
                        // restored afterwards.
                        FileAttributes cur = File.GetAttributes(it.FullPath);
                        bool ro = (cur & FileAttributes.ReadOnly) != 0;
                        if (ro) File.SetAttributes(it.FullPath, cur & ~FileAttributes.ReadOnly);
                        if (it.IsDir) Directory.SetLastWriteTime(it.FullPath, f.NewTime.Value);
                        else File.SetLastWriteTime(it.FullPath, f.NewTime.Value);
                        // This restores the attributes read into cur above, which already include
                        // the attribute changes made before, so read-only comes back after the write
                        // time is set.
                        if (ro) File.SetAttributes(it.FullPath, cur);
                    }
                    // 名前
                    if (f.NewName != null)
                    {
                        // Unless only the case changes, an existing item with the target name
                        // stops the rename.
                        string np = Path.Combine(act.CurrentPath, f.NewName);
                        bool sameCase = string.Equals(f.NewName, it.Name, StringComparison.OrdinalIgnoreCase); // 大文字を直すだけ＝いったん別の名前に逃げないと移動できない
                        if (!sameCase && (File.Exists(np) || Directory.Exists(np))) throw new IOException("同じ名前がすでにあります");
                        if (sameCase)
                        {
                            // A case-only rename goes through a temporary name. For example,
                            // "readme.txt" moves to "README.txt.nush-tmp" and then to
                            // "README.txt".
                            string tmp = np + ".nush-tmp";
                            if (it.IsDir) { Directory.Move(it.FullPath, tmp); Directory.Move(tmp, np); }
                            else { File.Move(it.FullPath, tmp); File.Move(tmp, np); }
                        }
                        else if (it.IsDir) Directory.Move(it.FullPath, np);
                        else File.Move(it.FullPath, np);
                        keep = f.NewName;
                        Log(LogLevel.Ok, "名前変更: " + it.Name + " → " + f.NewName);
                    }
                    ok++;
                }
                catch (Exception ex) { ng++; Log(LogLevel.Error, "変更できません: " + it.Name + "（" + ex.Message + "）"); }
            }
            // A summary is logged only for attribute or time changes without a rename; renames are
            // logged per item.
            if (f.NewName == null && (f.NewTime != null || f.NewAttrs.Count > 0))
                Log(ng > 0 ? LogLevel.Error : LogLevel.Ok, "ファイル情報を変更: " + ok + " 件" + (ng > 0 ? "、失敗 " + ng : ""));
            // The partner reloads too when it shows the same folder, so both panes see the
            // changes.
            act.Load(act.CurrentPath, keep);
            if (Other.CurrentPath == act.CurrentPath) Other.Reload(true);
        }

        /// <summary>マーク反転（Home・A）。Shift 付きはフォルダも含める</summary>
        void MarkInvert(bool includeDirs)
        {
            // The .. entry is never marked, and without Shift folders are skipped.
            foreach (Entry en in act.Items)
                if (!en.IsParent && (includeDirs || !en.IsDir)) en.Marked = !en.Marked;
            act.Invalidate();
        }

        void JumpInitial(char c)
        {
            // The search starts just after the cursor and wraps around, and step n lands back on
            // the cursor item. For example, with 10 items and cursor 8, it tests indices 9, 0, 1 …
            // 8.
            int n = act.Items.Count;
            for (int step = 1; step <= n; step++)
            {
                int i = (act.CursorIndex + step) % n;
                Entry en = act.Items[i];
                // Only the first character is compared, case-insensitively. With an empty list the
                // loop does not run.
                if (!en.IsParent && en.Name.Length > 0 && Char.ToUpperInvariant(en.Name[0]) == Char.ToUpperInvariant(c))
                { act.SetCursor(i); return; }
            }
        }

        /// <summary>大文字・小文字を無視し、全角 ⇔ 半角も同一視する（カタカナはひらがなへ寄せる）</summary>
        static string Fold(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // NFKC turns full-width letters and digits into their narrow forms and half-width
            // katakana into full-width. If normalization throws, the text is kept as it is.
            try { t = t.Normalize(NormalizationForm.FormKC); } catch { }
            // Full-width katakana from ァ to ヶ is shifted down by 0x60 onto the matching hiragana,
            // and every other character is lower-cased. For example, "ＡＢＣカ" folds to "abcか".
            var sb = new StringBuilder(t.Length);
            foreach (char c in t)
                sb.Append(c >= 'ァ' && c <= 'ヶ' ? (char)(c - 0x60) : char.ToLowerInvariant(c));
            return sb.ToString();
        }

        void StartSearch()
        {
            // 検索の文字列は下段（状態行）の編集欄で入力する
            search = "";
            // The edit box is created on first use and then reused. Its TextChanged handler keeps
            // search in step and jumps to the first match counted from the cursor.
            if (searchBox == null)
            {
                searchBox = new TextBox { BorderStyle = BorderStyle.None };
                searchBox.TextChanged += (s, e) => { search = searchBox.Text; SearchStep(0); };
                status.Controls.Add(searchBox);
            }
            // Font and colours are set each time, so changes of theme or size since the last
            // search show.
            searchBox.Font = font;
            searchBox.BackColor = Theme.Bg;
            searchBox.ForeColor = Theme.Text;
            int labelW = TextRenderer.MeasureText("検索:", font).Width;
            int x = 10 + labelW + 6;
            int bh = searchBox.PreferredHeight;
            // The box sits right of the label that PaintStatus draws, centred vertically and at
            // least 100 px wide.
            searchBox.SetBounds(x, Math.Max(0, (status.Height - bh) / 2), Math.Max(100, status.Width - x - 20), bh);
            searchBox.Text = "";
            searchBox.Visible = true;
            searchBox.Focus();
            status.Invalidate();
        }

        void EndSearch()
        {
            // Leaving search clears the string, hides the box and returns focus to the form, so
            // keys reach ProcessCmdKey as commands again.
            search = null;
            if (searchBox != null) searchBox.Visible = false;
            ActiveControl = null;
            Focus();
            status.Invalidate();
        }

        void SearchStep(int dir)
        {
            // Empty text does not move the cursor.
            if (string.IsNullOrEmpty(search)) return;
            string needle = Fold(search);
            int n = act.Items.Count;
            if (n == 0) return;
            // With dir 0 the cursor item is tested first, so typing keeps the cursor where it is
            // while it still matches. Up and Down start one step away.
            for (int s = dir == 0 ? 0 : 1; s <= n; s++)
            {
                // Wraps both ways. For example, with 10 items, cursor 2, dir -1 and s = 3: ((2-3)
                // % 10 + 10) % 10 = 9.
                int i = ((act.CursorIndex + (dir >= 0 ? s : -s)) % n + n) % n;
                // Both the needle and the name are folded, so differences of case, width and
                // katakana/hiragana do not matter.
                if (Fold(act.Items[i].Name).IndexOf(needle, StringComparison.Ordinal) >= 0)
                { act.SetCursor(i); return; }
            }
        }

        void ChangeLineSpace(int d)
        {
            // Line spacing is clamped to -8..20 and written to st.Own at once. Every pane is then
            // laid out again and kept showing its cursor.
            Pane.LineSpace = Math.Max(-8, Math.Min(20, Pane.LineSpace + d));
            st.Own.Set("Font", "LineSpacing", Pane.LineSpace.ToString());
            DoLayout();
            foreach (var p in AllPanes()) { p.EnsureVisible(); p.Invalidate(); }
            Log(LogLevel.Info, "行間: " + Pane.LineSpace);
        }

        void ChangeFont(float delta)
        {
            // Changes the size in half-point steps clamped to 7..24, so from 10.5 the Delete key
            // gives 11. The size is kept in fontSize, and SaveAllCore writes it as Size10.
            fontSize = Math.Max(7f, Math.Min(24f, fontSize + delta));
            font = MakeFont(st.Own.Get("Font", "Name", ""), fontSize);
            foreach (var p in AllPanes()) p.ListFont = font;
            DoLayout();
            foreach (var p in AllPanes()) p.Invalidate();
        }

        // ------------------------------------------------------------- 設定
        void SaveRecent()
        {
            // Writes the pair count, the current pair, and each pair's real paths and sort codes
            // under the indexed keys that the constructor reads back.
            st.Own.Set("Pane", "Groups", groups.Count.ToString());
            st.Own.Set("Pane", "Cur", gi.ToString());
            for (int i = 0; i < groups.Count; i++)
            {
                st.Own.Set("Pane", "Left" + i, groups[i].L.RealPath);
                st.Own.Set("Pane", "Right" + i, groups[i].R.RealPath);
                st.Own.Set("Pane", "SortL" + i, groups[i].L.SortCode);
                st.Own.Set("Pane", "SortR" + i, groups[i].R.SortCode);
            }
        }

        /// <summary>ペアを追加する（up=true は上、false は下）。新しいペアへ切り替える</summary>
        void AddGroup(bool up)
        {
            // A new pair opens on the same folders as the current pair.
            if (groups.Count >= MaxGroups) { Log(LogLevel.Info, "ペアは最大 " + MaxGroups + " 個までです"); return; }
            Grp nowGrp = groups[gi];
            // The active side is kept: if the cursor was on the left, it stays on the left in the
            // new pair.
            bool leftSide = act == nowGrp.L;
            var g = new Grp { L = NewPane(), R = NewPane() };
            g.L.Load(nowGrp.L.CurrentPath);
            g.R.Load(nowGrp.R.CurrentPath);
            // Inserting at gi pushes the current pair down; inserting at gi+1 places the new pair
            // below it.
            int at = up ? gi : gi + 1;
            groups.Insert(at, g);
            SwitchTo(at, leftSide);
            DoLayout(); SaveRecent();
            Log(LogLevel.Ok, "ペアを" + (up ? "上" : "下") + "に追加（" + groups.Count + " ペア）");
        }

        /// <summary>いまのペアを閉じる（最後の1つは閉じない）</summary>
        void CloseGroup()
        {
            if (groups.Count <= 1) { Log(LogLevel.Info, "最後の1ペアは閉じられません（終了は Q）"); return; }
            // The pair's panes are removed from Controls and disposed, and gi is clamped. For
            // example, closing the third of three pairs leaves gi = 1.
            Grp g = groups[gi];
            bool leftSide = act == g.L;
            groups.RemoveAt(gi);
            Controls.Remove(g.L); Controls.Remove(g.R);
            g.L.Dispose(); g.R.Dispose();
            gi = Math.Min(gi, groups.Count - 1);
            act = null; // SwitchTo で付け直す
            SwitchTo(gi, leftSide);
            DoLayout(); SaveRecent();
            Log(LogLevel.Ok, "ペアを閉じました（" + groups.Count + " ペア）");
        }

        /// <summary>上（d=-1）／下（d=+1）のペアへ移る</summary>
        void MoveGroup(int d)
        {
            // Moving stops at the top and bottom pair, and the cursor keeps its side.
            int ni = gi + d;
            if (ni < 0 || ni >= groups.Count) return;
            SwitchTo(ni, act == groups[gi].L);
            SaveRecent();
        }

        void SwitchTo(int idx, bool leftSide)
        {
            // The old pane is touched only when act is set, since CloseGroup clears act before
            // calling.
            if (act != null) { act.Active = false; act.Invalidate(); }
            gi = idx; act = leftSide ? groups[gi].L : groups[gi].R;
            act.Active = true; act.Invalidate();
        }

        /// <summary>設定を保存する（失敗してもログに出すだけ）</summary>
        void SaveAll()
        {
            // Any exception from saving is logged. An exception from Log itself is swallowed,
            // because this also runs while the window closes.
            try { SaveAllCore(); }
            catch (Exception ex)
            {
                try { Log(LogLevel.Error, "設定を保存できません: " + ex.Message); } catch { }
            }
        }

        void SaveAllCore()
        {
            SaveRecent();
            // Bounds are stored only in the normal state, so a maximized or minimized window keeps
            // its last normal size and position.
            if (WindowState == FormWindowState.Normal)
            {
                st.Own.Set("Window", "X", Left.ToString());
                st.Own.Set("Window", "Y", Top.ToString());
                st.Own.Set("Window", "W", Width.ToString());
                st.Own.Set("Window", "H", Height.ToString());
            }
            // split is saved as a rounded percentage, e.g. 0.55 → 55.
            st.Own.Set("Window", "Split", ((int)Math.Round(split * 100)).ToString());
            st.Own.Set("Window", "LogOpen", logOpen ? "1" : "0");
            st.Own.Set("Window", "LogLines", logLines.ToString());
            st.Own.Set("General", "ConfirmDelete", confirmDelete ? "1" : "0");
            st.Own.Set("General", "ConfirmCopy", confirmCopy ? "1" : "0");
            st.Own.Set("General", "ConfirmMove", confirmMove ? "1" : "0");
            st.Own.Set("General", "ConfirmQuit", confirmQuit ? "1" : "0");
            st.Own.Set("General", "CursorLoop", cursorLoop ? "1" : "0");
            st.Own.Set("General", "MakeDirEnter", mkdirEnter ? "1" : "0");
            st.Own.Set("General", "FollowLink", followLink ? "1" : "0");
            st.Own.Set("Font", "LineSpacing", Pane.LineSpace.ToString());
            st.Own.Set("General", "RememberCursor", Pane.RememberCursor ? "1" : "0");
            st.Own.Set("Display", "SeparateExt", Pane.SeparateExt ? "1" : "0");
            st.Own.Set("Display", "ColorExtOnly", Pane.ColorExtOnly ? "1" : "0");
            st.Own.Set("Display", "ExtChars", Pane.ExtChars.ToString());
            st.Own.Set("Display", "ShowIcons", Pane.ShowIcons ? "1" : "0");
            st.Own.Set("Window", "Opacity", opacityLevel.ToString());
            st.Own.Set("Window", "OpacityOn", opacityOn ? "1" : "0");
            st.Own.Set("General", "MoveAfterOpen", moveAfterOpen ? "1" : "0");
            st.Own.Set("Popup", "InitialKey", initialKey ? "1" : "0");
            st.Own.Set("Window", "IconColor", iconColor);
            st.Own.Set("Popup", "FontSize10", popupSize10.ToString());
            st.Own.Set("General", "EnterAction", enterViewer ? "Viewer" : "Assoc");
            st.Own.Set("General", "ExtractToFolder", extractToFolder ? "1" : "0");
            vprefs.Save(st.Own);
            SaveHistory();
            // まだ無い項目は今の値で書いておく
            if (st.Own.Get("Colors", "Theme", null) == null) st.Own.Set("Colors", "Theme", Theme.Name);
            // Some keys are written only when they are missing, so the file lists them; values
            // already present stay.
            if (st.Own.Get("Window", "TitleBar", null) == null) st.Own.Set("Window", "TitleBar", "1");
            // The size is stored in tenths, so 10.5 pt → 105.
            st.Own.Set("Font", "Size10", ((int)Math.Round(fontSize * 10)).ToString());
            if (st.Own.Get("Font", "Name", null) == null) st.Own.Set("Font", "Name", font.Name);
            if (st.Own.Get("General", "Editor", null) == null) st.Own.Set("General", "Editor", "");
            // st.Save writes everything gathered above in one go.
            st.Save();
        }

        void ShowSettings()
        {
            // Reads the current title bar state from the border style, so a change made in the
            // dialog can be detected.
            bool titleBar = FormBorderStyle == FormBorderStyle.Sizable;
            // Prefs is a snapshot of the current options. The lists are copied with ToList, so the
            // live lists change only where the result is applied below.
            var prefs = new Prefs
            {
                TitleBar = titleBar,
                Light = Theme.IsLight,
                CursorLoop = cursorLoop,
                MakeDirEnter = mkdirEnter,
                FollowLink = followLink,
                RememberCursor = Pane.RememberCursor,
                HistoryMax = historyMax,
                ExtractToFolder = extractToFolder,
                SeparateExt = Pane.SeparateExt,
                ColorExtOnly = Pane.ColorExtOnly,
                ExtChars = Pane.ExtChars,
                IconColor = iconColor,
                PopupSize10 = popupSize10,
                RegDirs = st.RegDirs.ToList(),
                CurrentPath = act.CurrentPath,
                ExtExec = st.ExtExec.ToList(),
                EnterViewer = enterViewer,
                Viewer = vprefs,
                ConfCopy = confirmCopy,
                ConfMove = confirmMove,
                ConfDelete = confirmDelete,
                ConfQuit = confirmQuit,
                FontName = font.Name,
                FontSize = fontSize,
                LineSpacing = Pane.LineSpace,
                LogLines = logLines,
                Editor = st.Editor,
                ShowIcons = Pane.ShowIcons,
                MoveAfterOpen = moveAfterOpen,
                InitialKey = initialKey,
                Opacity = opacityLevel,
                OpacityOn = opacityOn,
                PopupRows = Math.Max(3, Math.Min(40, st.Own.GetInt("Popup", "Rows", 12))),
                PopupCols = Math.Max(1, Math.Min(6, st.Own.GetInt("Popup", "Cols", 2))),
            };
            Dictionary<string, string> cs;
            // Only colour entries that parse are offered to the dialog, normalized to hex. The
            // Theme key is left out because the Light flag carries it.
            if (st.Own.Data.TryGetValue("Colors", out cs))
                foreach (var kv in cs)
                {
                    Color cc;
                    if (!kv.Key.Equals("Theme", StringComparison.OrdinalIgnoreCase) && Theme.TryParse(kv.Value, out cc))
                        prefs.Colors[kv.Key] = Theme.Hex(cc);
                }
            Dictionary<string, string> ext;
            if (st.Own.Data.TryGetValue("ExtColors", out ext))
                foreach (var kv in ext)
                {
                    Color cc;
                    if (Theme.TryParse(kv.Value, out cc)) prefs.ExtColors.Add(new KeyValuePair<string, string>(kv.Key, Theme.Hex(cc)));
                }
            // res holds the dialog result after the dialog closes. Cancel leaves every setting as
            // it was.
            Prefs res;
            bool openIni;
            using (var dlg = new SettingsForm(prefs, st.AfxwDir))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { Activate(); return; }
                res = dlg.Result;
                openIni = dlg.OpenIniRequested;
            }
            Activate();
            // The save and the editor launch are queued with BeginInvoke, so they run after this
            // method has applied and saved the new values.
            if (openIni) { BeginInvoke(new Action(() => { SaveAll(); RunEditor(st.IniPath); })); } // 保存してから Ini をエディタで開く

            // Each option is applied in memory and written to st.Own; st.Save at the end writes
            // the file.
            cursorLoop = res.CursorLoop;
            mkdirEnter = res.MakeDirEnter;
            followLink = res.FollowLink;
            confirmCopy = res.ConfCopy; confirmMove = res.ConfMove; confirmDelete = res.ConfDelete; confirmQuit = res.ConfQuit;
            st.Own.Set("General", "CursorLoop", cursorLoop ? "1" : "0");
            st.Own.Set("General", "MakeDirEnter", mkdirEnter ? "1" : "0");
            st.Own.Set("General", "FollowLink", followLink ? "1" : "0");
            st.Own.Set("General", "ConfirmCopy", confirmCopy ? "1" : "0");
            st.Own.Set("General", "ConfirmMove", confirmMove ? "1" : "0");
            st.Own.Set("General", "ConfirmDelete", confirmDelete ? "1" : "0");
            st.Own.Set("General", "ConfirmQuit", confirmQuit ? "1" : "0");
            // Registered folders are written to the separate def file only when the list differs
            // in order, labels or paths.
            if (!SameRegs(st.RegDirs, res.RegDirs))
            {
                st.RegDirs = res.RegDirs;
                if (st.SaveDef())
                    Log(LogLevel.Ok, "登録フォルダを保存しました（" + st.RegDirs.Count + " 件）");
                else
                    Log(LogLevel.Error, "Nush.def を保存できませんでした: " + st.DefPath);
            }
            // ExtExec rules are replaced and saved each time, changed or not.
            st.ExtExec = res.ExtExec;
            st.SaveExtExec();
            moveAfterOpen = res.MoveAfterOpen;
            st.Own.Set("General", "MoveAfterOpen", moveAfterOpen ? "1" : "0");
            initialKey = res.InitialKey;
            st.Own.Set("Popup", "InitialKey", initialKey ? "1" : "0");
            st.Own.Set("Popup", "Rows", res.PopupRows.ToString());
            st.Own.Set("Popup", "Cols", res.PopupCols.ToString());
            opacityLevel = res.Opacity;
            opacityOn = res.OpacityOn;
            // The new opacity takes effect immediately.
            ApplyOpacity();
            st.Own.Set("Window", "Opacity", opacityLevel.ToString());
            st.Own.Set("Window", "OpacityOn", opacityOn ? "1" : "0");
            // Panes are repainted only when this display option actually changed.
            if (res.ShowIcons != Pane.ShowIcons)
            {
                Pane.ShowIcons = res.ShowIcons;
                st.Own.Set("Display", "ShowIcons", res.ShowIcons ? "1" : "0");
                foreach (var p in AllPanes()) p.Invalidate();
            }
            // An empty editor entry keeps the current editor.
            if (!String.IsNullOrEmpty(res.Editor) && res.Editor != st.Editor)
            {
                st.Editor = res.Editor;
                st.Own.Set("General", "Editor", st.Editor);
            }
            enterViewer = res.EnterViewer;
            st.Own.Set("General", "EnterAction", enterViewer ? "Viewer" : "Assoc");
            vprefs = res.Viewer;
            vprefs.Save(st.Own);
            // The three name-display options are applied together, and the panes repaint if any of
            // them differs.
            if (res.SeparateExt != Pane.SeparateExt || res.ColorExtOnly != Pane.ColorExtOnly || res.ExtChars != Pane.ExtChars)
            {
                Pane.SeparateExt = res.SeparateExt;
                Pane.ColorExtOnly = res.ColorExtOnly;
                Pane.ExtChars = res.ExtChars;
                st.Own.Set("Display", "SeparateExt", res.SeparateExt ? "1" : "0");
                st.Own.Set("Display", "ColorExtOnly", res.ColorExtOnly ? "1" : "0");
                st.Own.Set("Display", "ExtChars", res.ExtChars.ToString());
                foreach (var p in AllPanes()) p.Invalidate();
            }
            if (!string.Equals(res.IconColor, iconColor, StringComparison.OrdinalIgnoreCase))
            {
                iconColor = res.IconColor;
                st.Own.Set("Window", "IconColor", iconColor);
                ApplyIcon();
            }
            popupSize10 = res.PopupSize10;
            st.Own.Set("Popup", "FontSize10", popupSize10.ToString());
            extractToFolder = res.ExtractToFolder;
            st.Own.Set("General", "ExtractToFolder", extractToFolder ? "1" : "0");
            Pane.RememberCursor = res.RememberCursor;
            st.Own.Set("General", "RememberCursor", res.RememberCursor ? "1" : "0");
            historyMax = res.HistoryMax;
            // A lower history limit drops the oldest entries before the section is rewritten.
            if (history.Count > historyMax) history.RemoveRange(historyMax, history.Count - historyMax);
            SaveHistory();

            // 拡張子ごとの色
            var newExt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in res.ExtColors) newExt[kv.Key] = "#" + kv.Value; // Ini の値は "#RRGGBB"
            // With no previous section, any colour in the new set counts as a change. Otherwise
            // SameExt compares the parsed colours.
            bool extChanged = ext == null ? newExt.Count > 0 : !SameExt(ext, newExt);
            // The section is written when it has entries or existed before, so clearing all
            // colours empties it instead of leaving the old ones.
            if (newExt.Count > 0 || ext != null) st.Own.Data["ExtColors"] = newExt;

            // フォント・行間
            bool needLayout = false;
            // A change of font, size or line spacing rebuilds the font for every pane and asks for
            // a new layout.
            if (res.FontName != font.Name || Math.Abs(res.FontSize - fontSize) > 0.01f || res.LineSpacing != Pane.LineSpace)
            {
                st.Own.Set("Font", "Name", res.FontName);
                fontSize = res.FontSize;
                st.Own.Set("Font", "Size10", ((int)Math.Round(fontSize * 10)).ToString());
                Pane.LineSpace = res.LineSpacing;
                st.Own.Set("Font", "LineSpacing", res.LineSpacing.ToString());
                font = MakeFont(res.FontName, fontSize);
                foreach (var p in AllPanes()) p.ListFont = font;
                needLayout = true;
                Log(LogLevel.Ok, "フォント: " + font.Name + " " + fontSize.ToString("0.#") + "pt／行間 " + res.LineSpacing);
            }
            // A new log height also needs a new layout.
            if (res.LogLines != logLines)
            {
                logLines = res.LogLines;
                st.Own.Set("Window", "LogLines", logLines.ToString());
                needLayout = true;
            }

            // テーマ・色・タイトルバー
            string themeName = res.Light ? "Light" : "Dark";
            // The Colors section is rebuilt from the Theme choice plus the dialog's colours and
            // replaces the old section.
            var nc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            nc["Theme"] = themeName;
            foreach (var kv in res.Colors) nc[kv.Key] = kv.Value;
            // cs is the section as it was before the dialog; SameColors decides whether the theme
            // has to be reapplied.
            bool colorsChanged = !SameColors(cs, nc);
            st.Own.Data["Colors"] = nc;
            // IsLight is compared before ApplyTheme runs, so the log message can tell a theme
            // switch from a colour edit.
            if (colorsChanged || extChanged)
            {
                bool themed = res.Light != Theme.IsLight;
                ApplyTheme();
                Log(LogLevel.Ok, themed ? "テーマ: " + (res.Light ? "ライト" : "ダーク") : "色の設定を反映しました");
            }
            if (res.TitleBar != titleBar)
            {
                SetTitleBar(res.TitleBar);
                st.Own.Set("Window", "TitleBar", res.TitleBar ? "1" : "0");
                Log(LogLevel.Ok, "タイトルバー: " + (res.TitleBar ? "表示" : "非表示"));
            }

            // Layout and repaint happen once at the end, after every change above.
            if (needLayout) { DoLayout(); foreach (var p in AllPanes()) p.Invalidate(); logPanel.Invalidate(); status.Invalidate(); }
            st.Save(); // この場で保存する
        }

        static bool SameRegs(List<RegDir> a, List<RegDir> b)
        {
            // Order matters: the same folders in a different order count as changed.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i].Label != b[i].Label || a[i].Path != b[i].Path) return false;
            return true;
        }

        static bool SameExt(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts, plus every key of a found in b with the same colour, mean the two sets
            // are equal.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                string v;
                Color ca, cb;
                // The key lookup follows b's comparer, which is case-insensitive for newExt as
                // ShowSettings builds it. The values are compared as parsed colors.
                if (!b.TryGetValue(kv.Key, out v) ||
                    !Theme.TryParse(kv.Value, out ca) || !Theme.TryParse(v, out cb) || ca != cb) return false;
            }
            return true;
        }

        static bool SameColors(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // A missing Colors section counts as equal only to the bare default, which holds just
            // Theme=Dark.
            if (a == null) return b.Count == 1 && b["Theme"] == "Dark";
            int n = 0;
            foreach (var kv in a)
            {
                n++;
                string v;
                if (!b.TryGetValue(kv.Key, out v)) return false;
                Color ca, cb; // 色に限って、大文字小文字と # は問わない
                if (Theme.TryParse(kv.Value, out ca) && Theme.TryParse(v, out cb)) { if (ca != cb) return false; }
                else if (!string.Equals(kv.Value.Trim(), v.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            // n == b.Count catches keys in b that a lacks.
            return n == b.Count;
        }

        /// <summary>透明度を読む。OpacityOn が無い古い Ini では、100 未満なら有効とみなす</summary>
        void LoadOpacity(Ini ini)
        {
            // Examples: an old ini with Opacity=70 and no OpacityOn turns transparency on at 70,
            // and Opacity=100 leaves it off with level 85. When OpacityOn is present, a level of
            // 100 or more becomes 85 and a level of 10 is raised to 20.
            int level = ini.GetInt("Window", "Opacity", 100);
            int on = ini.GetInt("Window", "OpacityOn", -1);
            if (on < 0) { opacityOn = level < 100; opacityLevel = level < 100 ? level : 85; }
            else { opacityOn = on == 1; opacityLevel = level >= 100 ? 85 : level; }
            opacityLevel = Math.Max(20, Math.Min(99, opacityLevel));
            ApplyOpacity();
        }

        void ApplyOpacity()
        {
            // Errors from setting Opacity are ignored.
            try { Opacity = opacityOn ? opacityLevel / 100.0 : 1.0; } catch { }
        }

        void ToggleOpacity()
        {
            // Only the on/off state is stored; the level stays what it was.
            opacityOn = !opacityOn;
            ApplyOpacity();
            st.Own.Set("Window", "OpacityOn", opacityOn ? "1" : "0"); // 付けた・外したは覚えておく
            Log(LogLevel.Info, opacityOn ? "透明度 " + opacityLevel + "%（T で戻す）" : "透明度 100%");
        }

        void ApplyTheme()
        {
            // Theme.Apply reads from st.Own, so callers update the Colors section first. The title
            // bar colour follows the light/dark flag.
            Theme.Apply(st.Own);
            BackColor = Theme.Border;
            Native.SetDarkTitleBar(Handle, !Theme.IsLight);
            Invalidate(true);
            foreach (Control c in Controls) c.Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The dark title bar needs a window handle, so it is set again each time the handle is
            // created.
            Native.SetDarkTitleBar(Handle, !Theme.IsLight);
        }

        void SetTitleBar(bool show)
        {
            // 枠スタイルの切り替えでクライアント領域が変わるので、見た目の大きさを守る
            Size sz = ClientSize;
            // The location is kept as well, since changing the border style can move the window.
            Point loc = Location;
            FormBorderStyle = show ? FormBorderStyle.Sizable : FormBorderStyle.None;
            ClientSize = sz; Location = loc;
            DoLayout();
            // A second DoLayout is queued for after the style change has been processed.
            BeginInvoke(new Action(DoLayout)); // 反映後にもう一度並べ直す
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a copy, move, delete or archive job asks first, and declining cancels
            // the close.
            if ((busy || arcBusy) && !forceClose) // ファイル操作・圧縮・展開の途中で閉じると中途半端になる
            {
                bool ok = Dlg.Confirm(this, "処理中です", "コピー・移動・削除・圧縮・展開の処理がまだ続いています。\n今終了すると途中で切れます。終了しますか？");
                if (!ok) { e.Cancel = true; return; }
            }
            // Shift+Q skips saving. Temporary archive extracts are removed either way.
            if (!quitNoSave) SaveAll();
            Archive.CleanTemp();
            base.OnFormClosing(e);
        }

        /// <summary>ヒントから渡されたキーをこの画面のキー処理へ渡す</summary>
        public bool ForwardKey(Keys keyData)
        {
            // Keys from the hint window come without a real message. An empty Message is passed
            // because only keyData is read, apart from the base call at the end.
            var msg = new Message();
            return ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------------------- キー操作
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys c = keyData & Keys.KeyCode;
            bool shift = (keyData & Keys.Shift) != 0;
            bool ctrl = (keyData & Keys.Control) != 0;
            bool alt = (keyData & Keys.Alt) != 0;

            // While searching, only a few keys are intercepted; plain character keys fall through
            // to the search box.
            if (search != null)
            {
                switch (c)
                {
                    case Keys.Left:
                    case Keys.Right:
                    case Keys.Return:
                    case Keys.Escape:
                        EndSearch();
                        return true;
                    case Keys.Up:
                        SearchStep(-1);
                        return true;
                    case Keys.Down:
                        SearchStep(1);
                        return true;
                    case Keys.Space:
                        // In search mode, Space marks the item and jumps to the next match (Shift:
                        // the previous one), unlike plain Space, which moves one row.
                        if (act.Current != null && !act.Current.IsParent) act.Current.Marked = !act.Current.Marked;
                        SearchStep(shift ? -1 : 1);
                        return true;
                }
                // Ctrl and Alt combinations go on to the normal handlers below, even during a
                // search.
                if (!ctrl && !alt) return false; // 文字キーは検索欄へ入る
            }

            // All Alt combinations are handled here and do not reach the switch below.
            if (alt) // Alt 付き: 仕切りの移動とペアの操作
            {
                // Alt+Left and Alt+Right move the divider in 5% steps, clamped to 10..90%.
                if (c == Keys.Left) { split = Math.Max(0.1, split - 0.05); DoLayout(); return true; }
                if (c == Keys.Right) { split = Math.Min(0.9, split + 0.05); DoLayout(); return true; }
                if (c == Keys.Z && !shift && !ctrl) { AddGroup(false); return true; }        // Alt+Z: 下へペアを追加
                if (c == Keys.Q && !shift && !ctrl) { CloseGroup(); return true; }           // Alt+Q: 今のペアを閉じる
                if (c == Keys.Prior || (c == Keys.Up && !shift && !ctrl)) { MoveGroup(-1); return true; }    // 上のペア
                if (c == Keys.OemBackslash) { CopyNames(); return true; }                    // Alt+\: パスをクリップボードへ
                if (c == Keys.Z && shift && !ctrl) { RunAsAdmin(); return true; }            // Alt+Shift+Z: 管理者として起動し直し
                if (c == Keys.Next || (c == Keys.Down && !shift && !ctrl)) { MoveGroup(1); return true; }   // 下のペア
                return base.ProcessCmdKey(ref msg, keyData);
            }

            // Ctrl+A〜Z／0〜9: 先頭の文字で探す
            if (ctrl && !shift && c >= Keys.A && c <= Keys.Z) { JumpInitial((char)('A' + (c - Keys.A))); return true; }
            if (ctrl && !shift && c >= Keys.D0 && c <= Keys.D9) { JumpInitial((char)('0' + (c - Keys.D0))); return true; }

            // ZIP の中では、取り出して使えるものだけ
            if (!alt && ArchiveBlocked(c, shift, ctrl)) return true;

            switch (c)
            {
                case Keys.Up:
                    if (ctrl && shift) { CycleSort(-1); return true; }
                    // Shift+Up scrolls the log towards older entries when the panel is open;
                    // otherwise it does nothing.
                    if (shift) { if (logOpen) ScrollLog(1); return true; } // Shift+↑↓ はログをスクロール
                    // With cursorLoop, Up on the first row wraps to the last. Ctrl+Up moves a page
                    // instead.
                    if (!ctrl && cursorLoop && act.Items.Count > 1 && act.CursorIndex == 0) { act.SetCursor(act.Items.Count - 1); return true; }
                    act.MoveCursor(ctrl ? -act.VisibleRows : -1);
                    return true;
                case Keys.Down:
                    if (ctrl && shift) { CycleSort(1); return true; }
                    if (shift) { if (logOpen) ScrollLog(-1); return true; }
                    // Down on the last row wraps to the first when cursorLoop is on.
                    if (!ctrl && cursorLoop && act.Items.Count > 1 && act.CursorIndex == act.Items.Count - 1) { act.SetCursor(0); return true; }
                    act.MoveCursor(ctrl ? act.VisibleRows : 1);
                    return true;
                case Keys.Prior:
                    // Ctrl+PageUp and Ctrl+PageDown jump to the first or last entry.
                    if (ctrl) act.SetCursor(0); else act.MoveCursor(-act.VisibleRows);
                    return true;
                case Keys.Next:
                    if (ctrl) act.SetCursor(act.Items.Count - 1); else act.MoveCursor(act.VisibleRows);
                    return true;
                case Keys.Left:
                    if (ctrl && shift) { if (!act.GoBack()) Log(LogLevel.Info, "戻る履歴はありません"); return true; } // 戻る
                    // Left and Right choose a side within the current pair. With Ctrl+Shift they
                    // go back and forward through the pane's own navigation.
                    Activate(left);
                    return true;
                case Keys.Right:
                    if (ctrl && shift) { if (!act.GoForward()) Log(LogLevel.Info, "進む履歴はありません"); return true; } // 進む
                    Activate(right);
                    return true;
                case Keys.Tab:
                    Activate(Other);
                    return true;
                case Keys.Return:
                    // Ctrl+Enter goes straight to the shell association, skipping ExtExec rules
                    // and viewers. Files inside an archive are extracted first.
                    if (ctrl) // 指したものに関連付けられたアプリで開く
                    {
                        Entry e = act.Current;
                        if (e != null && !e.IsParent)
                        {
                            string path = e.FullPath;
                            if (act.InArchive)
                            {
                                if (e.IsDir) return true;
                                path = ExtractTemp(e); // 一時フォルダから開く
                                if (path == null) return true;
                            }
                            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                            catch (Exception ex) { Log(LogLevel.Error, ex.Message); }
                        }
                        return true;
                    }
                    // Shift+Enter opens the item in the editor.
                    Open(shift);
                    return true;
                case Keys.Back:
                    GoParent();
                    return true;
                case Keys.Space:
                    // Space toggles the mark on the cursor item, never on "..", and moves down
                    // (Shift: up).
                    if (act.Current != null && !act.Current.IsParent) act.Current.Marked = !act.Current.Marked;
                    act.MoveCursor(shift ? -1 : 1);
                    return true;
                case Keys.Home: // マーク反転（Shift でフォルダも）
                    MarkInvert(shift);
                    return true;
                case Keys.A: // A も Home と同じ
                    MarkInvert(shift);
                    return true;
                case Keys.End:
                    // Ctrl is passed through to Reload as its argument.
                    if (shift) Other.Reload(ctrl); else act.Reload(ctrl); // Shift: 反対側を読み直す
                    return true;
                case Keys.OemBackslash: // 右クリックメニュー（Shift+\ で右ドロップ）
                    if (shift) RightDrop(); else ContextMenuShow();
                    return true;
                case Keys.S:
                    if (!shift) ChooseSort(); else MakeShortcuts();
                    return true;
                case Keys.P: // Shift+P: ここに圧縮
                    // P and U are ignored while an archive job runs.
                    if (!arcBusy) Compress(shift);
                    return true;
                case Keys.U: // Shift+U: ここに展開
                    if (!arcBusy) Extract(shift);
                    return true;
                case Keys.OemPeriod: // メモ帳
                    // Only the plain key opens the memo.
                    if (shift || ctrl) return true;
                    ShowMemo();
                    return true;
                case Keys.T: // 画面を半透明に
                    if (!shift && !ctrl) ToggleOpacity();
                    return true;
                case Keys.OemPipe: // ドライブのルートへ
                    // Goes to the root of the active pane's drive.
                    act.Load(Path.GetPathRoot(act.CurrentPath));
                    return true;
                case Keys.O: // 反対側と同じフォルダを開く（Shift+O: 今のフォルダを反対側で開く）
                {
                    // O copies the partner's location into the active pane, and Shift+O does the
                    // reverse. The cursor name travels along, and archive listings are reopened as
                    // archive listings.
                    Pane src = shift ? act : Other, dst = shift ? Other : act;
                    string keep = src.Current != null ? src.Current.Name : null;
                    if (src.InArchive) dst.LoadArchive(src.ArcFile, src.ArcDir, keep);
                    else dst.Load(src.CurrentPath, keep);
                    return true;
                }
                case Keys.J:
                    if (!shift) ShowRegDirs(); else JumpPath(); // Shift+J: パスを打って移動
                    return true;
                case Keys.H: // フォルダ履歴
                    if (!shift) ShowHistory();
                    return true;
                case Keys.L: // ドライブ一覧
                    if (!shift) ShowDrives();
                    return true;
                case Keys.F: // F: 名前で探す、Shift+F: サブフォルダまでファイルを検索
                    // Shift+F is ignored while a search is running.
                    if (!shift) StartSearch(); else if (!finding) FindFiles();
                    return true;
                case Keys.V: // ビューア（テキスト・画像）
                    if (!shift) ViewCurrent();
                    return true;
                case Keys.E: // Shift+E: 今のフォルダに新規テキスト文書
                    // Shift+E creates a text file, and plain E edits the cursor file.
                    if (shift) { NewText(); return true; }
                    // フォルダは編集しない
                    if (act.Current != null && !act.Current.IsDir) RunEditor(act.Current.FullPath);
                    return true;
                case Keys.C:
                    // Plain C extracts from an archive to the partner or copies. Shift+C
                    // duplicates unless any job is running.
                    if (shift) // Shift+C: 同じフォルダに番号付きで複製
                    { if (!arcBusy && !busy) Duplicate(); }
                    else if (act.InArchive) { if (!arcBusy) ExtractCopy(); } // ZIP の中の C は反対側へ取り出す
                    else Transfer(false);
                    return true;
                case Keys.M:
                    if (!shift) Transfer(true);
                    return true;
                case Keys.D:
                    // Shift+D deletes permanently; plain D uses the recycle bin.
                    DeleteSel(shift);
                    return true;
                case Keys.K:
                    if (!shift) MakeDir();
                    return true;
                case Keys.R: // R: 名前・属性・時刻の変更、Shift+R: まとめて改名
                    if (!shift) RenameCur(); else ExtRename();
                    return true;
                case Keys.Q:
                    if (confirmQuit)
                    {
                        bool ok = Dlg.Confirm(this, "終了", "Nush を終了しますか？");
                        Activate();
                        if (!ok) return true;
                    }
                    // quitNoSave is set before Close so that OnFormClosing sees it.
                    quitNoSave = shift;
                    Close();
                    return true;
                case Keys.F1:
                    ToggleLog();
                    return true;
                case Keys.Insert:
                    // Insert and Delete shrink and grow the font; with Ctrl+Shift they change the
                    // line spacing.
                    if (ctrl && shift) ChangeLineSpace(-1); else ChangeFont(-0.5f);
                    return true;
                case Keys.Delete:
                    if (ctrl && shift) ChangeLineSpace(1); else ChangeFont(0.5f);
                    return true;
                case Keys.Z:
                    if (!shift) ToggleHint(); else ShowSettings();
                    return true;
                case Keys.Add:
                case Keys.Subtract: // ペイン幅を 50:50 へ戻す
                    // Both numeric-pad keys reset the divider to the middle.
                    split = 0.5;
                    DoLayout();
                    return true;
                case Keys.Escape:
                    // Esc cancels every running job at once: search, archive work and copy or
                    // move.
                    if (finding) findCancel = true;
                    if (arcBusy) arcCancel = true;
                    if (busy && curOps != null && !curOps.Cancelled) { curOps.Cancelled = true; Log(LogLevel.Busy, "中止しています…（今のファイルが終わったところで止まります）"); }
                    // When nothing is running, Esc clears the marks instead.
                    if (!finding && !arcBusy && !busy && act.Items.Any(i => i.Marked)) // 処理中でないときはマークを解除
                    {
                        foreach (Entry en in act.Items) en.Marked = false;
                        act.Invalidate();
                    }
                    return true;
            }
            // Keys not handled above go to the base class.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------------------- ヒント
        void CloseHint() { if (hint != null) { try { hint.Close(); hint.Dispose(); } catch { } hint = null; } }

        void ToggleHint() { ToggleHintFor(this, HintForm.Mode.Main); }

        void ToggleHintFor(Form host, HintForm.Mode mode)
        {
            // A second press closes the hint. One hint window serves the main window and the
            // viewers.
            if (hint != null && !hint.IsDisposed) { CloseHint(); return; }
            var f = new HintForm(PopupFont, mode);
            hint = f;
            // Closing is queued with BeginInvoke, so the hint is not disposed inside its own
            // event.
            f.CloseRequested = () => BeginInvoke(new Action(CloseHint));
            f.KeyTarget = KeyTargetOf(host); // キーは出した元の画面へ渡す
            // A saved position is reused if enough of it is visible; otherwise the hint is placed
            // beside the window.
            f.Location = HintStartPos(f.Size);
            // Over a viewer the hint has to stay on top; over the main window it does not.
            f.TopMost = host != this; // ビューアの上に出す
            f.Show(this);
            // Each move stores the position in st.Own for next time.
            f.LocationChanged += (o, e) =>
            {
                if (f.Visible) { st.Own.Set("Hint", "X", f.Left.ToString()); st.Own.Set("Hint", "Y", f.Top.ToString()); }
            };
            // Showing the hint takes focus, so focus goes back to the window it was opened from at
            // once, and again after the queued messages.
            host.Activate(); // 出した直後にヒントへ移ったフォーカスを元の画面へ戻す
            BeginInvoke(new Action(() => { if (hint != null && !hint.IsDisposed && !host.IsDisposed) { host.Activate(); host.Focus(); } }));
        }

        Func<Keys, bool> KeyTargetOf(Form host)
        {
            // Keys typed in the hint go to the window the hint belongs to: a text viewer, an image
            // viewer or this form.
            var tv = host as TextViewer; if (tv != null) return k => tv.ForwardKey(k);
            var iv = host as ImageViewer; if (iv != null) return k => iv.ForwardKey(k);
            return k => ForwardKey(k);
        }

        /// <summary>ヒントの表示内容とキーの渡し先を、前面の画面に合わせる</summary>
        void AttachHint(Form host, HintForm.Mode mode)
        {
            // Only an open hint is retargeted; when none is open, nothing happens.
            if (hint == null || hint.IsDisposed) return;
            hint.SetMode(mode);
            hint.KeyTarget = KeyTargetOf(host);
            hint.TopMost = host != this;
            if (host != this) hint.Raise(); // ビューアより前へ出し直す
        }

        void HookViewer(Form v, HintForm.Mode mode, Action<Action> setZ)
        {
            // setZ gives the viewer a callback for its own Z key, which toggles the hint for that
            // viewer.
            setZ(() => ToggleHintFor(v, mode));
            // When the viewer appears, the hint switches to it; when the viewer closes, the hint
            // returns to the main window.
            v.Shown += (o, e) => AttachHint(v, mode);
            v.FormClosing += (o, e) => AttachHint(this, HintForm.Mode.Main);
        }

        // ------------------------------------------------------------- メモ帳
        /// <summary>.: メモ帳を開く（開いていれば前へ）。置き場所は今のフォルダ（ZIP の中ならその ZIP）</summary>
        void ShowMemo()
        {
            // One memo window at a time; a second "." only focuses it.
            if (memo != null && !memo.IsDisposed) { memo.FocusBox(); return; }
            // The location callback is read when the memo needs it, so it follows the active pane,
            // archives included.
            var f = new MemoForm(font, () => act.InArchive ? act.ArcFile : act.CurrentPath);
            memo = f;
            // The saved size is raised to at least 320 by 200.
            int W = Math.Max(320, st.Own.GetInt("Memo", "W", 560)), H = Math.Max(200, st.Own.GetInt("Memo", "H", 420));
            f.Size = new Size(W, H);
            f.Location = HintStartPos(f.Size, "Memo");
            // The close request is queued; it disposes the form and returns focus to the main
            // window.
            f.CloseRequested = () => BeginInvoke(new Action(() => { if (!f.IsDisposed) { f.Close(); f.Dispose(); } if (memo == f) memo = null; Activate(); }));
            f.FormClosed += (o, e) => { if (memo == f) memo = null; };
            f.Show(this);
            // Position and size are stored only in the normal state, so a maximized memo keeps its
            // saved normal bounds.
            Action keep = () => { if (f.Visible && f.WindowState == FormWindowState.Normal) { st.Own.Set("Memo", "X", f.Left.ToString()); st.Own.Set("Memo", "Y", f.Top.ToString()); st.Own.Set("Memo", "W", f.Width.ToString()); st.Own.Set("Memo", "H", f.Height.ToString()); } };
            f.LocationChanged += (o, e) => keep();
            f.SizeChanged += (o, e) => keep();
            f.FocusBox();
        }

        /// <summary>ヒント・メモの初期位置。保存した位置が画面内ならそれを、なければ窓の脇</summary>
        Point HintStartPos(Size sz, string section = "Hint")
        {
            // int.MinValue means no coordinate has been saved.
            int sx = st.Own.GetInt(section, "X", int.MinValue), sy = st.Own.GetInt(section, "Y", int.MinValue);
            if (sx != int.MinValue && sy != int.MinValue)
            {
                var rect = new Rectangle(sx, sy, sz.Width, sz.Height);
                foreach (Screen s in Screen.AllScreens)
                {
                    Rectangle ov = Rectangle.Intersect(s.WorkingArea, rect); // 見えている部分が小さすぎる位置は外とみなして戻す
                    // A saved position is kept if at least 80 by 40 px of it falls inside some
                    // screen's working area.
                    if (ov.Width >= 80 && ov.Height >= 40) return new Point(sx, sy);
                }
            }
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // The fallback aligns the top with the window, clamped to the working area. It places
            // the window 8 px right of the main window, or else 8 px left, or else overlapping the
            // main window's right edge.
            int y = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - sz.Height));
            if (Right + 8 + sz.Width <= wa.Right) return new Point(Right + 8, y);
            if (Left - 8 - sz.Width >= wa.Left) return new Point(Left - 8 - sz.Width, y);
            return new Point(Math.Max(wa.Left, Math.Min(Right - sz.Width - 24, wa.Right - sz.Width)), Math.Max(wa.Top, Top + 48));
        }

        /// <summary>Shift+J: パスを入力して移動（ファイルならそのフォルダでそれを指す）</summary>
        void JumpPath()
        {
            // The dialog starts with the active folder's path.
            string path = Dlg.Input(this, "フォルダへ移動", "移動先のパス（%USERPROFILE% などの環境変数も可）", act.CurrentPath);
            Activate();
            if (path == null) return;
            // Surrounding quotes are stripped before environment variables expand, e.g.
            // "%USERPROFILE%\Desktop".
            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (path.Length == 0) return;
            try
            {
                // Relative paths are resolved against the active folder.
                if (!Path.IsPathRooted(path)) path = Path.Combine(act.CurrentPath, path);
                if (Directory.Exists(path)) { act.Load(path); return; }
                // A file path opens its folder with the cursor on the file.
                if (File.Exists(path)) { act.Load(Path.GetDirectoryName(path), Path.GetFileName(path)); return; }
            }
            catch { }
            // Errors and missing paths end in the same message.
            Log(LogLevel.Error, "見つかりません: " + path);
        }

        // ------------------------------------------------------------- ドライブ・フォルダ
        /// <summary>L: ドライブ一覧（空き容量を添える）</summary>
        void ShowDrives()
        {
            var items = new List<PopupItem>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                string free = "";
                // Drives that are not ready are listed without free space, and errors while
                // reading a drive are ignored.
                try { if (di.IsReady) free = di.VolumeLabel + "  " + Pane.FormatSize(di.AvailableFreeSpace) + " 空き"; } catch { }
                items.Add(new PopupItem { Label = di.Name.TrimEnd('\\'), Value = di.Name, Sub = free });
            }
            using (var pop = new PopupList("ドライブ", items, PopupFont, 6, 320, int.MaxValue)
            {
                InitialKey = initialKey
            })
            {
                PopupAt(pop);
                if (pop.ShowDialog(this) == DialogResult.OK && pop.Result != null)
                    (pop.ToOther ? Other : act).Load(pop.Result.Value);
            }
            Activate();
        }

        /// <summary>Shift+F: 今のフォルダ以下からファイルを名前で探す</summary>
        void FindFiles()
        {
            // The last query is offered again.
            string q = Dlg.Input(this, "ファイルの検索", "名前", lastFind ?? "", false, "* ? が使えます。スペース区切りで複数の条件。* ? が無ければ名前の一部に合えば見つかります。");
            Activate();
            if (q == null || q.Trim().Length == 0) return;
            // For example, "rep *.txt" gives two patterns, "*rep*" and "*.txt", and a name matches
            // if any pattern matches. Patterns and names are both folded, and * and ? become .*
            // and . in an anchored regex.
            lastFind = q.Trim();
            // 大文字・小文字と全角・半角を区別しない
            var pats = lastFind.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.IndexOfAny(new[] { '*', '?' }) < 0 ? "*" + t + "*" : t)
                .Select(t => new Regex("^" + Regex.Escape(Fold(t)).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
            // root and pane are captured, so the results go back to the pane the search began in.
            string root = act.CurrentPath;
            Pane pane = act;
            var found = new List<string>();
            findCancel = false;
            finding = true;
            Log(LogLevel.Busy, "検索中: " + lastFind + "（Esc で中止）");
            var th = new Thread(() =>
            {
                // Depth-first walk with an explicit stack. It stops on Esc or at 5000 hits.
                var dirs = new Stack<string>();
                dirs.Push(root);
                int count = 0;
                while (dirs.Count > 0 && !findCancel && found.Count < 5000)
                {
                    string d = dirs.Pop();
                    count++;
                    try
                    {
                        foreach (FileSystemInfo fi in new DirectoryInfo(d).EnumerateFileSystemInfos())
                        {
                            if (findCancel || found.Count >= 5000) break;
                            FileAttributes a = fi.Attributes;
                            // Hidden and system entries are neither listed nor entered.
                            if ((a & FileAttributes.Hidden) != 0 || (a & FileAttributes.System) != 0) continue;
                            bool dir = (a & FileAttributes.Directory) != 0;
                            // Folders are listed with a trailing separator, so FindDone can tell
                            // them apart.
                            if (pats.Any(p => p.IsMatch(Fold(fi.Name)))) found.Add(fi.FullName + (dir ? Path.DirectorySeparatorChar.ToString() : ""));
                            // Reparse-point folders are listed but not entered.
                            if (dir && (a & FileAttributes.ReparsePoint) == 0) dirs.Push(fi.FullName);
                        }
                    }
                    catch { }
                    // Every 200 folders the hit count is posted to the log; the count is read into
                    // n on the worker before posting.
                    if (count % 200 == 0) { int n = found.Count; try { BeginInvoke(new Action(() => Log(LogLevel.Busy, "検索中… " + n + " 件（Esc で中止）"))); } catch { } }
                }
                bool cancelled = findCancel, capped = found.Count >= 5000;
                // The results are handed to the UI thread once the walk ends.
                try { BeginInvoke(new Action(() => FindDone(pane, root, found, cancelled, capped))); } catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        void FindDone(Pane pane, string root, List<string> found, bool cancelled, bool capped)
        {
            finding = false;
            // An empty result after Esc is logged as Info; otherwise it is a not-found Error.
            if (found.Count == 0) { Log(cancelled ? LogLevel.Info : LogLevel.Error, cancelled ? "検索を中止しました" : "見つかりません: " + lastFind); return; }
            Log(LogLevel.Ok, "検索結果 " + found.Count + " 件" + (capped ? "（上限 5000 件で打ち切り）" : "") + (cancelled ? "（中止）" : ""));
            // Labels are shown relative to root, while the full path stays as the value.
            string baseDir = root.TrimEnd('\\', '/');
            var items = found.Select(f => new PopupItem
            {
                Label = f.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? f.Substring(baseDir.Length).TrimStart('\\', '/') : f,
                Value = f
            }).ToList();
            using (var pop = new PopupList("検索結果 " + found.Count + " 件", items, PopupFont, Math.Max(5, st.Own.GetInt("Popup", "HistoryRows", 15)), 900, 1))
            {
                PopupAt(pop);
                if (pop.ShowDialog(this) == DialogResult.OK && pop.Result != null)
                {
                    Pane dst = pop.ToOther ? Other : pane; // ToOther なら反対側のペインで開く
                    // Trimming the trailing separator lets a folder hit open its parent with the
                    // cursor on that folder.
                    string p = pop.Result.Value.TrimEnd('\\', '/');
                    dst.Load(Path.GetDirectoryName(p), Path.GetFileName(p));
                    // Opening in the partner also makes the partner active.
                    if (pop.ToOther) Activate(dst);
                }
            }
            Activate();
        }

        /// <summary>拡張子ごとの実行先（Ini の ExtExec）を探して実行する。戻り値: 当てはまるものがあったか</summary>
        bool RunExtExec(Entry e, string ext)
        {
            // Files without an extension do not match any rule.
            string bareExt = ext.TrimStart('.'); if (bareExt.Length == 0) return false;
            foreach (var rule in st.ExtExec)
            {
                // A rule key can list several extensions separated by spaces, commas or tabs.
                // Leading "*" and "." are ignored, so "*.txt", ".txt" and "txt" all match "a.txt".
                // The first matching rule decides.
                string[] exts = rule.Key.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (!exts.Any(t => t.TrimStart('*', '.').Equals(bareExt, StringComparison.OrdinalIgnoreCase))) continue;
                string cmd = rule.Value.Trim();
                // Commands starting with & are internal: &OPEN uses the association, &EDIT and
                // &VIEW the editor, and &ZIP the archive listing.
                if (cmd.Equals("&OPEN", StringComparison.OrdinalIgnoreCase))
                {
                    try { Process.Start(new ProcessStartInfo(e.FullPath) { UseShellExecute = true, WorkingDirectory = WorkDir(e.FullPath) }); Log(LogLevel.Info, "開く: " + e.Name); }
                    catch (Exception ex) { Log(LogLevel.Error, "開けません: " + e.Name + "（" + ex.Message + "）"); }
                    return true;
                }
                if (cmd.Equals("&EDIT", StringComparison.OrdinalIgnoreCase) || cmd.Equals("&VIEW", StringComparison.OrdinalIgnoreCase))
                { RunEditor(e.FullPath); return true; }
                if (cmd.Equals("&ZIP", StringComparison.OrdinalIgnoreCase))
                {
                    // &ZIP on a file that is not a zip returns false, so OpenFile carries on with
                    // its own checks.
                    if (Archive.IsZip(e.Name)) { act.LoadArchive(e.FullPath, ""); return true; }
                    return false;
                }
                // Other & commands are reported but still count as handled.
                if (cmd.StartsWith("&")) { Log(LogLevel.Error, "未対応の内部命令です: " + cmd); return true; }
                // Any other text is a command line with $ macros, run in the file's folder.
                RunCommandLine(ExpandMacros(cmd, e), WorkDir(e.FullPath));
                return true;
            }
            return false;
        }

        /// <summary>コマンド行の $ マクロ（$P $O $F など）を展開する。知らない $ はそのまま残す</summary>
        string ExpandMacros(string cmd, Entry cur)
        {
            var sb = new StringBuilder();
            // ZIP の中で取り出したファイルを指しているときは、その置いてあるフォルダ・ファイル名として渡す
            bool nested = act.InArchive && cur != null && File.Exists(cur.FullPath);
            // When the cursor file exists on disk while the pane is inside an archive, paths refer
            // to that file's folder; otherwise they refer to the active pane's real path.
            string me = (nested ? Path.GetDirectoryName(cur.FullPath) : act.RealPath).TrimEnd('\\');
            string op = Other.RealPath.TrimEnd('\\');
            string name = cur != null ? cur.Name : "";
            for (int i = 0; i < cmd.Length; i++)
            {
                char ch = cmd[i];
                // A $ at the very end is copied as it is.
                if (ch != '$' || i + 1 >= cmd.Length) { sb.Append(ch); continue; }
                string r = cmd.Substring(i + 1);
                // MF is tested before M, so "$MF" is not read as "$M" followed by "F".
                if (r.StartsWith("MF", StringComparison.Ordinal)) { sb.Append(nested ? "\"" + cur.FullPath + "\"" : string.Join(" ", act.Targets().Select(t => "\"" + t.FullPath + "\""))); i += 2; continue; } // MF: 対象のフルパス
                if (r[0] == 'M') { sb.Append(nested ? "\"" + cur.Name + "\"" : string.Join(" ", act.Targets().Select(t => "\"" + t.Name + "\""))); i += 1; continue; } // M: 対象の名前
                // For example, "tool $P\$F $O" with active folder "C:\work", partner "D:\out" and
                // file "a.txt" gives "tool C:\work\a.txt D:\out".
                if (r[0] == 'P') { sb.Append(me); i += 1; continue; }                            // 開いているフォルダ
                if (r[0] == 'O') { sb.Append(op); i += 1; continue; }                            // もう一つのフォルダ
                if (r[0] == 'F') { sb.Append(name); i += 1; continue; }                          // 名前＋拡張子
                if (r[0] == 'W') { sb.Append(Path.GetFileNameWithoutExtension(name)); i += 1; continue; } // 名前（拡張子なし）
                if (r[0] == 'E') { sb.Append(Path.GetExtension(name).TrimStart('.')); i += 1; continue; } // 拡張子（. なし）
                if (r[0] == '~') { sb.Append(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')); i += 1; continue; } // Nush.exe のフォルダ
                if (r[0] == '$') { sb.Append('$'); i += 1; continue; }                            // $$ は $ そのもの
                // An unknown $ sequence keeps the $, and the next character is copied on the
                // following pass.
                sb.Append(ch);                                                                    // ふつうの $
            }
            return sb.ToString();
        }

        string WorkDir(string file) // ファイルのあるフォルダ（無ければ今のフォルダ）
        {
            // Falls back to the active pane's real path when the file's folder is missing or
            // invalid.
            try { string d = Path.GetDirectoryName(file); if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d; } catch { }
            return act.RealPath;
        }

        void RunCommandLine(string line, string workDir = null)
        {
            line = line.Trim();
            string exe, args;
            // A quoted program path runs to the closing quote, so "\"C:\Tools\x.exe\" -a" gives
            // the program and "-a". Without quotes, the first space splits program and arguments.
            if (line.StartsWith("\""))
            {
                int cl = line.IndexOf('"', 1);
                // An unclosed quote takes the whole line as the program.
                if (cl < 0) { exe = line.Trim('"'); args = ""; }
                else { exe = line.Substring(1, cl - 1); args = line.Substring(cl + 1).TrimStart(); }
            }
            else
            {
                int sp = line.IndexOf(' ');
                exe = sp < 0 ? line : line.Substring(0, sp);
                args = sp < 0 ? "" : line.Substring(sp + 1);
            }
            try
            {
                // The working directory defaults to the active pane's folder.
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, WorkingDirectory = workDir ?? act.RealPath });
                Log(LogLevel.Info, "実行: " + line);
            }
            catch (Exception ex) { Log(LogLevel.Error, "実行できません: " + line + "（" + ex.Message + "）"); }
        }

        /// <summary>.lnk の行き先フォルダを読む（WSH 経由。参照設定は追加しない遅い束縛）</summary>
        static string ResolveLnk(string lnk)
        {
            try
            {
                // Late-bound WScript.Shell reads the target. Any failure returns null, and the
                // .lnk is then treated as a plain file.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch { return null; }
        }

        /// <summary>ビューアを出す範囲（画面のクライアント領域）</summary>
        Rectangle ViewBounds { get { return RectangleToScreen(ClientRectangle); } }

        void ShowText(string file, bool neighbors = true)
        {
            string editor = null;
            // Outside archives, the viewer gets a Neighbor function to step to adjacent files, and
            // any file qualifies.
            using (var v = new TextViewer(file, vprefs, font, ViewBounds,
                neighbors && !act.InArchive ? Neighbor(act, x => true) : null, null)) // ZIP の中では隣へ行かない
            {
                HookViewer(v, HintForm.Mode.Text, a => v.ZPressed = a);
                v.ShowDialog(this);
                // The viewer may ask for the editor, which is started after the dialog is gone.
                editor = v.EditorRequest;
            }
            Activate();
            if (editor != null) RunEditor(editor);
        }

        void ShowImage(string file, bool neighbors = true)
        {
            int mv;
            // Only image files qualify as neighbours here.
            using (var v = new ImageViewer(file, font, ViewBounds,
                neighbors && !act.InArchive ? Neighbor(act, x => ImageViewer.IsImage(x.Name)) : null)) // ZIP の中では隣へ行かない
            {
                HookViewer(v, HintForm.Mode.Image, a => v.ZPressed = a);
                v.ShowDialog(this);
                mv = v.MarkMove;
            }
            Activate();
            // A MarkMove reported by the viewer marks the cursor item and moves the cursor that
            // many rows.
            if (mv != 0 && act.Current != null && !act.Current.IsParent)
            {
                act.Current.Marked = !act.Current.Marked;
                act.MoveCursor(mv);
            }
        }

        // カーソルから前後へたどって、条件に合うファイルを探す（-1=前／1=次）
        Func<int, string> Neighbor(Pane pane, Func<Entry, bool> ok)
        {
            return d =>
            {
                // Steps from the cursor in direction d, skipping folders and files that fail the
                // test, and stops at either end without wrapping. A hit moves the pane's cursor,
                // so the next call continues from there.
                for (int i = pane.CursorIndex + d; i >= 0 && i < pane.Items.Count; i += d)
                {
                    Entry en = pane.Items[i];
                    if (!en.IsDir && ok(en)) { pane.SetCursor(i); return en.FullPath; }
                }
                return null;
            };
        }

        void ViewCurrent()
        {
            Entry e = act.Current;
            // V ignores folders, and files inside an archive are extracted first.
            if (e == null || e.IsDir) return;
            string path = e.FullPath;
            if (act.InArchive)
            {
                path = ExtractTemp(e);
                if (path == null) return;
            }
            if (ImageViewer.IsImage(e.Name)) ShowImage(path);
            else ShowText(path);
        }

        /// <summary>左右のペインの組</summary>
        class Grp
        {
            /// <summary>
            /// The two panes of one pair; groups holds one pair per row.
            /// </summary>
            public Pane L;
            public Pane R;
        }
    }
}
