/*
 * Decides whether a remote path is the trash root or lies beneath it. Both paths are normalized
 * first, so slash style, "." and ".." segments cannot hide a match.
 */
using System.Collections.Generic;

namespace ZenveTro;

public static class RemoteTrashExportPolicy
{
    private static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var raw in path.Trim().Replace('\\', '/').Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw == ".") continue;
            // A ".." with nothing left to pop is dropped, so "/a/../../trash" normalizes to
            // "/trash".
            if (raw == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(raw);
        }
        return "/" + string.Join("/", parts);
    }

    public static bool IsBlocked(string path, string trashRoot)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var normalized = Normalize(path);
        var root = Normalize(trashRoot);
        // Adding "/" keeps "/trashcan" from matching the root "/trash".
        return normalized == root || normalized.StartsWith(root + "/", System.StringComparison.Ordinal);
    }
}
