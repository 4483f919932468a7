using System;
using System.Windows;
using System.Windows.Threading;

namespace ValtaTix
{
    /// <summary>
    /// The start: one runner, its window and its tray icon. Closing the window only hides it;
    /// the tray's Exit shuts the application down.
    /// </summary>
    internal class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;

            if (AutoStartHelper.IsAutoStartEnabled())
            {
                AutoStartHelper.EnsureAutoStartCurrent();
            }

            using (PrintAgentRunner runner = new PrintAgentRunner())
            {
                MainWindow mainWindow = new MainWindow(runner);
                using (TrayIconController trayIcon = new TrayIconController(runner, mainWindow))
                {
                    app.Startup += delegate
                    {
                        mainWindow.Show();
                        runner.Start();
                    };
                    app.Run();
                }
            }
        }

        // Incomplete settings throw from runner.Start() with a message written for the user; show it
        // and keep running, stopped, until Settings is saved.
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "Synergy Print Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        }
    }
}
