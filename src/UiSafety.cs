/*
 * Holds three small UI helpers. The first disables an owner window while any child it blocks is
 * still open, and restores its earlier enabled state when the last block ends. The second keeps
 * time-bounded records of file operations begun here, so that a path and timestamp can be tested
 * against them. The third turns an armed row press into a drag only after the pointer moves past a
 * threshold.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace ZenveTro;

internal sealed class OwnedWindowBlock
{
    private Window? _owner;
    private int _count;
    private bool _wasEnabled;

    public OwnedWindowBlock(Window owner) => _owner = owner;

    public IDisposable Block(Window child)
    {
        // Only the first nested block captures the owner's state, so the last release restores the
        // state from before any block.
        if (_count++ == 0) _wasEnabled = _owner.IsEnabled;
        _owner.IsEnabled = false;
        var released = false;
        EventHandler? closed = null;
        closed = (_, _) => release();
        child.Closed += closed;
        // Either the child closing or disposing the lease releases the block. The released flag
        // turns the second into a no-op, so the count drops once per Block.
        return new Lease(release);
        void release()
        {
            if (released) return;
            released = true;
            child.Closed -= closed;
            if (--_count == 0) _owner.IsEnabled = _wasEnabled;
        }
    }

    private sealed class Lease(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Interlocked.Exchange lets repeated Dispose calls run the release at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

internal sealed class OwnFileOperationAlerts
{
    private sealed class Entry
    {
        public string Path = "";
        public bool Tree;
        public DateTime Start;
        public DateTime End = DateTime.MaxValue;
    }

    private sealed class Completion(Action done) : IDisposable
    {
        private Action? _done = done;
        public void Dispose() => Interlocked.Exchange(ref _done, null)?.Invoke();
    }

    private readonly List<Entry> _entries = [];
    private readonly object _sync = new();

    private static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');

    public IDisposable Begin(string path, bool directory = false)
    {
        // Start is backdated 5 seconds, and End stays at MaxValue until completion sets it 5
        // seconds ahead. Timestamps just outside the operation therefore still match.
        var entry = new Entry { Path = Normalize(path), Tree = directory, Start = DateTime.Now.AddSeconds(-5) };
        lock (_sync)
        {
            // Each Begin prunes entries that ended more than a day ago.
            _entries.RemoveAll(x => x.End < DateTime.Now.AddDays(-1));
            _entries.Add(entry);
        }
        return new Completion(() => { lock (_sync) entry.End = DateTime.Now.AddSeconds(5); });
    }

    public bool Matches(string path, DateTime timestamp)
    {
        path = Normalize(path);
        lock (_sync) return _entries.Exists(x => timestamp >= x.Start && timestamp <= x.End &&
            (path == x.Path || (x.Tree && path.StartsWith(x.Path + "/", StringComparison.Ordinal))));
    }

    public void Clear()
    {
        lock (_sync) _entries.Clear();
    }
}

/// <summary>Starts ordinary row dragging from the press that selected the row. Stationary presses remain selections.</summary>
internal sealed class PointerDragSession
{
    private object? _owner;
    private object? _item;
    private double _x;
    private double _y;
    private bool _armed;

    public object? Item => _item;

    public void Cancel()
    {
        _armed = false;
        _owner = null;
        _item = null;
    }

    public void Arm(object owner, object item, double x, double y)
    {
        _owner = owner;
        _item = item;
        _x = x;
        _y = y;
        _armed = true;
    }

    public bool TryStart(object owner, bool leftDown, bool rightDown, bool selected, bool menuOpen,
        double x, double y, double minimumX, double minimumY)
    {
        if (!_armed) return false;
        // A different owner, a released left button, a pressed right button, an unselected row or
        // an open menu each disarms the session.
        if (owner != _owner || !leftDown || rightDown || !selected || menuOpen)
        {
            Cancel();
            return false;
        }
        // Movement within the minimum on both axes keeps the press armed; exceeding either axis
        // starts the drag.
        if (Math.Abs(x - _x) <= minimumX && Math.Abs(y - _y) <= minimumY) return false;
        Cancel();   // consume exactly one drag attempt
        return true;
    }
}
