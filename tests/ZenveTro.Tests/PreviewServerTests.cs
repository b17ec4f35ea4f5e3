/*
 * Integration tests for the preview HTTP server. A class fixture starts a pyftpdlib process on
 * loopback that serves a temp folder holding a text file and a generated binary. Each test builds
 * a PreviewHttpServer over a PreviewSession pointed at that FTP port. Requests are written as raw
 * HTTP/1.1 text over a TcpClient, and the whole answer is read until the server closes the
 * connection, then split into status, head and body. The fixture is shared by every test in the
 * class, so a file a test adds to its folder stays there until the fixture is disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenveTro.Preview;

namespace ZenveTro.Tests;

/// <summary>Debian's pyftpdlib on 127.0.0.1 with a temporary folder and account (passive ports 30100-30199).</summary>
public sealed class FtpServerFixture : IDisposable
{
    /// <summary>
    /// Temp folder served as the FTP root; Dispose deletes it recursively along with anything tests
    /// added.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("preview-ftp").FullName;
    public readonly int Port;
    /// <summary>
    /// Mixes Hangul and ASCII, so byte offsets differ from character offsets; the range test slices
    /// these UTF-8 bytes, not characters.
    /// </summary>
    public readonly byte[] Text = Encoding.UTF8.GetBytes("첫 줄\nsecond line\n");
    /// <summary>
    /// 200 000 bytes following i*7 truncated to a byte, so the open range starting at 150000 leaves
    /// a 50 000-byte tail to compare.
    /// </summary>
    public readonly byte[] Video = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly Process _server;

    public FtpServerFixture()
    {
        File.WriteAllBytes(Path.Combine(Folder, "note.txt"), Text);
        File.WriteAllBytes(Path.Combine(Folder, "clip.mp4"), Video);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 makes the OS pick a free port, which is read back and released so the
        // Python server can bind it.
        probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {Port} -d {Folder} -u tester -P secret -r 30100-30199") { RedirectStandardError = true })!;
        // Stderr is redirected and read asynchronously with an empty handler, so the server's log
        // output keeps being drained and never shows in test output.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        // Polls every 100 ms until a TCP connect succeeds. The exception filter stops swallowing
        // SocketException after 10 s or once the process has exited, so a server that fails to
        // start makes the constructor throw.
        for (var started = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { using var tcp = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (started.ElapsedMilliseconds < 10000 && !_server.HasExited) { }
        }
    }

    /// <summary>
    /// Kill and WaitForExit come before the delete, so the process has ended before its root folder
    /// is removed.
    /// </summary>
    public void Dispose() { _server.Kill(); _server.WaitForExit(); Directory.Delete(Folder, true); }
}

public class PreviewServerTests(FtpServerFixture ftp) : IClassFixture<FtpServerFixture>
{
    /// <summary>
    /// Describes both fixture files with their FTP paths and exact sizes. It also collects whatever
    /// the server reports through its failure callback, so a test can assert that nothing was
    /// reported.
    /// </summary>
    private (PreviewHttpServer Server, List<string> Failures) Start()
    {
        var files = new List<PreviewFile> { new("note.txt", "/note.txt", ftp.Text.Length), new("clip.mp4", "/clip.mp4", ftp.Video.Length) };
        var failures = new List<string>();
        return (new PreviewHttpServer(new PreviewSession("127.0.0.1", "tester", "secret", files, ftp.Port), failures.Add), failures);
    }

    /// <summary>One raw request (the server wants exact headers); the answer ends when the server closes.</summary>
    private static async Task<(int Status, string Head, byte[] Body)> GetAsync(PreviewHttpServer server, string path, string? extra = null, bool cookie = true, string? host = null)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, server.Origin.Port);
        var stream = tcp.GetStream();
        // The request ends with a blank line. Host defaults to the server's own authority and the
        // session cookie is sent unless a test turns it off, so each refusal test can break
        // exactly one of them; extra header lines must carry their own CRLF.
        var request = $"GET {path} HTTP/1.1\r\nHost: {host ?? server.Origin.Authority}\r\n" + (cookie ? $"Cookie: {server.CookieName}={server.CookieValue}\r\n" : "") + extra + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        var all = new MemoryStream();
        // Reading to end of stream works only because the server closes the connection after each
        // response.
        await stream.CopyToAsync(all);
        var bytes = all.ToArray();
        // The head runs through the first CRLFCRLF inclusive, and the body is every byte after it.
        var end = bytes.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
        var head = Encoding.ASCII.GetString(bytes, 0, end);
        // The status is the second space-separated token of the status line, e.g. 206 from
        // "HTTP/1.1 206 Partial Content".
        return (int.Parse(head.Split(' ')[1]), head, bytes[end..]);
    }

    [Fact]
    public async Task Serves_page_files_and_ranges_over_ftp()
    {
        var (server, failures) = Start();
        using var _ = server;

        var page = await GetAsync(server, "/view?index=1");
        Assert.Equal(200, page.Status);
        // The page embeds a JSON config whose startIndex echoes the query parameter and whose
        // files list gives each entry's name, a kind such as text or video, and its size.
        Assert.Contains("const config={\"startIndex\":1,\"files\":[{\"name\":\"note.txt\",\"kind\":\"text\",\"size\":" + ftp.Text.Length + "},{\"name\":\"clip.mp4\",\"kind\":\"video\"", Encoding.UTF8.GetString(page.Body));

        var text = await GetAsync(server, "/content/0");
        Assert.Equal(200, text.Status);
        Assert.Equal(ftp.Text, text.Body);

        // bytes=2-5 is inclusive, so four bytes come back and the expected slice is [2..6].
        var part = await GetAsync(server, "/content/0", "Range: bytes=2-5\r\n");
        Assert.Equal(206, part.Status);
        Assert.Contains($"Content-Range: bytes 2-5/{ftp.Text.Length}\r\n", part.Head);
        Assert.Equal(ftp.Text[2..6], part.Body);

        // Media is streamed straight from an FTP read opened at the range's start.
        var media = await GetAsync(server, "/content/1", "Range: bytes=150000-\r\n");
        Assert.Equal(206, media.Status);
        // An open-ended range runs to the last byte: 200000 - 1 = 199999.
        Assert.Contains($"Content-Range: bytes 150000-{ftp.Video.Length - 1}/{ftp.Video.Length}\r\n", media.Head);
        Assert.Equal(ftp.Video[150000..], media.Body);

        // A start of 999 lies beyond the text file's length, so the range cannot be satisfied and
        // the answer is 416.
        Assert.Equal(416, (await GetAsync(server, "/content/0", "Range: bytes=999-\r\n")).Status);
        // The .mjs worker must come back with a JavaScript content type.
        var pdfjs = await GetAsync(server, "/pdfjs/pdf.worker.min.mjs");
        Assert.Equal(200, pdfjs.Status);
        Assert.Contains("Content-Type: text/javascript\r\n", pdfjs.Head);
        Assert.Empty(failures);
    }

    [Fact]
    public async Task A_stalled_media_stream_gives_way_to_the_next_request()
    {
        // The session has one FTP connection; a paused video must not hold it against a seek.
        File.WriteAllBytes(Path.Combine(ftp.Folder, "big.mp4"), new byte[32 << 20]);
        var files = new List<PreviewFile> { new("big.mp4", "/big.mp4", 32 << 20) };
        using var server = new PreviewHttpServer(new PreviewSession("127.0.0.1", "tester", "secret", files, ftp.Port), _ => { });
        using var stalled = new TcpClient();
        await stalled.ConnectAsync(IPAddress.Loopback, server.Origin.Port);
        await stalled.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"GET /content/0 HTTP/1.1\r\nHost: {server.Origin.Authority}\r\nCookie: {server.CookieName}={server.CookieValue}\r\n\r\n"));
        // Reads 1000 bytes and then never reads again, leaving the first response paused
        // mid-stream with its connection open.
        await stalled.GetStream().ReadExactlyAsync(new byte[1000]);
        // 33554432 - 33554000 leaves 432 bytes. The 20 s timeout fails the test if the seek waits
        // behind the paused stream.
        var seek = await GetAsync(server, "/content/0", "Range: bytes=33554000-\r\n").WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(432, seek.Body.Length);
    }

    /// <summary>
    /// Each row breaks one check. No cookie gives 401, a foreign Host or Origin gives 403, and an
    /// encoded ../ in a pdfjs path gives 403.
    /// </summary>
    [Theory]
    [InlineData("/content/0", null, false, null, 401)]
    [InlineData("/content/0", null, true, "evil.example", 403)]
    [InlineData("/content/0", "Origin: http://evil.example\r\n", true, null, 403)]
    [InlineData("/pdfjs/..%2FZenveTro.dll", null, true, null, 403)]
    public async Task Refuses_foreign_requests(string path, string? extra, bool cookie, string? host, int status)
    {
        var (server, _) = Start();
        using var _ = server;
        Assert.Equal(status, (await GetAsync(server, path, extra, cookie, host)).Status);
    }
}
