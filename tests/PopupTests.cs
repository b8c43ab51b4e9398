/*
 * Tests the popups that J, H, L, Alt+\, Shift+F and S open from a MainForm, along with PopupList's
 * rules for narrowing, columns, arrows, Insert and Delete. Pop registers an action for the next
 * PopupList through TestUi.OnDialog. That action runs while the popup is modal inside the
 * ForwardKey call, so it saves what it sees in locals, and the assertions check them after
 * ForwardKey returns. The last tests build a PopupList directly with Make and drive it with Key
 * and Type without ever showing it.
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
    /// <summary>ポップアップを開く仕事（J H L Alt+\ Shift+F S）と、PopupList の決まり（issue 4）</summary>
    [Collection("UI")]
    public class PopupTests : IDisposable
    {
        /// <summary>
        /// Holds the latest exception from a popup action; a later one overwrites an earlier one.
        /// </summary>
        Exception err;

        /// <summary>次に開くポップアップを act で操作する。決まらなければ閉じ、例外はテストの終わりに出す</summary>
        void Pop(Action<PopupList> act)
        {
            TestUi.OnDialog<PopupList>(p =>
            {
                try { act(p); } catch (Exception e) { err = e; }
                // Setting DialogResult closes a modal form, so forcing Cancel lets ForwardKey
                // return even when the action chose nothing or threw.
                if (p.DialogResult == DialogResult.None) p.DialogResult = DialogResult.Cancel;
            });
        }

        /// <summary>
        /// Throwing from Dispose makes xUnit report the stored failure against this test.
        /// </summary>
        public void Dispose() { if (err != null) throw err; }

        static List<string> Dirs(string root, params string[] names)
        {
            // FullName gives the absolute path, which is what the panes later report as
            // CurrentPath.
            return names.Select(n => Directory.CreateDirectory(Path.Combine(root, n)).FullName).ToList();
        }

        /// <summary>
        /// Reads MainForm's private field named st.
        /// </summary>
        static Settings St(MainForm f) { return TestUi.Field<Settings>(f, "st"); }

        static void Reg(MainForm f, List<string> dirs)
        {
            // Each registered folder is labelled with its own name and points at its full path.
            St(f).RegDirs.AddRange(dirs.Select(d => new RegDir { Label = Path.GetFileName(d), Path = d }));
        }

        static Pane Other(MainForm f)
        {
            // Other is non-public on MainForm, so it is read through reflection.
            return (Pane)typeof(MainForm).GetProperty("Other", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static PopupList Make(int rows, int cols, params string[] labels)
        {
            // Each item's Label doubles as its Value, so Result.Value can be compared with a
            // label. The 100 acts as the column width: the checks below get 202 for two columns
            // and 402 for four.
            return new PopupList("t", labels.Select(x => new PopupItem { Label = x, Value = x }).ToList(), SystemFonts.DefaultFont, rows, 100, cols);
        }

        [Fact]
        public void JOpensInRowsAndColsAndShiftEnterOpensInOther()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            var dirs = Dirs(l, "d1", "d2", "d3", "d4", "d5", "d6", "d7");
            using (var f = TestUi.Open(l, r, "[Popup]\r\nRows=3\r\nCols=2\r\n"))
            {
                Reg(f, dirs);
                Pane a = TestUi.Act(f);
                // 7 件を 2 列まで: 1 列 4 行になり、→ で 5 つめへ
                Pop(p => { p.Key(Keys.Right); p.Key(Keys.Return); });
                f.ForwardKey(Keys.J);
                Assert.Equal(dirs[4], a.CurrentPath);
                // The cursor starts at the top again, so Down picks dirs[1]. Shift+Return sends it
                // to the other pane and leaves the active pane on dirs[4].
                Pop(p => { p.Key(Keys.Down); p.Key(Keys.Return | Keys.Shift); });
                f.ForwardKey(Keys.J);
                Assert.Equal(dirs[4], a.CurrentPath);
                Assert.Equal(dirs[1], Other(f).CurrentPath);
            }
        }

        [Fact]
        public void JInsAddsAndDelRemovesInNushDefAndEmptyShowsText()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            using (var f = TestUi.Open(l, r))
            {
                string def = St(f).DefPath;
                // Values are captured while the popup is still open and checked after ForwardKey
                // returns.
                bool fits = false; int afterIns = -1, afterDel = -1; string saved = null;
                Pop(p =>
                {
                    // With nothing registered the list is empty, and the popup must still be wide
                    // enough to show EmptyText in full.
                    fits = p.all.Count == 0 && p.ClientSize.Width >= TextRenderer.MeasureText(p.EmptyText, p.Font).Width;
                    p.Key(Keys.Insert); p.Key(Keys.Insert);   // 2 度目は登録済み
                    // The def file is read before Delete, so the saved line can be checked: label,
                    // tab, path, then CRLF.
                    afterIns = p.all.Count; saved = File.ReadAllText(def);
                    TestUi.Answer(null);
                    p.Key(Keys.Delete);
                    afterDel = p.all.Count;
                    p.Key(Keys.Escape);
                });
                f.ForwardKey(Keys.J);
                Assert.True(fits);
                Assert.Equal(1, afterIns);
                Assert.Equal(Path.GetFileName(l) + "\t" + l + "\r\n", saved);
                Assert.Equal(0, afterDel);
                // After Delete the def file is rewritten empty, and the in-memory list is emptied
                // as well.
                Assert.Equal("", File.ReadAllText(def));
                Assert.Empty(St(f).RegDirs);
            }
        }

        [Fact]
        public void JWithInitialKeyJumpsThenChooses()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            var dirs = Dirs(l, "alpha", "beta", "apple");
            // With InitialKey=1, letters move the cursor instead of narrowing. cur 2 for apple
            // means all three items are still shown.
            using (var f = TestUi.Open(l, r, "[Popup]\r\nInitialKey=1\r\n"))
            {
                Reg(f, dirs);
                var at = new List<int>();
                // 次の同じ頭文字へ（大文字も同じ、末尾から先頭へ回る）、無い文字は動かない、1 つだけなら決定
                Pop(p => { p.Type('A'); at.Add(p.cur); p.Type('a'); at.Add(p.cur); p.Type('x'); at.Add(p.cur); p.Type('b'); });
                f.ForwardKey(Keys.J);
                // Trace: from alpha at 0, 'A' goes to apple at 2 and 'a' wraps back to 0. 'x'
                // stays at 0, and 'b' has the single match beta, which is chosen at once.
                Assert.Equal(new[] { 2, 0, 0 }, at);
                Assert.Equal(dirs[1], TestUi.Act(f).CurrentPath);
            }
        }

        [Fact]
        public void HListsVisitedFoldersAndOpensOne()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            var dirs = Dirs(l, "x", "y");
            using (var f = TestUi.Open(l, r))
            {
                Pane a = TestUi.Act(f);
                // Two loads leave x in the history with y as the current folder.
                a.Load(dirs[0]); a.Load(dirs[1]);
                List<string> listed = null;
                // Down then Return picks the second entry, which is listed[1].
                Pop(p => { listed = p.all.Select(x => x.Value).ToList(); p.Key(Keys.Down); p.Key(Keys.Return); });
                f.ForwardKey(Keys.H);
                Assert.Equal(dirs[0], listed[0]);   // 新しい順、今のフォルダは出さない
                Assert.DoesNotContain(dirs[1], listed);
                Assert.Equal(listed[1], a.CurrentPath);
            }
        }

        [Fact]
        public void LListsDrivesWithFreeSpaceAndOpensOne()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir(), root = Path.GetPathRoot(l);
            using (var f = TestUi.Open(l, r))
            {
                string sub = null;
                Pop(p =>
                {
                    // The loop is bounded by the item count, so it ends even if the root is not
                    // listed; each Down moves one item.
                    for (int i = 0; i < p.all.Count && p.shown[p.cur].Value != root; i++) p.Key(Keys.Down);
                    sub = p.shown[p.cur].Sub;
                    p.Key(Keys.Return);
                });
                f.ForwardKey(Keys.L);
                // The drive's Sub text carries its free space and ends with the 空き suffix.
                Assert.EndsWith(" 空き", sub);
                Assert.Equal(root, TestUi.Act(f).CurrentPath);
            }
        }

        [Fact]
        public void AltBackslashCopiesEachKindOfName()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            File.WriteAllText(Path.Combine(l, "a.txt"), "");
            File.WriteAllText(Path.Combine(l, "b.tar.gz"), "");
            string fa = Path.Combine(l, "a.txt"), fb = Path.Combine(l, "b.tar.gz");
            // The five texts follow the menu order: full paths, names, names without their last
            // extension (b.tar.gz gives b.tar), the current folder, and quoted full paths. Each
            // list is joined with CRLF.
            var want = new[] { fa + "\r\n" + fb, "a.txt\r\nb.tar.gz", "a\r\nb.tar", l, "\"" + fa + "\"\r\n\"" + fb + "\"" };
            using (var f = TestUi.Open(l, r))
            {
                // Down moves off ".." onto a.txt, and each Space marks an item and moves on, so
                // both files end up marked.
                f.ForwardKey(Keys.Down); f.ForwardKey(Keys.Space); f.ForwardKey(Keys.Space);
                for (int i = 0; i < want.Length; i++)
                {
                    // n copies i, so the popup action uses this pass's number of Down presses.
                    int n = i;
                    Pop(p => { for (int k = 0; k < n; k++) p.Key(Keys.Down); p.Key(Keys.Return); });
                    f.ForwardKey(Keys.Alt | Keys.OemBackslash);
                    Assert.Equal(want[i], Clipboard.GetText());
                }
            }
        }

        [Fact]
        public void ShiftFShowsHitsAndOpensTheChosenOnesFolder()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            var dirs = Dirs(l, "sub", "sub2");
            File.WriteAllText(Path.Combine(dirs[0], "in1.txt"), "");
            File.WriteAllText(Path.Combine(dirs[1], "in2.txt"), "");
            using (var f = TestUi.Open(l, r))
            {
                List<string> labels = null;
                // Queued before Shift+F so that the search prompt receives "in".
                TestUi.Answer("in");
                // Labels are sorted before comparing, since hits may come back in any order.
                // Typing 2 leaves only the sub2 hit.
                Pop(p => { labels = p.all.Select(x => x.Label).OrderBy(x => x).ToList(); p.Type('2'); p.Key(Keys.Return); });
                f.ForwardKey(Keys.Shift | Keys.F);
                Pane a = TestUi.Act(f);
                // Until waits for the pane to reach sub2 instead of requiring it the moment
                // ForwardKey returns.
                Assert.True(TestUi.Until(() => a.CurrentPath == dirs[1]));
                Assert.Equal(new[] { Path.Combine("sub", "in1.txt"), Path.Combine("sub2", "in2.txt") }, labels);
                // The cursor lands on the chosen file itself, not only on its folder.
                Assert.Equal("in2.txt", a.Current.Name);
            }
        }

        [Fact]
        public void SChangesKindDirectionAndFoldersFirstAndSavesThem()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            using (var f = TestUi.Open(l, r))
            {
                Pane a = TestUi.Act(f);
                // サイズを Space で選び、降順とフォルダを先にを切り替えて、フォルダの行で Enter
                Pop(p =>
                {
                    p.Key(Keys.Down); p.Key(Keys.Down); p.Key(Keys.Space);
                    for (int k = 0; k < 5; k++) p.Key(Keys.Down);
                    p.Key(Keys.Space); p.Key(Keys.Down); p.Key(Keys.Space); p.Key(Keys.Return);
                });
                f.ForwardKey(Keys.S);
                Assert.Equal("2dm", a.SortCode);
                // Closing the form saves the sort, so the ini read below holds the left pane's
                // code under SortL0.
                f.Close();
            }
            Assert.Contains("SortL0=2dm", File.ReadAllText(Path.Combine(Settings.ConfigDir, "Nush.ini")));
        }

        [Fact]
        public void TypingNarrowsIgnoresNoMatchKeepsCursorAndBackWidens()
        {
            using (var p = Make(5, 1, "Alpha", "beta", "Gamma", "alphabet"))
            {
                // Three Downs put the cursor on alphabet at index 3.
                p.Key(Keys.Down); p.Key(Keys.Down); p.Key(Keys.Down);
                // Matching ignores case: "aL" keeps Alpha and alphabet but drops beta and Gamma.
                p.Type('a'); p.Type('L');
                Assert.Equal(new[] { "Alpha", "alphabet" }, p.shown.Select(x => x.Label));
                p.Type('z');   // 合うものが無い文字は入らない
                Assert.Equal(2, p.shown.Count);
                // The cursor follows the item rather than the index: alphabet is now index 1 of
                // the two shown.
                Assert.Equal("alphabet", p.shown[p.cur].Label);
                p.Key(Keys.Back);
                // Back removes the L, and every label contains a, so all four return with the
                // cursor still on alphabet at index 3.
                Assert.Equal(4, p.shown.Count);
                Assert.Equal("alphabet", p.shown[p.cur].Label);
                p.Key(Keys.Return);
                Assert.Equal(DialogResult.OK, p.DialogResult);
                Assert.Equal("alphabet", p.Result.Value);
                Assert.False(p.ToOther);
            }
        }

        [Fact]
        public void ColumnsFollowRowsAndColsAndArrowsStopAtEnds()
        {
            var labels = Enumerable.Range(0, 10).Select(i => "i" + i).ToArray();
            using (var p = Make(3, 2, labels))
            using (var q = Make(3, int.MaxValue, labels))
            using (var one = Make(12, 2, "x"))
            {
                // Ten items in at most two columns need 5 rows, more than Rows 3, so the width is
                // two columns of 100 plus 2.
                Assert.Equal(202, p.ClientSize.Width);   // 2 列に 5 行ずつ
                // With no column limit, the 3 rows hold and ten items need 4 columns, giving 4 ×
                // 100 + 2.
                Assert.Equal(402, q.ClientSize.Width);   // 列はいくつでも: 3 行ずつ 4 列
                // A single item sizes the height to one row, not to the 12 rows allowed.
                Assert.True(one.ClientSize.Height < p.ClientSize.Height);
                // Right moves a whole column, from 0 to 5. From the last column it goes to the
                // final item 9, where Down stays. Left keeps the row, going from 9 to 4, and Left
                // in the first column goes to 0, where Up stays.
                p.Key(Keys.Right); Assert.Equal(5, p.cur);
                p.Key(Keys.Right); Assert.Equal(9, p.cur);
                p.Key(Keys.Down); Assert.Equal(9, p.cur);
                p.Key(Keys.Left); Assert.Equal(4, p.cur);
                p.Key(Keys.Left); p.Key(Keys.Up); Assert.Equal(0, p.cur);
            }
        }

        [Fact]
        public void InsAndDelFollowTheirCallbacks()
        {
            using (var p = Make(5, 1, "a", "ab", "c"))
            {
                p.Key(Keys.Insert); p.Key(Keys.Delete);   // 無ければ何もしない
                Assert.Equal(3, p.all.Count);
                PopupItem next = null;
                // An InsertItem that returns null adds nothing, as the count of 3 below shows.
                p.InsertItem = () => next;
                // Returning false refuses a removal; here only ab is refused.
                p.DeleteItem = it => it.Label != "ab";
                p.Key(Keys.Insert);
                Assert.Equal(3, p.all.Count);
                // Typing ab narrows the list to ab alone, so the next Delete asks about ab and is
                // refused.
                p.Type('a'); p.Type('b');
                p.Key(Keys.Delete);   // ab は断られる
                Assert.Equal(3, p.all.Count);
                next = new PopupItem { Label = "z" };
                p.Key(Keys.Insert);   // 絞り込みを外して新しいものへ
                Assert.Equal(4, p.shown.Count);
                Assert.Equal("z", p.shown[p.cur].Label);
                // Trace: Delete removes z and the cursor falls back to c, and Delete removes c and
                // it falls back to ab. Up then reaches a, and Delete removes it, leaving only ab.
                p.Key(Keys.Delete); p.Key(Keys.Delete); p.Key(Keys.Up); p.Key(Keys.Delete);
                Assert.Equal(new[] { "ab" }, p.all.Select(x => x.Label));
                p.DeleteItem = it => true;
                p.Key(Keys.Delete);
                p.Key(Keys.Return);   // 空なら決まらない
                Assert.Null(p.Result);
                Assert.Equal(DialogResult.None, p.DialogResult);
            }
        }
    }
}
