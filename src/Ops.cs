/*
 * Copies or moves a list of files and folders into a destination folder, counting results and
 * reporting failures through the log callback. Run sends each target to Item, which recurses
 * through Merge into folder contents and calls Resolve whenever a name is already taken. Ask
 * reaches the owner form's UI thread through Invoke and blocks the calling thread until
 * ConflictForm closes. An answer given with the "all" box stays in rule, so later conflicts
 * handled by the same Ops are answered without asking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>コピー・移動の本体。Run は別スレッドで動き、同名があれば owner の UI スレッドで聞く</summary>
    class Ops
    {
        readonly Form owner;
        readonly Action<LogLevel, string> log;
        /// <summary>
        /// Each handled item raises one of these, except two cases. A folder whose contents are
        /// merged adds nothing for itself, since only its entries are counted. A cancelled conflict
        /// counts nowhere.
        /// </summary>
        public int Done, Skipped, Failed;
        public volatile bool Cancelled;   // Esc: 今のファイルが終わったところで止まる
        Conflict? rule;                   // 「残りもすべて」で選ばれた答え
        /// <summary>
        /// Set by Run and read throughout the recursion, so an Ops does either a copy or a move for
        /// its whole run.
        /// </summary>
        bool move;

        public Ops(Form owner, Action<LogLevel, string> log) { this.owner = owner; this.log = log; }

        /// <summary>リパースポイント（ジャンクション・シンボリックリンク）か。読めなければ false</summary>
        public static bool IsLink(string path)
        {
            // Any error reading the attributes, such as a missing path, gives false, so the item
            // is then treated as an ordinary file or folder.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; } catch { return false; }
        }

        /// <summary>
        /// Each target keeps its own name under dest. After a cancel, the remaining targets return
        /// at once because Item checks Cancelled first.
        /// </summary>
        public void Run(List<Entry> targets, string dest, bool move)
        {
            this.move = move;
            foreach (Entry e in targets) Item(e.FullPath, Path.Combine(dest, e.Name), e.IsDir);
        }

        /// <summary>1 つのファイル・フォルダを dst へ。失敗はログに出して数える</summary>
        void Item(string src, string dst, bool isDir)
        {
            // Checked for every item, so a cancel inside a large folder stops before the next file
            // or subfolder and leaves what was already done in place.
            if (Cancelled) return;
            try
            {
                bool link = IsLink(src);
                // A link is never entered. Moving renames the link itself; copying skips it.
                if (link && !move) { Skipped++; log(LogLevel.Info, "リンクはコピーしません: " + src); return; }
                if (isDir && !link)
                {
                    // The trailing separator stops a sibling with a longer name from matching.
                    // Source C:\a gives "C:\a\", so destination C:\a\b ("C:\a\b\") is refused
                    // while C:\ab ("C:\ab\") is allowed. Case is ignored, as in Windows paths.
                    string s = Path.GetFullPath(src).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if ((Path.GetFullPath(dst) + Path.DirectorySeparatorChar).StartsWith(s, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("フォルダをそれ自身の中へは入れられません");
                    // A folder of the same name is merged into without asking, so Resolve only
                    // sees a conflict for a folder when a file holds that name.
                    if (Directory.Exists(dst)) { Merge(src, dst); return; }
                }
                bool over;
                // Resolve may return a different free name. It returns null when the item is
                // skipped or the whole run is cancelled; skips are already counted there.
                dst = Resolve(src, dst, isDir, out over);
                if (dst == null) return;
                // Overwriting only works between items of the same kind. Choosing to overwrite a
                // file with a folder of the same name, or the reverse, throws here and is counted
                // under Failed.
                if (over && Directory.Exists(dst) != isDir) throw new IOException(isDir ? "同名のファイルがあります" : "同名のフォルダがあります");
                if (isDir && !link)
                {
                    // A rename on one volume; when it fails (another volume), the folder is made
                    // and its contents moved one by one.
                    if (move) try { Directory.Move(src, dst); Done++; return; } catch (IOException) { }
                    Merge(src, dst);
                    return;
                }
                // File.Copy's overwrite flag is true only when the user chose to replace the
                // existing item.
                if (!move) File.Copy(src, dst, over);
                else
                {
                    // File.Move does not replace an existing file, so the old one is deleted
                    // first.
                    if (over) File.Delete(dst);
                    if (isDir) Directory.Move(src, dst); else File.Move(src, dst);
                }
                Done++;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the source path, including the nesting and
                // kind-mismatch ones thrown above, and the run goes on with the next item.
                Failed++;
                log(LogLevel.Error, (move ? "移動" : "コピー") + "できません: " + src + "（" + ex.Message + "）");
            }
        }

        /// <summary>フォルダの中身を dst へ（既にあれば合わせる）。移動で空になった元は消す</summary>
        void Merge(string src, string dst)
        {
            // Recorded before CreateDirectory, so only a folder this call creates gets the
            // source's write time; a folder merged into keeps its own.
            bool made = !Directory.Exists(dst);
            Directory.CreateDirectory(dst);
            // Files go first, then subfolders, each through Item, so links, conflicts and
            // cancellation are handled at every level.
            foreach (string f in Directory.GetFiles(src)) Item(f, Path.Combine(dst, Path.GetFileName(f)), false);
            foreach (string d in Directory.GetDirectories(src)) Item(d, Path.Combine(dst, Path.GetFileName(d)), true);
            // Under a move the source folder is removed only when it is empty. Anything skipped,
            // failed or left behind by a cancel keeps the source folder and those entries.
            if (move) { if (Directory.GetFileSystemEntries(src).Length == 0) Directory.Delete(src, false); }
            // The write time is copied last, because filling the folder changes it.
            else if (made) try { Directory.SetLastWriteTime(dst, Directory.GetLastWriteTime(src)); } catch { }
        }

        /// <summary>書き込み先。同名があれば答え（または「すべて」の答え）に従う。null はしない</summary>
        string Resolve(string src, string dst, bool isDir, out bool over)
        {
            over = false;
            // Loops because a new name may be taken too. Each pass checks the current name against
            // both files and folders.
            while (File.Exists(dst) || Directory.Exists(dst))
            {
                string name = null;
                // A remembered "all" answer replaces the dialog, and name then stays null.
                Conflict c = rule ?? Ask(src, dst, isDir, out name);
                // Only the four "all" answers are remembered. Single answers and Cancel apply to
                // this conflict alone.
                if (c == Conflict.OverwriteAll || c == Conflict.SkipAll || c == Conflict.NewerAll || c == Conflict.RenameAll) rule = c;
                switch (c)
                {
                    case Conflict.Cancel:
                        Cancelled = true;
                        return null;
                    case Conflict.Overwrite:
                    case Conflict.OverwriteAll:
                        over = true;
                        return dst;
                    case Conflict.Newer:
                    case Conflict.NewerAll:
                        // Overwrites only when the source's UTC write time is strictly later;
                        // equal times count as a skip.
                        if (File.GetLastWriteTimeUtc(src) > File.GetLastWriteTimeUtc(dst)) { over = true; return dst; }
                        Skipped++;
                        return null;
                    case Conflict.Rename:
                    case Conflict.RenameAll:
                        // The user's name when asked; under "all", the next free numbered name.
                        // A name that exists too, an empty one or one a file name can't hold is asked about again.
                        if (name != null && (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) { rule = null; break; }
                        // A typed name is placed in the folder of the taken name. Under the "all"
                        // answer the name comes from MainForm.NextName, and either way the loop
                        // checks it again.
                        dst = name != null ? Path.Combine(Path.GetDirectoryName(dst), name) : MainForm.NextName(dst, isDir);
                        break;
                    default:
                        Skipped++;
                        return null;
                }
            }
            return dst;
        }

        /// <summary>
        /// Computes the suggested free name on the calling thread, shows the dialog on the UI
        /// thread, and returns its answer together with the trimmed new name.
        /// </summary>
        Conflict Ask(string src, string dst, bool isDir, out string name)
        {
            string free = Path.GetFileName(MainForm.NextName(dst, isDir)), nm = null;
            var c = (Conflict)owner.Invoke(new Func<Conflict>(() =>
            {
                using (var f = new ConflictForm(src, dst, free, move))
                {
                    f.ShowDialog(owner);
                    nm = f.NewName;
                    return f.Result;
                }
            }));
            name = nm;
            return c;
        }
    }

    /// <summary>同名があるときの問い合わせ。Result と、名前を変えるときの NewName</summary>
    class ConflictForm : NushDialog
    {
        readonly TextBox name = new TextBox();
        readonly CheckBox all = new CheckBox();
        public Conflict Result = Conflict.Cancel;   // 閉じるボタンも中止
        /// <summary>
        /// Trimmed, so a name of only spaces becomes empty and Resolve asks again.
        /// </summary>
        public string NewName { get { return name.Text.Trim(); } }

        public ConflictForm(string src, string dst, string free, bool move)
        {
            Text = "同じ名前があります";
            Lbl("「" + Path.GetFileName(dst) + "」は" + (move ? "移動" : "コピー") + "先に既にあります", 14, Theme.Text);
            Lbl("元　" + Desc(src), 40, Theme.Dim);
            Lbl("先　" + Desc(dst), 60, Theme.Dim);
            Lbl("新しい名前", 96, Theme.Dim);
            all.Text = "残りもすべて同じにする(&A)"; all.AutoSize = true; all.Location = new Point(16, 124);
            all.ForeColor = Theme.Text; all.BackColor = Theme.Bg;
            Controls.Add(all);
            Button o = Btn("上書き(&O)", Conflict.Overwrite, Conflict.OverwriteAll);
            Button n = Btn("新しければ上書き(&N)", Conflict.Newer, Conflict.NewerAll);
            Button s = Btn("スキップ(&S)", Conflict.Skip, Conflict.SkipAll);
            Button r = Btn("名前を変える(&R)", Conflict.Rename, Conflict.RenameAll);
            Button c = Btn("中止", Conflict.Cancel, Conflict.Cancel);
            // Starts with two 16-pixel margins minus one gap, then adds each button plus a 6-pixel
            // gap. Five buttons 80 wide give 26 + 5 × 86 = 456, so the 480 minimum wins.
            int w = 32 - 6;
            foreach (Button b in new[] { o, n, s, r, c }) w += b.Width + 6;
            ClientSize = new Size(Math.Max(480, w), 196);
            Ui.FlowRight(ClientSize.Width - 16, 6, o, n, s, r, c);
            // The box starts with the suggested free name and reaches to the dialog's 16-pixel
            // right margin.
            name.Text = free; name.Location = new Point(100, 92); name.Width = ClientSize.Width - 116;
            name.BorderStyle = BorderStyle.FixedSingle; name.BackColor = Theme.BgLog; name.ForeColor = Theme.Text;
            Controls.Add(name);
            // Enter in the name box renames; the focus starts on Skip, which loses nothing.
            AcceptButton = r; CancelButton = c; ActiveControl = s;
        }

        void Lbl(string t, int y, Color c)
        { Controls.Add(new Label { Text = t, AutoSize = true, UseMnemonic = false, Location = new Point(16, y), ForeColor = c, BackColor = Theme.Bg }); }

        Button Btn(string t, Conflict one, Conflict every)
        {
            var b = new Button { Text = t, Location = new Point(16, 154), Size = new Size(80, 28), FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Bg, ForeColor = Theme.Text };
            b.FlatAppearance.BorderColor = Theme.Border;
            // The "all" checkbox picks between the single answer and the remembered one; Cancel is
            // the same either way. Setting DialogResult closes the modal dialog.
            b.Click += delegate { Result = all.Checked ? every : one; DialogResult = DialogResult.OK; };
            Controls.Add(b);
            return Ui.Fit(b, 80);
        }

        static string Desc(string p)
        {
            try
            {
                // On any error, such as an unreadable path, the exception message is shown in
                // place of the details instead of failing the dialog.
                if (Directory.Exists(p)) return "フォルダ　" + Directory.GetLastWriteTime(p).ToString("yyyy/MM/dd HH:mm:ss");
                var fi = new FileInfo(p);
                return fi.Length.ToString("N0") + " バイト　" + fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
