/*
 * Dialog that edits the name, modification time and four attributes of one or more entries, but
 * applies none of them itself. On OK it leaves the requested changes in NewName, NewTime and
 * NewAttrs for the caller. With several entries the name box is disabled, the time box is filled
 * only if all entries share one time, and an attribute set on some entries shows as Indeterminate.
 * Each checkbox keeps its attribute and starting state in Tag, so Accept reports only what the
 * user changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Nush {

/// <summary>ファイル情報の編集。名前・日付・属性</summary>
class FileInfoForm : NushDialog {
    readonly List<Entry> items;
    readonly TextBox name = new TextBox(), time = new TextBox();
    readonly CheckBox ro = new CheckBox(), hid = new CheckBox(), sys = new CheckBox(), arc = new CheckBox();
    readonly Label err = new Label();
    /// <summary>
    /// Null for several entries or an unchanged name.
    /// </summary>
    public string NewName;
    /// <summary>
    /// Null when the time box is empty or matches every entry's current time to within one second.
    /// </summary>
    public DateTime? NewTime;
    /// <summary>
    /// Holds only the attributes the user changed: true to set, false to clear. Attributes missing
    /// from it stay as they are.
    /// </summary>
    public Dictionary<FileAttributes, bool?> NewAttrs = new Dictionary<FileAttributes, bool?>();
    const string TimeFmt = "yyyy/MM/dd HH:mm:ss";

    public FileInfoForm(List<Entry> items) {
        this.items = items;
        bool multi = items.Count > 1;
        Text = multi ? "ファイル情報の編集（" + items.Count + " 件）" : "ファイル情報の編集";
        ClientSize = new Size(460, 214);

        // 名前
        Lbl("名前", 16, 18);
        Place(name, 96, 14, 348);
        if (multi) { name.Text = "（" + items.Count + " 件選択中。名前は変えません）"; name.Enabled = false; }
        else name.Text = items[0].Name;

        // 日付
        Lbl("更新日時", 16, 52);
        Place(time, 96, 48, 180);
        var times = items.Select(x => x.Time).Distinct().ToList();
        time.Text = times.Count == 1 ? times[0].ToString(TimeFmt) : "";
        Lbl(times.Count == 1 ? "（例 2026/11/25 23:30:00）" : "（空欄なら変えない）", 286, 52, Theme.Faint);
        var now = Btn("今の時刻", 96, 78, 90);
        now.Click += (s, e) => { time.Text = DateTime.Now.ToString(TimeFmt); };

        // 属性（複数選んだときは3値。混在状態はIndeterminateで持つ）
        Lbl("属性", 16, 122);
        int ax = 96;
        foreach (var t in new[] { Tuple.Create(ro, "読み取り専用", FileAttributes.ReadOnly),
            Tuple.Create(hid, "隠し", FileAttributes.Hidden),
            Tuple.Create(sys, "システム", FileAttributes.System),
            Tuple.Create(arc, "アーカイブ", FileAttributes.Archive) }) {
            Attr(t.Item1, t.Item2, t.Item3, ax, 118);
            // Each checkbox starts after the previous one, at Ui.TW of its label plus 40 pixels.
            // The form widens if the last one would run past the right edge.
            ax += Ui.TW(t.Item2, Font) + 40;
        }
        if (ax + 8 > ClientSize.Width) ClientSize = new Size(ax + 8, ClientSize.Height);

        err.Location = new Point(16, 150); err.Size = new Size(428, 20);
        err.ForeColor = Theme.Err; err.BackColor = Theme.Bg;
        Controls.Add(err);

        var ok = Btn("OK", 266, 176, 80);
        ok.Click += (s, e) => Accept();
        var cancel = Btn("キャンセル", 352, 176, 92);
        cancel.DialogResult = DialogResult.Cancel;
        Ui.FlowRight(444, 8, ok, cancel);
        AcceptButton = ok; CancelButton = cancel;
        Shown += (s, e) => { if (multi) time.Focus(); else {
            name.Focus();
            // Selects the name without its extension. Because dot must be above 0, a name such as
            // ".profile" is selected whole, and so is a folder name.
            int dot = items[0].IsDir ? -1 : name.Text.LastIndexOf('.');
            name.Select(0, dot > 0 ? dot : name.Text.Length); } };
    }

    void Lbl(string t, int x, int y, Color? c = null) { Controls.Add(new Label { Text = t, AutoSize = true,
        Location = new Point(x, y), ForeColor = c ?? Theme.Dim, BackColor = Theme.Bg }); }
    void Place(TextBox tb, int x, int y, int w) {
        tb.Location = new Point(x, y); tb.Width = w;
        tb.BorderStyle = BorderStyle.FixedSingle; tb.BackColor = Theme.BgLog; tb.ForeColor = Theme.Text;
        Controls.Add(tb);
    }
    Button Btn(string t, int x, int y, int w) {
        var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 28),
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
        b.FlatAppearance.BorderColor = Theme.Border;
        Controls.Add(b); return Ui.Fit(b, w);
    }
    void Attr(CheckBox c, string t, FileAttributes a, int x, int y) {
        c.Text = t; c.AutoSize = true; c.Location = new Point(x, y);
        c.ForeColor = Theme.Text; c.BackColor = Theme.Bg;
        int on = 0;
        // A file whose attributes cannot be read counts as not having the attribute. Example: with
        // three items of which two are hidden, on is 2, so Hidden shows Indeterminate. ThreeState
        // is turned on only in this mixed case.
        foreach (var item in items) try { if ((File.GetAttributes(item.FullPath) & a) != 0) on++; } catch { }
        if (on == 0) c.CheckState = CheckState.Unchecked;
        else if (on == items.Count) c.CheckState = CheckState.Checked;
        else { c.ThreeState = true; c.CheckState = CheckState.Indeterminate; }
        c.Tag = new object[] { a, c.CheckState };
        Controls.Add(c);
    }

    void Accept() {
        err.Text = "";
        if (items.Count == 1) {
            string nm = name.Text.Trim();
            // A validation error is shown in err and keeps the dialog open.
            if (nm.Length == 0 || nm.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                err.Text = "名前に使えない文字があります"; return;
            }
            NewName = nm == items[0].Name ? null : nm;
        }
        string ts = time.Text.Trim();
        if (ts.Length > 0) {
            DateTime t;
            // Parsed with the ja-JP culture so the yyyy/MM/dd form shown in the box is read as
            // written. AssumeLocal makes it local time.
            if (!DateTime.TryParse(ts, CultureInfo.GetCultureInfo("ja-JP"), DateTimeStyles.AssumeLocal, out t)) {
                err.Text = "日時の書き方が正しくありません（例 2026/11/25 23:30:00）"; return;
            }
            // Example: all items at 12:00:00.4 and an input of 12:00:00 differ by 0.4 s, so no
            // change is requested.
            bool same = items.All(x => Math.Abs((x.Time - t).TotalSeconds) < 1);
            NewTime = same ? (DateTime?)null : t;
        }
        foreach (var c in new[] { ro, hid, sys, arc }) {
            var tg = (object[])c.Tag; var a = (FileAttributes)tg[0]; var orig = (CheckState)tg[1];
            // An attribute left at its starting state, or left Indeterminate, is not changed.
            if (c.CheckState == orig || c.CheckState == CheckState.Indeterminate) continue;
            NewAttrs[a] = c.CheckState == CheckState.Checked;
        }
        DialogResult = DialogResult.OK; Close();
    }
}
}
