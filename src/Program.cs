/*
 * Runs the updater's main form, frmUpdaterv2, in a single-threaded apartment message loop.
 */
using System;
using System.Windows.Forms;

namespace UpdaterV2
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmUpdaterv2());
        }
    }
}
