/*
 * Starts the main window and, for any unhandled exception on the UI thread or another thread,
 * writes it to Nush-error.txt in Settings.ConfigDir.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Nush
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // 落ちたときの記録。次の起動で MainForm が知らせる
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => WriteError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteError(e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        static void WriteError(Exception ex)
        {
            // Overwrites the file each time with the time and the full exception text. Write
            // errors are swallowed, since this runs inside the exception handlers.
            try { File.WriteAllText(Path.Combine(Settings.ConfigDir, "Nush-error.txt"), DateTime.Now + "\r\n" + ex + "\r\n"); }
            catch { }
        }
    }
}
