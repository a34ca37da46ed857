/*
 * Gives work a slice of wall-clock time per frame: Start sets a deadline the first time it sees a
 * frame's timestamp, and IsSpent reports whether the clock has reached it.
 */
using System.Diagnostics;

namespace MoreRewards.Core;

/// <summary>
/// A per-frame time budget for work done in the game's own Update.
/// </summary>
public sealed class FrameBudget
{
    /// <summary>The slice the game's frame can spare, in milliseconds.</summary>
    public const double SliceMilliseconds = 2;

    private readonly Func<long> _clock;
    private readonly long _sliceTicks;
    private long _deadline;
    /// <summary>
    /// NaN equals nothing, so the first Start always opens a slice.
    /// </summary>
    private float _frame = float.NaN;

    public FrameBudget()
        : this(Stopwatch.GetTimestamp, (long)(SliceMilliseconds * Stopwatch.Frequency / 1000)) { }

    internal FrameBudget(Func<long> clock, long sliceTicks)
    {
        _clock = clock;
        _sliceTicks = sliceTicks;
        IsSpent = () => _clock() >= _deadline;
    }

    /// <summary>
    /// Whether the current frame's slice is used up.
    /// </summary>
    public Func<bool> IsSpent { get; }

    /// <param name="now">
    /// The frame's timestamp. A frame that runs this budget more than once passes
    /// the same timestamp and shares its slice.
    /// </param>
    public void Start(float now)
    {
        if (now == _frame) return;
        _frame = now;
        _deadline = _clock() + _sliceTicks;
    }
}
