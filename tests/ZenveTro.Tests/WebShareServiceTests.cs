/*
 * Integration tests for WebShareService against the Python script stubs/webshare/webshare.py,
 * started with port 0 and a single account. The script prints its base URL as its first line of
 * output and takes control commands on stdin. xUnit builds the class anew for each test, so each
 * test gets its own process. The tests cover share links, a failed login, logging in again after
 * lost sessions, and when HTTPS may fall back to HTTP.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using ZenveTro.Localization;

namespace ZenveTro.Tests;

// Runs WebShareService against stubs/webshare/webshare.py on 127.0.0.1 (a free port it picks).
public sealed class WebShareServiceTests : IDisposable
{
    private readonly Process _app;
    private readonly string _host;

    public WebShareServiceTests()
    {
        // Walks up from the test output folder until the script is found; at the filesystem root
        // Parent is null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/webshare/webshare.py"))) dir = dir.Parent!;
        var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(dir.FullName, "stubs/webshare/webshare.py"), "--port", "0", "--user", "alice", "--password", "pw1" })
            start.ArgumentList.Add(a);
        _app = Process.Start(start)!;
        // Blocks until the script prints its first line, which becomes the base URL given to the
        // service.
        _host = _app.StandardOutput.ReadLine()!;
    }

    public void Dispose()
    {
        _app.Kill();
        _app.WaitForExit();
        _app.Dispose();
    }

    [Fact]
    public async Task Links_are_created_listed_changed_and_deleted()
    {
        using var service = new WebShareService(_host, "alice", "pw1");
        // A whitespace-only name yields no link, so two links come back in input order.
        var links = await service.CreateSharesAsync(new[] { "a.txt", " ", "photos" }, "2099-01-31", "docs", "2024/trip");
        Assert.Equal(new[] { "a.txt", "photos" }, links.Select(x => x.Name));
        Assert.All(links, x => Assert.StartsWith(_host + "/s/", x.Url));

        var list = await service.GetSharesAsync();
        // Today comes from the server and is compared with the local date formatted as yyyy-MM-dd
        // with invariant culture.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), list.Today);
        // URLs are sorted on both sides, so the listing order does not matter.
        Assert.Equal(links.Select(x => x.Url).Order(), list.Shares.Select(x => x.Url).Order());
        Assert.All(list.Shares, x => Assert.Equal(("2099-01-31", false), (x.ExpiresDate, x.Expired)));

        var photos = list.Shares.Single(x => x.Name == "photos");
        // An empty expiry clears it, as the empty ExpiresDate of the remaining share shows.
        await service.UpdateExpiryAsync(photos.Token, "");
        await service.DeleteShareAsync(list.Shares.Single(x => x.Name == "a.txt").Token);
        var left = Assert.Single((await service.GetSharesAsync()).Shares);
        Assert.Equal((photos.Token, ""), (left.Token, left.ExpiresDate));

        // The server's refusal comes back as its own message.
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteShareAsync(photos.Token + "x"));
        Assert.Equal("Share not found.", gone.Message);
    }

    [Fact]
    public async Task Wrong_password_gives_the_login_error()
    {
        using var service = new WebShareService(_host, "alice", "wrong");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetSharesAsync());
        // The expected text also goes through L.T, so the message is compared in its localised
        // form.
        Assert.Equal(L.T("서버 Webhard 로그인에 실패했습니다. Webhard 계정 비밀번호를 확인해 주세요."), ex.Message);
    }

    [Fact]
    public async Task A_lost_session_is_logged_in_again()
    {
        using var service = new WebShareService(_host, "alice", "pw1");
        await service.CreateSharesAsync(new[] { "a.txt" }, "", null, null);
        // The drop command makes the script forget its sessions and reply "dropped"; the next call
        // must log in again and succeed.
        _app.StandardInput.WriteLine("drop");
        Assert.Equal("dropped", _app.StandardOutput.ReadLine());
        Assert.Equal("", Assert.Single((await service.GetSharesAsync()).Shares).ExpiresDate);
    }

    [Fact]
    public async Task A_failed_https_connection_goes_to_http_only_when_the_user_agrees()
    {
        // The stand-in speaks plain HTTP, so the TLS handshake fails at transport level.
        using var service = new WebShareService(_host.Replace("http://", "https://"), "alice", "pw1");
        // Declining the fallback prompt keeps HTTPS: the prompt is asked exactly once and an
        // HttpRequestException surfaces.
        var asked = 0;
        service.ConfirmHttpFallback = () => { asked++; return false; };
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetSharesAsync());
        Assert.Equal((1, false), (asked, service.IsUsingHttp));
    }

    [Fact]
    public void Only_transport_failures_fall_back_to_http()
    {
        // A bare host is trimmed and given https and a trailing slash; an explicit http scheme and
        // port are kept.
        Assert.Equal(new Uri("https://nas.example/"), WebConnectionPolicy.BuildWebhardUri(" nas.example "));
        Assert.Equal(new Uri("http://127.0.0.1:8080/"), WebConnectionPolicy.BuildWebhardUri("http://127.0.0.1:8080"));

        // A connection error or a timeout may fall back to HTTP; an HTTP status reply or a login
        // error may not.
        var refused = new HttpRequestException(HttpRequestError.ConnectionError, "refused", new SocketException(10061));
        Assert.True(WebConnectionPolicy.CanFallbackToHttp(refused, webdavCredentialFailure: false));
        Assert.True(WebConnectionPolicy.CanFallbackToHttp(new TaskCanceledException("t", new TimeoutException()), webdavCredentialFailure: false));
        Assert.False(WebConnectionPolicy.CanFallbackToHttp(new HttpRequestException("404", null, System.Net.HttpStatusCode.NotFound), webdavCredentialFailure: false));
        Assert.False(WebConnectionPolicy.CanFallbackToHttp(new InvalidOperationException("login"), webdavCredentialFailure: false));
    }
}
