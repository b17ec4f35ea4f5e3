/*
 * Runs an HTTP/1.1 server on the loopback interface that serves a preview page, the PDF.js bundle
 * and the session's files to one origin. The constructor binds a free port and starts an accept
 * loop, and each accepted connection is handled on its own task, with a limit of eight at once.
 * Every request must pass strict header, Host, Origin, fetch-site and cookie checks before it is
 * routed. A watcher cancels the request when the client sends more data or disconnects, and
 * Dispose cancels the shared token and closes all tracked clients.
 */
namespace ZenveTro.Preview;

using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>HTML이 실행될 수 있는 로컬 전용 origin. origin 전환을 막을 쿠키와 CSP 허가점을 같이 둔다.</summary>
internal sealed class PreviewHttpServer : IDisposable {
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly PreviewSession _session;
    private readonly Action<string> _failure;
    /// <summary>
    /// Eight slots cap the open connections: a slot is taken before each accept and given back when
    /// the connection ends or the accept fails.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(8, 8);
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    public string CookieName { get; } = "briravan_preview_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
    public string CookieValue { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public Uri Origin { get; }
    /// <summary>쿠키로 보호되지 않는 로컬 서버의 유휴 연결 수를 제한한다: 고갈되면 수락만 대기한다.</summary>
    private async Task AcceptAsync() {
        try {
            while(!_stop.IsCancellationRequested) {
                // When all eight slots are busy, the loop waits here and accepts no new
                // connection.
                await _slots.WaitAsync(_stop.Token);
                TcpClient client;
                // A failed accept gives its slot back before rethrowing, so the count stays
                // balanced.
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { _slots.Release(); throw; }
                client.NoDelay = true;
                _clients.TryAdd(client, 0);
                // The task is not awaited; ServeAndReleaseAsync handles its own exceptions and
                // frees the slot.
                _ = ServeAndReleaseAsync(client);
            }
        } catch(OperationCanceledException) {
        } catch(ObjectDisposedException) {
        } catch(SocketException) when(_stop.IsCancellationRequested) {
        } catch(Exception ex) { _failure(Localization.L.C(Localization.L.T("로컬 미리보기 연결: "), ex.GetType().Name)); }
    }
    private async Task ServeAndReleaseAsync(TcpClient client) {
        try { await ServeAsync(client); }
        catch(OperationCanceledException) { }
        catch(System.IO.IOException) { }
        catch(SocketException) { }
        catch(ObjectDisposedException) { }
        catch(Exception ex) { _failure(Localization.L.C(Localization.L.C(_session.Stage, " · "), ex.GetType().Name)); }
        finally { _clients.TryRemove(client, out _); client.Dispose(); _slots.Release(); }
    }
    public PreviewHttpServer(PreviewSession session, Action<string> failure) {
        _session = session; _failure = failure;
        // Port 0 lets the OS choose a free port, and Origin is built from the port it assigned.
        _listener.Start(8);
        Origin = new Uri("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/");
        _ = Task.Run(AcceptAsync);
    }
    /// <summary>
    /// Only scheme, host and port are compared, so any path on this server counts as local.
    /// </summary>
    public bool IsLocal(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Origin.Scheme && uri.Host == Origin.Host && uri.Port == Origin.Port;
    private static async Task HeadersAsync(Stream output, int status, string mime, long size, string extra, CancellationToken ct) {
        string reason = status == 200 ? "OK" : status == 206 ? "Partial Content" : status == 416 ? "Range Not Satisfiable" : "Preview Error";
        byte[] headers = Encoding.ASCII.GetBytes(Localization.L.C(Localization.L.C(Localization.L.F($"HTTP/1.1 {status} {reason}\r\nContent-Type: {mime}\r\nContent-Length: {size}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n"), extra), "\r\n"));
        await output.WriteAsync(headers, ct);
    }
    private async Task ServeAsync(TcpClient client) {
        using var stream = client.GetStream();
        // Both server shutdown and the end of the session's lifetime cancel the request.
        using var requestStop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _session.Lifetime.Token);
        var ct = requestStop.Token;
        var expected = CookieName + "=" + CookieValue;
        var header = new byte[16384]; var used = 0; var end = -1;
        // The 10-second timeout covers only reading the request header.
        using(var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            while(end < 0 && used < header.Length) {
                int read = await stream.ReadAsync(header.AsMemory(used, header.Length - used), timeout.Token);
                if(read == 0) { return; }
                used += read;
                // The scan starts three bytes before the new data so that a terminator split
                // across reads is still found. For example, with "\r\n\r" at bytes 7–9 and one new
                // byte, used=11 and the scan checks position 7.
                for(int at = Math.Max(0, used - read - 3); at <= used - 4; at++) if(header[at] == (byte)'\r' && header[at + 1] == (byte)'\n' && header[at + 2] == (byte)'\r' && header[at + 3] == (byte)'\n') { end = at + 4; break; }
            }
        }
        // A header over 16384 bytes, or any bytes after the blank line (a body or a pipelined
        // request), gives 400.
        if(end < 0 || end != used) { await HeadersAsync(stream, 400, "text/plain", 0, "", ct); return; }
        var headerLines = Encoding.ASCII.GetString(header, 0, end).Split("\r\n");
        var request = headerLines[0].Split(' ');
        // Paths starting with "//" are rejected because new Uri(Origin, …) would read them as a
        // different authority.
        if(request.Length != 3 || (request[0] != "GET" && request[0] != "HEAD") || !request[1].StartsWith('/') || request[1].StartsWith("//") || request[2] != "HTTP/1.1") { await HeadersAsync(stream, 400, "text/plain", 0, "", ct); return; }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Header lines without a name and repeated header names (compared case-insensitively) both
        // give 400.
        foreach(var line in headerLines.Skip(1).Where(x => x.Length > 0)) { var i = line.IndexOf(':'); if(i < 1 || !headers.TryAdd(line[..i], line[(i + 1)..].Trim())) { await HeadersAsync(stream, 400, "text/plain", 0, "", ct); return; } }
        if(!headers.TryGetValue("Host", out var host) || host != Origin.Authority || headers.ContainsKey("Transfer-Encoding") || (headers.TryGetValue("Content-Length", out var length) && length != "0")) { await HeadersAsync(stream, 403, "text/plain", 0, "", ct); return; }
        if((headers.TryGetValue("Origin", out var originValue) && originValue != Origin.GetLeftPart(UriPartial.Authority)) || (headers.TryGetValue("Sec-Fetch-Site", out var site) && site is not ("same-origin" or "none"))) { await HeadersAsync(stream, 403, "text/plain", 0, "", ct); return; }
        if(!headers.TryGetValue("Cookie", out var cookie) || !cookie.Split(';').Any(x => x.Trim() == expected)) { await HeadersAsync(stream, 401, "text/plain", 0, "", ct); return; }
        var uri = new Uri(Origin, request[1]);
        // The resolved URI is checked again so routing only ever sees this server's authority.
        if(!IsLocal(uri.AbsoluteUri)) { await HeadersAsync(stream, 403, "text/plain", 0, "", ct); return; }
        bool head = request[0] == "HEAD", started = false;
        // A request must end at its header, so the next read completes only on new data or a
        // disconnect, and either one cancels the request.
        var disconnected = WatchDisconnectAsync(stream, requestStop);
        try {
            if(uri.AbsolutePath.StartsWith("/content/", StringComparison.Ordinal)) {
                // "/content/" is 9 characters, so "/content/3" selects file index 3.
                if(!int.TryParse(uri.AbsolutePath[9..], out int index) || index < 0 || index >= _session.Files.Count) { await HeadersAsync(stream, 404, "text/plain", 0, "", ct); return; }
                headers.TryGetValue("Range", out var range);
                var kind = PreviewSession.Kind(_session.Files[index].Name);
                bool media = kind is "audio" or "video", image = kind == "image";
                // Audio, video and PDF files, and images requested without a Range, are streamed
                // by the session. The callback writes the headers and marks them as sent.
                if(media || kind == "pdf" || (image && range == null)) {
                    await _session.StreamFtpMediaAsync(index, range, head, stream, async (status, mime, count, extra) => { await HeadersAsync(stream, status, mime, count, extra, ct); started = true; }, ct);
                    return;
                }
                // For HEAD, only the first byte is read and no body is written.
                var content = await _session.ReadAsync(index, head ? "bytes=0-0" : range, ct, media ? 65536 : 4_194_304);
                string headersExtra = "Accept-Ranges: bytes\r\n" + (content.ContentRange == null ? "" : "Content-Range: " + content.ContentRange + "\r\n");
                await HeadersAsync(stream, content.Status, content.Mime, content.Bytes.Length, headersExtra, ct); started = true;
                if(!head) { await stream.WriteAsync(content.Bytes, ct); }
                return;
            }
            // This CSP is sent only with the /view and /pdfjs responses below.
            string extraHeaders = "Content-Security-Policy: default-src 'none'; script-src 'self' 'unsafe-inline' 'wasm-unsafe-eval'; worker-src 'self' blob:; font-src 'self' blob:; style-src 'unsafe-inline'; img-src 'self' blob:; media-src 'self'; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\n";
            byte[] body; string mainMime;
            if(uri.AbsolutePath == "/view") {
                // The query must begin with "?index=", which is 7 characters; "?index=2" gives 2.
                if(!uri.Query.StartsWith("?index=", StringComparison.Ordinal) || !int.TryParse(uri.Query[7..], out int index) || index < 0 || index >= _session.Files.Count) { await HeadersAsync(stream, 400, "text/plain", 0, "", ct); return; }
                string resource = Localization.L.IsEnglish ? "ZenveTro.Preview.preview.en.html" : "ZenveTro.Preview.preview.html";
                using var source = typeof(PreviewHttpServer).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException(Localization.L.T("미리보기 화면 리소스 누락"));
                using var reader = new StreamReader(source);
                // The page's placeholder comment is replaced with a JavaScript const config that
                // holds the start index and each file's name, kind and size.
                var html = (await reader.ReadToEndAsync(ct)).Replace("/*BRIRAVAN_CONFIG*/", "const config=" + JsonSerializer.Serialize(new { startIndex = index, files = _session.Files.Select(x => new { name = x.Name, kind = PreviewSession.Kind(x.Name), size = x.Size }) }) + ";");
                body = Encoding.UTF8.GetBytes(html); mainMime = "text/html; charset=utf-8";
            } else if(uri.AbsolutePath.StartsWith("/pdfjs/", StringComparison.Ordinal)) {
                // PDF.js 모듈·WASM을 동일 origin에서 읽는다. 경로는 번들 밖으로 나갈 수 없다.
                var relative = Uri.UnescapeDataString(uri.AbsolutePath[7..]);
                // After unescaping, backslashes and any "..", "." or empty segment are refused;
                // this also rejects doubled or trailing slashes.
                if(relative.Contains('\\') || relative.Split('/').Any(x => x is ".." or "." or "")) { await HeadersAsync(stream, 403, "text/plain", 0, "", ct); return; }
                // The trailing separator keeps the prefix check from accepting a sibling folder
                // whose name starts with PdfJs.
                var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Preview", "PdfJs")) + Path.DirectorySeparatorChar;
                var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if(!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) { await HeadersAsync(stream, 404, "text/plain", 0, "", ct); return; }
                // Only .mjs and .wasm get specific MIME types; everything else is sent as
                // application/octet-stream.
                body = await File.ReadAllBytesAsync(path, ct); mainMime = Path.GetExtension(path) == ".mjs" ? "text/javascript" : Path.GetExtension(path) == ".wasm" ? "application/wasm" : "application/octet-stream";
            } else { await HeadersAsync(stream, 404, "text/plain", 0, "", ct); return; }
            await HeadersAsync(stream, 200, mainMime, body.Length, extraHeaders, ct); started = true;
            if(!head) { await stream.WriteAsync(body, ct); }
        } catch(OperationCanceledException) {
        } catch(Exception ex) {
            // 클라이언트 종료·타임아웃·모니터 취소는 결과 없는 연결이라 정상 정리다.
            if(ex is not IOException and not SocketException and not ArgumentException && !ct.IsCancellationRequested)
                _failure(Localization.L.C(Localization.L.C(_session.Stage, " · "), ex is InvalidOperationException ? ex.Message : ex.GetType().Name));
            // A status can still be sent only if no headers went out: ArgumentException maps to
            // 416 and any other error to 502.
            if(!started && !ct.IsCancellationRequested) { await HeadersAsync(stream, ex is ArgumentException ? 416 : 502, "text/plain", 0, "", ct); }
        } finally { requestStop.Cancel(); await disconnected; }
    }
    /// <summary>클라이언트가 연결을 닫거나 읽기가 실패하면 요청을 취소한다.</summary>
    private static async Task WatchDisconnectAsync(Stream stream, CancellationTokenSource stop) {
        // A completed read always returns 0 or more, so any data or a close cancels the request;
        // cancellation from the finally block is ignored.
        try { if(await stream.ReadAsync(new byte[1], stop.Token) >= 0) { stop.Cancel(); } } catch(OperationCanceledException) { } catch { stop.Cancel(); }
    }
    /// <summary>열린 연결을 모두 닫는다.</summary>
    public void CancelRequests() { foreach(var client in _clients.Keys) { client.Dispose(); } }
    /// <summary>
    /// Cancelling first ends the accept loop and every linked request token, and then the listener
    /// and client sockets are closed.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _listener.Stop(); CancelRequests(); }
}
