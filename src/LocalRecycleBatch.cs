/*
 * Checks the caller's paths and normalizes them. It merges duplicates that differ only in case and
 * drops any path that lies under another selected path. The rest are joined into a NUL-separated
 * list that ends in two NULs, and empty input gives an empty string.
 */
namespace ZenveTro;

/// <summary>Serializes a fully resolved, duplicate-free set into Windows' required
/// double-NUL path list, dropping entries that already lie inside another
/// selected folder.</summary>
internal static class LocalRecycleBatch
{
    internal static string Create(IEnumerable<string> paths)
    {
        // The ordinal, case-insensitive comparer makes "C:\A" and "c:\a" count as one entry.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // A NUL inside a path would end that entry early in the joined list, so such paths are
            // rejected, and relative paths are rejected as well.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(['\0', '*', '?']) >= 0 ||
                !Path.IsPathFullyQualified(path))
                throw new IOException(Localization.L.T("삭제할 항목의 전체 경로가 올바르지 않습니다."));
            // Trimming makes "C:\A\" and "C:\A" the same entry, which the nesting test below
            // relies on.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // For "C:\" the root stays "C:\" after trimming, so the two strings match and the call
            // throws.
            if (normalized.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(normalized)!),
                StringComparison.OrdinalIgnoreCase))
                throw new IOException(Localization.L.T("드라이브 루트 자체는 삭제할 수 없습니다."));
            unique.Add(normalized);
        }
        // Keeps a path only if no other entry plus a separator is its prefix. With "C:\A" and
        // "C:\A\b.txt", only "C:\A" is kept, but "C:\AB" survives because it does not start with
        // "C:\A\".
        var minimal = unique
            .Where(path => !unique.Any(parent =>
                !path.Equals(parent, StringComparison.OrdinalIgnoreCase) &&
                path.StartsWith(Path.EndsInDirectorySeparator(parent)
                    ? parent : parent + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // {"C:\A", "D:\x"} becomes "C:\A\0D:\x\0\0".
        return minimal.Length == 0 ? "" : string.Join('\0', minimal) + "\0\0";
    }
}
