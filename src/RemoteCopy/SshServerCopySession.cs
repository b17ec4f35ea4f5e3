using Renci.SshNet;
using Renci.SshNet.Common;
using ZenveTro.Localization;

namespace ZenveTro.RemoteCopy;

/// <summary>
/// Copies files on the server itself over SSH. The FTP paths are the same absolute paths on the
/// SSH side, so no data passes through this machine.
/// </summary>
internal sealed class SshServerCopySession : IAsyncDisposable
{
    private readonly SshClient _client;

    private SshServerCopySession(SshClient client, string hostKey)
    {
        _client = client;
        HostKey = hostKey;
    }

    /// <summary>The server's host key as seen on connect: "ssh-ed25519 SHA256:..." (OpenSSH fingerprint form).</summary>
    public string HostKey { get; }

    /// <summary>
    /// Connects with the login account. A known host key (not empty) must match; any other key is
    /// refused before the password is sent.
    /// </summary>
    public static async Task<SshServerCopySession> ConnectAsync(string host, string user, string pass, string hostKey, CancellationToken ct, int port)
    {
        var (client, seen) = await ConnectClientAsync(host, user, pass, hostKey, ct, port);
        return new SshServerCopySession(client, seen);
    }

    /// <summary>The same checked connect for the window's other SSH reads; also gives the key seen.</summary>
    internal static async Task<(SshClient Client, string HostKey)> ConnectClientAsync(string host, string user, string pass, string hostKey, CancellationToken ct, int port)
    {
        var client = new SshClient(host, port, user, pass);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
        var seen = "";
        client.HostKeyReceived += (_, e) =>
        {
            seen = e.HostKeyName + " SHA256:" + e.FingerPrintSHA256;
            e.CanTrust = string.IsNullOrEmpty(hostKey) || string.Equals(seen, hostKey, StringComparison.Ordinal);
        };
        try
        {
            await client.ConnectAsync(ct);
            return (client, seen);
        }
        catch (SshConnectionException) when (!string.IsNullOrEmpty(hostKey) && seen.Length > 0 && seen != hostKey)
        {
            client.Dispose();
            throw new IOException(L.T("SSH 서버의 호스트 키가 로그인 때와 다릅니다. 연결을 거부했습니다."));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks in one remote command that every source exists and is readable and that the target
    /// folder is writable. The first failing path ends the check with its message.
    /// </summary>
    public async Task ValidateAsync(string[] paths, string targetDirectory, CancellationToken ct)
    {
        var text = "for p in " + string.Join(" ", paths.Select(Quote)) +
            "; do [ -r \"$p\" ] || { printf %s \"$p\"; exit 3; }; done; t=" + Quote(targetDirectory) +
            "; [ -d \"$t\" ] && [ -w \"$t\" ] && [ -x \"$t\" ] || { printf %s \"$t\"; exit 4; }";
        using var command = _client.CreateCommand(text);
        command.CommandTimeout = TimeSpan.FromSeconds(8);
        await command.ExecuteAsync(ct);
        switch (command.ExitStatus)
        {
            case 0: return;
            case 3: throw new IOException(L.C(L.T("복사 원본이 없거나 읽을 수 없습니다: "), command.Result));
            case 4: throw new IOException(L.C(L.T("복사 대상 폴더에 쓸 수 없습니다: "), command.Result));
            default: throw new IOException(L.C(L.T("SSH 서버 경로 확인 실패: "), command.Error.Trim()));
        }
    }

    /// <summary>
    /// Fills the empty staging file with the source on the server. Percent comes from the staging
    /// file's size every half second; cancellation signals the remote copy to stop.
    /// </summary>
    public async Task CopyAsync(string source, string staging, long size, IProgress<double> progress, CancellationToken ct)
    {
        // Writing into the existing staging file keeps the owner and mode it got over FTP.
        using var copy = _client.CreateCommand("exec cat -- " + Quote(source) + " > " + Quote(staging));
        var running = copy.ExecuteAsync(ct);
        while (await Task.WhenAny(running, Task.Delay(500)) != running)
        {
            progress.Report(size == 0 ? 100 : Math.Min(100, await ReadSizeAsync(staging) * 100.0 / size));
        }
        await running;
        if (copy.ExitStatus != 0) throw new IOException(L.C(L.T("서버 복사 실패: "), copy.Error.Trim()));
        if (await ReadSizeAsync(staging) != size) throw new IOException(L.T("서버 복사본의 크기가 원본과 다릅니다."));
        progress.Report(100);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    // Not cancellable: a stat ends within its timeout, and the copy's own task carries the cancellation.
    private async Task<long> ReadSizeAsync(string path)
    {
        using var stat = _client.CreateCommand("stat -c %s -- " + Quote(path));
        stat.CommandTimeout = TimeSpan.FromSeconds(8);
        await stat.ExecuteAsync();
        return stat.ExitStatus == 0 && long.TryParse(stat.Result.Trim(), out var length) ? length : -1;
    }

    // POSIX single quotes; a quote inside becomes '\''.
    internal static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
