/*
 * Runs startup initialization and bootstrapping, then shows the main form and blocks in its
 * message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace Startup
{
    internal abstract class AppBootstrap
    {
        [STAThread]
        private static void Main()
        {
            AppInitializer.Initialize();
            Application.EnableVisualStyles();
            // This must run before any window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Bootstrap.Bootstrapper.Start();
            Application.Run(new RallaRix.RallaRix());
        }
    }
}
