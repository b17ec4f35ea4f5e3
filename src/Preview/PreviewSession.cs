/*
 * Serves the files of one preview window over a single FTP connection, either as a capped buffer
 * or as a byte range copied into an HTTP response. Both read paths go through UseAsync, which
 * cancels any read still running, waits for the one-slot gate, connects when needed, and runs the
 * work with a token linked to the caller's. ParseRange turns a Range header into inclusive offsets
 * limited to the file size. Disposing cancels Lifetime and closes the connection.
 */
namespace ZenveTro.Preview;

using System.Text.RegularExpressions;
using FluentFTP;
using ZenveTro.Localization;

/// <summary>미리보기 창 하나의 파일 목록과 그 파일을 읽는 전용 FTP 연결.</summary>
internal sealed class PreviewSession : IDisposable {
    /// <summary>확장자별 종류와 MIME. 텍스트는 페이지가 직접 디코딩하므로 모두 text/plain이다.</summary>
    private static readonly Dictionary<string, (string Kind, string Mime)> Types = new(StringComparer.OrdinalIgnoreCase) {
        [".jpg"] = ("image", "image/jpeg"), [".jpeg"] = ("image", "image/jpeg"), [".png"] = ("image", "image/png"),
        [".gif"] = ("image", "image/gif"), [".bmp"] = ("image", "image/bmp"), [".webp"] = ("image", "image/webp"),
        [".pdf"] = ("pdf", "application/pdf"),
        [".mp3"] = ("audio", "audio/mpeg"), [".wav"] = ("audio", "audio/wav"), [".ogg"] = ("audio", "audio/ogg"),
        [".m4a"] = ("audio", "audio/mp4"), [".aac"] = ("audio", "audio/aac"), [".flac"] = ("audio", "audio/flac"),
        [".mp4"] = ("video", "video/mp4"), [".m4v"] = ("video", "video/mp4"), [".webm"] = ("video", "video/webm"),
        [".mov"] = ("video", "video/quicktime"),
        [".txt"] = ("text", "text/plain"), [".log"] = ("text", "text/plain"), [".md"] = ("text", "text/plain"),
        [".csv"] = ("text", "text/plain"), [".json"] = ("text", "text/plain"), [".xml"] = ("text", "text/plain"),
        [".ini"] = ("text", "text/plain"), [".conf"] = ("text", "text/plain"), [".yml"] = ("text", "text/plain"),
        [".yaml"] = ("text", "text/plain"),
    };
    /// <summary>
    /// Either number may be empty but not both, and the 18-digit cap keeps long.Parse within range.
    /// </summary>
    private static readonly Regex RangePattern = new(@"^bytes=(\d{0,18})-(\d{0,18})$");
    private readonly AsyncFtpClient _client;
    /// <summary>연결 하나로 한 번에 하나만 읽는다.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the linked source of the read that owns or is waiting for the connection; a new read
    /// swaps itself in and cancels this one.
    /// </summary>
    private CancellationTokenSource? _current;
    public IReadOnlyList<PreviewFile> Files { get; }
    public CancellationTokenSource Lifetime { get; } = new();
    public string Stage { get; private set; } = L.T("미리보기");

    public PreviewSession(string host, string user, string pass, IReadOnlyList<PreviewFile> files, int port) {
        Files = files;
        _client = new AsyncFtpClient(host, user, pass, port);
        FtpClientSettings.Apply(_client);
    }

    /// <summary>
    /// The lookup uses only the extension and ignores case, so "Photo.JPG" gives "image" and an
    /// unknown extension gives null.
    /// </summary>
    public static string? Kind(string name) => Types.TryGetValue(Path.GetExtension(name), out var type) ? type.Kind : null;
    public static bool IsSupported(string name) => Kind(name) != null;
    private static string Mime(string name) => Types.TryGetValue(Path.GetExtension(name), out var type) ? type.Mime : "application/octet-stream";

    /// <summary>
    /// "bytes=a-b", "bytes=a-", "bytes=-n"을 파일 안의 [Start, End]로 읽는다. range가 없으면 null, 맞지 않으면
    /// ArgumentException(서버가 416으로 답한다).
    /// </summary>
    private static (long Start, long End)? ParseRange(string? range, long size) {
        if(range == null) { return null; }
        var m = RangePattern.Match(range);
        if(!m.Success || m.Groups[1].Length + m.Groups[2].Length == 0) { throw new ArgumentException(range); }
        // Example for size 1000: "bytes=-100" gives 900 to 999, "bytes=200-" gives 200 to 999,
        // "bytes=200-5000" cuts the end to 999, and "bytes=1500-" fails the start > end check and
        // throws.
        long start = m.Groups[1].Length == 0 ? Math.Max(0, size - long.Parse(m.Groups[2].Value)) : long.Parse(m.Groups[1].Value);
        long end = m.Groups[1].Length == 0 || m.Groups[2].Length == 0 ? size - 1 : Math.Min(long.Parse(m.Groups[2].Value), size - 1);
        if(start > end) { throw new ArgumentException(range); }
        return (start, end);
    }

    /// <summary>
    /// 새 요청이 진행 중인 읽기를 끊고 연결을 넘겨받는다. 창에는 파일 하나만 보이므로, 브라우저가 멈춰 둔 미디어
    /// 스트림이 탐색(seek)이나 다음 파일 요청을 막지 않게 한다.
    /// </summary>
    private async Task UseAsync(Func<CancellationToken, Task> work, CancellationToken ct) {
        var mine = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Exchange installs this read first and then cancels the one it replaced. That source may
        // already be disposed by its own finally, which is why ObjectDisposedException is ignored.
        try { Interlocked.Exchange(ref _current, mine)?.Cancel(); } catch(ObjectDisposedException) { }
        await _gate.WaitAsync(mine.Token);
        // The finally clears _current only if it still points at this read, so a newer read that
        // has already replaced it stays in place.
        try {
            if(!_client.IsConnected) { Stage = L.T("FTP 연결"); await _client.Connect(mine.Token); }
            await work(mine.Token);
        } finally { _gate.Release(); Interlocked.CompareExchange(ref _current, null, mine); mine.Dispose(); }
    }

    /// <summary>파일이나 그 range를 최대 limit 바이트까지 읽는다. range가 없으면 200, 있으면 206과 Content-Range.</summary>
    public async Task<PreviewContent> ReadAsync(int index, string? range, CancellationToken ct, int limit) {
        var file = Files[index];
        PreviewContent? content = null;
        await UseAsync(async token => {
            Stage = L.T("파일 읽기");
            long size = await _client.GetFileSize(FtpPathPolicy.Checked(file.RemotePath), file.Size, token);
            var part = ParseRange(range, size);
            // The end is cut to at most limit bytes after start. With no range, size 1000 and
            // limit 256, the result holds bytes 0 to 255 and still reports 200.
            long start = part?.Start ?? 0, end = Math.Min(part?.End ?? size - 1, start + limit - 1);
            // An empty file gives end -1 and a zero-length array, and in that case no read stream
            // is opened.
            var bytes = new byte[Math.Max(0, end - start + 1)];
            if(bytes.Length > 0) {
                await using var source = await _client.OpenRead(file.RemotePath, FtpDataType.Binary, start, size, token);
                await source.ReadExactlyAsync(bytes, token);
            }
            content = new PreviewContent(bytes, part == null ? 200 : 206, Mime(file.Name), part == null ? null : $"bytes {start}-{end}/{size}");
        }, ct);
        return content!;
    }

    /// <summary>헤더를 먼저 쓰고, range 시작점에서 연 FTP 읽기 스트림을 그대로 응답으로 복사한다.</summary>
    public Task StreamFtpMediaAsync(int index, string? range, bool head, Stream stream, Func<int, string, long, string, Task> writeHeaders, CancellationToken ct) {
        var file = Files[index];
        return UseAsync(async token => {
            Stage = L.T("파일 전송");
            long size = await _client.GetFileSize(FtpPathPolicy.Checked(file.RemotePath), file.Size, token);
            var part = ParseRange(range, size);
            // With no range the whole file is sent. With a range, length counts both ends, so
            // 200-999 is 800 bytes.
            long start = part?.Start ?? 0, length = part == null ? size : part.Value.End - start + 1;
            // Headers are written before any data, so a HEAD request gets the same status, type
            // and length without a body.
            await writeHeaders(part == null ? 200 : 206, Mime(file.Name), length, "Accept-Ranges: bytes\r\n" + (part == null ? "" : $"Content-Range: bytes {start}-{part.Value.End}/{size}\r\n"));
            if(head || length == 0) { return; }
            await using var source = await _client.OpenRead(file.RemotePath, FtpDataType.Binary, start, size, token);
            var buffer = new byte[65536];
            for(long left = length; left > 0; ) {
                int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), token);
                // If the source ends before length bytes are copied, EndOfStreamException is
                // raised rather than sending a short body.
                if(read == 0) { throw new EndOfStreamException(); }
                await stream.WriteAsync(buffer.AsMemory(0, read), token);
                left -= read;
            }
        }, ct);
    }

    /// <summary>미리보기가 닫히면 진행 중인 요청을 끝내고 FTP 연결을 닫는다.</summary>
    public void Dispose() { Lifetime.Cancel(); _client.Dispose(); }
}
