/*
 * Keeps per-phase transfer counts current as items change phase, so the totals need no rescan of
 * the queue. Each item, compared by reference, has one Entry holding its phase, its progress
 * fraction and, when active or waiting, its node in the matching linked list. Update removes the
 * old phase's contribution through Subtract before adding the new one. ActiveTransferIndex
 * separately records, under a lock, which owner holds each pair of local and remote paths.
 */
namespace ZenveTro;

/// <summary>Maintains transfer counters incrementally.</summary>
public sealed class TransferQueueStats<T> where T : class
{
    private readonly Dictionary<T, Entry> entries = new(ReferenceEqualityComparer.Instance);
    private readonly LinkedList<T> active = [];
    private readonly LinkedList<T> waiting = [];

    public int Total => entries.Count;
    public int Completed { get; private set; }
    public int Terminal { get; private set; }
    public int Active => active.Count;
    public int Waiting => waiting.Count;
    public double Partial { get; private set; }

    public T? FirstActive => active.First?.Value;
    public T? FirstWaiting => waiting.First?.Value;

    private void Subtract(Entry e)
    {
        // Node is set whenever the phase is Active or Waiting, so removal here unlinks that node
        // directly.
        if (e.Phase == TransferPhase.Active) { active.Remove(e.Node!); Partial -= e.Fraction; return; }
        if (e.Phase == TransferPhase.Waiting) { waiting.Remove(e.Node!); return; }
        // The Completed and Terminal phases both count toward Terminal, so a completed item is in
        // both counters.
        Terminal--;
        if (e.Phase == TransferPhase.Completed) Completed--;
    }

    public void Update(T item, TransferPhase phase, double progress)
    {
        // Progress is a percentage: 40 gives 0.4, 150 is clamped to 1.0, and NaN or infinity gives
        // 0.
        var fraction = double.IsFinite(progress) ? Math.Clamp(progress, 0.0, 100.0) / 100.0 : 0.0;
        if (entries.TryGetValue(item, out var e))
        {
            // Repeating the same phase keeps an item's place in its list; only a phase change
            // moves it to the end.
            if (e.Phase == phase)
            {
                if (phase == TransferPhase.Active) { Partial += fraction - e.Fraction; e.Fraction = fraction; }
                return;
            }
            Subtract(e);
        }
        var next = new Entry { Phase = phase, Fraction = fraction };
        entries[item] = next;
        if (phase == TransferPhase.Active) { next.Node = active.AddLast(item); Partial += fraction; }
        else if (phase == TransferPhase.Waiting) next.Node = waiting.AddLast(item);
        else { Terminal++; if (phase == TransferPhase.Completed) Completed++; }
    }

    public void Remove(T item)
    {
        if (entries.Remove(item, out var e)) Subtract(e);
    }

    public void Clear()
    {
        entries.Clear();
        active.Clear();
        waiting.Clear();
        Completed = Terminal = 0;
        Partial = 0;
    }

    private sealed class Entry
    {
        public TransferPhase Phase;
        public double Fraction;
        public LinkedListNode<T>? Node;
    }
}

/// <summary>Thread-safe active-transfer ownership index.</summary>
public sealed class ActiveTransferIndex<T> where T : class
{
    private readonly Dictionary<(string Local, string Remote), T> entries = [];
    private readonly object gate = new();

    public bool TryAdd(string local, string remote, T owner)
    {
        lock (gate) return entries.TryAdd((local, remote), owner);
    }

    public void Remove(string local, string remote, T owner)
    {
        lock (gate)
        {
            var key = (local, remote);
            // Only the owner that added the pair can remove it, so a stale owner cannot drop a
            // newer owner's claim.
            if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, owner)) entries.Remove(key);
        }
    }

    public void Clear() { lock (gate) entries.Clear(); }
}

public enum TransferPhase { Active, Waiting, Completed, Terminal }
