/*
 * Starts the WPF application by creating the app folders, logging the version and installing
 * handlers that log unhandled exceptions. A first argument starting with "--" runs a command-line
 * mode and exits with its code. Otherwise the user must accept the EULA, which is saved in the
 * config, and an expired trial or license shows a license dialog before the main window opens.
 */
using System;
using System.IO;
using System.Windows;
using BarcodeLabelMaker.Services;
using BarcodeLabelMaker.Views;

namespace BarcodeLabelMaker;

public partial class App : Application
{
    /// <summary>
    /// Runs once before any App member is used, and sets windir only when it is unset or empty.
    /// </summary>
    static App()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("windir")))
            Environment.SetEnvironmentVariable("windir",
                Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.EnsureCreated();
        AppPaths.Log("Start " + typeof(App).Assembly.GetName().Version);
        DispatcherUnhandledException += (_, args) =>
        {
            AppPaths.Log("Unhandled: " + args.Exception);
            MessageBox.Show(args.Exception.Message, "BarcodeLabelMaker error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppPaths.Log("Fatal: " + args.ExceptionObject);

        if (e.Args.Length > 0 && e.Args[0].StartsWith("--"))
        {
            int code = CommandLine.Run(e.Args);
            Shutdown(code);
            return;
        }

        // Without explicit mode, closing the EULA or license dialog would end the app, because no
        // main window exists yet.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // End-user license agreement.
        if (Config.Current.EulaAccepted != "1.0-beta")
        {
            if (new EulaWindow().ShowDialog() != true)
            {
                AppPaths.Log("EULA declined");
                Shutdown(3);
                return;
            }
            Config.Current.EulaAccepted = "1.0-beta";
            Config.Current.EulaAcceptedOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Config.Save(Config.Current);
        }

        var state = LicenseService.Check();
        AppPaths.Log("License state: " + state.Summary);
        if (state.Status is LicenseService.Status.TrialExpired
                        or LicenseService.Status.LicenseExpired)
            new LicenseWindow(state, false).ShowDialog();

        var window = new MainWindow();
        MainWindow = window;
        // From here on, closing the main window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        if (e.Args.Length > 0 && File.Exists(e.Args[0]))
            window.OpenFile(e.Args[0]);
    }
}
