/*
 * Tests queue bookkeeping: phase counts and first items tracked by item reference, an index of
 * local/remote pairs that only their owner can release, a completion notice counted from a
 * baseline, and a progress wrapper that drops intermediate reports inside an interval.
 */
namespace ZenveTro.Tests;

public class TransferQueueTests
{
    [Fact]
    public void Stats_follow_phase_moves_and_partial_progress()
    {
        var stats = new TransferQueueStats<string>();
        string a = "a", b = "b", c = new string('a', 1);   // c equals a but is its own item
        stats.Update(a, TransferPhase.Waiting, 0);
        stats.Update(b, TransferPhase.Waiting, 0);
        stats.Update(c, TransferPhase.Waiting, 0);
        Assert.Same(a, stats.FirstWaiting);

        stats.Update(a, TransferPhase.Active, 50);
        stats.Update(b, TransferPhase.Active, 250);
        // Partial becomes 1.0: after the NaN, a contributes nothing, and b's 250 counts as no more
        // than one whole item.
        stats.Update(a, TransferPhase.Active, double.NaN);
        Assert.Equal((3, 2, 1, 1.0), (stats.Total, stats.Active, stats.Waiting, stats.Partial));
        Assert.Same(a, stats.FirstActive);
        Assert.Same(c, stats.FirstWaiting);

        // Leaving and re-entering a phase puts the item at the end of its list.
        stats.Update(a, TransferPhase.Waiting, 0);
        stats.Update(a, TransferPhase.Active, 10);
        Assert.Same(b, stats.FirstActive);

        stats.Update(b, TransferPhase.Completed, 100);
        stats.Update(c, TransferPhase.Terminal, 0);
        // Completed and terminal items leave the active and waiting counts. Only a's 10 remains
        // active, giving Partial 0.1.
        Assert.Equal((1, 2, 1, 0, 0.1), (stats.Completed, stats.Terminal, stats.Active, stats.Waiting, Math.Round(stats.Partial, 6)));

        stats.Remove(b);
        stats.Remove(a);
        stats.Remove("never added");
        // Removing an unknown item is ignored; with a and b gone, only c's terminal entry is left.
        Assert.Equal((1, 0, 1, 0, null, 0.0), (stats.Total, stats.Completed, stats.Terminal, stats.Active, stats.FirstActive, Math.Round(stats.Partial, 6)));

        stats.Update(a, TransferPhase.Active, 40);
        // Clear resets counts, first items and partial progress even while an item is active.
        stats.Clear();
        Assert.Equal((0, 0, 0, 0.0), (stats.Total, stats.Terminal, stats.Active, stats.Partial));
        Assert.Null(stats.FirstActive);
    }

    [Fact]
    public void Index_lets_only_the_owner_release_a_pair()
    {
        var index = new ActiveTransferIndex<object>();
        object first = new(), second = new();
        // A pair is keyed by both paths, so the same local file may go to a different remote path
        // at the same time.
        Assert.True(index.TryAdd(@"C:\a.txt", "/docs/a.txt", first));
        Assert.False(index.TryAdd(@"C:\a.txt", "/docs/a.txt", second));
        Assert.True(index.TryAdd(@"C:\a.txt", "/docs/b.txt", second));

        // A non-owner's Remove is ignored, so second cannot free the pair that first holds.
        index.Remove(@"C:\a.txt", "/docs/a.txt", second);
        Assert.False(index.TryAdd(@"C:\a.txt", "/docs/a.txt", second));
        index.Remove(@"C:\a.txt", "/docs/a.txt", first);
        Assert.True(index.TryAdd(@"C:\a.txt", "/docs/a.txt", second));
    }

    [Theory]
    [InlineData(5, 2, false, false, 3)]
    [InlineData(2, 5, false, true, 0)]
    [InlineData(2, 5, false, false, null)]
    [InlineData(5, 2, true, true, null)]
    public void Completion_notice_counts_since_the_baseline(int total, int baseline, bool notified, bool stopped, int? completed)
    {
        // Completed is total minus baseline, e.g. 5-2=3. When the total has not passed the
        // baseline there is a notice only if the queue was stopped, and then it reports 0. Once a
        // notice has been given there is none.
        var notice = TransferCompletionNotice.Create(total, baseline, notified, stopped);
        Assert.Equal(completed, notice?.Completed);
        if (notice != null) Assert.Equal(stopped, notice.Stopped);
    }

    [Fact]
    public void Throttled_progress_drops_only_non_final_values_inside_the_interval()
    {
        var seen = new List<int>();
        // The first value passes. Within the hour later values are dropped unless they match the
        // final predicate, so 100 gets through and the 4 after it does not.
        var progress = new ThrottledProgress<int>(seen.Add, x => x == 100, TimeSpan.FromHours(1));
        foreach (var x in new[] { 1, 2, 3, 100, 4 }) progress.Report(x);
        Assert.Equal(new[] { 1, 100 }, seen);

        // A zero interval lets every value through.
        var open = new ThrottledProgress<int>(seen.Add, _ => false, TimeSpan.Zero);
        open.Report(7);
        open.Report(8);
        Assert.Equal(new[] { 1, 100, 7, 8 }, seen);
    }
}
