/*
 * Runs the message loop on a single-threaded apartment until the one MainForm it creates is
 * closed.
 */
using System;
using System.Windows.Forms;

namespace dBadge2_Download_Utility
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
