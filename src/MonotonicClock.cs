using System.Diagnostics;

namespace Evravio.Sdk;

/// <summary>
/// Stopwatch based monotonic timestamps (milliseconds) for the batcher.
/// </summary>
internal static class MonotonicClock
{
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Converts ticks to milliseconds through a double, so sub-millisecond precision is lost. Only
    /// differences between readings mean anything.
    /// </summary>
    public static long Milliseconds => (long)(Stopwatch.GetTimestamp() * TicksToMs);
}
