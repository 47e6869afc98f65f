/*
 * Starts the Windows Forms message loop with Form1 as the main window on a single-threaded
 * apartment thread, which drag-and-drop requires.
 */
using System;
using System.Windows.Forms;

namespace jxr2jpg
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
