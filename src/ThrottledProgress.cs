/*
 * Progress reporter that forwards a value to the callback only on the first report, when the
 * interval has passed since the last forwarded value, or when final marks the value as final; any
 * other value is dropped. The callback runs outside the lock.
 */
using System.Diagnostics;

namespace ZenveTro;

public sealed class ThrottledProgress<T>(Action<T> callback, Func<T, bool> final, TimeSpan interval) : IProgress<T>
{
    private readonly Action<T> callback = callback;
    private readonly Func<T, bool> final = final;
    private readonly long interval = (long)(interval.TotalSeconds * Stopwatch.Frequency);
    private long last;
    private bool reported;
    private readonly object gate = new();

    public void Report(T value)
    {
        lock (gate)
        {
            var now = Stopwatch.GetTimestamp();
            if (reported && now - last < interval && !final(value))
                return;
            reported = true;
            last = now;
        }
        callback(value);
    }
}
