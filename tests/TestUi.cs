/*
 * Test helpers that run a real MainForm on the test thread. Each Open call writes a fresh ini in a
 * new temp config folder and shows the form. Pump and Until then run the message loop by hand, so
 * timers and events fire between assertions. OnDialog and Answer arm a timer before the test
 * triggers a modal dialog, so the dialog can be filled in from inside its own loop. Reflection
 * reads private fields such as the log and the active pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    /// <summary>
    /// Tests in this collection run one at a time because they share the static Settings.ConfigDir
    /// and Application.OpenForms.
    /// </summary>
    [CollectionDefinition("UI", DisableParallelization = true)]
    public class UiCollection { }

    /// <summary>テスト用：設定フォルダを一時フォルダにして MainForm を動かす</summary>
    static class TestUi
    {
        public static string NewDir()
        {
            // The name is eight hex characters of a new GUID, for example "nush-test-1a2b3c4d".
            string d = Path.Combine(Path.GetTempPath(), "nush-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>左右のフォルダと ini の追加行で MainForm を開く</summary>
        internal static MainForm Open(string left, string right, string ini = "")
        {
            // A new folder on every call keeps one test's ini from reaching the next test.
            Settings.ConfigDir = NewDir();
            File.WriteAllText(Path.Combine(Settings.ConfigDir, "Nush.ini"),
                "[Pane]\r\nLeft0=" + left + "\r\nRight0=" + right + "\r\n" + ini);
            var f = new MainForm();
            f.Show();
            Pump();
            return f;
        }

        public static void Pump(int ms = 50)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            // The loop always runs at least once, even when ms is 0.
            do { Application.DoEvents(); System.Threading.Thread.Sleep(5); } while (DateTime.Now < until);
        }

        /// <summary>cond が成り立つまでメッセージを回す（最大 5 秒）</summary>
        public static bool Until(Func<bool> cond, int ms = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            // On timeout this returns false instead of throwing, so callers must check the result.
            while (!cond()) { if (DateTime.Now > until) return false; Pump(10); }
            return true;
        }

        /// <summary>次に開く T のダイアログを act で操作する（モーダルの中でも動くようタイマーで待つ）</summary>
        public static void OnDialog<T>(Action<T> act) where T : Form
        {
            // A WinForms timer ticks on the UI thread, so it still fires while a ShowDialog loop
            // is running.
            var t = new Timer { Interval = 20 };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // The timer is stopped before act runs, so a dialog that stays open is not handled
                // twice.
                t.Stop(); t.Dispose();
                act(f);
            };
            t.Start();
        }

        /// <summary>ダイアログの入力欄に書いて OK を押す</summary>
        public static void Answer(string text)
        {
            OnDialog<NushDialog>(f =>
            {
                // A null text leaves the field as it is; only the first TextBox is written.
                if (text != null) f.Controls.OfType<TextBox>().First().Text = text;
                ((Button)f.AcceptButton).PerformClick();
            });
        }

        public static T Field<T>(object o, string name)
        {
            // A wrong name gives null from GetField and ends in a NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        /// <summary>MainForm のログの文字列</summary>
        internal static List<string> Log(MainForm f) { return Field<List<LogEntry>>(f, "log").Select(x => x.Text).ToList(); }

        internal static Pane Act(MainForm f) { return Field<Pane>(f, "act"); }
    }
}
