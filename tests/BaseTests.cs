/*
 * Covers the groundwork rules the jobs rest on: loading and saving settings, natural name order,
 * the grip band at the window edge, writing an error and reporting it on the next start, and
 * viewer preferences kept on quit. Each test makes its own temporary folders. Tests that open a
 * MainForm share the "UI" xUnit collection, so they never run in parallel with each other.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    /// <summary>設定・名前順・端のつかみしろ（ジョブの土台の規則）</summary>
    [Collection("UI")]
    public class BaseTests
    {
        [Fact]
        public void SettingsReadDefExtExecAndEditorAndKnowOwnWrites()
        {
            // Pointing ConfigDir at a fresh folder makes Settings.Load read and write only this
            // test's files.
            Settings.ConfigDir = TestUi.NewDir();
            // The ExtExec key and value are trimmed, and an empty Editor falls back to
            // notepad.exe.
            File.WriteAllText(Path.Combine(Settings.ConfigDir, "Nush.ini"), "[ExtExec]\r\n txt = &EDIT \r\n[General]\r\nEditor=\r\n");
            // Nush.def lines are a label, a tab and a path; two entries with the same label stay
            // separate, and the blank line is skipped.
            File.WriteAllText(Path.Combine(Settings.ConfigDir, "Nush.def"), "作業\t/tmp/a\r\n作業\t/tmp/b\r\n\r\n");
            var st = Settings.Load();
            Assert.Equal("notepad.exe", st.Editor);
            Assert.Equal("txt", st.ExtExec.Single().Key);
            Assert.Equal("&EDIT", st.ExtExec.Single().Value);
            Assert.Equal(new[] { "/tmp/a", "/tmp/b" }, st.RegDirs.Select(r => r.Path));
            Assert.All(st.RegDirs, r => Assert.Equal("作業", r.Label));

            st.RegDirs.RemoveAt(0);
            Assert.True(st.SaveDef());
            Assert.Equal("/tmp/b", Settings.Load().RegDirs.Single().Path);
            // After the settings' own Save, IniChangedExternally stays false until the file time
            // moves; pushing it a minute ahead makes it true.
            st.Save();
            Assert.False(st.IniChangedExternally());
            File.SetLastWriteTimeUtc(st.IniPath, DateTime.UtcNow.AddMinutes(1));
            Assert.True(st.IniChangedExternally());

            // Occupying the path DefPath + ".tmp" with a folder makes the write fail.
            Directory.CreateDirectory(st.DefPath + ".tmp");   // 書けないときは false
            Assert.False(st.SaveDef());
        }

        [Fact]
        public void NaturalOrderComparesDigitsByValueAndIgnoresCase()
        {
            // Runs of digits compare by value, so a2 sorts before a10, and x9y before x10a because
            // 9 < 10 is decided before the letters that follow. A name that is a prefix of another
            // sorts first.
            Assert.True(Native.CompareNatural("a2", "a10") < 0);
            Assert.True(Native.CompareNatural("a10", "a2") > 0);
            Assert.Equal(0, Native.CompareNatural("Abc", "aBC"));
            Assert.True(Native.CompareNatural("a", "a1") < 0);
            Assert.True(Native.CompareNatural("x9y", "x10a") < 0);
        }

        [Fact]
        public void EdgeLetsTheGripBandThroughOnlyWithoutTitleBar()
        {
            using (var f = new Form { FormBorderStyle = FormBorderStyle.None, Bounds = new Rectangle(100, 100, 400, 300) })
            using (var p = new Panel { Dock = DockStyle.Fill })
            {
                f.Controls.Add(p);
                // The message has id 0x84, with y in the high 16 bits of LParam and x in the low
                // 16, in screen coordinates. For example, (102, 200) packs to 200 << 16 | 102 =
                // 13107302.
                Func<int, int, Message> hit = (x, y) => Message.Create(IntPtr.Zero, 0x84, IntPtr.Zero, (IntPtr)((y << 16) | x));
                // x=102 is 2 pixels inside the left edge of the borderless form at 100, so
                // Transparent returns true and sets Result to -1.
                var m = hit(102, 200);
                Assert.True(Edge.Transparent(p, ref m));
                Assert.Equal((IntPtr)(-1), m.Result);
                // x=300 lies well inside the form, so the message is not handled.
                m = hit(300, 200);
                Assert.False(Edge.Transparent(p, ref m));
                // Once the form has a sizable border, the same edge point is no longer let
                // through.
                f.FormBorderStyle = FormBorderStyle.Sizable;
                m = hit(102, 200);
                Assert.False(Edge.Transparent(p, ref m));
            }
        }

        [Fact]
        public void AnErrorIsWrittenAndReportedOnTheNextStart()
        {
            string l = TestUi.NewDir();
            using (TestUi.Open(l, l)) { }
            // WriteError is private and static, so it is called through reflection.
            typeof(Settings).Assembly.GetType("Nush.Program").GetMethod("WriteError", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { new InvalidOperationException("boom") });
            Assert.Contains("boom", File.ReadAllText(Path.Combine(Settings.ConfigDir, "Nush-error.txt")));
            // A new MainForm finds the error file at start and logs a notice.
            using (var f = new MainForm())
                Assert.Contains(TestUi.Log(f), x => x.StartsWith("前回のエラーの記録があります"));
        }

        [Fact]
        public void ViewerKeysLastAfterQuit()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            File.WriteAllText(Path.Combine(l, "a.txt"), "a\tb");
            using (var f = TestUi.Open(l, r))
            {
                // Index 1 is a.txt, since ".." comes first.
                TestUi.Act(f).SetCursor(1);
                // In the viewer, 8 sets the tab width and Escape closes it. Q then quits the main
                // window, and the reloaded prefs must give 8.
                TestUi.OnDialog<TextViewer>(v => { v.ForwardKey(Keys.D8); v.ForwardKey(Keys.Escape); });
                f.ForwardKey(Keys.V);
                f.ForwardKey(Keys.Q);
            }
            Assert.Equal(8, ViewerPrefs.Load(Settings.Load().Own).Tab);
        }
    }
}
