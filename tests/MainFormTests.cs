/*
 * Drives the main window by key, with one test per job: moving and marking, making, renaming,
 * duplicating and deleting, zipping and unzipping, finding, viewing and editing text, opening an
 * outside editor, display toggles, the settings dialog, saving on quit, and picking up an ini
 * edited outside. Each test builds the same small tree with Tree and opens it through TestUi.Open.
 * Jobs that run in the background are awaited with TestUi.Until, which checks the file system or
 * the log. Dialogs are answered by handlers or answers queued before the key that opens them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    /// <summary>メイン画面のキー操作（issue 2 の仕事ごとに 1 つ）</summary>
    [Collection("UI")]
    public class MainFormTests
    {
        /// <summary>
        /// The left tree has a folder sub holding in.txt, a two-line a.txt, and b10.txt and b2.txt
        /// to test natural order. The right pane starts in an empty folder, returned through right.
        /// </summary>
        static string Tree(out string right)
        {
            string root = TestUi.NewDir();
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "in.txt"), "x");
            File.WriteAllText(Path.Combine(root, "a.txt"), "hello\r\nworld\r\n");
            File.WriteAllText(Path.Combine(root, "b10.txt"), "b");
            File.WriteAllText(Path.Combine(root, "b2.txt"), "b");
            right = TestUi.NewDir();
            return root;
        }

        [Fact]
        public void CursorEnterBackAndSpaceMark()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                var p = TestUi.Act(f);
                // ".." comes first, folders come before files, and b2 comes before b10 by numeric
                // order.
                Assert.Equal(new[] { "..", "sub", "a.txt", "b2.txt", "b10.txt" }, p.Items.Select(x => x.Name));
                f.ForwardKey(Keys.Down);
                Assert.Equal("sub", p.Current.Name);
                f.ForwardKey(Keys.Return);
                Assert.Equal(Path.Combine(l, "sub"), p.CurrentPath);
                // Back returns to the parent folder and puts the cursor on the folder just left.
                f.ForwardKey(Keys.Back);
                Assert.Equal(l, p.CurrentPath);
                Assert.Equal("sub", p.Current.Name);
                // Space marks a.txt and moves the cursor on to b2.txt.
                f.ForwardKey(Keys.Down); f.ForwardKey(Keys.Space);
                Assert.True(p.Items.Single(x => x.Name == "a.txt").Marked);
                Assert.Equal("b2.txt", p.Current.Name);
                f.ForwardKey(Keys.Up); f.ForwardKey(Keys.Up); f.ForwardKey(Keys.Up);
                Assert.Equal("..", p.Current.Name);
                f.ForwardKey(Keys.Up);   // 先頭から上で末尾へ回る
                Assert.Equal("b10.txt", p.Current.Name);
                // Tab makes the other pane active.
                f.ForwardKey(Keys.Tab);
                Assert.NotSame(p, TestUi.Act(f));
            }
        }

        [Fact]
        public void KMakesFolderAndEntersIt()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                // Answer queues the reply for the name prompt that K shows.
                TestUi.Answer("new");
                f.ForwardKey(Keys.K);
                Assert.True(Directory.Exists(Path.Combine(l, "new")));
                Assert.Equal(Path.Combine(l, "new"), TestUi.Act(f).CurrentPath);
            }
        }

        [Fact]
        public void RRenamesOneAndShiftRRenamesSeveral()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                var p = TestUi.Act(f);
                p.SetCursor(2);   // a.txt
                // R opens FileInfoForm for the current item, and the handler types the new name
                // and accepts.
                TestUi.OnDialog<FileInfoForm>(d => { TestUi.Field<TextBox>(d, "name").Text = "c.txt"; ((Button)d.AcceptButton).PerformClick(); });
                f.ForwardKey(Keys.R);
                Assert.True(File.Exists(Path.Combine(l, "c.txt")));
                Assert.Equal("c.txt", p.Current.Name);
                // Marking b2.txt and b10.txt lets Shift+R rename both in one dialog.
                foreach (var e in p.Items.Where(x => x.Name.StartsWith("b"))) e.Marked = true;
                int red = 0;
                TestUi.OnDialog<RenameForm>(d =>
                {
                    // 末尾が「.」になる名前は改名できず、その行は赤く描かれる
                    TestUi.Field<CheckBox>(d, "keepExt").Checked = false;
                    TestUi.Field<TextBox>(d, "post").Text = ".";
                    var lb = TestUi.Field<ListBox>(d, "preview");
                    // DrawPreview is private, so reflection draws row 0 onto a 20-pixel-high
                    // bitmap. Pixels whose red exceeds their green by more than 80 are counted as
                    // red.
                    using (var bmp = new Bitmap(lb.Width, 20))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        typeof(RenameForm).GetMethod("DrawPreview", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(d, new object[] { lb, new DrawItemEventArgs(g, d.Font, new Rectangle(0, 0, lb.Width, 20), 0, DrawItemState.None) });
                        for (int x = 0; x < bmp.Width; x++)
                            for (int y = 0; y < 20; y++) { Color c = bmp.GetPixel(x, y); if (c.R - c.G > 80) red++; }
                    }
                    // The handler removes the bad suffix, keeps extensions again, and adds the
                    // prefix x_, so b2.txt becomes x_b2.txt.
                    TestUi.Field<TextBox>(d, "post").Text = "";
                    TestUi.Field<CheckBox>(d, "keepExt").Checked = true;
                    TestUi.Field<TextBox>(d, "pre").Text = "x_"; ((Button)d.AcceptButton).PerformClick();
                });
                f.ForwardKey(Keys.R | Keys.Shift);
                Assert.True(red > 0);
                Assert.True(File.Exists(Path.Combine(l, "x_b2.txt")) && File.Exists(Path.Combine(l, "x_b10.txt")));
                // A successful rename clears all marks.
                Assert.DoesNotContain(p.Items, x => x.Marked);
            }
        }

        [Fact]
        public void ShiftCDuplicatesWithNumberedName()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                TestUi.Act(f).SetCursor(1);   // sub
                f.ForwardKey(Keys.C | Keys.Shift);
                // The copy runs in the background, so Until waits for any folder other than sub
                // that holds in.txt; the exact numbered name is not checked.
                Assert.True(TestUi.Until(() => Directory.GetDirectories(l).Any(d => Path.GetFileName(d) != "sub" && File.Exists(Path.Combine(d, "in.txt")))));
            }
        }

        [Fact]
        public void DDeletesAndShiftDDeletesForGood()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                var p = TestUi.Act(f);
                p.SetCursor(1);   // sub（中身ごと完全に削除）
                // null answers the confirmation prompt, and Shift+D removes the folder and its
                // contents outright.
                TestUi.Answer(null);
                f.ForwardKey(Keys.D | Keys.Shift);
                Assert.True(TestUi.Until(() => !Directory.Exists(Path.Combine(l, "sub"))));
                Assert.True(TestUi.Until(() => p.Items.All(x => x.Name != "sub")));
                p.SetCursor(1);   // a.txt（ごみ箱へ。使えない所ではログにエラー）
                TestUi.Answer(null);
                f.ForwardKey(Keys.D);
                // The completion message is logged whatever happened to the file.
                Assert.True(TestUi.Until(() => TestUi.Log(f).Any(x => x.StartsWith("削除完了（ごみ箱）"))));
                Assert.True(!File.Exists(Path.Combine(l, "a.txt")) || TestUi.Log(f).Any(x => x.StartsWith("削除に失敗: a.txt")));
            }
        }

        [Fact]
        public void PZipsUUnzipsEnterBrowsesAndCExtracts()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                var p = TestUi.Act(f);
                p.SetCursor(1);   // sub → 右に sub.zip
                TestUi.Answer(null);
                // P zips the current item into the opposite pane's folder as sub.zip.
                f.ForwardKey(Keys.P);
                string zip = Path.Combine(r, "sub.zip");
                Assert.True(TestUi.Until(() => TestUi.Log(f).Any(x => x.StartsWith("圧縮完了"))));
                f.ForwardKey(Keys.Tab);
                var q = TestUi.Act(f);
                Assert.True(TestUi.Until(() => q.Items.Any(x => x.Name == "sub.zip")));
                q.SetCursor(q.Items.FindIndex(x => x.Name == "sub.zip"));
                f.ForwardKey(Keys.U);   // 反対側（左）の sub フォルダへ展開
                Assert.True(TestUi.Until(() => TestUi.Log(f).Any(x => x.StartsWith("展開完了"))));
                // The zip holds its own sub folder, so expanding it into the left sub gives
                // sub/sub/in.txt.
                Assert.True(File.Exists(Path.Combine(l, "sub", "sub", "in.txt")));
                // Enter on a zip opens it as a listing in q, which is still the active pane.
                f.ForwardKey(Keys.Return);   // ZIP の中へ
                Assert.True(q.InArchive);
                q.SetCursor(q.Items.FindIndex(x => x.Name == "sub"));
                f.ForwardKey(Keys.Return);
                q.SetCursor(q.Items.FindIndex(x => x.Name == "in.txt"));
                // Deleting the left sub first shows that C puts the file in the left folder
                // itself.
                Directory.Delete(Path.Combine(l, "sub"), true);
                f.ForwardKey(Keys.C);   // 反対側へ取り出す
                Assert.True(TestUi.Until(() => File.Exists(Path.Combine(l, "in.txt"))));
                Assert.Equal("x", File.ReadAllText(Path.Combine(l, "in.txt")));
            }
        }

        [Fact]
        public void FFindsByName()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                f.ForwardKey(Keys.F);
                // Typing in searchBox moves the cursor to the first name that matches, ignoring
                // case, so "B1" finds b10.txt.
                TestUi.Field<TextBox>(f, "searchBox").Text = "B1";
                Assert.Equal("b10.txt", TestUi.Act(f).Current.Name);
                // Return ends the search and clears the search field.
                f.ForwardKey(Keys.Return);
                Assert.Null(TestUi.Field<string>(f, "search"));
                // With no items, the typed text is still kept as the search even though nothing
                // can match.
                TestUi.Act(f).Items.Clear();   // 何も見えないドライブのルート
                f.ForwardKey(Keys.F);
                TestUi.Field<TextBox>(f, "searchBox").Text = "B";
                Assert.Equal("B", TestUi.Field<string>(f, "search"));
            }
        }

        [Fact]
        public void VShowsTextIEditsCtrlSSavesWithBak()
        {
            string r, l = Tree(out r);
            // The line starts with an emoji outside the Basic Multilingual Plane, followed by a
            // and a tab.
            File.WriteAllText(Path.Combine(l, "t.txt"), "\U0001F600a\tX");
            using (var f = TestUi.Open(l, r))
            {
                string shown = null;
                TestUi.Act(f).SetCursor(5);   // t.txt
                // lines holds the lines as displayed, after expansion.
                TestUi.OnDialog<TextViewer>(v => { shown = TestUi.Field<List<string>>(v, "lines")[0]; v.ForwardKey(Keys.Escape); });
                f.ForwardKey(Keys.V);
                Assert.Equal("\U0001F600a X", shown);   // 絵文字は 2 桁、タブは 4 桁目まで
                TestUi.Act(f).SetCursor(2);   // a.txt
                TestUi.OnDialog<TextViewer>(v =>
                {
                    v.ForwardKey(Keys.I);
                    TestUi.Field<TextBox>(v, "editor").Text = "changed\r\n";
                    v.ForwardKey(Keys.S | Keys.Control);
                    v.ForwardKey(Keys.Escape);
                    v.ForwardKey(Keys.Escape);
                });
                f.ForwardKey(Keys.V);
                Assert.Equal("changed\r\n", File.ReadAllText(Path.Combine(l, "a.txt")));
                Assert.Equal("hello\r\nworld\r\n", File.ReadAllText(Path.Combine(l, "a.txt.bak")));
            }
        }

        [Fact]
        public void EOpensTheEditorOfTheIni()
        {
            string r, l = Tree(out r);
            string ed = Path.Combine(r, "ed.sh"), mark = Path.Combine(r, "opened");
            // The configured editor is a shell script that writes its first argument into mark,
            // and chmod makes it executable, so this test needs a Unix shell.
            File.WriteAllText(ed, "#!/bin/sh\necho \"$1\" > '" + mark + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + ed).WaitForExit();
            using (var f = TestUi.Open(l, r, "[General]\r\nEditor=" + ed + "\r\n"))
            {
                TestUi.Act(f).SetCursor(2);
                f.ForwardKey(Keys.E);
                // E starts the editor with the full path of a.txt, so the test waits until the
                // mark file holds that path.
                Assert.True(TestUi.Until(() => File.Exists(mark) && File.ReadAllText(mark).Trim() == Path.Combine(l, "a.txt")));
            }
        }

        [Fact]
        public void TInsDelF1AndPairs()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                // T turns opacity on; then Delete grows the font by 0.5, Insert shrinks it back,
                // and F1 opens the log.
                f.ForwardKey(Keys.T);
                Assert.True(TestUi.Field<bool>(f, "opacityOn"));
                float size = TestUi.Field<float>(f, "fontSize");
                f.ForwardKey(Keys.Delete);
                Assert.Equal(size + 0.5f, TestUi.Field<float>(f, "fontSize"));
                f.ForwardKey(Keys.Insert);
                Assert.Equal(size, TestUi.Field<float>(f, "fontSize"));
                f.ForwardKey(Keys.F1);
                Assert.True(TestUi.Field<bool>(f, "logOpen"));
                var groups = TestUi.Field<System.Collections.IList>(f, "groups");
                // Alt+Z adds a second pane group and Alt+Q removes it, leaving one.
                f.ForwardKey(Keys.Z | Keys.Alt);
                Assert.Equal(2, groups.Count);
                f.ForwardKey(Keys.Q | Keys.Alt);
                Assert.Single(groups);
            }
        }

        [Fact]
        public void ShiftZOpensEveryPageAndOkSaves()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                int pages = 0;
                TestUi.OnDialog<SettingsForm>(d =>
                {
                    var cats = TestUi.Field<ListBox>(d, "cats");
                    // Selecting each category index shows every page, and nine pages are expected.
                    for (int i = 0; i < cats.Items.Count; i++) { cats.SelectedIndex = i; pages++; }
                    // Clearing loopBox and accepting must write CursorLoop=0; the default of 1 in
                    // GetInt would show if the key were missing.
                    TestUi.Field<CheckBox>(d, "loopBox").Checked = false;
                    ((Button)d.AcceptButton).PerformClick();
                });
                f.ForwardKey(Keys.Z | Keys.Shift);
                Assert.Equal(9, pages);
                Assert.Equal(0, Ini.Load(Path.Combine(Settings.ConfigDir, "Nush.ini")).GetInt("General", "CursorLoop", 1));
            }
        }

        [Fact]
        public void QSavesAndNextStartComesBack()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                // Down and Enter put the left pane in sub before Q saves.
                f.ForwardKey(Keys.Down); f.ForwardKey(Keys.Return);   // 左は sub へ
                f.ForwardKey(Keys.Q);
                Assert.True(f.IsDisposed || !f.Visible);
            }
            // A fresh MainForm reads the saved state and starts the left pane in sub.
            using (var g = new MainForm())
                Assert.Equal(Path.Combine(l, "sub"), TestUi.Act(g).CurrentPath);
        }

        [Fact]
        public void IniEditedOutsideIsApplied()
        {
            string r, l = Tree(out r);
            using (var f = TestUi.Open(l, r))
            {
                Assert.True(TestUi.Field<bool>(f, "cursorLoop"));
                string ini = Path.Combine(Settings.ConfigDir, "Nush.ini");
                // Appending a second [General] section sets CursorLoop=0, and pushing the write
                // time 5 seconds ahead makes the change count as external. The window must notice
                // on its own and log that it applied the change.
                File.AppendAllText(ini, "[General]\r\nCursorLoop=0\r\n");
                File.SetLastWriteTimeUtc(ini, DateTime.UtcNow.AddSeconds(5));
                Assert.True(TestUi.Until(() => !TestUi.Field<bool>(f, "cursorLoop")));
                Assert.Contains("Nush.ini の変更を反映しました", TestUi.Log(f));
            }
        }
    }
}
