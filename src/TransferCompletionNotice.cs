/*
 * Builds a notice counting completions past a baseline (a total of 7 with a baseline of 5 gives
 * 2). It returns null when a notice was already given, or when nothing completed and the run was
 * not stopped.
 */
using System;

namespace ZenveTro;

public sealed record TransferCompletionNotice(int Completed, bool Stopped)
{
    public static TransferCompletionNotice? Create(int completedTotal, int baseline, bool alreadyNotified, bool stopped)
    {
        if (alreadyNotified) return null;
        var completed = Math.Max(0, completedTotal - baseline);
        return completed > 0 || stopped ? new(completed, stopped) : null;
    }
}
