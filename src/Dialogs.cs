/*
 * Builds the themed modal dialogs. NushDialog sets the shared frame and colors, and Ui measures
 * text and lines up controls. Dlg assembles confirm and one-line input dialogs on a fixed
 * 440-pixel-wide form: labels sized by their wrapped text height, then an OK and Cancel row
 * aligned to the right, after which the form height shrinks to fit. BufferedPanel is a
 * flicker-free drawing surface that can take keyboard focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>テーマに合わせたダイアログの土台</summary>
    class NushDialog : Form
    {
        public NushDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Yu Gothic UI", 9f);
        }
    }

    /// <summary>部品の大きさと並べ方</summary>
    static class Ui
    {
        public static int TW(string text, Font font) { return TextRenderer.MeasureText(text, font).Width; }

        /// <summary>文字が収まるまでボタンを広げる（最低 w）</summary>
        public static Button Fit(Button b, int w)
        {
            // Adds 24 pixels beyond the measured text width, so a long caption widens the button
            // past w.
            b.Width = Math.Max(w, TW(b.Text, b.Font) + 24);
            return b;
        }

        /// <summary>最初の部品の左端から、左から右へ並べる</summary>
        public static void Flow(int gap, params Control[] cs)
        {
            // Only the first control keeps its position; every later one is moved.
            int x = cs[0].Left;
            foreach (var c in cs) { c.Left = x; x += c.Width + gap; }
        }

        /// <summary>最後の部品が right で終わるように、この順のまま並べる</summary>
        public static void FlowRight(int right, int gap, params Control[] cs)
        {
            // Walks from the last control backwards: with right 424, gap 8 and two 90-pixel
            // buttons, the last lands at 334 and the first at 236, keeping their order.
            for (int i = cs.Length - 1; i >= 0; i--) { cs[i].Left = right - cs[i].Width; right = cs[i].Left - gap; }
        }

        /// <summary>幅 width で折り返したときの高さ</summary>
        public static int WrapH(string text, Font font, int width)
        {
            return TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
        }
    }

    /// <summary>確認と 1 行入力</summary>
    static class Dlg
    {
        public static bool Confirm(IWin32Window owner, string title, string message)
        {
            using (var f = Make(title))
            {
                var l = AddLabel(f, message, 16);
                // The buttons go 16 pixels below however tall the wrapped message became.
                AddButtons(f, l.Bottom + 16);
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>入力した文字列。キャンセルなら null。stem なら拡張子の前までを選ぶ</summary>
        public static string Input(IWin32Window owner, string title, string prompt, string def = "", bool stem = false, string note = null)
        {
            using (var f = Make(title))
            {
                var l = AddLabel(f, prompt, 16);
                var box = new TextBox { Text = def ?? "", Location = new Point(16, l.Bottom + 8), Width = f.ClientSize.Width - 32,
                    BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.BgLog, ForeColor = Theme.Text };
                f.Controls.Add(box);
                int y = box.Bottom + 12;
                if (note != null) y = AddLabel(f, note, box.Bottom + 6, Theme.Dim).Bottom + 12;
                AddButtons(f, y);
                // Focus and selection are set once the form is shown, since a hidden text box
                // cannot take focus. With stem, "report.txt" selects "report", while ".gitignore"
                // or a name without a dot selects everything.
                f.Shown += (s, e) =>
                {
                    int dot = stem ? box.Text.LastIndexOf('.') : -1;
                    box.Focus();
                    box.Select(0, dot > 0 ? dot : box.Text.Length);
                };
                // The text is read before the using block disposes the form.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        static NushDialog Make(string title) { return new NushDialog { Text = title, ClientSize = new Size(440, 100) }; }

        static Label AddLabel(Form f, string text, int y, Color? c = null)
        {
            int w = f.ClientSize.Width - 32;
            // UseMnemonic is off so an ampersand in a file name shows literally instead of
            // underlining the next character.
            var l = new Label { Text = text, UseMnemonic = false, Location = new Point(16, y), Size = new Size(w, Ui.WrapH(text, f.Font, w) + 2),
                ForeColor = c ?? Theme.Text, BackColor = Theme.Bg };
            f.Controls.Add(l);
            return l;
        }

        static void AddButtons(Form f, int y)
        {
            var ok = Btn(f, "OK", y); ok.DialogResult = DialogResult.OK;
            var no = Btn(f, "キャンセル", y); no.DialogResult = DialogResult.Cancel;
            Ui.FlowRight(f.ClientSize.Width - 16, 8, ok, no);
            f.AcceptButton = ok; f.CancelButton = no;
            // The height is recomputed from the button row, replacing the 100-pixel placeholder
            // height set in Make.
            f.ClientSize = new Size(f.ClientSize.Width, ok.Bottom + 14);
        }

        static Button Btn(Form f, string t, int y)
        {
            var b = new Button { Text = t, Location = new Point(0, y), Size = new Size(90, 28), FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Bg, ForeColor = Theme.Text };
            b.FlatAppearance.BorderColor = Theme.Border;
            f.Controls.Add(b);
            return Ui.Fit(b, 90);
        }
    }

    /// <summary>ちらつかない描画面。大きさが変われば描き直し、フォーカスも受ける</summary>
    class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            // A plain Panel is not selectable; this style and TabStop let it receive focus and key
            // input.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
    }
}
