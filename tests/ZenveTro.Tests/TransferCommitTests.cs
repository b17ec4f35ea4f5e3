namespace ZenveTro.Tests;

public class TransferCommitTests
{
    [Fact]
    public void Local_moves_replaces_or_refuses()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string stage = Path.Combine(dir, "stage"), target = Path.Combine(dir, "a.txt");
            File.WriteAllText(stage, "one");
            TransferCommit.Local(stage, target, overwrite: false);
            Assert.Equal("one", File.ReadAllText(target));

            File.WriteAllText(stage, "two");
            Assert.Throws<IOException>(() => TransferCommit.Local(stage, target, overwrite: false));
            Assert.Equal(("one", true), (File.ReadAllText(target), File.Exists(stage)));

            TransferCommit.Local(stage, target, overwrite: true);
            Assert.Equal(("two", false), (File.ReadAllText(target), File.Exists(stage)));
        }
        finally { Directory.Delete(dir, true); }
    }

    // A remote side kept in a dictionary; FailRename names the (from, to) rename that throws.
    private sealed class Remote
    {
        public readonly Dictionary<string, string> Files = new();
        public (string, string)? FailRename;
        public Action? OnFail;
        public bool FailDelete;
        public Task Run(string stage, bool overwrite, Action<string>? retained = null) =>
            TransferCommit.RemoteAsync(stage, "/t", "/t.bak", overwrite,
                p => Task.FromResult(Files.ContainsKey(p)),
                (from, to) =>
                {
                    if (FailRename == (from, to)) { OnFail?.Invoke(); throw new IOException("rename failed"); }
                    Files[to] = Files[from];
                    Files.Remove(from);
                    return Task.CompletedTask;
                },
                p => FailDelete ? throw new IOException("busy") : Task.FromResult(Files.Remove(p)),
                CancellationToken.None, retained);
    }

    [Fact]
    public async Task Remote_swaps_through_a_backup()
    {
        var remote = new Remote { Files = { ["/s"] = "new", ["/t"] = "old" } };
        await Assert.ThrowsAsync<IOException>(() => remote.Run("/s", overwrite: false));
        Assert.Equal(2, remote.Files.Count);

        await remote.Run("/s", overwrite: true);
        Assert.Equal(new Dictionary<string, string> { ["/t"] = "new" }, remote.Files);

        // No target: a plain rename, no backup.
        remote.Files.Add("/s2", "first");
        remote.Files.Remove("/t");
        await remote.Run("/s2", overwrite: false);
        Assert.Equal("first", remote.Files["/t"]);
    }

    [Fact]
    public async Task Remote_restores_the_original_or_reports_the_backup()
    {
        // The swap fails: the original goes back and the swap's own error comes out.
        var remote = new Remote { Files = { ["/s"] = "new", ["/t"] = "old" }, FailRename = ("/s", "/t") };
        var error = await Assert.ThrowsAsync<IOException>(() => remote.Run("/s", overwrite: true));
        Assert.Equal("rename failed", error.Message);
        Assert.Equal(new Dictionary<string, string> { ["/s"] = "new", ["/t"] = "old" }, remote.Files);

        // Something took the target meanwhile: the backup stays and is named.
        remote.OnFail = () => remote.Files["/t"] = "other";
        error = await Assert.ThrowsAsync<IOException>(() => remote.Run("/s", overwrite: true));
        Assert.Contains("/t.bak", error.Message);
        Assert.Equal("old", remote.Files["/t.bak"]);

        // The backup rename itself fails.
        remote = new Remote { Files = { ["/s"] = "new", ["/t"] = "old" }, FailRename = ("/t", "/t.bak") };
        error = await Assert.ThrowsAsync<IOException>(() => remote.Run("/s", overwrite: true));
        Assert.Contains("/t.bak", error.Message);
        Assert.Equal("new", remote.Files["/s"]);

        // The commit succeeded but the backup could not be deleted: reported, not thrown.
        remote = new Remote { Files = { ["/s"] = "new", ["/t"] = "old" }, FailDelete = true };
        var retained = new List<string>();
        await remote.Run("/s", overwrite: true, retained.Add);
        Assert.Equal(("new", "old"), (remote.Files["/t"], remote.Files["/t.bak"]));
        Assert.Equal(new[] { "/t.bak" }, retained);
    }
}
