using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace JuwishPro.Client;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

    /// <summary>
    /// Runs before base.OnStartup, so the app ID is set before the StartupUri window is created and
    /// shown.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Set AppUserModelID to distinguish taskbar buttons and ensure proper icon rendering in Windows Taskbar
            SetCurrentProcessExplicitAppUserModelID("RenviDor.JuwishPro.Client");
        }
        catch
        {
            // Safe ignore if API call fails
        }

        base.OnStartup(e);

        // Global unhandled exception handler to prevent silent crashes
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject need not be an Exception, so ex can be null and the message text is
            // then empty.
            var ex = args.ExceptionObject as Exception;
            MessageBox.Show($"Startup Error: {ex?.Message}\n\nPlease ensure your Windows is updated and Microsoft Edge WebView2 is installed.", 
                "JuwishPro", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        this.DispatcherUnhandledException += (s, args) =>
        {
            MessageBox.Show($"Application Error: {args.Exception.Message}", 
                "JuwishPro", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the dialog instead of letting
            // WPF terminate it.
            args.Handled = true;
        };
    }
}
