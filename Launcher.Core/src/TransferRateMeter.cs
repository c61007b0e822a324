/*
 * Callers feed cumulative byte totals with elapsed time through Record and may read BytesPerSecond
 * or EstimateRemaining from any thread; speed is the byte difference between the oldest and newest
 * retained samples divided by their time gap.
 */
namespace Launcher.Core;

/// <summary>
/// Download speed and ETA derived from a bounded sliding window of (elapsed, total) samples.
/// All state is guarded by a <see cref="Lock"/>. Ticks closer than
/// <see cref="MinSampleInterval"/> are dropped; the window always keeps at least two samples;
/// fewer than two samples or a span shorter than <see cref="MinMeasuredSpan"/> yield no speed.
/// </summary>
public sealed class TransferRateMeter
{
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MinMeasuredSpan = TimeSpan.FromSeconds(0.5);
    private static readonly TimeSpan MinSampleInterval = TimeSpan.FromMilliseconds(100);

    private readonly TimeSpan _window;
    private readonly Queue<(TimeSpan Elapsed, long Total)> _samples = new();
    private readonly Lock _lock = new();
    private (TimeSpan Elapsed, long Total) _last;

    public TransferRateMeter(TimeSpan? window = null) => _window = window ?? DefaultWindow;

    public void Record(TimeSpan elapsed, long totalBytes)
    {
        using (_lock.EnterScope())
        {
            // Totals are cumulative, so a dropped tick loses no bytes: the next accepted sample
            // carries them.
            if (_samples.Count > 0 && elapsed - _last.Elapsed < MinSampleInterval)
                return;

            _last = (elapsed, totalBytes);
            _samples.Enqueue(_last);
            // With a 5 s window and a new sample at 7 s, the samples at 0 s and 1 s are removed,
            // while 2 s stays because its gap is exactly 5 s.
            while (_samples.Count > 2 && elapsed - _samples.Peek().Elapsed > _window)
                _samples.Dequeue();
        }
    }

    public double BytesPerSecond
    {
        get
        {
            using (_lock.EnterScope())
            {
                if (_samples.Count < 2)
                    return 0;

                var oldest = _samples.Peek();
                var span = _last.Elapsed - oldest.Elapsed;
                // Samples at 0 s with 0 bytes and at 2 s with 1,000,000 bytes give 500,000 bytes
                // per second.
                return span < MinMeasuredSpan ? 0 : (_last.Total - oldest.Total) / span.TotalSeconds;
            }
        }
    }

    /// <summary>
    /// Returns null while no speed is known; negative remaining bytes count as zero.
    /// </summary>
    public TimeSpan? EstimateRemaining(long remainingBytes)
    {
        var rate = BytesPerSecond;
        return rate > 0
            ? TimeSpan.FromSeconds(Math.Max(0, remainingBytes) / rate)
            : null;
    }
}
