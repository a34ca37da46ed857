/*
 * Keeps one built value for one key and builds the values for new keys in slices, so the work can
 * spread over several calls. Advance returns the cached value, or runs one slice of the build for
 * the key and starts over whenever the key changes. Get keeps running slices until the build
 * finishes.
 */
using ExiledToolkit.Kit;

namespace MoreRewards.Core;

public sealed class KeyedBuild<TKey, TValue>(Func<TKey, ISlicedBuild<TValue>> start)
    where TValue : class
{
    private readonly EqualityComparer<TKey> _same = EqualityComparer<TKey>.Default;

    private TKey              _valueKey;
    private TValue?           _value;
    private TKey              _buildKey;
    private ISlicedBuild<TValue>? _build;
    private SlicedJob?        _job;

    public bool IsBuilding => _job is not null;
    public int  Builds     { get; private set; }

    public TValue? Ready(TKey key)
    {
        return _value is not null && _same.Equals(_valueKey, key)
                   ? _value
                   : null;
    }

    public TValue? Advance(TKey key, Func<bool> isSliceSpent)
    {
        var ready = Ready(key);
        if (ready is not null)
        {
            return ready;
        }

        if (_job is null || !_same.Equals(_buildKey, key))
        {
            Start(key);
        }

        RunSlice(isSliceSpent);
        return Ready(key);
    }

    public void Continue(Func<bool> isSliceSpent)
    {
        if (_job is not null)
        {
            RunSlice(isSliceSpent);
        }
    }

    public TValue Get(TKey key)
    {
        var ready = Advance(key, Never);
        while (ready is null && _job is not null)
        {
            RunSlice(Never);
            ready = Ready(key);
        }

        return ready ?? throw new InvalidOperationException("the build ended without a result");
    }

    private void Start(TKey key)
    {
        // With the old value cleared, Ready returns null for every key until this build ends.
        _value    = null;
        _buildKey = key;
        _build    = start(key);
        _job      = new SlicedJob(_build.Steps());
        Builds++;
    }

    private void RunSlice(Func<bool> isSliceSpent)
    {
        try
        {
            // A false result leaves the build unfinished and keeps the job for the next slice.
            if (!_job!.Advance(isSliceSpent))
            {
                return;
            }
        }
        catch
        {
            // A failed build is dropped, so the next Advance starts it again from the beginning.
            _job   = null;
            _build = null;
            throw;
        }

        _value    = _build!.Result;
        _valueKey = _buildKey;
        _job      = null;
        _build    = null;
    }

    private static readonly Func<bool> Never = () => false;
}
