/*
 * Allows only one running copy through a named mutex that every process shares, checked before
 * anything else starts. After that check it attaches a handler that shows the message of any
 * unhandled exception, and then normal startup goes on.
 */
using System;
using System.Windows;
using System.Threading;
using SharePoint.Security.ContentScanner.Engine.Helpers;

namespace SharePoint.Security.ContentScanner.Client
{
    public partial class App : Application
    {
        private static Mutex mutex = new Mutex(false, "ContentScannerSingleInstance");
        protected override void OnStartup(StartupEventArgs e)
        {
            // TimeSpan.Zero makes the check return at once, and false means another process holds
            // the mutex; Exit(1) then ends this process before the handler is attached.
            if (!mutex.WaitOne(TimeSpan.Zero, false))
            {
                MessageBox.Show("Sorry! You cannot run multiple instances of the same program. An instance of the application is already running.",
                    "Sharepoint Content Scanner - Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                Environment.Exit(1);
            }
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnStartup(e);
        }

        /// <summary>
        /// The message box only reports the error and does not keep the process running.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;

            MessageBox.Show(ex.Message,"Sharepoint Content Scanner - Error", MessageBoxButton.OK ,MessageBoxImage.Hand);
        }

  

    }
}
