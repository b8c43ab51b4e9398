/*
 * Checks how colors are imported from AFXW: COLORREF values in the [COL] section of AFXW.INI, and
 * extension colors paired from the [REG_COL] section of AFXW.DEF. The tests write the source files
 * into fresh temporary folders and call AfxwColors.Read and ReadExt directly. They also drive the
 * settings dialog from MainForm with Shift+Z. Import is the shared helper: it registers a handler
 * for the next SettingsForm, then sends the key that opens it, and returns the note the color page
 * showed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    [Collection("UI")]
    public class AfxwColorsTests
    {
        /// <summary>
        /// Writes the text as code page 932 bytes, so the reader is tested on files in that
        /// encoding that carry non-ASCII comment lines.
        /// </summary>
        static void Sjis(string path, string text) { File.WriteAllBytes(path, Encoding.GetEncoding(932).GetBytes(text)); }

        // 設定の「色」ページで取り込み、ok なら OK、でなければキャンセルで閉じる。色ページの説明を返す
        static string Import(MainForm f, bool ok)
        {
            string note = null;
            // The handler is registered before the key below is sent, so it is waiting when the
            // dialog appears.
            TestUi.OnDialog<SettingsForm>(d =>
            {
                try
                {
                    var cats = d.Controls.OfType<ListBox>().First();
                    cats.SelectedIndex = cats.Items.IndexOf("色");
                    // Once the category is chosen, the test takes the first visible Panel to be
                    // the color page.
                    var page = d.Controls.OfType<Panel>().First(p => p.Visible);
                    page.Controls.OfType<Button>().First(b => b.Text == "AFXW から取り込む").PerformClick();
                    // The note is read after the click, so it describes what the import found, and
                    // it is returned whether the dialog is then accepted or cancelled.
                    note = TestUi.Field<Label>(d, "colorNote").Text;
                }
                catch (System.Exception ex) { note = ex.ToString(); ok = false; }   // 開いたまま止まらないように
                // Cancel is used to prove that nothing is written or applied, and OK to prove the
                // import is saved.
                d.DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
            });
            // Shift+Z opens the settings dialog; the handler registered above runs while it is up.
            f.ForwardKey(Keys.Z | Keys.Shift);
            return note;
        }

        [Fact]
        public void ButtonImportsOkSavesCancelKeeps()
        {
            string afxw = TestUi.NewDir(), dir = TestUi.NewDir();
            // COLORREF decimals are in 0x00BBGGRR order: 255 is red, 65280 (0x00FF00) is green,
            // and 16711680 (0xFF0000, so BB=FF) is blue. The asserts expect them as Text, TextDir
            // and Bg.
            Sjis(Path.Combine(afxw, "AFXW.INI"), "; あふｗの設定\r\n[COL]\r\nNORMAL=255\r\nDIR=65280\r\nBGFL=16711680\r\n");
            // COL_00 and EXT_00 share a number, so ".TXT .log" gets red and is stored under the
            // cleaned key "txt log".
            Sjis(Path.Combine(afxw, "AFXW.DEF"), "; 拡張子の色\r\n[REG_COL]\r\nCOL_00=255\r\nEXT_00=.TXT .log\r\n");
            using (var f = TestUi.Open(dir, dir, "[General]\r\nAfxwDir=" + afxw + "\r\n"))
            {
                string ini = Path.Combine(Settings.ConfigDir, "Nush.ini");
                // The ini text and the current text color are snapshotted, so the cancelled import
                // can be shown to leave both unchanged.
                string before = File.ReadAllText(ini);
                Color text = Theme.Text;
                string note = Import(f, false);
                // Even when cancelled, the note lists what would change: file and folder text,
                // background, and one extension color.
                Assert.Contains("ファイル名の文字・フォルダ名の文字", note);
                Assert.Contains("背景", note);
                Assert.Contains("拡張子の色 1 件", note);
                Assert.Equal(before, File.ReadAllText(ini));
                Assert.Equal(text, Theme.Text);

                // Accepting saves colors as RRGGBB hex under [Colors] and extension colors with a
                // leading # under [ExtColors], and applies Text to Theme at once.
                Import(f, true);
                var saved = Ini.Load(ini);
                Assert.Equal("FF0000", saved.Get("Colors", "Text"));
                Assert.Equal("00FF00", saved.Get("Colors", "TextDir"));
                Assert.Equal("0000FF", saved.Get("Colors", "Bg"));
                Assert.Equal("#FF0000", saved.Get("ExtColors", "txt log"));
                Assert.Equal(Color.Red.ToArgb(), Theme.Text.ToArgb());
            }
        }

        [Fact]
        public void MissingFilesAndSectionSayWhat()
        {
            string dir = TestUi.NewDir();
            var w = new List<string>();
            // With neither file present, Read returns nothing and warns that AFXW.INI is missing;
            // ReadExt takes no warning list and just returns empty.
            Assert.Empty(AfxwColors.Read(dir, w));
            Assert.Contains(w, x => x.StartsWith("AFXW.INI がありません"));
            Assert.Empty(AfxwColors.ReadExt(dir));

            // Both files now exist, but their values sit under [ETC], so they are ignored and
            // exactly one warning names the missing [COL] section.
            File.WriteAllText(Path.Combine(dir, "AFXW.INI"), "[ETC]\r\nNORMAL=255\r\n");
            File.WriteAllText(Path.Combine(dir, "AFXW.DEF"), "[ETC]\r\nCOL_00=255\r\nEXT_00=txt\r\n");
            w.Clear();
            Assert.Empty(AfxwColors.Read(dir, w));
            Assert.Equal(new[] { "AFXW.INI に [COL] がありません" }, w);
            Assert.Empty(AfxwColors.ReadExt(dir));
        }

        // COLORREF は 0x00BBGGRR の 10 進。範囲外や数でない値は取らずに警告する
        [Fact]
        public void ReadTakesColorrefAndWarnsOnBadValues()
        {
            string dir = TestUi.NewDir();
            // BAR's value has spaces around it that are trimmed; 1193046 is 0x123456, which in
            // BBGGRR order gives R=0x56, G=0x34, B=0x12. WAKU is not a number, VW is negative, and
            // LNVW is 0x1000000, one past the largest value. UNKNOWN is a key Read does not map,
            // so it is dropped without a warning.
            File.WriteAllText(Path.Combine(dir, "AFXW.INI"),
                "[COL]\r\nBAR= 1193046 \r\nWAKU=abc\r\nVW=-1\r\nLNVW=16777216\r\nUNKNOWN=255\r\n");
            var w = new List<string>();
            var c = AfxwColors.Read(dir, w);
            // Only BAR survives, under its mapped name CursorAct.
            Assert.Equal(new[] { "CursorAct" }, c.Keys);
            Assert.Equal(Color.FromArgb(0x56, 0x34, 0x12).ToArgb(), c["CursorAct"].ToArgb());
            // Each warning starts with the rejected key, and the warnings keep file order.
            Assert.Equal(new[] { "WAKU", "VW", "LNVW" }, w.Select(x => x.Split(' ')[0]));

            // When every value is rejected, an added warning says there is no color to import.
            File.WriteAllText(Path.Combine(dir, "AFXW.INI"), "[COL]\r\nWAKU=x\r\n");
            w.Clear();
            Assert.Empty(AfxwColors.Read(dir, w));
            Assert.Contains(w, x => x.Contains("取り込める色がありません"));
        }

        // EXT_nn と COL_nn を番号で組にし、拡張子は小文字・ドットや * なし・重複なしにする
        [Fact]
        public void ReadExtPairsByNumberAndCleansExtensions()
        {
            string dir = TestUi.NewDir();
            // COL_01 comes before COL_00 to show that pairing goes by number, not by line order.
            // EXT_02 has no color, COL_03 has no extensions, and COL_04 is not a number, so those
            // pairs are dropped. "*.TXT .log txt" cleans to txt, log, txt and the duplicate goes,
            // while ".c.h" splits on the dots into c and h.
            File.WriteAllText(Path.Combine(dir, "AFXW.DEF"),
                "[REG_COL]\r\nCOL_01=65280\r\nCOL_00=255\r\nEXT_00=*.TXT .log txt\r\nEXT_01=.c.h\r\n"
                + "EXT_02=zip\r\nCOL_03=255\r\nEXT_04=bmp\r\nCOL_04=bad\r\n");
            var e = AfxwColors.ReadExt(dir);
            // Results follow the pair number: 00, then 01.
            Assert.Equal(new[] { "txt log", "c h" }, e.Select(x => x.Key));
            Assert.Equal(Color.Red.ToArgb(), e[0].Value.ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), e[1].Value.ToArgb());
        }
    }
}
