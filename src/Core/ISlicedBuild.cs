/*
 * A build advanced by enumerating Steps, with its product exposed as Result.
 */
using System.Collections.Generic;

namespace MoreRewards.Core;

/// <summary>Unit boundaries are where the build may be interrupted.</summary>
public interface ISlicedBuild<out T>
{
    IEnumerable<bool> Steps();
    T Result { get; }
}
