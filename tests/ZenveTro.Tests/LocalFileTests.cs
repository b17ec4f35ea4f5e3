using ZenveTro.Localization;

namespace ZenveTro.Tests;

public sealed class LocalFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A relative path ending in '/' creates only the folder. The returned path has no trailing
    /// separator, so it compares equal to paths built with Path.Combine.
    /// </summary>
    private string Put(string relative, string text = "")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!relative.EndsWith('/')) File.WriteAllText(path, text);
        return Path.TrimEndingDirectorySeparator(path);
    }

    private sealed class Sink : IProgress<LocalFileCopy.Status>
    {
        public readonly List<LocalFileCopy.Status> Seen = new();
        public void Report(LocalFileCopy.Status value) { lock (Seen) Seen.Add(value); }
    }

    [Fact]
    public void Recycle_batch_is_minimal_and_refuses_bad_paths()
    {
        var s = Path.DirectorySeparatorChar;
        string a = $"{s}data{s}a", ab = $"{s}data{s}ab";
        // Duplicates, a trailing separator, a child differing only in case, and a child reached
        // through ".." all collapse into a. The sibling ab is not a child of a, so it stays. The
        // batch is NUL-separated and ends with a double NUL.
        Assert.Equal($"{a}\0{ab}\0\0", LocalRecycleBatch.Create(new[] { a, a + s, $"{s}DATA{s}A{s}b", ab, $"{s}data{s}a{s}x{s}..{s}y" }));
        // An empty selection gives an empty string, not a lone terminator.
        Assert.Equal("", LocalRecycleBatch.Create(Array.Empty<string>()));

        // One bad entry fails the whole batch, even next to a valid path.
        foreach (var bad in new[] { "", "relative/x", a + "*", a + "\0" })
            Assert.Equal(L.T("삭제할 항목의 전체 경로가 올바르지 않습니다."),
                Assert.Throws<IOException>(() => LocalRecycleBatch.Create(new[] { a, bad })).Message);
        Assert.Equal(L.T("드라이브 루트 자체는 삭제할 수 없습니다."),
            Assert.Throws<IOException>(() => LocalRecycleBatch.Create(new[] { Path.GetPathRoot(Path.GetTempPath())! })).Message);
    }

    [Fact]
    public async Task Copy_plans_folders_first_copies_and_skips_what_the_user_declines()
    {
        var folder = Put("src/d/");
        Put("src/d/a.txt", "aaa");
        Put("src/d/sub/b.txt", "bbbbb");
        var file = Put("src/f.txt", "ff");
        var target = Put("dst/");
        Put("dst/f.txt", "keep");

        // The child of a selected folder is dropped from the roots.
        var plan = LocalFileCopy.Build(new[] { folder, Path.Combine(folder, "sub"), file, file }, target, CancellationToken.None);
        // 3 files (a.txt, sub/b.txt, f.txt) and 10 bytes (3 + 5 + 2). There are 5 entries: d,
        // d/sub and the three files. The repeated file and the selected child folder add nothing.
        Assert.Equal((3, 10L, 5), (plan.Files, plan.Bytes, plan.Entries.Count));
        // Each entry is compared with every later one. SameOrChild includes the same path, so a
        // repeated source also fails here.
        Assert.All(plan.Entries, e => Assert.DoesNotContain(plan.Entries.SkipWhile(x => x != e).Skip(1), x => LocalFileCopy.SameOrChild(e.Source, x.Source)));

        var asked = new List<string>();
        var sink = new Sink();
        // The callback is asked only for targets that already exist. Returning false declines the
        // overwrite.
        var result = await LocalFileCopy.ExecuteAsync(plan, move: false, p => { asked.Add(p); return Task.FromResult(false); }, sink, CancellationToken.None);
        // Two files are written and the declined f.txt is counted separately.
        Assert.Equal(new LocalFileCopy.Result(2, 1), result);
        Assert.Equal(new[] { Path.Combine(target, "f.txt") }, asked);
        Assert.Equal(("keep", "aaa", "bbbbb"), (File.ReadAllText(Path.Combine(target, "f.txt")),
            File.ReadAllText(Path.Combine(target, "d/a.txt")), File.ReadAllText(Path.Combine(target, "d/sub/b.txt"))));
        Assert.True(File.Exists(file));
        Assert.Single(Directory.GetFiles(target));   // no stage file left behind
        // Every report carries the plan totals, 10 bytes and 3 files, including the skipped file's
        // share.
        Assert.All(sink.Seen, x => Assert.Equal((10L, 3), (x.TotalBytes, x.TotalFiles)));
    }

    [Fact]
    public async Task Move_removes_sources_but_keeps_what_was_skipped()
    {
        var folder = Put("src/d/");
        Put("src/d/a.txt", "aaa");
        Put("src/d/sub/b.txt", "bbbbb");
        var target = Put("dst/");
        Put("dst/d/a.txt", "old");

        var plan = LocalFileCopy.Build(new[] { folder }, target, CancellationToken.None);
        var result = await LocalFileCopy.ExecuteAsync(plan, move: true, _ => Task.FromResult(false), new Sink(), CancellationToken.None);
        Assert.Equal(new LocalFileCopy.Result(1, 1), result);
        Assert.Equal("bbbbb", File.ReadAllText(Path.Combine(target, "d/sub/b.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "d/a.txt")));
        // The moved sub folder is gone. The declined a.txt stays in the source, so d is not
        // removed.
        Assert.Equal(new[] { Path.Combine(folder, "a.txt") }, Directory.GetFileSystemEntries(folder));

        plan = LocalFileCopy.Build(new[] { folder }, target, CancellationToken.None);
        // Accepting the overwrite moves a.txt, and the now empty source folder is deleted.
        result = await LocalFileCopy.ExecuteAsync(plan, move: true, _ => Task.FromResult(true), new Sink(), CancellationToken.None);
        Assert.Equal(new LocalFileCopy.Result(1, 0), result);
        Assert.Equal("aaa", File.ReadAllText(Path.Combine(target, "d/a.txt")));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Copy_refuses_itself_existing_targets_and_stops_on_cancel()
    {
        var folder = Put("src/d/");
        var file = Put("src/d/a.txt", "aaa");
        var target = Put("dst/");
        Put("dst/a.txt", "x");

        // A target inside a selected folder is refused, and so is copying a file into the folder
        // it already sits in.
        Assert.Throws<LocalFileCopy.ConflictException>(() => LocalFileCopy.Build(new[] { folder }, Put("src/d/inner/"), CancellationToken.None));
        Assert.Throws<LocalFileCopy.ConflictException>(() => LocalFileCopy.Build(new[] { file }, folder, CancellationToken.None));
        // With rejectExisting, an existing target name is a conflict while planning instead of a
        // question to the user.
        Assert.Throws<LocalFileCopy.ConflictException>(() => LocalFileCopy.Build(new[] { file }, target, CancellationToken.None, rejectExisting: true));
        Assert.Throws<DirectoryNotFoundException>(() => LocalFileCopy.Build(new[] { file }, Path.Combine(_root, "none"), CancellationToken.None));

        var plan = LocalFileCopy.Build(new[] { file }, target, CancellationToken.None);
        await Assert.ThrowsAsync<LocalFileCopy.ConflictException>(() =>
            LocalFileCopy.ExecuteAsync(plan, false, _ => Task.FromResult(true), new Sink(), CancellationToken.None, rejectExisting: true));

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A cancelled token stops even a one-file plan before anything is done.
        Assert.ThrowsAny<OperationCanceledException>(() => LocalFileCopy.Build(new[] { file }, target, cancelled.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            LocalFileCopy.ExecuteAsync(plan, true, _ => Task.FromResult(true), new Sink(), cancelled.Token));
        // Neither the rejected copy nor the cancelled move touched the target or the source.
        Assert.Equal(("x", "aaa"), (File.ReadAllText(Path.Combine(target, "a.txt")), File.ReadAllText(file)));
    }
}
