/*
 * Enables visual styles and runs MainForm as the application's main window on a single-threaded
 * apartment thread.
 */
using System;
using System.Windows.Forms;

namespace LocalWPFixerClassic
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
