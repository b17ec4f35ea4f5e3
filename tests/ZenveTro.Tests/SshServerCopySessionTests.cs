/*
 * Integration tests for SshServerCopySession against a live SSH server, using ZENVE_SSH_*
 * environment variables or local defaults for the connection. A separate SshClient shell creates a
 * fresh mktemp directory before each test and removes it afterwards. The same shell is used to set
 * up files and to check results on the server. Each test opens its own copy session and disposes
 * it asynchronously.
 */
using Renci.SshNet;
using ZenveTro.RemoteCopy;

namespace ZenveTro.Tests;

// Against the SSH server tests/ssh/start-sshd.sh starts (.ci/run does); ZENVE_SSH_* point elsewhere.
public sealed class SshServerCopySessionTests : IAsyncLifetime
{
    /// <summary>
    /// An unset or empty variable falls back to the given default.
    /// </summary>
    private static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : value;
    private static readonly string Host = Env("ZENVE_SSH_HOST", "127.0.0.1"), User = Env("ZENVE_SSH_USER", "zenvetest"), Pass = Env("ZENVE_SSH_PASS", "zenvetest-pw");
    private static readonly int Port = int.Parse(Env("ZENVE_SSH_PORT", "2222"));

    private readonly SshClient _shell = new(Host, Port, User, Pass);
    private string _dir = "";

    public async Task InitializeAsync()
    {
        await _shell.ConnectAsync(default);
        // Result is the command's standard output; Trim drops the trailing newline.
        _dir = Run("mktemp -d").Result.Trim();
    }

    public Task DisposeAsync()
    {
        // Write permission is restored first so that rm can clear directories a test made
        // read-only.
        Run($"chmod -R u+w '{_dir}'; rm -rf '{_dir}'");
        _shell.Dispose();
        return Task.CompletedTask;
    }

    private SshCommand Run(string text) => _shell.RunCommand(text);

    private static Task<SshServerCopySession> Connect(string hostKey = "") => SshServerCopySession.ConnectAsync(Host, User, Pass, hostKey, default, Port);

    [Fact]
    public async Task Validate_refuses_missing_source_and_unwritable_target()
    {
        // The file name with an apostrophe exercises quoting of remote paths. Mode 555 makes
        // locked readable but not writable.
        Run($"cd '{_dir}' && echo x > \"it's here\" && mkdir sub locked && chmod 555 locked");
        await using var session = await Connect();
        await session.ValidateAsync([$"{_dir}/it's here", $"{_dir}/sub"], _dir, default);
        // The error message ends with the offending path, here the missing source.
        var missing = await Assert.ThrowsAsync<IOException>(() => session.ValidateAsync([$"{_dir}/it's here", $"{_dir}/gone"], _dir, default));
        Assert.EndsWith($"{_dir}/gone", missing.Message);
        var locked = await Assert.ThrowsAsync<IOException>(() => session.ValidateAsync([$"{_dir}/sub"], $"{_dir}/locked", default));
        Assert.EndsWith($"{_dir}/locked", locked.Message);
    }

    [Fact]
    public async Task Copy_fills_staging_byte_for_byte_and_checks_size()
    {
        // Three million random bytes go into a name containing a space; stage and stage2 are
        // created empty as copy targets.
        Run($"cd '{_dir}' && head -c 3000000 /dev/urandom > 'a b' && : > stage && : > stage2");
        await using var session = await Connect();
        var seen = new List<double>();
        await session.CopyAsync($"{_dir}/a b", $"{_dir}/stage", 3000000, new Percents(seen), default);
        Assert.Equal(100, seen[^1]);
        // cmp exits with 0 only when both files are identical.
        Assert.Equal(0, Run($"cmp '{_dir}/a b' '{_dir}/stage'").ExitStatus);
        // Declaring one byte more than the source holds makes the size check throw.
        await Assert.ThrowsAsync<IOException>(() => session.CopyAsync($"{_dir}/a b", $"{_dir}/stage2", 3000001, new Percents(seen), default));
    }

    [Fact]
    public async Task Cancel_stops_the_remote_copy()
    {
        // A FIFO nobody writes to keeps cat waiting until it is stopped.
        Run($"cd '{_dir}' && mkfifo slow && : > stage");
        await using var session = await Connect();
        // The token cancels after 1.5 s; the 10 s delay catches a copy that never returns.
        using var cts = new CancellationTokenSource(1500);
        var copy = session.CopyAsync($"{_dir}/slow", $"{_dir}/stage", 1000, new Percents([]), cts.Token);
        Assert.Same(copy, await Task.WhenAny(copy, Task.Delay(10000)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => copy);
        // pgrep exits with 1 when no process matches, so this shows the remote cat reading the
        // FIFO is gone.
        Assert.Equal(1, Run($"pgrep -u \"$(id -un)\" -f '^cat -- {_dir}/slow'").ExitStatus);
    }

    [Fact]
    public async Task A_changed_host_key_is_refused()
    {
        string key;
        await using (var first = await Connect()) key = first.HostKey;
        // The host key is an algorithm name followed by a base64 SHA-256 fingerprint of 43
        // characters without padding.
        Assert.Matches("^ssh-[a-z0-9-]+ SHA256:[A-Za-z0-9+/]{43}$", key);
        await using (await Connect(key)) { }
        // A pinned key that differs from the server's makes the connection fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => Connect("ssh-ed25519 SHA256:" + new string('A', 43)));
    }

    private sealed class Percents(List<double> seen) : IProgress<double>
    {
        /// <summary>
        /// Reports are added under a lock because they may arrive from another thread.
        /// </summary>
        public void Report(double value) { lock (seen) seen.Add(value); }
    }
}
