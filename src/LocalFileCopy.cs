/*
 * Copies or moves local files and folders into a target folder in two passes: Build walks the
 * selected sources into a flat Plan of directory and file entries with a byte total and file
 * count, and ExecuteAsync replays that plan in order. NoLinks checks the target, sources and
 * destinations at each step so that no reparse point along a path is followed. Each file is
 * streamed into a temporary file beside its destination and then renamed over it, after an
 * overwrite prompt for that file. ExecuteAsync relies on the parent-before-child order that Build
 * produces.
 */
namespace ZenveTro;

using ZenveTro.Localization;

/// <summary>
/// 로컬 파일시스템의 파일/폴더 복사·이동 엔진. 패널이 아닌 경로 문자열 단위로 동작하는
/// 정적 헬퍼다. 항목 목록을 먼저 만들고(계획), 덮어쓰기는 건별로 확인하며, 단일 버퍼로
/// 스트리밍하면서 처리량 진행률을 보고한다. 이동은 복사 완료 후 원본을 제거한다.
/// </summary>
internal static class LocalFileCopy
{
    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators. A root such as
    /// C:\ keeps its separator after trimming, so it is used as the prefix unchanged. For C:\a the
    /// prefix becomes C:\a\, so C:\ab is not counted as a child.
    /// </summary>
    internal static bool SameOrChild(string path, string parent)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(
                Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the full path up through each ancestor until GetDirectoryName returns null at the
    /// root, and throws if any existing component is a reparse point. Components that do not exist
    /// yet, such as a destination still to be created, are skipped by the catch blocks.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (var p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p))
        {
            try
            {
                if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(L.C(L.T("연결 폴더/심볼릭 링크는 안전을 위해 이 복사에서 지원하지 않습니다: "), p));
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Raised when a source would land on itself or inside itself, or when rejectExisting is set
    /// and the destination already exists. Callers can tell it apart from other IOExceptions by its
    /// type.
    /// </summary>
    internal sealed class ConflictException : IOException
    {
        public ConflictException() : base(L.T("동일한 폴더내에는 복사할 수 없습니다.")) { }
    }

    /// <summary>
    /// Length is the file size captured during planning, or 0 for a directory. ExecuteAsync
    /// compares it with the file again before and after copying.
    /// </summary>
    internal sealed record Entry(string Source, string Destination, bool Directory, long Length);

    internal sealed record Plan(IReadOnlyList<Entry> Entries, long Bytes, int Files);

    /// <summary>
    /// Entries come out depth-first, with each directory recorded before anything under it, because
    /// an item is added when it is popped and only then are its children pushed.
    /// </summary>
    internal static Plan Build(
        IEnumerable<string> sources,
        string target,
        CancellationToken ct,
        bool rejectExisting = false)
    {
        target = Path.GetFullPath(target);
        NoLinks(target);
        if (!Directory.Exists(target))
            throw new DirectoryNotFoundException(L.C(L.T("대상 폴더를 찾을 수 없습니다: "), target));

        // Sources that differ only by letter case collapse to a single root.
        var roots = sources
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // 같은 선택 안에 부모와 자식이 함께 있으면 (예: 두 개의 중첩 폴더를 동시에 선택) 전부 복사하면서
        // 자식을 다시 걸러 내부 폴더 구조가 사라진다. 가장 바깥에 있는 폴더만 복사 루트로 남긴다.
        roots = roots
            .Where(s => !roots.Any(other => !s.Equals(other, StringComparison.OrdinalIgnoreCase) && SameOrChild(s, other)))
            .ToArray();
        var entries = new List<Entry>();
        long bytes = 0;
        int files = 0;

        foreach (var source in roots)
        {
            ct.ThrowIfCancellationRequested();
            NoLinks(source);
            var attributes = File.GetAttributes(source);
            bool directory = (attributes & FileAttributes.Directory) != 0;
            string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
            // A drive root has no file name after trimming, so there would be nothing to name its
            // copy.
            if (name.Length == 0)
                throw new IOException(L.T("드라이브 루트 자체는 복사할 수 없습니다."));

            var destination = Path.Combine(target, name);
            // Rejects copying a file onto itself and copying a folder into itself or one of its
            // own subfolders.
            if (source.Equals(destination, StringComparison.OrdinalIgnoreCase)
                || (directory && SameOrChild(target, source)))
                throw new ConflictException();
            if (rejectExisting
                && (File.Exists(destination) || Directory.Exists(destination)))
                throw new ConflictException();

            var stack = new Stack<(string Source, string Destination)>();
            stack.Push((source, destination));
            while (stack.TryPop(out var item))
            {
                ct.ThrowIfCancellationRequested();
                NoLinks(item.Source);
                NoLinks(item.Destination);
                var itemAttributes = File.GetAttributes(item.Source);
                bool isDirectory = (itemAttributes & FileAttributes.Directory) != 0;
                long length = isDirectory ? 0 : new FileInfo(item.Source).Length;
                entries.Add(new Entry(item.Source, item.Destination, isDirectory, length));
                if (entries.Count > 1_000_000)
                    throw new IOException(L.T("복사 항목이 100만 개를 초과합니다. 나누어 복사해 주세요."));
                if (!isDirectory)
                {
                    // checked turns an overflowing byte total into an OverflowException rather
                    // than a wrapped negative number.
                    bytes = checked(bytes + length);
                    files++;
                    continue;
                }
                foreach (var child in Directory.EnumerateFileSystemEntries(item.Source))
                {
                    ct.ThrowIfCancellationRequested();
                    stack.Push((child, Path.Combine(item.Destination, Path.GetFileName(child))));
                }
            }
        }
        return new Plan(entries, bytes, files);
    }

    /// <summary>
    /// Bytes counts finished, skipped and in-progress bytes against TotalBytes. FileBytes and
    /// FileLength describe only the current file. Files counts finished plus skipped files.
    /// </summary>
    internal sealed record Status(
        string Name,
        string Phase,
        long Bytes,
        long TotalBytes,
        long FileBytes,
        long FileLength,
        int Files,
        int TotalFiles,
        double Seconds);

    internal sealed record Result(int CompletedFiles, int SkippedFiles);

    /// <summary>
    /// Entries are processed strictly in plan order, so each folder exists before its files are
    /// written. confirmOverwrite is awaited only for files whose destination already exists, and a
    /// false result skips that file.
    /// </summary>
    internal static async Task<Result> ExecuteAsync(
        Plan plan,
        bool move,
        Func<string, Task<bool>> confirmOverwrite,
        IProgress<Status> progress,
        CancellationToken ct,
        bool rejectExisting = false)
    {
        const int bufferSize = 1024 * 1024;
        // The rented array may be larger than requested, and all of it is used as the read buffer.
        // It is returned in the outer finally even after a failure or cancellation.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bufferSize);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -1000 lets the first report pass the 100 ms throttle at once.
        var lastReport = -1000L;
        long bytes = 0;
        int done = 0, skipped = 0;

        void Report(Entry entry, string phase, long current, bool force = false)
        {
            // Reports are limited to one per 100 ms unless forced, so a phase change inside that
            // window may not be shown.
            if (!force && clock.ElapsedMilliseconds - lastReport < 100) return;
            lastReport = clock.ElapsedMilliseconds;
            progress.Report(new Status(
                Path.GetFileName(entry.Source), phase, bytes + current, plan.Bytes,
                current, entry.Length, done + skipped, plan.Files, clock.Elapsed.TotalSeconds));
        }

        try
        {
            foreach (var entry in plan.Entries)
            {
                ct.ThrowIfCancellationRequested();
                NoLinks(entry.Source);
                NoLinks(entry.Destination);
                if (rejectExisting
                    && (File.Exists(entry.Destination) || Directory.Exists(entry.Destination)))
                    throw new ConflictException();
                if (entry.Directory)
                {
                    Report(entry, L.T("폴더 생성 중"), 0);
                    Directory.CreateDirectory(entry.Destination);
                    continue;
                }

                Report(entry, L.T("파일 확인 중"), 0);
                bool exists = File.Exists(entry.Destination);
                if (Directory.Exists(entry.Destination))
                    throw new IOException(L.C(L.T("대상에 같은 이름의 폴더가 있습니다: "), entry.Destination));

                if (exists && !await confirmOverwrite(entry.Destination).ConfigureAwait(false))
                {
                    skipped++;
                    // A skipped file's length still counts toward progress, so Bytes can reach
                    // TotalBytes.
                    bytes += entry.Length;
                    Report(entry, L.T("건너뜀"), 0);
                    continue;
                }

                ct.ThrowIfCancellationRequested();
                // The stage file sits in the destination's own folder, so the final File.Move is a
                // rename within one volume and the destination is replaced only after a complete
                // copy.
                string stage = Path.Combine(
                    Path.GetDirectoryName(entry.Destination)!,
                    ".obbetia-copy-" + Guid.NewGuid().ToString("N") + ".tmp");
                bool stageCreated = false;
                try
                {
                    long copied = 0;
                    await using (var input = new FileStream(
                        entry.Source, FileMode.Open, FileAccess.Read, FileShare.Read,
                        buffer.Length, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        // Catches a source whose size changed between Build and now.
                        if (input.Length != entry.Length)
                            throw new IOException(L.C(L.T("복사 준비 후 원본 파일 크기가 변경되었습니다: "), entry.Source));
                        await using var output = new FileStream(
                            stage, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                            buffer.Length, FileOptions.Asynchronous | FileOptions.SequentialScan);
                        // Set only after CreateNew succeeds, so the finally never deletes a file
                        // this attempt did not create.
                        stageCreated = true;
                        for (int read;
                             (read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) != 0;)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            copied += read;
                            Report(entry, move ? L.T("로컬 이동 중") : L.T("로컬 복사 중"), copied);
                        }
                        await output.FlushAsync(ct).ConfigureAwait(false);
                    }
                    // The loop reads to end of file rather than a fixed entry.Length bytes, so
                    // this second check catches a size change during the stream.
                    if (copied != entry.Length)
                        throw new IOException(L.T("복사 중 원본 파일의 크기가 변경되었습니다."));
                    ct.ThrowIfCancellationRequested();
                    NoLinks(entry.Destination);
                    File.SetLastWriteTimeUtc(stage, File.GetLastWriteTimeUtc(entry.Source));
                    // The overwrite flag is exists, so a destination that appeared after the
                    // earlier check makes the move throw instead of being replaced.
                    File.Move(stage, entry.Destination, exists);
                    // A read-only source would refuse the delete after its copy is in place.
                    if (move) { File.SetAttributes(entry.Source, File.GetAttributes(entry.Source) & ~FileAttributes.ReadOnly); File.Delete(entry.Source); }
                    bytes += copied;
                    done++;
                    Report(entry, L.T("완료"), 0);
                }
                finally
                {
                    // After a successful move the stage name no longer exists, so this only
                    // removes a partial copy left by an exception or cancellation.
                    if (stageCreated && File.Exists(stage)) File.Delete(stage);
                }
            }

            if (move)
            {
                // Plan order puts parents before children, so the reversed directory list deletes
                // the deepest folders first. Folders that still hold skipped files are kept.
                foreach (var dir in plan.Entries.Where(e => e.Directory).Reverse())
                {
                    ct.ThrowIfCancellationRequested();
                    if (!Directory.EnumerateFileSystemEntries(dir.Source).Any())
                        Directory.Delete(dir.Source);
                }
            }
            return new Result(done, skipped);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
