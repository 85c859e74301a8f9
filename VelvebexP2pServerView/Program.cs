/*
 * Starts the server window on the STA main thread and runs its message loop until the window
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Velvebex.P2pServer.View
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ServerMainForm());
        }
    }
}
