/*
 * Shows the splash display as the application starts and keeps any command-line arguments in a
 * static property for other code to read.
 */
using System.Windows;
using System.Windows.Threading;

namespace Bralator
{
    public partial class App : Application
    {
        public static string[] StartupArgs { get; set; }

        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            Splash.BeginDisplay();
            // With no arguments, StartupArgs is not assigned here, so readers should expect null.
            if (e.Args.Length == 0)
            {
                return;
            }
            StartupArgs = e.Args;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
        }
    }
}
