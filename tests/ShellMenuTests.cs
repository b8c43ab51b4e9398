/*
 * Checks that the context-menu and right-drop keys are both reported as handled when the shell
 * cannot serve them. Each failure leaves an error line in the main window's log, and ordinary keys
 * keep working afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    [Collection("UI")]
    public class ShellMenuTests
    {
        // Mono には shell32 がない: \ と Shift+\ は MainForm のエラー行になり、そのあともキーが効く
        [Fact]
        public void BackslashWithoutShellLogsErrorAndNushGoesOn()
        {
            string l = TestUi.NewDir(), r = TestUi.NewDir();
            File.WriteAllText(Path.Combine(l, "a.txt"), "a");
            using (var f = TestUi.Open(l, r))
            {
                f.ForwardKey(Keys.Down);   // ".." から a.txt へ
                Assert.True(f.ForwardKey(Keys.OemBackslash));
                Assert.True(f.ForwardKey(Keys.OemBackslash | Keys.Shift));
                var log = TestUi.Log(f);
                Assert.Contains(log, x => x.StartsWith("コンテキストメニューを出せません: "));
                Assert.Contains(log, x => x.StartsWith("右ドロップできません: "));

                TestUi.Pump();
                // Space marks a.txt, where the cursor was left, which shows that key handling
                // survived both failures.
                f.ForwardKey(Keys.Space);
                Assert.Equal(new[] { "a.txt" }, TestUi.Act(f).Marked.Select(x => x.Name));
            }
        }
    }
}
