/*
 * Holds a run's gained and spent points and takes a settled reward's points back off both.
 */
using System;
namespace MoreRewards.Core;

/// <summary>The run-local points the country screen spends.</summary>
public readonly record struct RunPoints(
    /// <summary>All points gained this run.</summary>
    int Total,
    /// <summary>Points already spent.</summary>
    int Spent);

/// <summary>Undoing the points a reward's settlement adds.</summary>
public static class PointRefund
{
    /// <summary>
    /// Takes `points` back off both the total and the spent points,
    /// never going below zero. A negative amount takes nothing back.
    /// </summary>
    public static RunPoints Undo(RunPoints afterAdd, int points)
    {
        // A negative amount is treated as zero, so it never adds points.
        var amount = Math.Max(points, 0);
        // Each figure is clamped separately. For example, Total 10, Spent 3 and points 5 give
        // Total 5 and Spent 0.
        return new RunPoints(
            Math.Max(afterAdd.Total - amount, 0),
            Math.Max(afterAdd.Spent - amount, 0));
    }
}
