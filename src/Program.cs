/*
 * Starts the application on an STA thread with visual styles and GDI text rendering, running
 * MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace Belrolin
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
