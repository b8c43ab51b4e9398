/*
 * Runs Ops copy and move jobs against real temporary folders, then checks the files left behind,
 * the Done, Skipped and Failed counters and the log lines. Run starts Ops.Run on a worker thread
 * under a hidden owner form. Meanwhile Pump keeps this thread's messages flowing and answers each
 * ConflictForm from a timer, handing it the next Pick handler in order. The asks and offered
 * fields grow across every Pump in one test, so their indexes count dialogs from the start of the
 * test. Put backdates modification times, which gives the newer-only answer a known winner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    /// <summary>
    /// The UI collection runs one test at a time, so open forms and the static Settings.ConfigDir
    /// are never shared with a concurrent test.
    /// </summary>
    [Collection("UI")]
    public class OpsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test gets its own folder and never
        /// sees another test's files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "nush-ops-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The log callback is handed to Ops, whose Run executes on the worker thread, so lines are
        /// appended under a lock.
        /// </summary>
        readonly List<string> logs = new List<string>();
        readonly List<string> offered = new List<string>();   // the name box as each dialog opened
        /// <summary>
        /// Counts every conflict dialog seen, whether answered or not. Pump uses it as the index
        /// into its answers, and only AnswersForAll resets it between rounds.
        /// </summary>
        int asks;

        /// <summary>
        /// Cleanup errors are swallowed so they cannot fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        /// <summary>
        /// Creates the parent folders, writes the text, then moves the modification time ageMin
        /// minutes into the past. For example, ageMin 60 makes a file an hour older than one
        /// written with the default 0.
        /// </summary>
        string Put(string rel, string text, int ageMin = 0)
        {
            string p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            File.SetLastWriteTime(p, DateTime.Now.AddMinutes(-ageMin));
            return p;
        }

        /// <summary>
        /// Returns null for a missing file, so assertions can tell a file that was never written
        /// from one with empty content.
        /// </summary>
        string Text(string rel) { string p = Path.Combine(root, rel); return File.Exists(p) ? File.ReadAllText(p) : null; }

        /// <summary>
        /// IsDir is read from disk at call time, so a path that does not exist, such as gone.txt
        /// below, becomes a plain file entry.
        /// </summary>
        static List<Entry> Of(params string[] paths)
        {
            return paths.Select(p => new Entry { Name = Path.GetFileName(p), FullPath = p, IsDir = Directory.Exists(p) }).ToList();
        }

        /// <summary>Answers each conflict dialog as it opens: records the offered name, then sets the box and clicks.</summary>
        static Action<ConflictForm> Pick(string button, bool all = false, string name = null, Action before = null)
        {
            // before runs while the dialog is open, which lets a key be pressed mid-question. The
            // check box is always set, to false unless all is given, and the button is found by
            // the start of its text.
            return f =>
            {
                if (before != null) before();
                var box = f.Controls.OfType<TextBox>().First();
                if (name != null) box.Text = name;
                f.Controls.OfType<CheckBox>().First().Checked = all;
                f.Controls.OfType<Button>().First(b => b.Text.StartsWith(button)).PerformClick();
            };
        }

        /// <summary>Pumps messages until done() holds, answering the dialogs from a timer inside their modal loop.</summary>
        void Pump(Func<bool> done, Action<ConflictForm>[] answers)
        {
            // Handled forms stay in seen, so a dialog that is still visible after its click is not
            // answered a second time on the next tick.
            var seen = new HashSet<Form>();
            using (var t = new System.Windows.Forms.Timer { Interval = 30 })
            {
                t.Tick += delegate
                {
                    var f = Application.OpenForms.OfType<ConflictForm>().FirstOrDefault(x => x.Visible && !seen.Contains(x));
                    if (f == null) return;
                    seen.Add(f);
                    // The name box is read before the answer edits it, so offered records the name
                    // the dialog proposed.
                    offered.Add(f.Controls.OfType<TextBox>().First().Text);
                    // Once the answers run out, further dialogs are closed unanswered but still
                    // counted, so asserting on asks catches unexpected questions.
                    if (asks < answers.Length) answers[asks++](f); else { asks++; f.Close(); }
                };
                t.Start();
                var sw = Stopwatch.StartNew();
                // Gives up after 15 seconds, so the assertion below reports a timeout instead of
                // hanging the run.
                while (!done() && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(5); }
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Ops.Run gets its own thread so this one stays free to pump messages. The job is finished
        /// when that thread ends, and the returned Ops carries its counters.
        /// </summary>
        Ops Run(List<Entry> targets, string dest, bool move, params Action<ConflictForm>[] answers)
        {
            using (var owner = new Form { ShowInTaskbar = false })
            {
                owner.Show();
                var ops = new Ops(owner, (lv, m) => { lock (logs) logs.Add(lv + " " + m); });
                var th = new Thread(() => ops.Run(targets, dest, move));
                th.Start();
                Pump(() => !th.IsAlive, answers);
                return ops;
            }
        }

        [Fact]
        public void C_CopiesNestedFoldersToTheOtherPane_AsksOnConflict_EscStopsAfterTheCurrentFile()
        {
            Put("L/sub/deep/c.txt", "c"); Put("L/sub/b.txt", "b"); Put("L/a.txt", "new"); Put("L/z.txt", "z");
            Put("R/a.txt", "old");
            // The ini puts L in the left pane and R in the right, so C copies from L into R.
            Put("cfg/Nush.ini", "[Pane]\r\nLeft0=" + Path.Combine(root, "L") + "\r\nRight0=" + Path.Combine(root, "R") + "\r\n");
            // ConfigDir is static, so it is saved here and restored in the finally block for later
            // tests.
            string keep = Settings.ConfigDir;
            Settings.ConfigDir = Path.Combine(root, "cfg");
            try
            {
                using (var mf = new MainForm())
                {
                    mf.Show();
                    mf.ForwardKey(Keys.A | Keys.Shift);   // mark all, folders too: sub, a.txt, z.txt
                    mf.ForwardKey(Keys.C);
                    // Esc on the main window while a.txt is being asked about: a.txt still goes, z.txt not.
                    Pump(() => Text("R/a.txt") == "new", new[] { Pick("上書き", before: () => mf.ForwardKey(Keys.Escape)) });
                    // Keeps pumping for half a second after a.txt lands, giving the job time to
                    // copy z.txt if Esc had not stopped it.
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 500) { Application.DoEvents(); Thread.Sleep(5); }
                    Assert.Equal("c", Text("R/sub/deep/c.txt"));
                    Assert.Equal("b", Text("R/sub/b.txt"));
                    Assert.Null(Text("R/z.txt"));
                    // Only one question is asked, because sub's files have no counterparts in R
                    // and z.txt is never reached.
                    Assert.Equal(1, asks);
                    Assert.Equal("a1.txt", offered[0]);
                }
            }
            finally { Settings.ConfigDir = keep; }
        }

        [Fact]
        public void EachSingleAnswer_DoesWhatItsNameSays()
        {
            var src = new List<string>();
            for (int i = 1; i <= 7; i++)
            {
                // f3's source is newer than its target, f4's older.
                src.Add(Put("s/f" + i + ".txt", "new" + i, i == 4 ? 60 : 0));
                // f7 gets no target, so it would be copied without a question. Its absence at the
                // end shows that the abort answer ends the job.
                if (i < 7) Put("d/f" + i + ".txt", "old" + i, i == 3 ? 60 : 0);
            }
            // The six answers meet f1 to f6 in order.
            Ops ops = Run(Of(src.ToArray()), Path.Combine(root, "d"), false,
                Pick("上書き"), Pick("スキップ"), Pick("新しければ"), Pick("新しければ"),
                Pick("名前を変える", name: "mine.txt"), Pick("中止"));
            // f1 is overwritten and f2 skipped. f3 is replaced because its target is an hour
            // older, while f4 is kept because its source is the older one. f5 is kept, with its
            // copy in mine.txt, and f7 is never copied.
            Assert.Equal(new[] { "new1", "old2", "new3", "old4", "old5", "new5", null },
                new[] { "f1", "f2", "f3", "f4", "f5", "mine", "f7" }.Select(n => Text("d/" + n + ".txt")));
            Assert.Equal("f7.txt", offered[4]);   // the first free number after f5, as NextName makes
            Assert.True(ops.Cancelled);
            Assert.Equal(6, asks);
            // Done 3 counts f1, f3 and f5's renamed copy, and Skipped 2 counts f2 and f4. The
            // aborted f6 appears in neither count.
            Assert.Equal(new[] { 3, 2, 0 }, new[] { ops.Done, ops.Skipped, ops.Failed });
        }

        [Fact]
        public void RenameTo_AnEmptyNameOrAPath_AsksAgain_AndAGoodNameLandsInTheDestination()
        {
            string a = Put("p/s/a.txt", "new"); Put("p/d/a.txt", "old");
            // An empty name and a name with a path part are both refused, and the dialog opens
            // again each time, even with the all box ticked on the second try.
            Run(Of(a), Path.Combine(root, "p/d"), false,
                Pick("名前を変える", name: ""), Pick("名前を変える", all: true, name: "../x.txt"), Pick("名前を変える", name: "y.txt"));
            Assert.Equal(3, asks);
            // Only d and s remain under p, so ../x.txt created nothing beside them.
            Assert.Equal(new[] { "d", "s" }, Directory.GetFileSystemEntries(Path.Combine(root, "p")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("new,old", Text("p/d/y.txt") + "," + Text("p/d/a.txt"));
        }

        [Fact]
        public void AnswersForAll_ApplyToTheRestWithoutAsking()
        {
            // Each round works in a folder named after its button and resets asks, so no round's
            // results mix with another's.
            foreach (string b in new[] { "上書き", "スキップ", "新しければ", "名前を変える" })
            {
                asks = 0;
                var src = new List<string>();
                foreach (string n in new[] { "a", "b", "c" })
                {
                    // Only b's source is older than its target.
                    src.Add(Put(b + "/s/" + n + ".txt", "new", n == "b" ? 60 : 0));
                    // a and c get targets an hour old, so their sources are the newer ones.
                    Put(b + "/d/" + n + ".txt", "old", n == "b" ? 0 : 60);
                }
                Ops ops = Run(Of(src.ToArray()), Path.Combine(root, b, "d"), false, Pick(b, all: true));
                // Ticking the all box on the first question answers b and c too, so exactly one
                // dialog opens.
                Assert.Equal(1, asks);
                string got = string.Join(",", new[] { "a", "b", "c", "a1", "b1", "c1" }.Select(n => Text(b + "/d/" + n + ".txt") ?? "-"));
                // Rename-for-all leaves every original with its old text and puts the new text in
                // a1, b1 and c1.
                string want = b == "上書き" ? "new,new,new,-,-,-" : b == "スキップ" ? "old,old,old,-,-,-"
                    : b == "新しければ" ? "new,old,new,-,-,-" : "old,old,old,new,new,new";
                Assert.Equal(want, got);
                Assert.Equal(b == "スキップ" ? 3 : b == "新しければ" ? 1 : 0, ops.Skipped);
            }
        }

        [Fact]
        public void FolderOntoFolder_Merges_LinksAreNotFollowed()
        {
            Put("s/d/x.txt", "x"); Put("s/d/e/y.txt", "y"); Put("out/secret.txt", "s");
            // t/d already holds z.txt and an empty e, so the copy must merge into both folders
            // rather than ask.
            Put("t/d/z.txt", "z"); Directory.CreateDirectory(Path.Combine(root, "t/d/e"));
            // ln -s creates a folder link and a file link inside the source, which requires a
            // system ln command.
            Process.Start("ln", "-s " + Path.Combine(root, "out") + " " + Path.Combine(root, "s/d/ln")).WaitForExit();
            Process.Start("ln", "-s " + Path.Combine(root, "out/secret.txt") + " " + Path.Combine(root, "s/d/lf")).WaitForExit();
            Ops ops = Run(Of(Path.Combine(root, "s/d")), Path.Combine(root, "t"), false);
            Assert.Equal("x,y,z", string.Join(",", Text("t/d/x.txt"), Text("t/d/e/y.txt"), Text("t/d/z.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "t/d/ln")) || File.Exists(Path.Combine(root, "t/d/lf")));
            Assert.Equal(0, asks);
            // Done counts the two copied files x and y, and Skipped counts the two links.
            Assert.Equal(new[] { 2, 2, 0 }, new[] { ops.Done, ops.Skipped, ops.Failed });
            Assert.Equal(2, logs.Count(l => l.Contains("リンク")));
        }

        [Fact]
        public void Move_WithinOneVolume_AndAcrossTwo()
        {
            // One volume: a folder renamed whole, a folder merged into an existing one, a file.
            Put("s/m/p.txt", "p"); Put("s/n/q/r.txt", "r"); Put("s/f.txt", "f"); Put("d/n/old.txt", "o");
            Ops ops = Run(Of(Path.Combine(root, "s/m"), Path.Combine(root, "s/n"), Path.Combine(root, "s/f.txt")), Path.Combine(root, "d"), true);
            Assert.Equal("p,r,o,f", string.Join(",", Text("d/m/p.txt"), Text("d/n/q/r.txt"), Text("d/n/old.txt"), Text("d/f.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "s")));
            Assert.Equal(0, ops.Failed);
            // Two volumes: /dev/shm is a tmpfs, so the folder cannot be renamed there and is copied then deleted.
            string shm = "/dev/shm/nush-ops-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(shm + "/v/w");
                File.WriteAllText(shm + "/v/w/k.txt", "k");
                ops = Run(Of(shm + "/v"), Path.Combine(root, "d"), true);
                Assert.Equal("k", Text("d/v/w/k.txt"));
                Assert.False(Directory.Exists(shm + "/v"));
                // Done 1 is the single file k.txt.
                Assert.Equal(new[] { 1, 0 }, new[] { ops.Done, ops.Failed });
            }
            finally { try { Directory.Delete(shm, true); } catch { } }
        }

        [Fact]
        public void Failures_AreLoggedAndCounted()
        {
            // A folder into its own subfolder; a file onto a folder of that name (Overwrite); a source gone.
            string d = Path.GetDirectoryName(Put("s/d/in/x.txt", "x"));
            // The destination is d's own subfolder in, so copying d there fails and nothing is
            // created inside in.
            Ops ops = Run(Of(Path.Combine(root, "s/d")), d, false);
            Assert.False(Directory.Exists(Path.Combine(d, "d")));
            // s/n is a file and t/n is a folder of the same name, so the overwrite answer cannot
            // replace the folder and that copy fails.
            Put("s/n", "n"); Directory.CreateDirectory(Path.Combine(root, "t/n"));
            // gone.txt was never written, so Of turns it into a file entry for a missing source.
            var targets = Of(Path.Combine(root, "s/n"), Path.Combine(root, "s/gone.txt"));
            Ops ops2 = Run(targets, Path.Combine(root, "t"), false, Pick("上書き"));
            Assert.Equal(new[] { 1, 0, 2 }, new[] { ops.Failed, ops2.Done, ops2.Failed });
            // logs spans both jobs: one error comes from the first and two from the second.
            Assert.Equal(3, logs.Count(l => l.StartsWith("Error")));
            Assert.Contains(logs, l => l.Contains("gone.txt"));
        }
    }
}
