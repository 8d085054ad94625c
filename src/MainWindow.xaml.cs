/*
 * Hosts one web application inside a WPF window through a WebView2 control, and swaps in an error
 * panel when the browser engine or the connection fails. Once the native window handle exists, the
 * window and taskbar icons are set through both WPF and Win32 messages. When the window has
 * loaded, the browser is created with a per-user data folder, locked down, wired to navigation
 * handlers and pointed at the fixed start address. The navigation handlers keep only http and
 * https pages on listed hosts inside the view and hand other links to the shell. The
 * _isMissingWebView2 flag links the error paths to the action button, choosing between opening the
 * runtime installer and retrying.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JuwishPro.Client;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private const string TargetUrl = "https://2026.webportal.example";
    private const string WebView2InstallerUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// ShowInitializationError sets this flag when the runtime looks missing, and the other error
    /// paths clear it. OnActionButtonClick reads it to choose between install and retry.
    /// </summary>
    private bool _isMissingWebView2 = false;

    // Constants for Win32 taskbar icon update
    private static readonly IntPtr ICON_SMALL = new IntPtr(0);
    private static readonly IntPtr ICON_BIG = new IntPtr(1);
    /// <summary>
    /// Win32 message that assigns an icon to a window; its wParam selects the small (0) or big (1)
    /// slot.
    /// </summary>
    private const uint WM_SETICON = 0x80;
    private const uint IMAGE_ICON = 1;
    /// <summary>
    /// LR_SHARED returns a shared handle from LoadImage, and the icons loaded below are never
    /// destroyed here.
    /// </summary>
    private const uint LR_SHARED = 0x8000;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr hinst, IntPtr lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    public MainWindow()
    {
        InitializeComponent();
        // Browser setup is deferred to Loaded, where an async handler can await it without
        // blocking construction.
        Loaded += MainWindow_Loaded;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs here because the Win32 handle is created just before OnSourceInitialized; any
        // earlier, WindowInteropHelper.Handle would be zero and the native icon step would be
        // skipped.
        SetupTaskbarAndWindowIcon();
    }

    private void SetupTaskbarAndWindowIcon()
    {
        // 1. Set WPF Window Icon Source
        try
        {
            // The pack URI resolves app.ico from the application's own resources.
            Uri iconUri = new Uri("pack://application:,,,/app.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);
        }
        catch (Exception)
        {
            // Silently ignore WPF icon loading failure
        }

        // 2. Set Win32 Native Window Icon for Taskbar
        try
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            // Without a handle there is no window to send WM_SETICON to, so the native step is
            // skipped.
            if (hWnd != IntPtr.Zero)
            {
                // A null module name yields the handle of the running executable, whose resources
                // are searched for the icon.
                IntPtr hInstance = GetModuleHandle(null);

                // Load 32x32 large icon (resource ordinal 1)
                IntPtr hIconBig = LoadImage(hInstance, 1, IMAGE_ICON, 32, 32, LR_SHARED);
                // Falls back to LoadIcon when the sized load fails. The small icon below uses the
                // same fallback.
                if (hIconBig == IntPtr.Zero)
                {
                    hIconBig = LoadIcon(hInstance, 1);
                }

                // Load 16x16 small icon (resource ordinal 1)
                IntPtr hIconSmall = LoadImage(hInstance, 1, IMAGE_ICON, 16, 16, LR_SHARED);
                if (hIconSmall == IntPtr.Zero)
                {
                    hIconSmall = LoadIcon(hInstance, 1);
                }

                // Each size is sent only if one of its loads succeeded, so a failure leaves that
                // slot's existing icon in place.
                if (hIconBig != IntPtr.Zero)
                {
                    SendMessage(hWnd, WM_SETICON, ICON_BIG, hIconBig);
                }
                if (hIconSmall != IntPtr.Zero)
                {
                    SendMessage(hWnd, WM_SETICON, ICON_SMALL, hIconSmall);
                }
            }
        }
        catch (Exception)
        {
            // Silently ignore failure to load Win32 icon
        }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler must be async void because it is an event handler. InitializeBrowserAsync
        // catches its own exceptions and reports them on the error panel.
        await InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            // Cleared at the start of every attempt; the catch block sets it again if the failure
            // points at a missing runtime.
            _isMissingWebView2 = false;

            // Isolate user data folder in standard AppData to avoid permission issues in protected Program Files
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JuwishPro", "Client", "WebView2");

            // CreateDirectory does nothing when the folder already exists, so repeated retries
            // reach this line without error.
            Directory.CreateDirectory(userDataFolder);

            // A null browser folder selects the installed runtime; if none is found, creation
            // throws and the catch below handles it.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            // After this await, webView.CoreWebView2 is non-null. OnActionButtonClick relies on
            // that to choose Reload over full re-initialisation.
            await webView.EnsureCoreWebView2Async(environment);

            var settings = webView.CoreWebView2.Settings;
            // Hides the browser's own menus, status bar, dev tools and accelerator keys. Turning
            // off the built-in error page leaves failures to errorPanel through
            // NavigationCompleted.
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;
            // Add custom signature to user agent
            settings.UserAgent += " JuwishProWindows/1.0.0 (Native Desktop; x64)";

            // Attach navigation events
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            // Both handlers are attached before Source is set, so the very first navigation is
            // already filtered.
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            // Navigate to main web application
            webView.Source = new Uri(TargetUrl);
        }
        catch (Exception ex)
        {
            ShowInitializationError(ex);
        }
    }

    private void ShowInitializationError(Exception ex)
    {
        // Classification is by text. For example, a type named WebView2RuntimeNotFoundException,
        // or any message containing "runtime" in any casing, selects the install path; every other
        // exception becomes a retryable error.
        string typeName = ex.GetType().Name;
        string msg = ex.Message;

        if (typeName.Contains("WebView2RuntimeNotFound") || 
            typeName.Contains("DllNotFound") || 
            msg.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0 || 
            msg.IndexOf("runtime", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _isMissingWebView2 = true;
            txtErrorTitle.Text = "Microsoft Edge WebView2 Required";
            txtErrorMessage.Text = "JuwishPro requires the Microsoft Edge WebView2 runtime component to run on Windows. Click below to download and install it directly from Microsoft.";
            btnAction.Content = "Install WebView2 Runtime";
        }
        else
        {
            _isMissingWebView2 = false;
            txtErrorTitle.Text = "Initialization Error";
            txtErrorMessage.Text = $"Unable to start application engine: {ex.Message}";
            btnAction.Content = "Retry";
        }

        // The panel is shown in both branches; only the texts and the flag differ.
        errorPanel.Visibility = Visibility.Visible;
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that fails absolute parsing is neither cancelled nor redirected.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri))
        {
            // 1. Open mail and phone links externally (mailto:, tel:); other non-HTTP/HTTPS schemes are not opened
            if (uri.Scheme != "http" && uri.Scheme != "https")
            {
                // Only mailto and tel are passed to the shell's default handler; any other non-web
                // scheme is simply cancelled. A failed Process.Start is swallowed, so the cancel
                // still happens.
                if (IsExternalContactScheme(uri.Scheme))
                {
                    try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                }
                e.Cancel = true;
                return;
            }

            // 2. Allow-list trusted internal connected domains (OAuth popups)
            if (!IsAllowedAppHost(uri.Host))
            {
                // Web links to unlisted hosts open in the default browser and are cancelled in the
                // view. For example, news.example.org leaves the app, while a subdomain of the
                // app's own domain stays inside.
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
                e.Cancel = true;
            }
        }
    }

    private static bool IsExternalContactScheme(string scheme)
    {
        // The comparison ignores case, so MAILTO and Tel also match.
        return string.Equals(scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(scheme, "tel", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAllowedAppHost(string host)
    {
        // An empty host is never allowed, so such links are handed to the shell.
        if (string.IsNullOrEmpty(host)) return false;
        // Lowercased once so the checks below ignore case. The suffix tests include the leading
        // dot, so a.webportal.example matches but xwebportal.example does not.
        host = host.ToLowerInvariant();

        // Allowed / authorized connecting domains inside webview:
        return host == "2026.webportal.example" || host.EndsWith(".webportal.example") ||
               host == "accounts.google.com" || host.EndsWith(".google.com") ||
               host.EndsWith(".googleusercontent.com") || host.EndsWith(".gstatic.com") ||
               host == "accounts.youtube.com" || host == "oauth2.googleapis.com" ||
               host == "apis.google.com" ||
               host == "github.com" || host.EndsWith(".github.com") ||
               host == "appleid.apple.com" || host == "facebook.com" || host.EndsWith(".facebook.com") ||
               host == "twitter.com" || host.EndsWith(".twitter.com") || host == "x.com" || host.EndsWith(".x.com");
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // Navigations cancelled on purpose (external links) are not connection failures
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Cancelling in NavigationStarting ends that navigation with OperationCanceled;
                // returning keeps the current page and the panel's state.
                return;
            }

            // Any other failure shows the offline panel in retry mode and clears the install flag,
            // so the button reloads.
            _isMissingWebView2 = false;
            txtErrorTitle.Text = "Connection Offline";
            txtErrorMessage.Text = "Network connection is currently unavailable. Please check your internet settings.";
            btnAction.Content = "Retry Connection";
            errorPanel.Visibility = Visibility.Visible;
        }
        else
        {
            // A successful load hides the panel, which also dismisses it after a retry works.
            errorPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnActionButtonClick(object? sender, RoutedEventArgs e)
    {
        // In install mode the panel and flag stay unchanged, so each click reopens the download
        // page and nothing is retried.
        if (_isMissingWebView2)
        {
            try
            {
                Process.Start(new ProcessStartInfo(WebView2InstallerUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open browser: {ex.Message}", "JuwishPro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            // Hidden first; a failing retry shows the panel again through NavigationCompleted or
            // ShowInitializationError.
            errorPanel.Visibility = Visibility.Collapsed;
            // CoreWebView2 is still null when creation failed, so a full InitializeBrowserAsync
            // run is needed instead of Reload.
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Reload();
            }
            else
            {
                await InitializeBrowserAsync();
            }
        }
    }
}
