/*
 * Runs a self-test whose result becomes the exit code, or else opens the WinForms window, in demo
 * mode with a base string from SelfTest.Serve.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LormeRa
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr v); // per-monitor v2

        [STAThread]
        private static int Main(string[] args)
        {
            // Any failure is ignored, so the app still starts without DPI awareness.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }

            // The self-test directory defaults to the temp path.
            if (args.Length >= 1 && args[0] == "--selftest")
                return SelfTest.Run(args.Length > 1 ? args[1] : System.IO.Path.GetTempPath());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Demo mode needs both flag and value; otherwise demo and preset stay null.
            string demo = (args.Length >= 2 && args[0] == "--demo") ? args[1] : null;
            string preset = null;
            if (demo != null)
            {
                preset = SelfTest.Serve(new System.Collections.Generic.List<string>(), out _) + "/";
            }
            Application.Run(new Main(demo, preset));
            return 0;
        }
    }
}
