/*
 * Measures elapsed time from a Stopwatch timestamp stored at StartNew; a default instance holds
 * zero, reports IsActive false and throws from GetElapsedTime.
 */
using System;
using System.Diagnostics;

namespace CMS.DataPersistence;

public struct ValueStopwatch
{
    /// <summary>
    /// Converts raw timestamp units to TimeSpan ticks: at 1,000,000,000 Hz the factor is 0.01.
    /// </summary>
    private static readonly double TimestampToTicks = TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency;

    private readonly long _startTimestamp;
    public bool IsActive => _startTimestamp != 0;

    private ValueStopwatch(long startTimestamp)
    {
        _startTimestamp = startTimestamp;
    }

    public static ValueStopwatch StartNew() => new(Stopwatch.GetTimestamp());

    public TimeSpan GetElapsedTime()
    {
        if (!IsActive) throw new InvalidOperationException("An uninitialized, or 'default', ValueStopwatch cannot be used to get elapsed time.");

        var end = Stopwatch.GetTimestamp();
        var timestampDelta = end - _startTimestamp;
        var ticks = (long)(TimestampToTicks * timestampDelta);
        return new TimeSpan(ticks);
    }
}
