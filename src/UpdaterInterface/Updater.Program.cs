/*
 * Starts the WPF application on an STA thread with the Launcher window as its main window, closing
 * the app when that window closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace UpdaterInterface
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Dispatcher exceptions show a message box with the exception text, are marked
            // handled, then end the app with exit code 1.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                MessageBox.Show("Не удалось открыть интерфейс.\n" + e.Exception.Message,
                    "Updater.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
                app.Shutdown(1);
            };
            app.Run(new Launcher(args));
        }
    }
}
