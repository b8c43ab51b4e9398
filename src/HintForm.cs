/*
 * Shows a borderless, draggable key reference for the main window or one of the viewers. SetMode
 * picks one of the embedded tables and splits it into a title and key/description pairs. It then
 * sizes the form so the rows fit the primary screen in as few columns as possible. PaintRows draws
 * the rows column by column with the same measurements. Keys pressed while the form has focus are
 * offered to KeyTarget, and Esc asks the owner to close it through CloseRequested.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>Z: キー一覧の小窓。押したキーは KeyTarget（出した元の画面）へ渡す</summary>
    internal class HintForm : Form
    {
        public enum Mode { Main, Text, Image }
        public Func<Keys, bool> KeyTarget;
        public Action CloseRequested;
        readonly BufferedPanel view = new BufferedPanel();
        string[][] rows;
        /// <summary>
        /// Layout values shared by SetMode and PaintRows: rows per column, key column width, column
        /// width and row height.
        /// </summary>
        int per, keyW, colW, rh;
        const int Pad = 10, Gap = 14;

        // Per mode: the title line, then "keys|what they do", following MainForm.ProcessCmdKey,
        // TextViewer.ProcessCmdKey and ImageViewer.ProcessCmdKey.
        static readonly string[] Tables =
        {
            @"キー一覧（メイン）
↑ ↓|カーソル移動（Ctrl: 1画面ずつ）
PgUp PgDn|1画面ずつ（Ctrl: 先頭・末尾）
← →|左・右のペインへ
Tab|反対側のペインへ
Enter|開く（Shift: エディタ、Ctrl: 関連付け）
BS|親フォルダへ（ZIP から出る）
Space|マークして次へ（Shift: 前へ）
A Home|マーク反転（Shift: フォルダも）
Esc|マーク解除・処理の中止
Ctrl+英数字|頭文字で探す
F|名前で探す（Shift: サブフォルダまで検索）
J|登録フォルダ（Shift: パスを入力して移動）
H|フォルダ履歴
L|ドライブ一覧
¥|ドライブのルートへ
O|反対側と同じフォルダ（Shift: 反対側をここに）
Ctrl+Shift+← →|戻る・進む
End|読み直し（Shift: 反対側）
V|ビューア（テキスト・画像）
E|エディタで編集（Shift: 新規テキスト）
C|コピー（Shift: 番号付きで複製）
M|移動
D|削除（Shift: 完全に削除）
K|フォルダを作る
R|名前・属性・時刻（Shift: まとめて改名）
S|並び替え（Shift: ショートカット作成）
Ctrl+Shift+↑ ↓|並び順を順に切り替え
P|反対側へ ZIP 圧縮（Shift: ここに）
U|反対側へ ZIP 展開（Shift: ここに）
\|右クリックメニュー（Shift: 右ドロップ）
Alt+\|パス・名前をクリップボードへ
.|メモ帳
T|半透明の切り替え
Z|キー一覧（Shift: 設定）
F1|ログの表示（Shift+↑ ↓: スクロール）
Ins Del|文字を小さく・大きく（Ctrl+Shift: 行間）
Alt+← →|仕切りを動かす（テンキー + -: 半分に）
Alt+Z|下にペアを追加（Alt+Q: ペアを閉じる）
Alt+↑ ↓|上・下のペアへ（Alt+PgUp PgDn も）
Alt+Shift+Z|管理者として起動し直す
Q|終了（Shift: 保存せずに終了）",
            @"キー一覧（テキストビューア）
↑ ↓|1行スクロール
PgUp PgDn ← →|1画面スクロール
Shift+← →|横スクロール（折り返しなしのとき）
Home End|先頭・最後（F1 F2、Ctrl+← → も）
Alt+↑ ↓|前・次のファイル
F F4|検索（Shift・B: 上へ）
Space F5 L|次を検索（Shift・H: 前を）
J F3|行番号で移動
W|折り返しの切り替え
2 4 8|タブ幅
Shift+N|行番号の表示
Shift+C|改行記号の表示
Shift+T|タブ記号の表示
Shift+Ins Del|行間を狭く・広く
Shift+S O U I|Shift_JIS・UTF-8・UTF-16LE・BE で読む
Shift+J E|JIS・EUC-JP で読む
Ctrl+A|すべて選択
Ctrl+C Ins|コピー（選択がなければ全文）
I|その場で編集（Ctrl+S 保存、Esc やめる）
E|閉じてエディタで開く（Shift+Enter も）
Esc|選択・検索の解除、なければ閉じる
Q Enter|閉じる
Z|キー一覧",
            @"キー一覧（画像ビューア）
← ↑ PgUp BS|前の画像
→ ↓ PgDn|次の画像
Space|閉じてマークし次へ（Shift: 前へ）
Esc Q Enter|閉じる
Z|キー一覧",
        };

        public HintForm(Font font, Mode mode)
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The border color behind a one-pixel padding shows as a frame around the docked view.
            Font = font; BackColor = Theme.Border; Padding = new Padding(1);
            view.Dock = DockStyle.Fill; view.BackColor = Theme.PopupBg;
            view.Paint += PaintRows;
            // ドラッグで動かす（位置は MainForm が Nush.ini に残す）
            view.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Native.StartDrag(Handle, 2); };
            Controls.Add(view);
            SetMode(mode);
        }

        /// <summary>表示するキーを切り替え、大きさを合わせる</summary>
        public void SetMode(Mode mode)
        {
            // Trimming '\r' makes the split work whether the source stores CRLF or LF line ends.
            string[] lines = Tables[(int)mode].Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Text = lines[0];
            // Each row splits at '|' into the key text and its description.
            rows = lines.Skip(1).Select(l => l.Split('|')).ToArray();
            // One column as tall as the screen allows; more columns only when the rows do not fit.
            rh = Font.Height + 4;
            // Counts the rows the screen holds minus the title row, never below 8, so a short
            // screen still gets a usable column height.
            int fit = Math.Max(8, (Screen.PrimaryScreen.WorkingArea.Height - Pad * 2 - 8) / rh - 1);
            int cols = (rows.Length + fit - 1) / fit;
            // Rows are spread evenly: 41 rows with fit 30 give 2 columns of 21, not one of 30 and
            // one of 11.
            per = (rows.Length + cols - 1) / cols;
            keyW = rows.Max(r => Ui.TW(r[0], Font));
            colW = keyW + Gap + rows.Max(r => Ui.TW(r[1], Font));
            // Columns are separated by twice Gap, the title width is a lower bound, and the extra
            // 2 pixels cover the one-pixel padding on each side.
            ClientSize = new Size(Math.Max(Pad * 2 + cols * colW + (cols - 1) * Gap * 2, Ui.TW(Text, Font) + Pad * 2) + 2,
                Pad * 2 + rh * (per + 1) + 6 + 2);
            view.Invalidate();
        }

        /// <summary>前面へ（ビューアの上へ出し直す）</summary>
        public void Raise() { if (Visible) BringToFront(); }

        void PaintRows(object s, PaintEventArgs e)
        {
            var g = e.Graphics;
            var f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            TextRenderer.DrawText(g, Text, Font, new Point(Pad, Pad), Theme.Dim, f);
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows fill down a column first: with per at 21, row 21 starts the second column
                // at the top.
                int x = Pad + i / per * (colW + Gap * 2), y = Pad + rh + 6 + i % per * rh;
                TextRenderer.DrawText(g, rows[i][0], Font, new Point(x, y), Theme.HeaderAct, f);
                TextRenderer.DrawText(g, rows[i][1], Font, new Point(x + keyW + Gap, y), Theme.Text, f);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc closes the hint itself; every other key goes to the screen that showed it.
            if (keyData == Keys.Escape) { if (CloseRequested != null) CloseRequested(); return true; }
            // KeyTarget returns true when it consumed the key, which ends processing here.
            if (KeyTarget != null && KeyTarget(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
