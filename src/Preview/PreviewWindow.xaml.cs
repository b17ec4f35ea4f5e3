using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ZenveTro.Preview;

/// <summary>세션의 로컬 미리보기 서버를 WebView2로 보여 주는 창. 닫히면 서버와 세션(FTP 연결)을 정리한다.</summary>
public partial class PreviewWindow : Window
{
    private readonly PreviewSession _session;
    private readonly PreviewHttpServer _server;

    internal PreviewWindow(PreviewSession session, int index)
    {
        // Without a WebView2 Runtime this throws, and the caller shows its notice.
        CoreWebView2Environment.GetAvailableBrowserVersionString();
        InitializeComponent();
        _session = session;
        _server = new PreviewHttpServer(session, text => Dispatcher.BeginInvoke(() => ShowFailure(text)));
        Loaded += async (_, _) => await StartAsync(index);
        Closed += (_, _) => { webView.Dispose(); _server.Dispose(); _session.Dispose(); };
    }

    private async Task StartAsync(int index)
    {
        try
        {
            // The browser profile lives beside the settings, since the program folder may not be writable.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.Folder, "WebView2"));
            await webView.EnsureCoreWebView2Async(environment);
            var core = webView.CoreWebView2;
            // Only the local server's pages open here; links elsewhere and new windows are refused.
            core.NavigationStarting += (_, e) => e.Cancel = !_server.IsLocal(e.Uri);
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DocumentTitleChanged += (_, _) => Title = core.DocumentTitle;
            var cookie = core.CookieManager.CreateCookie(_server.CookieName, _server.CookieValue, _server.Origin.Host, "/");
            cookie.IsHttpOnly = true;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            core.CookieManager.AddOrUpdateCookie(cookie);
            core.Navigate(new Uri(_server.Origin, "/view?index=" + index).AbsoluteUri);
        }
        catch (Exception ex) { ShowFailure(ex.Message); }
    }

    private void ShowFailure(string text)
    {
        txtStatus.Text = text;
        txtStatus.Visibility = Visibility.Visible;
    }
}
