/*
 * Exercises the key hint window, toggled with Z, and the memo window, opened with the period key.
 * The hint follows whichever window is in front: the main list, the text viewer or the image
 * viewer. It switches its text and TopMost as viewers open and close, and passes the keys it
 * receives on to that window, while Esc only closes the hint. Memos save to numbered files named
 * after today's date, in the current folder or at the root of an open ZIP. Open builds each test's
 * own MainForm, and Dispose closes it and deletes both folders.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    [Collection("UI")]
    public class HintMemoTests : IDisposable
    {
        /// <summary>
        /// dir is the left pane's folder and other the right one's.
        /// </summary>
        readonly string dir = TestUi.NewDir(), other = TestUi.NewDir();
        /// <summary>
        /// These are the memo names expected today: the first save takes memo1, and a later or
        /// blocked one takes memo2 with "_2".
        /// </summary>
        readonly string memo1 = "メモ_" + DateTime.Now.ToString("yyyyMMdd") + ".txt", memo2 = "メモ_" + DateTime.Now.ToString("yyyyMMdd") + "_2.txt";
        MainForm main;

        public void Dispose()
        {
            // The test may already have closed the window itself, as HintPlaceIsKeptInIni does.
            if (main != null && !main.IsDisposed) { main.Close(); main.Dispose(); }
            foreach (string d in new[] { dir, other }) try { Directory.Delete(d, true); } catch { }
        }

        void Open()
        {
            main = TestUi.Open(dir, other);
            main.Bounds = new Rectangle(20, 20, 500, 400);
        }

        // This test's hint and memos (the owner is this test's main window).
        HintForm Hint() { return Application.OpenForms.OfType<HintForm>().FirstOrDefault(h => h.Owner == main && !h.IsDisposed && h.Visible); }
        /// <summary>
        /// Unlike Hint, visibility is not required, so a memo that is open but hidden still counts.
        /// </summary>
        MemoForm[] Memos() { return Application.OpenForms.OfType<MemoForm>().Where(m => m.Owner == main && !m.IsDisposed).ToArray(); }

        // A key pressed while the form has focus.
        static bool Press(Form f, Keys k)
        {
            // ProcessCmdKey is protected, so reflection calls it with an empty message, as the
            // form would on a key press.
            var m = typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)m.Invoke(f, new object[] { new Message(), k });
        }

        // Presses V; once the modal viewer is up, inside runs, and the viewer is closed if it is still open.
        void View<T>(string name, Action<T> inside) where T : Form
        {
            // V views the item under the cursor, so the cursor is put on the named item first.
            Pane p = TestUi.Act(main);
            p.SetCursor(p.Items.FindIndex(x => x.Name == name));
            Exception err = null; bool seen = false;
            // Exceptions inside the handler are kept and rethrown after V returns, so a failed
            // assert closes the viewer instead of leaving it open.
            TestUi.OnDialog<T>(v =>
            {
                seen = true;
                try { inside(v); } catch (Exception ex) { err = ex; }
                if (!v.IsDisposed && v.Visible) v.Close();
            });
            main.ForwardKey(Keys.V);
            // seen proves that the handler ran at all.
            Assert.True(seen, "viewer did not open");
            if (err != null) throw new Exception("inside the viewer", err);
        }

        /// <summary>
        /// The memo's first label shows the saved path or the reason the save failed.
        /// </summary>
        static string Note(MemoForm m) { return m.Controls.OfType<Label>().First().Text; }
        static void Type(MemoForm m, string t) { m.Controls.OfType<TextBox>().First().Text = t; }

        [Fact]
        public void ZOpensHintBesideWindowAndZClosesIt()
        {
            Open();
            // The first Z shows the hint for the main list.
            main.ForwardKey(Keys.Z);
            HintForm h = Hint();
            Assert.NotNull(h);
            Assert.Contains("メイン", h.Text);
            Assert.False(h.Bounds.IntersectsWith(main.Bounds)); // 窓の脇
            main.ForwardKey(Keys.Z);
            Assert.Null(Hint());
        }

        [Fact]
        public void KeysInHintDrivePanesButEscClosesHint()
        {
            foreach (string n in new[] { "a.txt", "b.txt", "c.txt" }) File.WriteAllText(Path.Combine(dir, n), n);
            Open();
            Pane p = TestUi.Act(main);
            p.SetCursor(p.Items.FindIndex(x => x.Name == "a.txt"));
            main.ForwardKey(Keys.Z);
            // Space marks a.txt and moves down to b.txt, then Down reaches c.txt, which shows that
            // keys in the hint act on the pane.
            Press(Hint(), Keys.Space);
            Press(Hint(), Keys.Down);
            Assert.Equal("c.txt", p.Current.Name);
            Assert.True(p.Items.First(x => x.Name == "a.txt").Marked);
            Press(Hint(), Keys.Escape);
            // Pump lets the close be processed before Hint is checked.
            TestUi.Pump();
            Assert.Null(Hint());
            Assert.True(p.Items.First(x => x.Name == "a.txt").Marked); // Esc は一覧へ行かない
            main.ForwardKey(Keys.Z);
            Press(Hint(), Keys.Z); // Z は一覧へ渡り、一覧が閉じる
            Assert.Null(Hint());
        }

        [Fact]
        public void TextViewerSwitchesHintToItsKeysAndBack()
        {
            File.WriteAllText(Path.Combine(dir, "t.txt"), "hello");
            Open();
            main.ForwardKey(Keys.Z);
            HintForm h = Hint();
            View<TextViewer>("t.txt", v =>
            {
                // The same hint instance stays in use while the viewer is up.
                Assert.Same(h, Hint());
                Assert.Contains("テキスト", h.Text);
                Assert.True(h.TopMost);
                Press(h, Keys.Q); // 一覧で押したキーはビューアへ
                Assert.False(v.Visible);
            });
            // After the viewer closes, the hint goes back to the main text and is no longer
            // TopMost.
            Assert.Same(h, Hint());
            Assert.Contains("メイン", h.Text);
            Assert.False(h.TopMost);
        }

        [Fact]
        public void ZInImageViewerOpensImageHintThatDrivesViewer()
        {
            using (var b = new Bitmap(8, 8)) b.Save(Path.Combine(dir, "p.png"));
            Open();
            View<ImageViewer>("p.png", v =>
            {
                // Z inside the image viewer opens the image hint, and Space sent there reaches the
                // viewer, which closes.
                v.ForwardKey(Keys.Z);
                Assert.Contains("画像", Hint().Text);
                Press(Hint(), Keys.Space);
                Assert.False(v.Visible);
            });
            Assert.Contains("メイン", Hint().Text);
            // The Space close marks p.png in the pane.
            Assert.True(TestUi.Act(main).Items.First(x => x.Name == "p.png").Marked);
        }

        [Fact]
        public void HintPlaceIsKeptInIni()
        {
            Open();
            main.ForwardKey(Keys.Z);
            // Closing main writes the moved hint position into the ini as X=700.
            Hint().Location = new Point(700, 300);
            main.Close(); main.Dispose();
            Assert.Contains("X=700", File.ReadAllText(Path.Combine(Settings.ConfigDir, "Nush.ini")));
            // A fresh MainForm reads the position back and opens the hint there.
            main = new MainForm();
            main.Show();
            main.ForwardKey(Keys.Z);
            Assert.Equal(new Point(700, 300), Hint().Location);
        }

        [Fact]
        public void MemoSavesNewFilesInFolderAndKeepsItsPlace()
        {
            Open();
            // The period key opens the memo for the active folder.
            main.ForwardKey(Keys.OemPeriod);
            MemoForm m = Memos().Single();
            Type(m, "一つ目");
            // Each Ctrl+S writes a new file instead of overwriting, and the label shows the latest
            // path.
            Press(m, Keys.Control | Keys.S);
            Type(m, "二つ目");
            Press(m, Keys.Control | Keys.S);
            Assert.Equal("一つ目", File.ReadAllText(Path.Combine(dir, memo1)));
            Assert.Equal("二つ目", File.ReadAllText(Path.Combine(dir, memo2)));
            Assert.Contains(Path.Combine(dir, memo2), Note(m));
            // Pressing period again reuses the open memo instead of making a second one.
            main.ForwardKey(Keys.OemPeriod);
            Assert.Same(m, Memos().Single());
            m.Bounds = new Rectangle(60, 70, 420, 260);
            // Escape closes the memo; after reopening, it has its last bounds again.
            Press(m, Keys.Escape);
            TestUi.Pump();
            Assert.Empty(Memos());
            main.ForwardKey(Keys.OemPeriod);
            Assert.Equal(new Rectangle(60, 70, 420, 260), Memos().Single().Bounds);
        }

        [Fact]
        public void MemoInsideZipAddsEntryAtItsRoot()
        {
            string zip = Path.Combine(dir, "a.zip");
            // The zip already holds memo1, so a save must take memo2.
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("sub/x.txt").Open())) w.Write("x");
                using (var w = new StreamWriter(z.CreateEntry(memo1).Open())) w.Write("old");
            }
            Open();
            Pane p = TestUi.Act(main);
            p.SetCursor(p.Items.FindIndex(x => x.Name == "a.zip"));
            main.ForwardKey(Keys.Return);
            p.SetCursor(p.Items.FindIndex(x => x.Name == "sub"));
            main.ForwardKey(Keys.Return); // sub/ の中へ: それでも ZIP の直下に置く
            // ArcDir uses forward slashes with a trailing one.
            Assert.Equal("sub/", p.ArcDir);
            main.ForwardKey(Keys.OemPeriod);
            MemoForm m = Memos().Single();
            Type(m, "中身");
            Press(m, Keys.Control | Keys.S);
            // The note names the zip, and nothing is written in the folder beside it.
            Assert.Contains(zip, Note(m));
            Assert.False(File.Exists(Path.Combine(dir, memo1)));
            using (var z = ZipFile.OpenRead(zip))
            {
                // The new entry is appended after the existing ones, and the old memo1 keeps its
                // content.
                Assert.Equal(new[] { "sub/x.txt", memo1, memo2 }, z.Entries.Select(e => e.FullName).ToArray());
                using (var r = new StreamReader(z.GetEntry(memo1).Open())) Assert.Equal("old", r.ReadToEnd());
                using (var r = new StreamReader(z.GetEntry(memo2).Open())) Assert.Equal("中身", r.ReadToEnd());
            }
        }

        [Fact]
        public void MemoSkipsTakenNamesAndReportsFailure()
        {
            Directory.CreateDirectory(Path.Combine(dir, memo1)); // 同じ名前のフォルダも使えない名前
            Open();
            main.ForwardKey(Keys.OemPeriod);
            MemoForm m = Memos().Single();
            Type(m, "a");
            Press(m, Keys.Control | Keys.S);
            // The folder takes memo1's name, so the save goes to memo2.
            Assert.True(File.Exists(Path.Combine(dir, memo2)));
            string zip = Path.Combine(dir, "b.zip");
            using (ZipFile.Open(zip, ZipArchiveMode.Create)) { }
            Pane p = TestUi.Act(main);
            // LoadArchive opens the empty zip in the pane at its root, so the memo now saves into
            // the zip.
            Assert.True(p.LoadArchive(zip, ""));
            File.WriteAllText(zip, "not a zip"); // 開いた後で壊れた ZIP
            Press(m, Keys.Control | Keys.S);
            // Saving into the broken zip fails, the note says so, and the file is left as it was.
            Assert.StartsWith("保存できません", Note(m));
            Assert.Equal("not a zip", File.ReadAllText(zip));
        }
    }
}
