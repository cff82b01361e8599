using System.Threading;
using System.Windows.Forms;
using ServiceAPILib;

namespace Startup
{
    internal static class AppInitializer
    {
        // An exception that reaches the message loop is written to the service log and shown,
        // and the program goes on.
        public static void Initialize()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            new CoLogHelperClass().PostString(LogStringType.Error, e.Exception.ToString());
            MessageBox.Show(e.Exception.Message);
        }
    }
}
