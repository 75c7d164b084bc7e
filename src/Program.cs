/*
 * Entry point that runs Form1 as the application's window on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace things2opc
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
