/*
 * Shows a borderless, keyboard-driven list in columns and reports the chosen item in Result, with
 * ToOther set when Shift+Enter chose it. The full list all is never filtered; shown holds the
 * items that match the typed filter, and cur and the scroll row top index into shown. Refit sizes
 * the window from the count in all, Cell maps an index in shown to its rectangle, and ScrollTo
 * keeps the cursor's row visible and repaints. SortPopup reuses the same layout with fixed items
 * and its own key meanings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>
    /// 枠なしの一覧ポップアップ。1 列に rows 行、列幅 width、最大 cols 列（越えた分は下へスクロール）。
    /// Enter で決定、Shift+Enter で反対側へ、Esc で閉じる。文字は絞り込み（InitialKey なら頭文字で移動・決定）。
    /// </summary>
    class PopupList : Form
    {
        readonly string title;
        /// <summary>
        /// rowH is the font height plus padding and serves for both the title row and each item
        /// row.
        /// </summary>
        readonly int rows, colW, maxCols, rowH, pad = 8;
        internal readonly List<PopupItem> all;
        internal List<PopupItem> shown;
        /// <summary>
        /// Index into shown, not all. Step, Narrow and the Delete key keep it in range.
        /// </summary>
        internal int cur;
        /// <summary>
        /// top is one row offset shared by every column, so all columns scroll together.
        /// </summary>
        int top, perCol = 1, vis = 1;   // perCol: 1 列の行数、vis: 見える行数
        string filter = "";

        public PopupItem Result;
        public bool ToOther;
        public bool InitialKey;
        public string EmptyText;
        /// <summary>
        /// InsertItem returns a new item or null. DeleteItem returns whether the given item may be
        /// removed. While either is null, its key does nothing.
        /// </summary>
        public Func<PopupItem> InsertItem;
        public Func<PopupItem, bool> DeleteItem;

        public PopupList(string title, List<PopupItem> items, Font font, int rows, int width, int cols)
        {
            this.title = title; Font = font;
            // rows and cols are raised to at least 1, so the division in Refit never divides by
            // zero.
            this.rows = Math.Max(1, rows); colW = width; maxCols = Math.Max(1, cols);
            all = new List<PopupItem>(items); shown = new List<PopupItem>(all);
            rowH = Font.Height + 8;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; ShowInTaskbar = false;
            BackColor = Theme.PopupBg; ForeColor = Theme.Text; DoubleBuffered = true;
            Refit();
        }

        /// <summary>項目数に合わせて大きさを決める（全体の数で列と行を割り付け、絞り込み中も同じ枠）</summary>
        public void Refit()
        {
            int n = all.Count;
            // perCol is at least rows (capped at the item count) and at least the count divided by
            // maxCols, rounded up. With rows 10 and cols 3, 25 items give perCol 10 in three
            // columns. 40 items give perCol 14 in three columns, with four rows reached only by
            // scrolling.
            perCol = Math.Max(1, Math.Max(Math.Min(rows, n), n / maxCols + (n % maxCols > 0 ? 1 : 0)));
            vis = Math.Min(rows, perCol);
            // The column count is the item count divided by perCol, rounded up. The title, and
            // EmptyText for an empty list, can widen the window beyond that.
            int w = Math.Max((n + perCol - 1) / perCol, 1) * colW;
            w = Math.Max(w, TextRenderer.MeasureText(title, Font).Width + 2 * pad);
            if (n == 0) w = Math.Max(w, TextRenderer.MeasureText(EmptyText ?? "", Font).Width + 2 * pad);
            // One extra row holds the title, and 2 pixels cover the 1-pixel border on each side.
            ClientSize = new Size(w + 2, rowH * (vis + 1) + 2);
            ScrollTo();
        }

        Rectangle Cell(int i)
        {
            // Item i sits in column i / perCol and row i % perCol. Rows above top or past the
            // visible ones give an empty rectangle, which both painting and the mouse test skip.
            int row = i % perCol - top;
            return row < 0 || row >= vis ? Rectangle.Empty : new Rectangle(1 + i / perCol * colW, rowH + 1 + row * rowH, colW, rowH);
        }

        void ScrollTo()
        {
            int row = shown.Count == 0 ? 0 : cur % perCol;
            // First clamps top so no empty rows show at the end after the list shrinks; an empty
            // list gives 0. Then moves top just enough to bring the cursor's row into view.
            top = Math.Max(0, Math.Min(top, Math.Min(perCol, shown.Count) - vis));
            if (row < top) top = row; else if (row >= top + vis) top = row - vis + 1;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            var f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            var head = new Rectangle(pad, 0, ClientSize.Width - 2 * pad, rowH);
            // The title gets an ellipsis if it is too long. The typed filter is drawn
            // right-aligned on the same header line.
            TextRenderer.DrawText(g, title, Font, head, Theme.Header, f | TextFormatFlags.EndEllipsis);
            if (filter.Length > 0) TextRenderer.DrawText(g, filter, Font, head, Theme.Accent, f | TextFormatFlags.Right);
            if (all.Count == 0)
                TextRenderer.DrawText(g, EmptyText ?? "", Font, new Rectangle(pad, rowH + 1, head.Width, rowH), Theme.Dim, f);
            for (int i = 0; i < shown.Count; i++)
            {
                Rectangle r = Cell(i);
                if (r.IsEmpty) continue;
                bool sel = i == cur;
                if (sel) using (var b = new SolidBrush(Theme.CursorAct)) g.FillRectangle(b, r);
                r.Inflate(-pad, 0);
                int sw = 0;
                if (!string.IsNullOrEmpty(shown[i].Sub))
                {
                    // The Sub text is right-aligned, and its width plus padding is taken off the
                    // label's rectangle. A long label is then shortened with a path ellipsis
                    // instead of overlapping it.
                    sw = TextRenderer.MeasureText(shown[i].Sub, Font).Width + pad;
                    TextRenderer.DrawText(g, shown[i].Sub, Font, r, sel ? Theme.CursorDim : Theme.Dim, f | TextFormatFlags.Right);
                }
                TextRenderer.DrawText(g, shown[i].Label, Font, new Rectangle(r.X, r.Y, r.Width - sw, r.Height),
                    sel ? Theme.CursorText : Theme.Text, f | TextFormatFlags.PathEllipsis);
            }
            int used = Math.Min(perCol, shown.Count);
            if (used > vis) // スクロールバー
            {
                // The thumb is as tall as the visible share of the rows, at least 8 pixels, and
                // moves in proportion to top. With 10 of 14 rows visible and rowH 20, the track is
                // 200 pixels and the thumb 142; at top 4 its offset is 58.
                int h = vis * rowH, bh = Math.Max(8, h * vis / used);
                using (var b = new SolidBrush(Theme.Scroll))
                    g.FillRectangle(b, ClientSize.Width - 5, rowH + 1 + (h - bh) * top / (used - vis), 3, bh);
            }
            using (var p = new Pen(Theme.Border))
            {
                g.DrawLine(p, 0, rowH, ClientSize.Width, rowH);
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Runs Key before normal dialog key handling, so arrows, Enter and Escape act on the
            // list instead of moving focus.
            return Key(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only printable characters go to Type. Backspace and other control keys are handled
            // in Key.
            if (!char.IsControl(e.KeyChar)) { Type(e.KeyChar); e.Handled = true; }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            for (int i = 0; i < shown.Count; i++)
                if (Cell(i).Contains(e.Location)) { Pick(i); return; }
        }

        /// <summary>ProcessCmdKey のキー処理（文字は Type へ）</summary>
        internal virtual bool Key(Keys k)
        {
            switch (k)
            {
                case Keys.Up: Step(-1); return true;
                case Keys.Down: Step(1); return true;
                // Left and Right move a whole column, since items fill each column from top to
                // bottom.
                case Keys.Left: Step(-perCol); return true;
                case Keys.Right: Step(perCol); return true;
                case Keys.Return: Choose(false); return true;
                case Keys.Return | Keys.Shift: Choose(true); return true;
                // Escape closes with Cancel and leaves Result null.
                case Keys.Escape: DialogResult = DialogResult.Cancel; return true;
                case Keys.Back:
                    // Backspace drops the last filter character, so the list grows again.
                    if (filter.Length > 0) Narrow(filter.Substring(0, filter.Length - 1));
                    return true;
                case Keys.Insert:
                    PopupItem add = InsertItem != null ? InsertItem() : null;
                    // A new item clears the filter so that it shows, becomes the cursor, and Refit
                    // resizes the window for the new count.
                    if (add != null) { all.Add(add); Narrow(""); cur = shown.IndexOf(add); Refit(); }
                    return true;
                case Keys.Delete:
                    if (DeleteItem != null && shown.Count > 0 && DeleteItem(shown[cur]))
                    {
                        // The item leaves both lists. The cursor keeps its index or moves to the
                        // new last item.
                        all.Remove(shown[cur]); shown.RemoveAt(cur);
                        cur = Math.Max(0, Math.Min(cur, shown.Count - 1));
                        Refit();
                    }
                    return true;
            }
            return false;
        }

        /// <summary>打たれた文字：InitialKey なら頭文字で移動（1 つだけなら決定）、でなければ絞り込み</summary>
        internal virtual void Type(char c)
        {
            if (!InitialKey) { Narrow(filter + c); return; }
            // Compares the upper-cased first letter of each label. The cursor goes to the next
            // match after it, wrapping to the first match, and a single match is chosen at once.
            // With labels Apple, Box, Bag, the cursor on Bag and the key b, the cursor goes back
            // to Box.
            c = char.ToUpperInvariant(c);
            var hits = Enumerable.Range(0, shown.Count)
                .Where(i => !string.IsNullOrEmpty(shown[i].Label) && char.ToUpperInvariant(shown[i].Label[0]) == c).ToList();
            if (hits.Count == 0) return;
            cur = hits.Where(i => i > cur).DefaultIfEmpty(hits[0]).First();
            if (hits.Count == 1) Choose(false); else ScrollTo();
        }

        /// <summary>名前に f を含むものだけにする（合うものが無くなる文字は受け付けない）</summary>
        void Narrow(string f)
        {
            var s = all.Where(x => (x.Label ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A character that would leave no match is ignored, so the filter never empties the
            // list; the empty filter is always accepted.
            if (s.Count == 0 && f.Length > 0) return;
            PopupItem keep = shown.Count > 0 ? shown[cur] : null;
            // The selected item stays selected if it still matches. Otherwise IndexOf gives -1 and
            // the cursor goes to 0.
            filter = f; shown = s; cur = Math.Max(0, s.IndexOf(keep));
            ScrollTo();
        }

        void Step(int d)
        {
            // On an empty list this leaves cur at 0.
            cur = Math.Max(0, Math.Min(shown.Count - 1, cur + d));
            ScrollTo();
        }

        protected virtual void Choose(bool other)
        {
            if (shown.Count == 0) return;
            Result = shown[cur]; ToOther = other;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// A click chooses at once and never sets ToOther.
        /// </summary>
        protected virtual void Pick(int i) { cur = i; Choose(false); }
    }

    /// <summary>並び替えの選択：7 種類、降順、フォルダを先に。Space で選ぶ・切り替える、Enter で決定</summary>
    class SortPopup : PopupList
    {
        public int Kind;
        public bool Desc, FoldersFirst;
        static readonly int N = Pane.SortNames.Length;

        public SortPopup(string title, Font font, int kind, bool desc, bool foldersFirst)
            : base(title, Enumerable.Range(0, N + 2).Select(i => new PopupItem()).ToList(), font, N + 2, 260, 1)
        {
            // The items are the N sort kinds followed by the descending and folders-first toggles,
            // in one column tall enough for all of them. The cursor starts on the current kind.
            Kind = kind; Desc = desc; FoldersFirst = foldersFirst; cur = kind;
            Relabel();
        }

        void Relabel()
        {
            // Labels are rewritten in place. Since Type never filters here, shown holds the same
            // items in the same order, so cur is also an index into all.
            for (int i = 0; i < N; i++) all[i].Label = (i == Kind ? "● " : "○ ") + Pane.SortNames[i];
            all[N].Label = (Desc ? "■ " : "□ ") + "降順";
            all[N + 1].Label = (FoldersFirst ? "■ " : "□ ") + "フォルダを先に";
            Invalidate();
        }

        void Set(int i)
        {
            if (i < N) Kind = i; else if (i == N) Desc = !Desc; else FoldersFirst = !FoldersFirst;
            Relabel();
        }

        internal override bool Key(Keys k)
        {
            if (k == Keys.Space) { Set(cur); return true; }
            return base.Key(k);
        }

        /// <summary>
        /// Typing does nothing. That keeps cur a direct index into all for Set and Choose.
        /// </summary>
        internal override void Type(char c) { }

        protected override void Choose(bool other)
        {
            // Enter on a toggle row keeps the current Kind and closes with the toggles as they
            // stand.
            if (cur < N) Kind = cur;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// A click on a sort kind chooses it. A click on a toggle flips it and leaves the popup
        /// open.
        /// </summary>
        protected override void Pick(int i) { cur = i; if (i < N) Choose(false); else Set(i); }
    }
}
