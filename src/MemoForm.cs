/*
 * Provides a small note window whose text Ctrl+S saves as a new dated text file. The place
 * callback supplies the current location at save time. An existing file path is treated as a ZIP
 * and gets a new entry; anything else is treated as a folder. FreeName picks a name not yet taken,
 * and the result or error appears in the bottom note line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Nush
{
    /// <summary>.: メモ帳。Ctrl+S で今のフォルダ（ZIP の中ならその ZIP の直下）に新しいテキストとして保存</summary>
    internal class MemoForm : Form
    {
        public Action CloseRequested;
        /// <summary>
        /// Called on every save, so the location follows the current pane.
        /// </summary>
        readonly Func<string> place;
        readonly TextBox box = new TextBox();
        readonly Label note = new Label();
        const string Help = "Ctrl+S: 今のフォルダに新しいファイルで保存　Esc: 閉じる";

        public MemoForm(Font font, Func<string> place)
        {
            this.place = place;
            Text = "メモ"; ShowIcon = false; ShowInTaskbar = false; MinimizeBox = false;
            StartPosition = FormStartPosition.Manual;
            Font = font; BackColor = Theme.Bg; Padding = new Padding(6, 4, 0, 0);
            box.Multiline = true; box.AcceptsReturn = true; box.AcceptsTab = true;
            box.ScrollBars = ScrollBars.Vertical; box.BorderStyle = BorderStyle.None; box.Dock = DockStyle.Fill;
            box.BackColor = Theme.Bg; box.ForeColor = Theme.Text;
            note.Dock = DockStyle.Bottom; note.Height = Font.Height + 8; note.AutoEllipsis = true;
            note.TextAlign = ContentAlignment.MiddleLeft; note.BackColor = Theme.BgLog;
            Say(Help, Theme.Dim);
            Controls.Add(box); Controls.Add(note);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // This call needs the window handle, so it runs once the handle exists.
            Native.SetDarkTitleBar(Handle, !Theme.IsLight);
        }

        /// <summary>前へ出して入力欄にフォーカス</summary>
        public void FocusBox() { Activate(); box.Focus(); }

        void Say(string text, Color c) { note.Text = text; note.ForeColor = c; }

        /// <summary>place() が返すフォルダ（ZIP ならその直下）に、まだ無い名前で書く。上書きはしない</summary>
        void Save()
        {
            try
            {
                string p = place(), where;
                if (File.Exists(p)) // ZIP の中を表示中
                {
                    // Collects the existing entry names, compared case-insensitively, so the new
                    // entry never duplicates one.
                    var taken = new HashSet<string>(Archive.List(p).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
                    string name = FreeName(taken.Contains);
                    // Update mode writes the archive back when the ZipArchive is disposed at the
                    // end of the using.
                    using (var z = ZipFile.Open(p, ZipArchiveMode.Update)) Write(z.CreateEntry(name).Open());
                    where = p + " の中の " + name;
                }
                else
                {
                    where = Path.Combine(p, FreeName(n => File.Exists(Path.Combine(p, n)) || Directory.Exists(Path.Combine(p, n))));
                    // CreateNew fails rather than overwrite a file made meanwhile.
                    Write(new FileStream(where, FileMode.CreateNew));
                }
                // Reached only after the write succeeded; any exception goes to the note instead.
                Say("保存しました: " + where, Theme.Ok);
            }
            catch (Exception ex) { Say("保存できません: " + ex.Message, Theme.Err); }
        }

        void Write(Stream s) { using (var w = new StreamWriter(s, Encoding.UTF8)) w.Write(box.Text); } // BOM 付き UTF-8

        /// <summary>メモ_日付.txt、あれば メモ_日付_2.txt …</summary>
        static string FreeName(Func<string, bool> taken)
        {
            // Uses the local date, so each new day starts again without a suffix.
            string stem = "メモ_" + DateTime.Now.ToString("yyyyMMdd");
            for (int n = 1; ; n++)
            {
                // The first name has no number; when it is taken, the next one tried ends in _2,
                // then _3, until taken returns false.
                string name = stem + (n > 1 ? "_" + n : "") + ".txt";
                if (!taken(name)) return name;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { if (CloseRequested != null) CloseRequested(); return true; }
            if (keyData == (Keys.Control | Keys.S)) { Save(); return true; }
            // Handled here so Ctrl+A selects the whole note.
            if (keyData == (Keys.Control | Keys.A)) { box.SelectAll(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
