/*
 * Builds a modal settings dialog that edits working copies of the values in a Prefs object and
 * returns a newly built Prefs through Result. The constructor copies the colour overrides,
 * extension colours, extension commands and registered folders into private collections. It then
 * builds nine pages, each a Panel shown one at a time through the category list on the left. Edits
 * go only into those copies and the page controls, and the passed Prefs is only read, so
 * discarding Result leaves the caller's settings unchanged. Colour overrides hold only the items
 * the user set. Any item without an override takes its colour from the Light or Dark preset chosen
 * by the theme checkbox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Nush
{
    // 設定ダイアログ
    //  色は「テーマ（標準色）」の上から変える。標準に戻したものは表に「*」が付かない
    class SettingsForm : NushDialog
    {
        /// <summary>
        /// PW and PH give the size of every page panel. The client size adds the 140-pixel category
        /// column and the margins around it.
        /// </summary>
        const int PW = 580, PH = 630;       // 右側の領域（ページの大きさ）
        /// <summary>
        /// R is 580 − 28 = 552. Headings draw their rules up to this x, and right-aligned buttons
        /// end at it.
        /// </summary>
        const int R = PW - 28;              // 右端（552）
        /// <summary>
        /// NumX is 552 − 76 = 476. Num puts every numeric box at this x, so all of them end at R.
        /// </summary>
        const int NumW = 76, NumX = R - NumW; // 数値入力とボタンは右端に並べる

        /// <summary>
        /// v holds the Prefs given to the constructor and is only read. The pages take their
        /// starting values from it, Result copies the viewer's CrMark and TabMark from it, and
        /// folder adding uses its CurrentPath.
        /// </summary>
        readonly Prefs v;
        /// <summary>
        /// afxwDir is only passed on to AfxwColors when colours are imported on the colour page.
        /// </summary>
        readonly string afxwDir;
        /// <summary>
        /// cats and pages stay index-aligned because AddPage appends to both together. The list's
        /// SelectedIndex is therefore also the index of the page to show.
        /// </summary>
        readonly ListBox cats = new ListBox();
        readonly List<Panel> pages = new List<Panel>();
        /// <summary>
        /// baseFont serves as the form's font and as the font for all owner-drawn list text.
        /// </summary>
        readonly Font baseFont = new Font("Yu Gothic UI", 9f);
        TextBox editorBox;
        CheckBox iconsBox, afterOpenBox, initialBox;
        CheckBox opacityBox;
        NumericUpDown opacityNum, rowsNum, colsNum;
        CheckBox titleBox, lightBox, loopBox, mkdirBox, linkBox, memoBox, unzipBox;
        CheckBox cCopy, cMove, cDel, cQuit;
        Label fontLabel;
        NumericUpDown lineNum, logNum, histNum, extCharsNum;
        CheckBox sepExtBox, extOnlyBox;

        /// <summary>
        /// fontName and fontSize hold the pending file-list font. Only PickFont changes them, and
        /// Result reads them.
        /// </summary>
        string fontName;   // ファイル一覧の文字
        float fontSize;
        /// <summary>
        /// iconColor may hold a hex string that does not parse. The previews and the picker then
        /// fall back to Res.DefaultIconColor.
        /// </summary>
        string iconColor;  // アイコンの色（16進）
        NumericUpDown popupNum;
        PictureBox iconDark, iconLight;

        ListBox extList, regList, execList;
        /// <summary>
        /// execs and regs are working lists edited by their pages and copied out by Result. Their
        /// order is the order shown and saved.
        /// </summary>
        readonly List<KeyValuePair<string, string>> execs;
        readonly List<RegDir> regs;
        RadioButton enterView, enterAssoc;
        CheckBox vLineNo, vWrap;
        ComboBox vTab;
        NumericUpDown vMax, vSpace;
        Label vFontLabel;
        string vFontName;
        float vFontSize;

        readonly List<KeyValuePair<string, string>> exts;  // 作業用（OK で採用）

        ListBox colorList;
        Label colorNote;
        readonly Dictionary<string, string> colors;  // 項目 → 16進（テーマと違うものだけ）
        /// <summary>
        /// OpenIniRequested is set only by the button on the about page, which also closes the
        /// dialog with OK.
        /// </summary>
        public bool OpenIniRequested;

        public SettingsForm(Prefs p, string afxwDir)
        {
            v = p;
            this.afxwDir = afxwDir;
            fontName = p.FontName;
            fontSize = p.FontSize;
            // The case-insensitive comparer makes Remove, ContainsKey and lookups by item name
            // ignore case. The copy keeps p.Colors unchanged while the user edits.
            colors = new Dictionary<string, string>(p.Colors, StringComparer.OrdinalIgnoreCase);
            exts = new List<KeyValuePair<string, string>>(p.ExtColors);
            execs = new List<KeyValuePair<string, string>>(p.ExtExec);
            // New RegDir objects are built here, so the working list shares no entries with
            // p.RegDirs.
            regs  = p.RegDirs.Select(r => new RegDir { Label = r.Label, Path = r.Path }).ToList();

            Text = "Nush 設定";
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = baseFont;
            // Width is 16 + 140 + 24 + 580 + 16 = 776 and height is 630 + 74 = 704. Pages start at
            // x 180 = 16 + 140 + 24, just right of the category list.
            ClientSize = new Size(16 + 140 + 24 + PW + 16, PH + 74);

            // カテゴリ一覧（左）
            cats.Location = new Point(16, 16); cats.Size = new Size(140, PH);
            cats.BorderStyle = BorderStyle.FixedSingle;
            cats.BackColor = Theme.PopupBg; cats.ForeColor = Theme.Text;
            // Rows are 30 pixels high and are painted by DrawCat instead of the default list
            // drawing.
            cats.ItemHeight = 30; cats.DrawMode = DrawMode.OwnerDrawFixed;
            cats.DrawItem += DrawCat;
            Controls.Add(cats);

            // The order of the AddPage calls sets both the category order and the Ctrl+Tab cycle.
            // Each Build method also assigns the control fields that Result reads later.
            AddPage("表示", BuildView());
            AddPage("操作", BuildOps());
            AddPage("確認", BuildConfirm());
            AddPage("色", BuildColors());
            AddPage("拡張子の色", BuildExt());
            AddPage("登録フォルダ", BuildReg());
            AddPage("拡張子判別実行", BuildExec());
            AddPage("内蔵ビュア", BuildViewer());
            AddPage("Nush について", BuildAbout());
            // The handler is attached before SelectedIndex is set. Setting index 0 then makes the
            // first page visible, because AddPage leaves every page hidden.
            cats.SelectedIndexChanged += (s, e) => ShowPage(cats.SelectedIndex);
            cats.SelectedIndex = 0;

            // ボタン列
            var ok  = MakeButton("OK",       0, PH + 32, 90); ok.DialogResult = DialogResult.OK;
            ok.BackColor = Color.FromArgb(13, 128, 128); ok.ForeColor = Color.White;
            ok.FlatAppearance.BorderColor = ok.BackColor;
            ok.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 149, 149);
            // The cancel button gets a wider width of 112 for its longer caption.
            var no  = MakeButton("キャンセル", 0, PH + 32, 112); no.DialogResult = DialogResult.Cancel;
            Ui.FlowRight(ClientSize.Width - 16, 8, ok, no);
            // Enter triggers OK and Escape triggers cancel through these two properties.
            AcceptButton = ok; CancelButton = no;
        }

        /// <summary>
        /// Each read builds a new Prefs from the current control states and the working
        /// collections. The lists and the dictionary are copied, so later edits in the dialog do
        /// not reach a Prefs that was already returned.
        /// </summary>
        public Prefs Result
        {
            get
            {
                // PopupSize10 stores tenths, so 1.5 in the box becomes 15. Editor drops
                // surrounding spaces and quotes, and falls back to notepad.exe when nothing is
                // left. Tab parses the chosen "2", "4" or "8". CrMark and TabMark have no control
                // here and are carried over from v.
                return new Prefs
                {
                    TitleBar = titleBox.Checked,
                    Light = lightBox.Checked,
                    CursorLoop = loopBox.Checked,
                    MakeDirEnter = mkdirBox.Checked,
                    FollowLink = linkBox.Checked,
                    RememberCursor = memoBox.Checked,
                    ExtractToFolder = unzipBox.Checked,
                    IconColor = iconColor,
                    PopupSize10 = (int)Math.Round(popupNum.Value * 10),
                    SeparateExt = sepExtBox.Checked,
                    ColorExtOnly = extOnlyBox.Checked,
                    ExtChars = (int)extCharsNum.Value,
                    HistoryMax = (int)histNum.Value,
                    ExtColors = new List<KeyValuePair<string, string>>(exts),
                    RegDirs = regs.ToList(),
                    ExtExec = execs.ToList(),
                    EnterViewer = enterView.Checked,
                    Opacity = (int)opacityNum.Value,
                    OpacityOn = opacityBox.Checked,
                    PopupRows = (int)rowsNum.Value,
                    PopupCols = (int)colsNum.Value,
                    ShowIcons = iconsBox.Checked,
                    MoveAfterOpen = afterOpenBox.Checked,
                    InitialKey = initialBox.Checked,
                    Editor = editorBox.Text.Trim().Trim('"').Length > 0 ? editorBox.Text.Trim().Trim('"') : "notepad.exe",
                    Viewer = new ViewerPrefs
                    {
                        FontName = vFontName, FontSize = vFontSize,
                        Tab = int.Parse((string)vTab.SelectedItem), LineSpace = (int)vSpace.Value, MaxMB = (int)vMax.Value,
                        LineNo = vLineNo.Checked, Wrap = vWrap.Checked, CrMark = v.Viewer.CrMark, TabMark = v.Viewer.TabMark
                    },
                    ConfCopy = cCopy.Checked, ConfMove = cMove.Checked,
                    ConfDelete = cDel.Checked, ConfQuit = cQuit.Checked,
                    FontName = fontName, FontSize = fontSize,
                    LineSpacing = (int)lineNum.Value, LogLines = (int)logNum.Value,
                    Colors = new Dictionary<string, string>(colors, StringComparer.OrdinalIgnoreCase)
                };
            }
        }

        // OS の Tab がボタンに回らないよう、横取りして Ctrl+Tab でページを切り替える
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only the key-code part is compared with Tab, and Control must also be held. Plain
            // Tab goes to the base handling.
            if ((keyData & Keys.KeyCode) == Keys.Tab && (keyData & Keys.Control) != 0)
            {
                bool rev = (keyData & Keys.Shift) != 0;
                // Adding pages.Count keeps the left operand of % non-negative. With 9 pages,
                // Ctrl+Shift+Tab on index 0 gives (0 − 1 + 9) % 9 = 8, the last page.
                cats.SelectedIndex = (cats.SelectedIndex + (rev ? -1 : 1) + pages.Count) % pages.Count;
                // Returning true consumes the key. Setting SelectedIndex has already fired the
                // handler that shows the page.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- カテゴリ一覧（左の列。クリックで右のページを出す）----

        void DrawCat(object s, DrawItemEventArgs e)
        {
            // Index is −1 when the list has nothing to draw.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            // The selected row gets the cursor background and a 3-pixel accent bar, inset 4 pixels
            // at the top and bottom.
            using (var b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) e.Graphics.FillRectangle(b, e.Bounds);
            if (sel)
                using (var b = new SolidBrush(Theme.Accent))
                    e.Graphics.FillRectangle(b, e.Bounds.X, e.Bounds.Y + 4, 3, e.Bounds.Height - 8);
            // The text starts 10 pixels in so it clears the accent bar, and it is centred
            // vertically.
            TextRenderer.DrawText(e.Graphics, cats.Items[e.Index].ToString(), baseFont,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                sel ? Theme.CursorText : Theme.Text, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Each page goes to the same spot, (180, 16), with size PW × PH and scrolling on. It
        /// starts hidden, and its name is appended to the category list at the same index as the
        /// page.
        /// </summary>
        void AddPage(string name, Panel p)
        {
            p.Location = new Point(180, 16); p.Size = new Size(PW, PH);
            p.AutoScroll = true; p.BackColor = Theme.Bg; p.Visible = false;
            Controls.Add(p); pages.Add(p); cats.Items.Add(name);
        }

        /// <summary>
        /// ShowPage makes exactly the page at index i visible. An index of −1 or one past the end
        /// hides them all.
        /// </summary>
        void ShowPage(int i)
        {
            for (int k = 0; k < pages.Count; k++) pages[k].Visible = (k == i);
        }

        // 見出し（罫線で区切る）
        void Head(Control parent, string text, ref int y)
        {
            // Head draws a dim label, then a one-pixel rule 24 pixels lower that runs from x 4 to
            // R. It moves the caller's y down 36 for the next row.
            Lbl(parent, text, 4, y, Theme.Dim);
            parent.Controls.Add(new Label { Location = new Point(4, y + 24), Size = new Size(R - 4, 1), BackColor = Theme.Divider });
            y += 36;
        }

        // チェックボックス
        CheckBox Box(Control parent, string text, bool on, int x, int y)
        {
            // Box makes an auto-sized checkbox on the page background, adds it to parent and
            // returns it so the caller can keep it for Result.
            var b = new CheckBox { Text = text, Checked = on, AutoSize = true,
                Location = new Point(x, y), ForeColor = Theme.Text, BackColor = Theme.Bg };
            parent.Controls.Add(b); return b;
        }

        Label Lbl(Control parent, string text, int x, int y, Color? col = null)
        {
            // Lbl uses Theme.Text when col is null. It returns the label so callers such as the
            // font rows can update its text later.
            var l = new Label { Text = text, AutoSize = true,
                Location = new Point(x, y), ForeColor = col ?? Theme.Text, BackColor = Theme.Bg };
            parent.Controls.Add(l); return l;
        }

        /// <summary>
        /// MakeButton adds the button to parent, or to the form itself when parent is null as for
        /// OK and Cancel. It returns whatever Ui.Fit gives back for the button and width.
        /// </summary>
        Button MakeButton(string text, int x, int y, int w, Control parent = null)
        {
            var b = new Button { Text = text, Size = new Size(w, 28), Location = new Point(x, y),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
            b.FlatAppearance.BorderColor = Theme.Border;
            (parent ?? this).Controls.Add(b);
            return Ui.Fit(b, w);
        }

        // 説明の文章
        Label Note(Control parent, string text, int x, int y, int w, bool mnemonic = true)
        {
            // Passing mnemonic false shows an ampersand literally rather than as an access-key
            // underline. The command page needs this for texts like &OPEN.
            var l = new Label { AutoSize = false, UseMnemonic = mnemonic, Text = text, Location = new Point(x, y), ForeColor = Theme.Faint, BackColor = Theme.Bg };
            // Height is the value Ui.WrapH gives for the text at width w, plus 6. The label does
            // not auto-size.
            l.Font = baseFont; l.Size = new Size(w, Ui.WrapH(text, baseFont, w) + 6);
            parent.Controls.Add(l); return l;
        }

        NumericUpDown Num(Control parent, int val, int min, int max, int x, int y)
        {
            // val is clamped into min..max before it is assigned, since NumericUpDown rejects a
            // Value outside its range. A saved 150 for the 3–50 log box becomes 50.
            var n = new NumericUpDown { Minimum = min, Maximum = max,
                Value = Math.Max(min, Math.Min(max, val)), Location = new Point(NumX, y), Width = NumW,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };
            parent.Controls.Add(n); return n;
        }

        // ---- 表示ページ ----

        Panel BuildView()
        {
            var p = new Panel();
            // y is a running cursor. Each row adds its own height, and Head adds 36.
            int y = 4;
            Head(p, "ウィンドウ", ref y);
            titleBox = Box(p, "タイトルバーを表示する（オフにすると枠なし）", v.TitleBar, 8, y); y += 36;
            // The checkbox switches transparency on. The number below only sets the opacity
            // percentage used when it is on.
            opacityBox = Box(p, "窓を透けさせる（T キーでも切替）", v.OpacityOn, 8, y); y += 34;
            Lbl(p, "透けさせたときの濃さ（%。20〜99）", 32, y + 3);
            opacityNum = Num(p, v.Opacity, 20, 99, 0, y); opacityNum.Increment = 1;
            y += 46;
            Head(p, "ログ", ref y);
            Lbl(p, "ログを開いたときの行数（3〜50）", 8, y + 3);
            logNum = Num(p, v.LogLines, 3, 50, 0, y); y += 46;
            Head(p, "文字", ref y);
            fontLabel = Lbl(p, "", 8, y + 5);
            var change = MakeButton("変更", R - 88, y, 88, p);
            // The button is first placed for width 88 and then moved so its right edge sits at R,
            // even if its width changed.
            change.Left = R - change.Width;
            change.Click += (s, e) => PickFont();
            // UpdateFontLabel must run after fontLabel is assigned on the line above, because it
            // writes into that label.
            UpdateFontLabel(); y += 40;
            Lbl(p, "行間（ピクセル。マイナスで詰める）", 8, y + 3);
            lineNum = Num(p, v.LineSpacing, -8, 20, 0, y); y += 38;

            Lbl(p, "一覧（J・H・S など）の文字サイズ（0 でファイル窓と同じ）", 8, y + 3);
            // The box is created with 0 because DecimalPlaces and Increment are set afterwards.
            // The real value is then set from tenths, so a saved 15 becomes 1.5 and 0 keeps its
            // meaning of "same as the file window".
            popupNum = Num(p, 0, 0, 24, 0, y);
            popupNum.DecimalPlaces = 1; popupNum.Increment = 0.5M;
            // Clamping to 0–24 keeps a larger saved value, such as 300 (30.0), inside the box's
            // range.
            popupNum.Value = Math.Max(0, Math.Min(24, v.PopupSize10 / 10m));
            y += 46;
            Head(p, "ファイル一覧", ref y);
            iconsBox = Box(p, "アイコンを表示する", v.ShowIcons, 8, y); y += 34;
            sepExtBox = Box(p, "拡張子を別の列に分けて表示する", v.SeparateExt, 8, y); y += 34;
            Lbl(p, "拡張子の列の幅（文字数）", 32, y + 3);
            extCharsNum = Num(p, v.ExtChars, 2, 12, 0, y); y += 46;
            Head(p, "アイコン", ref y);
            Lbl(p, "アイコンの色", 8, y + 9);
            iconColor = v.IconColor;
            // The two previews show the same icon bitmap on a dark and on a light square, so the
            // colour can be judged against both backgrounds.
            iconDark  = new PictureBox { Location = new Point(110, y), Size = new Size(36, 36),
                SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.FromArgb(32, 32, 32) };
            iconLight = new PictureBox { Location = new Point(150, y), Size = new Size(36, 36),
                SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.FromArgb(0xf3, 0xf3, 0xf3) };

            // upd redraws both previews from iconColor at 24 pixels, using the default icon colour
            // when iconColor does not parse.
            Action upd = () =>
            {
                Color c;
                if (!Theme.TryParse(iconColor, out c)) c = Res.DefaultIconColor;
                iconDark.Image = Res.IconBitmap(c, 24);
                iconLight.Image = Res.IconBitmap(c, 24);
            };
            upd();
            p.Controls.Add(iconDark); p.Controls.Add(iconLight);

            var pick = MakeButton("色を選ぶ", 204, y + 4, 100, p);
            var reset = MakeButton("標準に戻す", 310, y + 4, 100, p);
            Ui.Flow(8, pick, reset);

            // The colour dialog opens on the current icon colour, or on the default when iconColor
            // does not parse. Only OK stores the new hex and refreshes the previews.
            pick.Click += (s, e) =>
            {
                Color init; if (!Theme.TryParse(iconColor, out init)) init = Res.DefaultIconColor;
                using (var dlg = new ColorDialog { FullOpen = true, Color = init })
                    if (dlg.ShowDialog(this) == DialogResult.OK) { iconColor = Theme.Hex(dlg.Color); upd(); }
            };
            // Reset stores the default colour as an explicit hex string rather than clearing it.
            reset.Click += (s, e) => { iconColor = Theme.Hex(Res.DefaultIconColor); upd(); };
            return p;
        }

        void UpdateFontLabel()
        {
            // The "0.#" format prints 10.5 as "10.5" and 10 as "10". A full-width space separates
            // the name from the size.
            fontLabel.Text = fontName + "　" + fontSize.ToString("0.#") + " pt";
        }

        void PickFont()
        {
            using (var dlg = new FontDialog())
            {
                // Any exception from building the current font is swallowed, so the dialog opens
                // on its own default font.
                try { dlg.Font = new Font(fontName, fontSize); } catch { }
                dlg.ShowEffects = false; dlg.AllowVerticalFonts = false;
                dlg.MinSize = 7; dlg.MaxSize = 24;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                fontName = dlg.Font.Name;
                // The size is rounded to the nearest half point, then clamped to 7–24. For 10.3
                // pt, Round(20.6) = 21 and 21 / 2 = 10.5. Math.Round rounds midpoints to even, so
                // 10.25 gives 20 / 2 = 10.
                fontSize = (float)Math.Max(7, Math.Min(24, Math.Round(dlg.Font.SizeInPoints * 2) / 2));
                UpdateFontLabel();
            }
        }

        // ---- 操作ページ ----

        Panel BuildOps()
        {
            var p = new Panel();
            int y = 4;
            Head(p, "カーソル", ref y);
            loopBox = Box(p, "カーソルを上下の端でループさせる（↑↓キーのみ）", v.CursorLoop, 8, y); y += 34;
            memoBox = Box(p, "フォルダに戻ったとき、前にいたカーソル位置を記憶する", v.RememberCursor, 8, y); y += 34;
            // The larger step of 52 leaves extra space before the next heading.
            afterOpenBox = Box(p, "Enter でファイルを開いたあと、カーソルを1つ下へ動かす", v.MoveAfterOpen, 8, y); y += 52;
            Head(p, "メニュー", ref y);
            initialBox = Box(p, "登録フォルダ（J）・ドライブ（L）は、頭文字のキーで即決定する", v.InitialKey, 8, y); y += 30;
            // The note sits under the checkbox at x 32 to line up with the checkbox text.
            Note(p, "オフなら、文字を入力して絞り込みます。同じ頭文字が複数あるときは、押すたびに順に移ります。", 32, y, 520);
            y += 44;
            Head(p, "フォルダ・ファイル", ref y);
            mkdirBox = Box(p, "フォルダ作成後、そのフォルダ内に移動する", v.MakeDirEnter, 8, y); y += 34;
            linkBox  = Box(p, "ショートカット（.lnk）の Enter でリンク先フォルダへ移動する", v.FollowLink, 8, y); y += 34;
            unzipBox = Box(p, "ZIP の展開（U）は、ZIP と同じ名前のフォルダを作ってその中へ", v.ExtractToFolder, 8, y); y += 52;
            Head(p, "履歴", ref y);
            Lbl(p, "フォルダ履歴（H）に残す件数（5〜200）", 8, y + 3);
            histNum = Num(p, v.HistoryMax, 5, 200, 0, y); y += 46;
            Head(p, "エディタ", ref y);
            Lbl(p, "E・Shift+Enter で使うエディタ（exe のパス。空欄なら notepad）", 8, y);
            y += 26;
            var ebrowse = MakeButton("参照", R - 80, y - 2, 80, p); ebrowse.Left = R - ebrowse.Width;
            // A null saved editor shows as an empty box. Result later turns an empty box into
            // notepad.exe.
            editorBox = new TextBox { Text = v.Editor ?? "",
                Location = new Point(8, y), Width = ebrowse.Left - 16,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.PopupBg, ForeColor = Theme.Text };
            p.Controls.Add(editorBox);
            ebrowse.Click += (s, e) =>
            {
                using (var ofd = new OpenFileDialog { Filter = "プログラム (*.exe)|*.exe|すべてのファイル (*.*)|*.*", Title = "エディタを選ぶ" })
                {
                    try
                    {
                        // Quotes are stripped so a quoted path can still be checked. If the file
                        // is missing, the dialog keeps its default folder.
                        var cur = editorBox.Text.Trim().Trim('"');
                        if (File.Exists(cur)) ofd.InitialDirectory = Path.GetDirectoryName(cur);
                    }
                    catch { }
                    // The chosen path is written without quotes. Result trims and unquotes it
                    // again in any case.
                    if (ofd.ShowDialog(this) == DialogResult.OK) editorBox.Text = ofd.FileName;
                }
            };
            return p;
        }

        // ---- 確認ページ ----

        Panel BuildConfirm()
        {
            var p = new Panel();
            int y = 4;
            Head(p, "操作の前に確認する", ref y);
            cCopy =    Box(p, "コピー（C）",  v.ConfCopy,   8, y); y += 34;
            cMove =    Box(p, "移動（M）",    v.ConfMove,   8, y); y += 34;
            cDel =     Box(p, "削除（D、ごみ箱へ）", v.ConfDelete, 8, y); y += 34;
            // These four checkboxes feed ConfCopy, ConfMove, ConfDelete and ConfQuit in Result.
            cQuit =    Box(p, "終了（Q）",    v.ConfQuit,   8, y); y += 48;
            Note(p, "完全削除（Shift+D）は元に戻せないため、常に確認します", 8, y, R - 8);
            return p;
        }

        // ---- 色ページ ----

        Panel BuildColors()
        {
            var p = new Panel();
            int y = 4;
            Head(p, "テーマ", ref y);
            // The theme checkbox changes only the preset used for items without an override.
            // Overridden items keep their stored colour.
            lightBox = Box(p, "ライトテーマを使う（オフならダーク）", v.Light, 8, y);

            // 色の一覧
            colorList = new ListBox
            {
                Location = new Point(4, 130), Size = new Size(PW - 32, 250),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                IntegralHeight = false
            };
            // Items hold the theme keys (it[0]), and DrawColor shows the readable label (it[1])
            // through LabelOf.
            foreach (var it in Theme.Items) colorList.Items.Add(it[0]);
            // Toggling the theme repaints the list, so rows without an override show the other
            // theme's presets straight away.
            lightBox.CheckedChanged += (s, e) => { if (colorList != null) colorList.Invalidate(); };
            colorList.DrawItem += DrawColor;
            colorList.DoubleClick += (s, e) => PickColor();
            // Space opens the picker, and Handled stops the key from being processed further by
            // the list.
            colorList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Space) { PickColor(); e.Handled = true; } };
            p.Controls.Add(colorList);
            // The first item is selected so the buttons act on something without a click first.
            if (colorList.Items.Count > 0) colorList.SelectedIndex = 0;
            Lbl(p, "個別の色", 4, 94, Theme.Dim);
            p.Controls.Add(new Label { Location = new Point(4, 130 - 12), Size = new Size(PW - 32, 1), BackColor = Theme.Divider });

            // ボタン列
            y = 130 + 250 + 12;
            var pick  = MakeButton("色を変更",            4,   y, 100, p);
            var reset = MakeButton("この色を標準に戻す",   110, y, 140, p);
            var all   = MakeButton("すべて標準に戻す",    256, y, 120, p);
            Ui.Flow(8, pick, reset, all);

            pick.Click += (s, e) => PickColor();
            reset.Click += (s, e) =>
            {
                // Removing the key makes the selected item fall back to its preset and lose its
                // "*" on the next repaint.
                if (colorList.SelectedIndex < 0) return;
                colors.Remove((string)colorList.SelectedItem);
                colorList.Invalidate();
            };
            // Clearing the dictionary returns every item to the preset of the current theme.
            all.Click += (s, e) => { colors.Clear(); colorList.Invalidate(); };

            // テーマの読み込み・書き出し
            int y2 = 130 + 250 + 48;
            var exportBtn = MakeButton("テーマを書き出す", 4,   y2, 140, p);
            var importBtn = MakeButton("テーマを読み込む", 150, y2, 140, p);
            var afxwBtn = MakeButton("AFXW から取り込む", 296, y2, 140, p);
            Ui.Flow(8, exportBtn, importBtn, afxwBtn);
            exportBtn.Click += (s, e) => ExportTheme();
            importBtn.Click += (s, e) => ImportTheme();
            afxwBtn.Click += (s, e) => ImportAfxw();

            // colorNote is kept in a field so that export, import and external import can replace
            // its text with their result messages.
            colorNote = Note(p, "ダブルクリックまたは Space で色を変更。\n「*」は自分で変えた色。それ以外はテーマの標準色です。\nテーマは .nushtheme ファイルに書き出して、人に渡したり別の PC で読み込んだりできます（拡張子の色も含みます）。", 4, 468, PW - 32);
            return p;
        }

        // ---- 拡張子の色ページ ----

        Panel BuildExt()
        {
            var p = new Panel();
            // The checkbox is placed at y 4, and the list starts below it at y 40.
            extOnlyBox = Box(p, "色は拡張子の部分だけに付ける（オフなら名前全体）", v.ColorExtOnly, 8, 4);
            extList = new ListBox
            {
                Location = new Point(4, 40), Size = new Size(PW - 32, 250),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                IntegralHeight = false
            };
            extList.DrawItem += DrawExt;
            extList.DoubleClick += (s, e) => ExtColor();
            extList.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Space) { ExtColor(); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete) { ExtDelete(); e.Handled = true; }
            };
            p.Controls.Add(extList);
            // RefreshExt(0) fills the list from exts and selects the first entry when there is
            // one.
            RefreshExt(0);

            // The buttons start 8 pixels below the list: 40 + 250 + 8 = 298.
            int y = 40 + 250 + 8;
            var add    = MakeButton("追加",           4,   y, 80, p);
            var rename = MakeButton("拡張子を変更",    90,  y, 110, p);
            var color  = MakeButton("色を変更",       206, y, 90, p);
            var del    = MakeButton("削除",           302, y, 60, p);
            Ui.Flow(8, add, rename, color, del);
            add.Click += (s, e) => ExtAdd();
            rename.Click += (s, e) => ExtRename();
            color.Click += (s, e) => ExtColor();
            del.Click += (s, e) => ExtDelete();

            Note(p, "拡張子はスペース区切りで複数まとめて書けます（例: xlsx xls csv）。\nfolder と書くとフォルダ名の色になります。\nダブルクリックまたは Space で色を変更、Delete で削除。", 4, y + 42, PW - 32);
            return p;
        }

        void RefreshExt(int select)
        {
            // The items are rebuilt from exts, so list index i always matches exts[i].
            extList.Items.Clear();
            foreach (var kv in exts) extList.Items.Add(kv.Key);
            // The selection is clamped into range. After the last of 5 entries is deleted, select
            // 4 becomes 3. With no entries nothing is selected and SelectedIndex stays −1.
            if (exts.Count > 0) extList.SelectedIndex = Math.Max(0, Math.Min(exts.Count - 1, select));
        }

        void DrawExt(object s, DrawItemEventArgs e)
        {
            // The index is also checked against exts, so a row without a matching entry is
            // skipped.
            if (e.Index < 0 || e.Index >= exts.Count) return;
            var kv = exts[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics; var rc = e.Bounds;
            using (var b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) g.FillRectangle(b, rc);
            Color c; Theme.TryParse(kv.Value, out c);
            // The swatch is a 28-pixel-wide box, inset 4 pixels top and bottom, with a border.
            var sw = new Rectangle(rc.X + 6, rc.Y + 4, 28, rc.Height - 8);
            using (var b = new SolidBrush(c)) g.FillRectangle(b, sw);
            using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, sw);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // The extension text is drawn in its own colour and cut with an ellipsis at 300
            // pixels. The hex code is right-aligned in the last 110 pixels.
            TextRenderer.DrawText(g, kv.Key, baseFont, new Rectangle(rc.X + 42, rc.Y, 300, rc.Height), c, flags);
            TextRenderer.DrawText(g, "#" + Theme.Hex(c), baseFont,
                new Rectangle(rc.Right - 110, rc.Y, 100, rc.Height), sel ? Theme.CursorText : Theme.Dim, flags);
        }

        static string CleanExt(string s)
        {
            if (s == null) return null;
            // Input is split on spaces, commas, tabs and ideographic spaces, with empty pieces
            // dropped.
            var parts = s.Split(new[] { ' ', ',', '\t', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
            var outs = new List<string>();
            foreach (var part in parts)
            {
                // Each piece loses leading '*' and then leading '.', and is lowercased. Duplicates
                // are kept only once, in first-seen order. "*.XLSX, .xls xlsx" becomes "xlsx xls".
                var one = part.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant();
                if (one.Length > 0 && !outs.Contains(one)) outs.Add(one);
            }
            // Null input, or input with no usable piece, returns null. Callers treat that as
            // "stop".
            return outs.Count == 0 ? null : string.Join(" ", outs);
        }

        Color? AskColor(Color init)
        {
            // Returns the chosen colour on OK and null on cancel, so callers can tell a cancel
            // apart from black.
            using (var dlg = new ColorDialog { FullOpen = true, Color = init })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.Color : (Color?)null;
        }

        void ExtAdd()
        {
            // The extension is normalised by CleanExt. A null result, meaning no input or no
            // usable extension, ends the add. The colour dialog starts on Theme.Text.
            var ext = CleanExt(Dlg.Input(this, "拡張子の色を追加", "拡張子（スペース区切りで複数可。例: xlsx xls csv）"));
            if (ext == null) return;
            var c = AskColor(Theme.Text);
            if (c == null) return;
            exts.Add(new KeyValuePair<string, string>(ext, Theme.Hex(c.Value)));
            // The new entry goes at the end and is selected.
            RefreshExt(exts.Count - 1);
        }

        void ExtRename()
        {
            int i = extList.SelectedIndex; if (i < 0) return;
            // The old key is offered as the default. Only the key changes, and the colour stays.
            var ext = CleanExt(Dlg.Input(this, "拡張子を変更", "拡張子（スペース区切りで複数可）", exts[i].Key));
            if (ext == null) return;
            exts[i] = new KeyValuePair<string, string>(ext, exts[i].Value);
            RefreshExt(i);
        }

        void ExtColor()
        {
            int i = extList.SelectedIndex; if (i < 0) return;
            // The colour dialog starts on the entry's stored colour. Cancel leaves the entry
            // unchanged.
            Color cur; Theme.TryParse(exts[i].Value, out cur);
            var c = AskColor(cur);
            if (c == null) return;
            exts[i] = new KeyValuePair<string, string>(exts[i].Key, Theme.Hex(c.Value));
            RefreshExt(i);
        }

        void ExtDelete()
        {
            int i = extList.SelectedIndex; if (i < 0) return;
            // After RemoveAt, RefreshExt(i) selects the row that moved up into slot i, or the new
            // last row when the last row was removed.
            exts.RemoveAt(i); RefreshExt(i);
        }

        // 項目の今の色（自分の値があればそれ、なければテーマ）
        Color Effective(string item)
        {
            string h;
            Color c;
            // An override is used only if its hex parses. A stored value that does not parse falls
            // back to the preset as if there were no override.
            if (colors.TryGetValue(item, out h) && Theme.TryParse(h, out c)) return c;
            // The preset follows the checkbox's current state, not the saved v.Light, so toggling
            // it changes previews before OK.
            return Theme.Preset(lightBox.Checked ? "Light" : "Dark", item);
        }

        string LabelOf(string item)
        {
            // Returns the display label for a theme key, or the key itself when no entry matches.
            foreach (var it in Theme.Items) if (it[0] == item) return it[1];
            return item;
        }

        void DrawColor(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            string item = (string)colorList.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics; var rc = e.Bounds;
            using (var b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) g.FillRectangle(b, rc);
            Color c = Effective(item);
            var sw = new Rectangle(rc.X + 6, rc.Y + 4, 28, rc.Height - 8);
            using (var b = new SolidBrush(c)) g.FillRectangle(b, sw);
            using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, sw);
            var fg = sel ? Theme.CursorText : Theme.Text;
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            // A row is marked "*" whenever its key is in colors, even if the stored colour equals
            // the preset.
            bool own = colors.ContainsKey(item);
            TextRenderer.DrawText(g, (own ? "* " : "  ") + LabelOf(item), baseFont,
                new Rectangle(rc.X + 42, rc.Y, 280, rc.Height), fg, flags);
            TextRenderer.DrawText(g, "#" + Theme.Hex(c), baseFont,
                new Rectangle(rc.Right - 110, rc.Y, 100, rc.Height), sel ? Theme.CursorText : Theme.Dim, flags);
        }

        void PickColor()
        {
            if (colorList.SelectedIndex < 0) return;
            string item = (string)colorList.SelectedItem;
            using (var dlg = new ColorDialog { FullOpen = true, Color = Effective(item) })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The choice is always stored as an override, so the row shows "*" even when the
                // user picks the preset colour again.
                colors[item] = Theme.Hex(dlg.Color);
                colorList.Invalidate();
            }
        }

        // ---- テーマ型式の書き出し・読み込み（他社アプリの書式も読む）----

        void ExportTheme()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "Nush テーマ (*.nushtheme)|*.nushtheme",
                FileName = "My-theme.nushtheme",
                Title = "テーマを書き出す"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                // The output is a header line, [Theme] with Base=Light or Dark from the checkbox,
                // then [Colors] with every theme item, overridden or preset, each written as
                // key=#hex.
                sb.Append("; Nush theme\r\n[Theme]\r\nBase=").Append(lightBox.Checked ? "Light" : "Dark").Append("\r\n\r\n[Colors]\r\n");
                foreach (var it in Theme.Items)
                    sb.Append(it[0]).Append("=#").Append(Theme.Hex(Effective(it[0]))).Append("\r\n");
                sb.Append("\r\n[ExtColors]\r\n");
                // Extension keys are written as stored, including multi-key entries such as "xlsx
                // xls".
                foreach (var kv in exts)
                    sb.Append(kv.Key).Append("=#").Append(kv.Value).Append("\r\n");
                try
                {
                    // The file is written as UTF-8 with a byte-order mark. Any write error becomes
                    // the note text instead of an exception.
                    File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                    colorNote.Text = "テーマを書き出しました: " + Path.GetFileName(dlg.FileName);
                }
                catch (Exception ex) { colorNote.Text = "書き出せません: " + ex.Message; }
                // The note height is recomputed, because the message can wrap to a different
                // number of lines than the previous text.
                colorNote.Height = Ui.WrapH(colorNote.Text, colorNote.Font, colorNote.Width) + 4;
            }
        }

        void ImportTheme()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Nush テーマ (*.nushtheme;*.nagiontheme;*.nakedtheme)|*.nushtheme;*.nagiontheme;*.nakedtheme|すべてのファイル (*.*)|*.*",
                Title = "テーマを読み込む"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file goes through Ini.Load, and its sections are read from Data.
                    var ini = Ini.Load(dlg.FileName);
                    Dictionary<string, string> secColors;
                    // A file without a [Colors] section is rejected before anything in the dialog
                    // changes. The thrown message then ends up in the note.
                    if (!ini.Data.TryGetValue("Colors", out secColors))
                        throw new Exception("テーマの色（[Colors]）がありません");
                    // 標準色の土台：テーマの Base（なければダーク）
                    string baseName = (ini.Get("Theme", "Base", "Dark") ?? "").Trim();
                    lightBox.Checked = string.Equals(baseName, "Light", StringComparison.OrdinalIgnoreCase);
                    // Overrides are replaced entirely. Each theme item found in the file with a
                    // parsable colour becomes an override, so it shows "*", and n counts them.
                    colors.Clear();
                    int n = 0;
                    foreach (var it in Theme.Items)
                    {
                        string h; Color c;
                        if (secColors.TryGetValue(it[0], out h) && Theme.TryParse(h, out c))
                        { colors[it[0]] = Theme.Hex(c); n++; }
                    }
                    // 拡張子の色
                    Dictionary<string, string> ec;
                    // Extension colours are replaced only when the file has an [ExtColors]
                    // section. Entries whose colour does not parse are skipped.
                    if (ini.Data.TryGetValue("ExtColors", out ec))
                    {
                        exts.Clear();
                        foreach (var kv in ec)
                        {
                            Color c; if (Theme.TryParse(kv.Value, out c))
                                exts.Add(new KeyValuePair<string, string>(kv.Key, Theme.Hex(c)));
                        }
                        RefreshExt(0);
                    }
                    colorList.Invalidate();
                    // The import only changes the dialog's working state, which takes effect
                    // through Result after OK.
                    colorNote.Text = string.Format("読み込みました（{0} 色）: {1}。OK で確定、やめるならキャンセル。", n, Path.GetFileName(dlg.FileName));
                }
                catch (Exception ex) { colorNote.Text = "読み込めません: " + ex.Message; }
                colorNote.Height = Ui.WrapH(colorNote.Text, colorNote.Font, colorNote.Width) + 4;
            }
        }

        // AFXW.INI から取り込む（標準色より上の値として入る・OK で確定）
        void ImportAfxw()
        {
            var warnings = new List<string>();
            // warnings collects messages from the reads. They are shown only when nothing at all
            // was imported.
            var imported = AfxwColors.Read(afxwDir, warnings);
            // Imported colours overwrite existing overrides of the same keys. Other overrides are
            // left as they are.
            foreach (var kv in imported) colors[kv.Key] = Theme.Hex(kv.Value);
            colorList.Invalidate();
            int extN = 0;
            // An imported extension is added only if no existing key matches it, ignoring case.
            // Existing entries keep their colours.
            foreach (var kv in AfxwColors.ReadExt(afxwDir))
                if (!exts.Any(x => x.Key.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                { exts.Add(new KeyValuePair<string, string>(kv.Key, Theme.Hex(kv.Value))); extN++; }
            if (extN > 0) { RefreshExt(0); warnings.Add(string.Format("拡張子の色 {0} 件を追加", extN)); }
            // On success the note lists the labels of the imported colour items and the count of
            // added extensions. Otherwise it joins the warnings with " / ".
            colorNote.Text = (imported.Count > 0 || extN > 0)
                ? "AFXW.INI から取り込みました（OK で確定、やめるならキャンセル）：\n"
                  + string.Join("・", imported.Keys.Select(LabelOf))
                  + (extN > 0 ? "／" + string.Format("拡張子の色 {0} 件", extN) : "")
                : "取り込めませんでした: " + string.Join(" / ", warnings);
            colorNote.Height = Ui.WrapH(colorNote.Text, colorNote.Font, colorNote.Width) + 4;
        }

        // ---- Nush についてページ ----

        Panel BuildAbout()
        {
            var p = new Panel();
            // The logo variant follows Theme.IsLight, the running theme, not the checkbox on the
            // colour page. A null image simply leaves the logo out.
            var logo = Res.Image(Theme.IsLight ? "nush-logo.png" : "nush-logo-white.png");
            if (logo != null)
                p.Controls.Add(new PictureBox { Image = logo, Location = new Point(4, 12), Size = new Size(280, 54),
                    SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg });
            Lbl(p, "バージョン " + Res.Version, 300, 44, Theme.Dim);
            var desc = Note(p, "キーボードで素早く操作する、2画面のファイラーです。左右のファイル窓のあいだのコピー・移動、登録フォルダ、フォルダ履歴、検索、内蔵ビュア、ZIP の圧縮・展開などを、少ないキー操作で使えます。", 4, 92, R - 4);
            desc.ForeColor = Theme.Text;
            // dy pushes everything below the description down by its extra height beyond 72. A
            // description 90 pixels tall gives dy = 18.
            int dy = Math.Max(0, desc.Height - 72);   // 説明が長くなった分だけ下げる
            Lbl(p, "Z キーで、使い方のヒントをいつでも表示できます。", 4, 176 + dy, Theme.Dim);
            p.Controls.Add(new Label { Location = new Point(4, 216 + dy), Size = new Size(R - 4, 1), BackColor = Theme.Divider });
            Lbl(p, "開発・提供", 4, 236 + dy, Theme.Dim);
            var maker = Res.Image(Theme.IsLight ? "alsalor-logo.png" : "alsalor-logo-white.png");
            if (maker != null)
                p.Controls.Add(new PictureBox { Image = maker, Location = new Point(4, 268 + dy), Size = new Size(208, 45),
                    SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg });
            // The link text and the address it opens are the same fixed string.
            var link = new LinkLabel { Text = "https://alsalor.example", AutoSize = true, Location = new Point(252, 274 + dy),
                BackColor = Theme.Bg, LinkColor = Theme.Accent, ActiveLinkColor = Theme.Accent, VisitedLinkColor = Theme.Accent };
            link.LinkClicked += (s, e) =>
            {
                // The address is opened through the shell. Any exception from starting it is
                // swallowed.
                try { Process.Start(new ProcessStartInfo("https://alsalor.example") { UseShellExecute = true }); }
                catch { }
            };
            p.Controls.Add(link);
            Lbl(p, "© 2026 株式会社ALSALOR", 252, 300 + dy, Theme.Dim);
            p.Controls.Add(new Label { Location = new Point(4, 344 + dy), Size = new Size(R - 4, 1), BackColor = Theme.Divider });
            Lbl(p, "設定ファイル", 4, 362 + dy, Theme.Dim);
            Lbl(p, "Nush.exe と同じフォルダの Nush.ini と Nush.def に保存されます。", 4, 392 + dy);
            // The button sets OpenIniRequested, then closes the dialog with OK, so pending edits
            // leave through the same path as the OK button.
            MakeButton("Nush.ini をエディタで開く", 4, 426 + dy, 220, p).Click += (s, e) =>
            {
                OpenIniRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            return p;
        }

        // ---- 登録フォルダページ ----

        Panel BuildReg()
        {
            var p = new Panel();
            regList = new ListBox
            {
                Location = new Point(4, 4), Size = new Size(PW - 32, 250),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                IntegralHeight = false
            };
            regList.DrawItem += DrawReg;
            regList.DoubleClick += (s, e) => RegEdit();
            regList.KeyDown += (s, e) =>
            {
                // Delete removes the selected row, and Ctrl+Up and Ctrl+Down move it. Handled
                // keeps the list from also moving its selection.
                if (e.KeyCode == Keys.Delete) { RegDelete(); e.Handled = true; }
                else if (e.KeyCode == Keys.Up && e.Control) { RegMove(-1); e.Handled = true; }
                else if (e.KeyCode == Keys.Down && e.Control) { RegMove(1); e.Handled = true; }
            };
            p.Controls.Add(regList);
            RefreshReg(0);
            // The buttons sit 8 pixels below the list: 4 + 250 + 8 = 262.
            int y = 4 + 250 + 8;
            var addCur = MakeButton("現在のフォルダを追加", 4,   y, 150, p);
            var add    = MakeButton("追加",               160, y, 70, p);
            var ren    = MakeButton("編集",               236, y, 70, p);
            var del    = MakeButton("削除",               312, y, 60, p);
            var up     = MakeButton("↑",                378, y, 40, p);
            var dn     = MakeButton("↓",                424, y, 40, p);
            Ui.Flow(8, addCur, add, ren, del); Ui.FlowRight(R, 8, up, dn);
            // If v.CurrentPath is null, this button acts like the plain add button and prompts for
            // a path.
            addCur.Click += (s, e) => RegAdd(v.CurrentPath);
            add.Click += (s, e) => RegAdd(null);
            ren.Click += (s, e) => RegEdit();
            del.Click += (s, e) => RegDelete();
            up.Click += (s, e) => RegMove(-1);
            dn.Click += (s, e) => RegMove(1);

            Note(p, "Nush.def に保存します。\nダブルクリックで編集、Delete で削除、Ctrl+↑↓ で並べ替え。\nJ の一覧の中でも、Ins で今のフォルダを追加、Del で削除できます。", 4, y + 42, PW - 32);
            // The popup-layout section starts 118 pixels below the buttons, at 380, leaving room
            // for the three-line note.
            int y2 = y + 118;
            Head(p, "J の一覧の見え方", ref y2);
            Lbl(p, "1列の行数（3〜40）", 8, y2 + 3);
            rowsNum = Num(p, v.PopupRows, 3, 40, 0, y2); y2 += 38;
            Lbl(p, "列の数（1〜6。入りきらない分は下へスクロール）", 8, y2 + 3);
            colsNum = Num(p, v.PopupCols, 1, 6, 0, y2);
            return p;
        }

        void RefreshReg(int select)
        {
            regList.Items.Clear();
            foreach (var r in regs) regList.Items.Add(r.Label);
            // Same clamping as RefreshExt: the given index is limited to the valid range, and an
            // empty list leaves nothing selected.
            if (regs.Count > 0) regList.SelectedIndex = Math.Max(0, Math.Min(regs.Count - 1, select));
        }

        void DrawReg(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= regs.Count) return;
            var r = regs[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics; var rc = e.Bounds;
            using (var b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) g.FillRectangle(b, rc);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // The label takes the first 150 pixels. The path fills the rest and is shortened in
            // the middle with PathEllipsis.
            TextRenderer.DrawText(g, r.Label, baseFont, new Rectangle(rc.X + 8, rc.Y, 150, rc.Height), sel ? Theme.CursorText : Theme.Text, flags);
            TextRenderer.DrawText(g, r.Path, baseFont, new Rectangle(rc.X + 164, rc.Y, rc.Width - 170, rc.Height),
                sel ? Theme.CursorText : Theme.Dim, flags | TextFormatFlags.PathEllipsis);
        }

        void RegAdd(string path)
        {
            // With no path given, the user is asked for one, defaulting to the current folder.
            // Cancel or a path that is empty after trimming spaces and quotes ends the add.
            if (path == null)
            {
                path = Dlg.Input(this, "登録フォルダを追加", "フォルダのパス", v.CurrentPath ?? "");
                if (path == null) return;
                path = path.Trim().Trim('"');
                if (path.Length == 0) return;
            }
            // The suggested label is the last path segment after trailing separators are removed,
            // so "C:\Work\" gives "Work". A drive root such as "C:\" trims to "C:" and has no file
            // name, so the whole path is used.
            string name = Path.GetFileName(path.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(name)) name = path;
            var label = Dlg.Input(this, "登録フォルダを追加", "表示名（J の一覧に出る名前）", name);
            if (label == null) return;
            // A blank label falls back to the suggested name.
            label = label.Trim(); if (label.Length == 0) label = name;
            // The new folder goes right after the selected row, or at the end when nothing is
            // selected.
            int i = regList.SelectedIndex < 0 ? regs.Count : regList.SelectedIndex + 1;
            regs.Insert(i, new RegDir { Label = label, Path = path });
            RefreshReg(i);
        }

        void RegEdit()
        {
            int i = regList.SelectedIndex; if (i < 0) return;
            // Cancelling either prompt leaves the entry unchanged. A blank label falls back to the
            // path itself, and a blank path ends the edit.
            var label = Dlg.Input(this, "登録フォルダを編集", "表示名", regs[i].Label);
            if (label == null) return;
            var path = Dlg.Input(this, "登録フォルダを編集", "フォルダのパス", regs[i].Path);
            if (path == null) return;
            path = path.Trim().Trim('"');
            if (path.Length == 0) return;
            regs[i] = new RegDir { Label = label.Trim().Length > 0 ? label.Trim() : path, Path = path };
            RefreshReg(i);
        }

        void RegDelete()
        {
            int i = regList.SelectedIndex; if (i < 0) return;
            regs.RemoveAt(i); RefreshReg(i);
        }

        void RegMove(int d)
        {
            int i = regList.SelectedIndex, j = i + d;
            // Moving past either end does nothing. Otherwise the entry swaps with its neighbour
            // and stays selected at its new index.
            if (i < 0 || j < 0 || j >= regs.Count) return;
            var t = regs[i]; regs[i] = regs[j]; regs[j] = t;
            RefreshReg(j);
        }

        // ---- 内蔵ビュアページ ----

        Panel BuildViewer()
        {
            var p = new Panel();
            int y = 4;
            // An empty viewer font name means "same as the file window", as UpdateVFont shows.
            vFontName = v.Viewer.FontName; vFontSize = v.Viewer.FontSize;
            Head(p, "Enter でファイルを開くとき", ref y);
            Lbl(p, "「拡張子判別実行」に登録が無いファイルは：", 8, y, Theme.Dim); y += 28;
            // Both radio buttons sit on the same panel, so checking one unchecks the other.
            // EnterViewer in Result reads only enterView.
            enterView = new RadioButton { Text = "内蔵ビュアで表示する", Checked = v.EnterViewer, AutoSize = true,
                Location = new Point(20, y), ForeColor = Theme.Text, BackColor = Theme.Bg }; y += 28;
            enterAssoc = new RadioButton { Text = "関連付けで開く（bat/cmd/ps1/vbs はエディタ）", Checked = !v.EnterViewer, AutoSize = true,
                Location = new Point(20, y), ForeColor = Theme.Text, BackColor = Theme.Bg }; y += 28;
            p.Controls.Add(enterView); p.Controls.Add(enterAssoc);
            Note(p, "画像（bmp jpg png gif tif ico）は、登録が無ければ画像ビュアで表示します。", 20, y, R - 20); y += 44;

            Head(p, "テキストビュア", ref y);
            vFontLabel = Lbl(p, "", 8, y + 5);
            // Placed like the file-font button: moved so its right edge sits at R.
            var vfChange = MakeButton("変更", R - 88, y, 88, p); vfChange.Left = R - vfChange.Width;
            vfChange.Click += (s, e) => PickViewerFont();
            UpdateVFont(); y += 40;
            Lbl(p, "行間（-8〜20）", 8, y + 3); vSpace = Num(p, v.Viewer.LineSpace, -8, 20, 0, y); y += 38;
            Lbl(p, "TAB 幅", 8, y + 3);
            vTab = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(NumX, y), Width = NumW,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed };
            vTab.DrawItem += (s, e) =>
            {
                if (e.Index < 0) return;
                // The ComboBoxEdit state is excluded so that the closed box's own text is drawn
                // unhighlighted, even while it is the selected item.
                bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                using (var b = new SolidBrush(selected ? Theme.CursorAct : Theme.PopupBg)) e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, vTab.Items[e.Index].ToString(), vTab.Font, e.Bounds,
                    selected ? Theme.CursorText : Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            };
            vTab.Items.AddRange(new object[] { "2", "4", "8" });
            // The saved width is matched as a string. A value other than 2, 4 or 8, such as 3,
            // matches no item and leaves the index at −1.
            vTab.SelectedItem = v.Viewer.Tab.ToString();
            // Index 1 is "4". This guarantees an item is selected, which the int.Parse in Result
            // needs.
            if (vTab.SelectedIndex < 0) vTab.SelectedIndex = 1;
            p.Controls.Add(vTab); y += 38;
            Lbl(p, "読み込む上限（MB）", 8, y + 3);
            // The read limit runs from 1 to 512 MB.
            vMax = Num(p, v.Viewer.MaxMB, 1, 512, 0, y); y += 30;
            Note(p, "上限を超えた分は読み込まず、行数の後ろに「-」を表示します。", 8, y, R - 8); y += 40;
            vLineNo = Box(p, "行番号を表示する（Shift+N でも切替）", v.Viewer.LineNo, 8, y); y += 30;
            vWrap = Box(p, "右端で折り返す（W でも切替）", v.Viewer.Wrap, 8, y);
            return p;
        }

        void PickViewerFont()
        {
            using (var dlg = new FontDialog())
            {
                // An empty viewer font name opens the dialog on the form's font name. Errors from
                // building the font are swallowed.
                try { dlg.Font = new Font(string.IsNullOrEmpty(vFontName) ? Font.Name : vFontName, vFontSize); } catch { }
                dlg.ShowEffects = false; dlg.AllowVerticalFonts = false;
                dlg.MinSize = 7; dlg.MaxSize = 36;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                vFontName = dlg.Font.Name;
                // Same half-point rounding as PickFont, but clamped to 7–36 to match the dialog's
                // MaxSize.
                vFontSize = (float)Math.Max(7, Math.Min(36, Math.Round(dlg.Font.SizeInPoints * 2) / 2));
                UpdateVFont();
            }
        }

        void UpdateVFont()
        {
            // The label shows the "same as the file window" text when no font name is set,
            // followed by the size in "0.#" format.
            vFontLabel.Text = (string.IsNullOrEmpty(vFontName) ? "（ファイル窓と同じ）" : vFontName) + "　" + vFontSize.ToString("0.#") + " pt";
        }

        // ---- 拡張子判別実行ページ ----

        Panel BuildExec()
        {
            var p = new Panel();
            execList = new ListBox
            {
                Location = new Point(4, 4), Size = new Size(PW - 32, 180),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                IntegralHeight = false
            };
            // The extension keys get 190 pixels. The command fills the rest and is dimmed unless
            // the row is selected.
            execList.DrawItem += (s, e) =>
            {
                if (e.Index < 0 || e.Index >= execs.Count) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) e.Graphics.FillRectangle(b, e.Bounds);
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
                var rc = e.Bounds;
                TextRenderer.DrawText(e.Graphics, execs[e.Index].Key, baseFont,
                    new Rectangle(rc.X + 8, rc.Y, 190, rc.Height), sel ? Theme.CursorText : Theme.Text, flags);
                TextRenderer.DrawText(e.Graphics, execs[e.Index].Value, baseFont,
                    new Rectangle(rc.X + 204, rc.Y, rc.Width - 210, rc.Height), sel ? Theme.CursorText : Theme.Dim, flags);
            };
            execList.DoubleClick += (s, e) => ExecEdit();
            execList.KeyDown += (s, e) =>
            {
                // Delete removes the selected row, and Ctrl+Up and Ctrl+Down move it. The order
                // matters because matching runs from the top.
                if (e.KeyCode == Keys.Delete) { ExecDelete(); e.Handled = true; }
                else if (e.KeyCode == Keys.Up && e.Control) { ExecMove(-1); e.Handled = true; }
                else if (e.KeyCode == Keys.Down && e.Control) { ExecMove(1); e.Handled = true; }
            };
            p.Controls.Add(execList);
            RefreshExec(0);
            // The buttons sit 6 pixels below the shorter 180-pixel list: 4 + 180 + 6 = 190.
            int y = 4 + 180 + 6;
            var add = MakeButton("追加", 4,   y, 70, p);
            var ed  = MakeButton("編集", 80,  y, 70, p);
            var del = MakeButton("削除", 156, y, 60, p);
            var up  = MakeButton("↑",    222, y, 40, p);
            var dn  = MakeButton("↓",    268, y, 40, p);
            Ui.Flow(8, add, ed, del); Ui.FlowRight(R, 8, up, dn);
            add.Click += (s, e) => ExecAdd();
            ed.Click  += (s, e) => ExecEdit();
            del.Click += (s, e) => ExecDelete();
            up.Click  += (s, e) => ExecMove(-1);
            dn.Click  += (s, e) => ExecMove(1);
            // mnemonic is false so that &OPEN, &EDIT and &ZIP show their ampersands.
            Note(p, "Enter で開くとき、登録した拡張子は指定のコマンドで開きます（上から順に照合）。\n&OPEN＝関連付けで開く　&EDIT＝エディタで開く　&ZIP＝ZIP の中に入る\nコマンド例： notepad \"$P\\$F\"\nマクロ： $P 現在のフォルダ　$O 反対側のフォルダ　$F ファイル名\n　$W 拡張子を除いた名前　$E 拡張子　$~ Nush のフォルダ\n　$MF マーク（無ければカーソル）のフルパス　$M マークのファイル名", 4, y + 36, PW - 32, false);
            return p;
        }

        void RefreshExec(int select)
        {
            execList.Items.Clear();
            foreach (var kv in execs) execList.Items.Add(kv.Key);
            // Same clamping as RefreshExt: the given index is limited to the valid range, and an
            // empty list leaves nothing selected.
            if (execs.Count > 0) execList.SelectedIndex = Math.Max(0, Math.Min(execs.Count - 1, select));
        }

        void ExecAdd()
        {
            var ext = CleanExt(Dlg.Input(this, "拡張子判別実行を追加", "拡張子（スペース区切りで複数可。例: xlsx xls csv）"));
            if (ext == null) return;
            // The command defaults to &OPEN. Cancel, or a command that is blank after trimming,
            // ends the add.
            var cmd = Dlg.Input(this, "拡張子判別実行を追加", "コマンド（&OPEN / &EDIT / コマンドライン）", "&OPEN");
            if (cmd == null || cmd.Trim().Length == 0) return;
            // A duplicate is an entry whose normalised key equals the new one. "xls xlsx" and
            // "xlsx xls" differ, because CleanExt keeps the order.
            int dup = execs.FindIndex(kv => SameKey(kv.Key, ext));
            if (dup >= 0)
            {
                // On confirmation only the command of the existing row is replaced, and its key
                // stays as it is. Declining ends the add.
                if (!Dlg.Confirm(this, "拡張子判別実行", "「" + ext + "」は既に登録があります。そのコマンドを置き換えますか？")) return;
                execs[dup] = new KeyValuePair<string, string>(execs[dup].Key, cmd.Trim());
                RefreshExec(dup);
                return;
            }
            // A new row goes right after the selected row, or at the end when nothing is selected.
            int at = execList.SelectedIndex < 0 ? execs.Count : execList.SelectedIndex + 1;
            execs.Insert(at, new KeyValuePair<string, string>(ext, cmd.Trim()));
            RefreshExec(at);
        }

        void ExecEdit()
        {
            int i = execList.SelectedIndex; if (i < 0) return;
            var ext = CleanExt(Dlg.Input(this, "拡張子判別実行を編集", "拡張子（スペース区切りで複数可）", execs[i].Key));
            if (ext == null) return;
            int dup = execs.FindIndex(kv => SameKey(kv.Key, ext));
            // A matching key on another row stops the edit after the message. The row's own key
            // may match itself.
            if (dup >= 0 && dup != i)
            {
                Dlg.Confirm(this, "拡張子判別実行", "「" + ext + "」は別の行に登録があります。その行を編集してください。");
                return;
            }
            var cmd = Dlg.Input(this, "拡張子判別実行を編集", "コマンド（&OPEN / &EDIT / コマンドライン）", execs[i].Value);
            if (cmd == null || cmd.Trim().Length == 0) return;
            // The key is stored in its normalised form, and the command trimmed.
            execs[i] = new KeyValuePair<string, string>(ext, cmd.Trim());
            RefreshExec(i);
        }

        static bool SameKey(string a, string b)
        {
            // Both keys go through CleanExt before comparing, so "*.TXT" and "txt" match. Two
            // inputs that both normalise to null also count as equal.
            return string.Equals(CleanExt(a), CleanExt(b), StringComparison.OrdinalIgnoreCase);
        }

        void ExecDelete()
        {
            int i = execList.SelectedIndex; if (i < 0) return;
            // As with the other lists, the row that moves into the deleted slot becomes selected.
            execs.RemoveAt(i); RefreshExec(i);
        }

        void ExecMove(int d)
        {
            int i = execList.SelectedIndex, j = i + d;
            // A move past either end does nothing. Otherwise the entry swaps with its neighbour
            // and the selection follows it.
            if (i < 0 || j < 0 || j >= execs.Count) return;
            var t = execs[i]; execs[i] = execs[j]; execs[j] = t;
            RefreshExec(j);
        }
    }
}
