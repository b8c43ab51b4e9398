/*
 * Shows a dialog that proposes new names for a list of entries and lets the user confirm them as a
 * batch. The options are find/replace (plain or regex), a prefix and suffix, a serial number, and
 * extension handling. Every edit runs Recalc, which rebuilds the proposed names through NewName
 * and checks them against each other and against the folder on disk. It then sets the note text
 * and decides whether the rename button may close the dialog. Plan receives the (entry, new name)
 * pairs only when the whole proposal is valid, and DrawPreview paints each row from the
 * index-parallel items and result lists.
 */
namespace Nush
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    class RenameForm : NushDialog
    {
        readonly List<Entry> items;
        readonly string dir;
        /// <summary>
        /// Recalc sets this flag, and the rename button closes the dialog only while it is true.
        /// The constructor's local button variable has the same name, which is why its handler uses
        /// this.ok.
        /// </summary>
        bool ok;
        readonly TextBox find = new TextBox(), repl = new TextBox();
        readonly TextBox pre = new TextBox(), post = new TextBox();
        readonly TextBox start = new TextBox(), digits = new TextBox();
        readonly CheckBox regex = new CheckBox(), all = new CheckBox();
        readonly CheckBox serial = new CheckBox(), lowerExt = new CheckBox(), keepExt = new CheckBox();
        readonly ComboBox serialPos = new ComboBox();
        readonly ListBox preview = new ListBox();
        readonly Label note = new Label();
        /// <summary>
        /// Holds the proposed names, kept in the same order as items; DrawPreview reads it by row
        /// index.
        /// </summary>
        List<string> result = new List<string>();
        /// <summary>
        /// Filled only when the whole proposal is valid, and then only with entries whose name
        /// changes under an ordinal comparison, so a change of case alone still counts.
        /// </summary>
        public List<KeyValuePair<Entry, string>> Plan = new List<KeyValuePair<Entry, string>>();

        public RenameForm(List<Entry> items, string dir)
        {
            this.items = items;
            this.dir = dir;
            Text = "まとめて改名（" + items.Count + " 件）";
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Yu Gothic UI", 9f);
            ClientSize = new Size(640, 500);
            int y = 14;

            Row("置換元", find, 16, y); Row("置換後", repl, 330, y); y += 30;
            Chk(regex, "正規表現", 96, y); Chk(all, "すべて置換（オフなら最初の1つだけ）", 200, y); all.Checked = true; y += 30;
            Row("先頭に挿入", pre, 16, y); Row("末尾に挿入", post, 330, y); y += 32;
            Chk(serial, "連番を付ける", 16, y + 2);
            Lbl("開始", 150, y + 3); start.Text = "1"; Place(start, 186, y, 50);
            Lbl("桁数", 256, y + 3); digits.Text = "3"; Place(digits, 292, y, 40);
            serialPos.DropDownStyle = ComboBoxStyle.DropDownList;
            serialPos.Items.AddRange(new object[] { "名前の後ろ", "名前の前" }); serialPos.SelectedIndex = 0;
            Place(serialPos, 350, y, 120);
            y += 32;
            Chk(keepExt, "拡張子は変えない（置換・挿入は名前部分だけ）", 16, y); keepExt.Checked = true;
            y += 26;
            Chk(lowerExt, "拡張子を小文字にする", 16, y);
            y += 32;

            preview.Location = new Point(16, y);
            // The list fills the space between the options and the note; the note and the buttons
            // sit at fixed positions near the bottom of the 500-pixel-high client area.
            preview.Size = new Size(608, 500 - y - 86);
            preview.BackColor = Theme.PopupBg; preview.ForeColor = Theme.Text;
            preview.BorderStyle = BorderStyle.FixedSingle;
            preview.DrawMode = DrawMode.OwnerDrawFixed; preview.ItemHeight = 20;
            preview.IntegralHeight = false;
            preview.DrawItem += DrawPreview;
            Controls.Add(preview);
            note.Location = new Point(16, 420); note.Size = new Size(608, 36);
            note.ForeColor = Theme.Faint; note.BackColor = Theme.Bg;
            Controls.Add(note);
            Button ok = Btn("改名", 438, 460, 90);
            ok.Click += delegate { if (this.ok) { DialogResult = DialogResult.OK; Close(); } };
            Button cancel = Btn("キャンセル", 534, 460, 90);
            cancel.DialogResult = DialogResult.Cancel;
            Ui.FlowRight(624, 8, ok, cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Any change to the text boxes, check boxes or serial position reruns Recalc, so Plan
            // and ok follow what is on screen.
            foreach (Control c in new Control[] { find, repl, pre, post, start, digits })
                c.TextChanged += delegate { Recalc(); };
            foreach (CheckBox c in new CheckBox[] { regex, all, serial, lowerExt, keepExt })
                c.CheckedChanged += delegate { Recalc(); };
            serialPos.SelectedIndexChanged += delegate { Recalc(); };
            // Runs once so the preview and the ok state exist before the first edit.
            Recalc();
        }

        void Lbl(string t, int x, int y) { Controls.Add(new Label { Text = t, AutoSize = true, Location = new Point(x, y), ForeColor = Theme.Dim, BackColor = Theme.Bg }); }
        void Place(Control c, int x, int y, int w)
        { c.Location = new Point(x, y); c.Width = w; if (c is TextBox) { ((TextBox)c).BorderStyle = BorderStyle.FixedSingle; c.BackColor = Theme.BgLog; c.ForeColor = Theme.Text; } else { c.BackColor = Theme.PopupBg; c.ForeColor = Theme.Text; } Controls.Add(c); }
        void Row(string label, TextBox tb, int x, int y) { Lbl(label, x, y + 3); Place(tb, x + 80, y, 210); }
        void Chk(CheckBox c, string t, int x, int y) { c.Text = t; c.AutoSize = true; c.Location = new Point(x, y); c.ForeColor = Theme.Text; c.BackColor = Theme.Bg; Controls.Add(c); }
        Button Btn(string t, int x, int y, int w)
        { var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 28), FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text }; b.FlatAppearance.BorderColor = Theme.Border; Controls.Add(b); return Ui.Fit(b, w); }

        /// <summary>
        /// Builds one entry's name in a fixed order: split off the extension, apply find/replace to
        /// the rest, add the prefix and suffix, add the serial number, then lowercase the
        /// extension. idx is the entry's position in items and is added to the serial start.
        /// </summary>
        string NewName(Entry e, int idx, out string error)
        {
            error = null;
            string n = e.Name;
            string ext = "";
            // Directories keep their full name in n, so a dot in a folder name is never split off
            // as an extension.
            if (keepExt.Checked && !e.IsDir)
            {
                ext = Path.GetExtension(n);
                n = Path.GetFileNameWithoutExtension(n);
            }
            if (find.Text.Length > 0)
            {
                if (regex.Checked)
                {
                    try
                    {
                        // An invalid pattern makes the Regex constructor throw; the entry then
                        // keeps its old name, and error carries the message up to Recalc.
                        var re = new Regex(find.Text, RegexOptions.IgnoreCase);
                        n = all.Checked ? re.Replace(n, repl.Text) : re.Replace(n, repl.Text, 1);
                    }
                    catch (ArgumentException) { error = "正規表現が正しくありません"; return e.Name; }
                }
                else
                {
                    // This search only decides whether anything matches and, for a single
                    // replacement, where the match starts.
                    int i = n.IndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
                    if (i >= 0)
                    {
                        // Escaping the pattern and doubling every $ make both the search text and
                        // the replacement literal, so case is the only thing ignored.
                        if (all.Checked)
                            n = Regex.Replace(n, Regex.Escape(find.Text), repl.Text.Replace("$", "$$"), RegexOptions.IgnoreCase);
                        else
                            n = n.Substring(0, i) + repl.Text + n.Substring(i + find.Text.Length);
                    }
                }
            }
            n = pre.Text + n + post.Text;
            if (serial.Checked)
            {
                // An unparsable start falls back to 1, and an unparsable digit count falls back to
                // 1 and is clamped to 1–9. For example, start 1, digits 3 and idx 4 give 5, padded
                // to "005".
                int s; if (!int.TryParse(start.Text.Trim(), out s)) s = 1;
                int d; if (!int.TryParse(digits.Text.Trim(), out d)) d = 1; d = Math.Max(1, Math.Min(9, d));
                string num = (s + idx).ToString().PadLeft(d, '0');
                // The serial goes outside the prefix and suffix; with keepExt off it also follows
                // the extension, so "a.txt" becomes "a.txt001".
                n = serialPos.SelectedIndex == 1 ? num + n : n + num;
            }
            if (lowerExt.Checked && !e.IsDir)
            {
                if (ext.Length > 0) ext = ext.ToLowerInvariant();
                else
                {
                    // When the extension was not split off, the extension of the edited name is
                    // lowercased in place.
                    string x = Path.GetExtension(n);
                    if (x.Length > 0) n = n.Substring(0, n.Length - x.Length) + x.ToLowerInvariant();
                }
            }
            return n + ext;
        }

        void Recalc()
        {
            result.Clear(); Plan.Clear();
            string firstError = null;
            for (int i = 0; i < items.Count; i++)
            {
                string err; result.Add(NewName(items[i], i, out err));
                // Every error carries the same message, so keeping the last one seen is enough.
                if (err != null) firstError = err;
            }
            // Validate the whole result: names may not collide with each other or existing files.
            var taken = new HashSet<string>(items.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            // Only a row whose name was already seen counts as bad, so two rows both named "a" add
            // 1 to bad.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int changed = 0, bad = 0;
            for (int i = 0; i < items.Count; i++)
            {
                string n = result[i];
                bool junk = Junk(n);
                bool dup = seen.ContainsKey(n);
                // Names the selected items hold now are exempt from the disk check, so swapping
                // two names within the selection is not flagged. Junk names skip the disk probe
                // entirely.
                bool exists = !junk && !taken.Contains(n) && (File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n)));
                if (junk || dup || exists) bad++;
                seen[n] = i;
                if (!string.Equals(n, items[i].Name, StringComparison.Ordinal)) changed++;
            }
            // Renaming is allowed only with no regex error, no bad rows and at least one changed
            // name.
            ok = firstError == null && bad == 0 && changed > 0;
            note.Text = firstError ?? (bad > 0 ? "赤い行は改名できません（同じ名前になる・既にある・使えない文字）。"
                                               : changed == 0 ? "変更される名前がありません。"
                                                              : changed + " 件を改名します。");
            note.ForeColor = firstError != null || bad > 0 ? Theme.Err : Theme.Faint;
            if (ok)
                for (int i = 0; i < items.Count; i++)
                    if (result[i] != items[i].Name) Plan.Add(new KeyValuePair<Entry, string>(items[i], result[i]));
            preview.BeginUpdate(); preview.Items.Clear();
            // The list holds only indices; DrawPreview looks up both names from them.
            for (int i = 0; i < items.Count; i++) preview.Items.Add(i);
            preview.EndUpdate();
        }

        /// <summary>
        /// These names are rejected, and drawn in red: empty, containing invalid characters, with
        /// leading or trailing whitespace, or ending in a dot.
        /// </summary>
        static bool Junk(string n)
        { return n.Length == 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.Trim() != n || n.EndsWith("."); }

        /// <summary>
        /// Draws one row as the old name, an arrow and the new name. The new name is red on
        /// conflict, dim when unchanged and in normal text otherwise.
        /// </summary>
        void DrawPreview(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= items.Count) return;
            Graphics g = e.Graphics; Rectangle b = e.Bounds;
            using (SolidBrush br = new SolidBrush(Theme.PopupBg)) g.FillRectangle(br, b);
            string old = items[e.Index].Name, now = result[e.Index];
            // Unlike Recalc, this counts every row of a duplicate group, so all the colliding rows
            // turn red.
            int dups = result.Count(x => string.Equals(x, now, StringComparison.OrdinalIgnoreCase));
            bool conflict = dups > 1 || Junk(now)
                            || (!items.Any(x => x.Name.Equals(now, StringComparison.OrdinalIgnoreCase))
                                && (File.Exists(Path.Combine(dir, now)) || Directory.Exists(Path.Combine(dir, now))));
            TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            // Each name gets half the row width less 16 pixels, and the arrow sits in a 20-pixel
            // gap between them.
            int half = b.Width / 2 - 16;
            TextRenderer.DrawText(g, old, Font, new Rectangle(b.X + 6, b.Y, half, b.Height), Theme.Dim, f);
            TextRenderer.DrawText(g, "→", Font, new Rectangle(b.X + half + 8, b.Y, 20, b.Height), Theme.Faint, f);
            TextRenderer.DrawText(g, now, Font, new Rectangle(b.X + half + 30, b.Y, half, b.Height),
                                  conflict ? Theme.Err : now == old ? Theme.Dim : Theme.Text, f);
        }
    }
}
