using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelroTia.Cloud;
using Wpf = Microsoft.Web.WebView2.Wpf;
using Core = Microsoft.Web.WebView2.Core;

namespace ZenveNia;

/// <summary>The Portal tab: the web portal in an embedded WebView2. The page talks back over
/// window.chrome.webview so opening a job's 3D model drops it into the render tab.</summary>
public sealed class PortalPage : Grid
{
    /// <summary>
    /// One client is shared by every download. A model taking over three minutes fails and shows
    /// the error box.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    private readonly MainWindow _window;
    private readonly Wpf.WebView2 _web = new();
    private readonly TextBlock _message;
    private readonly Uri _home = new(NorderoClient.BaseUrl + "/received");

    public PortalPage(MainWindow window)
    {
        _window = window;
        Children.Add(_web);

        _message = new TextBlock
        {
            Text = "Loading the Nordero portal…", Foreground = new SolidColorBrush(Color.FromRgb(91, 104, 132)),
            FontSize = 14, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_message);

        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Loaded can fire again, for example after re-parenting. Once WebView2 exists it is not
        // set up twice.
        if (_web.CoreWebView2 != null) return;
        try
        {
            // user data folder out of Program Files: the install directory is read-only for users
            var data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordero", "WebView2");
            // A null browser folder uses the installed WebView2 runtime.
            var env = await Core.CoreWebView2Environment.CreateAsync(null, data);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Core.WebView2RuntimeNotFoundException)
        {
            // Only the portal needs the runtime; the render page works without it.
            ShowProblem("The portal needs Microsoft Edge WebView2, which comes with Windows 10 and 11 but is missing on this computer.\n\nInstall it (free, from Microsoft): https://go.microsoft.com/fwlink/p/?LinkId=2124703\nthen restart Nordero. BelroTia works without it.");
            return;
        }
        catch (Exception e)
        {
            NorderoLog.Write("webview2 start failed: " + e, null);
            ShowProblem("The portal couldn't start: " + e.Message);
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        // Developer tools (F12, right-click Inspect) stay off unless NORDERO_DEVTOOLS=1.
        core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("NORDERO_DEVTOOLS") == "1";
        // Pop-ups and target=_blank links never open as WebView windows. They go through the same
        // browser hand-off.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };
        // Stay on the portal (and Stripe for payments). Anything else opens in the real browser.
        core.NavigationStarting += (_, e) =>
        {
            // Portal and Stripe addresses load in place. Anything else is cancelled here and
            // opened in the browser.
            if (IsPortalAddress(e.Uri)) return;
            e.Cancel = true;
            OpenInBrowser(e.Uri);
        };
        core.WebMessageReceived += OnWebMessage;
        core.NavigationCompleted += (_, e) =>
        {
            // OperationCanceled also comes from the cancels in NavigationStarting, so those are
            // not reported as outages.
            if (e.IsSuccess) _message.Visibility = Visibility.Collapsed;
            else if (e.WebErrorStatus != Core.CoreWebView2WebErrorStatus.OperationCanceled)
                ShowProblem("Couldn't reach merlynportal.example. Check the internet connection, then click the Portal tab again.");
        };
        // The handlers are attached before Source is set, so the first navigation is already
        // filtered.
        _web.Source = _home;
    }

    private void ShowProblem(string text)
    {
        _message.Text = text;
        _message.Visibility = Visibility.Visible;
    }

    /// <summary>Back to /received (used by the tab and when an error page needs clearing).</summary>
    public void GoHome()
    {
        if (_web.CoreWebView2 == null) return;
        _message.Visibility = Visibility.Collapsed;
        _web.CoreWebView2.Navigate(_home.ToString());
    }

    /// <summary>The portal's own site, Stripe (checkout, keeps the success return), and the "about:" pages the
    /// control itself owns. Anything else is a user click and belongs in the real browser, so the portal cannot be
    /// turned into a window the user browses around in.</summary>
    private static bool IsPortalAddress(string url)
    {
        // Unparsable or relative addresses are refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme == "about") return true;
        var portal = new Uri(NorderoClient.BaseUrl);
        // Only scheme and host are compared with BaseUrl; the port is not.
        if (u.Scheme == portal.Scheme && string.Equals(u.Host, portal.Host, StringComparison.OrdinalIgnoreCase)) return true;
        // Other allowed hosts must use https.
        if (u.Scheme != "https") return false;
        var host = u.Host.ToLowerInvariant();
        // The leading dot means a host like "notstripe.com" does not match; only stripe.com and
        // its subdomains do.
        return host == "merlynportal.example" || host == "www.merlynportal.example"
            || host == "stripe.com" || host.EndsWith(".stripe.com", StringComparison.Ordinal);
    }

    private static void OpenInBrowser(string url)
    {
        // Only http and https are handed to the shell. Other schemes are never launched.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        // A failure to start the browser is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Messages from the portal page: "open in Nordero" buttons on /received.</summary>
    private async void OnWebMessage(object? sender, Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // only ever trust messages from our own site
        if (!e.Source.StartsWith(NorderoClient.BaseUrl + "/", StringComparison.OrdinalIgnoreCase)) return;

        JsonNode? msg;
        // Malformed messages are dropped without notice.
        try { msg = JsonNode.Parse(e.WebMessageAsJson); } catch { return; }
        // Any message type other than openModel is ignored.
        if (msg["type"].Str != "openModel") return;

        // A missing url becomes "", which fails the host check below. A missing title falls back
        // to "Job".
        var url = msg["url"].StrOr("");
        var title = msg["title"].StrOr("Job");
        // only the one object-storage host, https only: never fetch an arbitrary URL the page hands us
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https"
            || !string.Equals(u.Host, NorderoClient.StorageHost, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // The wait cursor stays up for the whole download and is always reset in finally.
            Mouse.OverrideCursor = Cursors.Wait;
            var bytes = await Http.GetByteArrayAsync(u);
            // After the await this runs on the UI thread again, so the window can be updated
            // directly.
            _window.OpenBytesInRender(bytes, title);
        }
        catch (Exception ex)
        {
            NorderoLog.Write("open job model failed: " + ex.Message, null);
            MessageBox.Show(_window, "Couldn't download the 3D model. Try again.\n\n" + ex.Message, "Nordero");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
