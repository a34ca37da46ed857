/*
 * A Unity component whose Update calls every function in the static Checks list with the seconds
 * since its Stopwatch started. Each call is wrapped in its own try, so one throwing check does not
 * stop the rest, and failures go through the replaceable Log delegate, deduplicated by type and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;

namespace MoreRewards.Adapters;

/// Runs every registered check once per frame.
public sealed class RewardsTicker : MonoBehaviour
{
    /// Every check this ticker runs, each frame in <see cref="Update"/>.
    internal static readonly List<Action<float>> Checks = new();

    /// Logging installed by the mod; until then, and in tests, a step that
    /// finds something wrong has nowhere to say so.
    internal static Action<string> Log = _ => { };

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object for an injected type.
    /// </summary>
    public RewardsTicker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        // One time value per frame, shared by all checks; Clock is static, so time counts from the
        // type's first use, not from this component's creation.
        var now = (float)Clock.Elapsed.TotalSeconds;
        // The indexed loop reads Count on each pass, so a check added during this Update also runs
        // in the same frame.
        for (var i = 0; i < Checks.Count; i++)
        {
            // The checks do no catching of their own, and this one is run by
            // Unity, so a check that goes wrong would stop its own update and
            // every later one from ever getting another turn, in silence.
            try
            {
                Checks[i](now);
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }
    }

    // A state that is then held for good, or that happens every frame, must not
    // be said every frame, so failures are said once each, and only so many
    // distinct ones up to a limit.
    private const int MaxReportedFailures = 20;
    private static readonly HashSet<string> ReportedFailures = new();

    private static void ReportFailure(Exception ex)
    {
        // The key is type name plus message, so the same failure thrown from another place still
        // counts once; after 20 keys nothing more is stored or logged.
        if (ReportedFailures.Count >= MaxReportedFailures || !ReportedFailures.Add($"{ex.GetType().FullName}: {ex.Message}"))
            return;
        Log($"update failed (each distinct failure reported once): {ex}");
        // The twentieth distinct failure also logs the final notice, once.
        if (ReportedFailures.Count == MaxReportedFailures)
            Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
    }

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
}
