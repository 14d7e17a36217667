/*
 * Runs Form1 on an STA thread and returns the code last passed to ExitApplication, or 1 when none
 * was set or Run threw.
 */
using System;
using System.Windows.Forms;

namespace eDrawingsX64Helper
{
    static class Program
    {

        static int exitCode = 1;


        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new Form1()); return exitCode; }
            catch { }
            return 1;
        }

        public static void ExitApplication(int exitCode)
        {
            Program.exitCode = exitCode;
            Application.Exit();
        }
    }
}
