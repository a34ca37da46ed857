/*
 * Holds the refresh cost this mod writes into the game. The first positive cost the game shows
 * becomes a fixed base, and RefreshCost.Target turns it into the wanted cost. Next is called with
 * the game's current number to learn whether to write; Use and UseFree only mark a change that
 * Next applies.
 */
namespace MoreRewards.Core;

/// <summary>A cost this mod is about to write into the game's Money.</summary>
/// <param name="Cost">The cost about to be written.</param>
/// <param name="GameCost">The game's cost the written one is based on.</param>
/// <param name="IsPutBack">
/// True when the mod has written a cost before and this write answers the game's
/// number rather than a change of settings.
/// </param>
public readonly record struct CostWrite(int Cost, int GameCost, bool IsPutBack);

/// <summary>
/// Keeps the refresh cost the game wrote as a base, and writes the cost the
/// settings ask for back whenever the game's number is not it.
/// </summary>
public sealed class CostKeeper
{
    private RewardSettings _settings;
    /// <summary>
    /// Set once from the first current value Next accepts and never replaced, so later game costs
    /// do not move the base.
    /// </summary>
    private int? _gameCost;
    private int? _written;
    private bool _isChanged;
    private bool _isFree;

    public CostKeeper(RewardSettings settings) => _settings = settings;

    /// <summary>Applies new settings on the next call to <see cref="Next" />.</summary>
    public void Use(RewardSettings settings)
    {
        _settings = settings;
        _isChanged = true;
    }

    /// <summary>
    /// Makes a refresh free, or makes it cost again.
    /// </summary>
    public void UseFree(bool isFree)
    {
        if (isFree == _isFree) return;
        _isFree = isFree;
        _isChanged = true;
    }

    /// <returns>
    /// The cost about to be written, or null when nothing should be written: the
    /// game's cost is already the one this config wants.
    /// </returns>
    public CostWrite? Next(int current)
    {
        // A pending change counts only once a base exists. For example, a first call with 10 sets
        // the base to 10 and writes the target, and a later call showing 10 again is a put-back.
        bool isChanged = _isChanged && _gameCost is { };
        if (!isChanged && (current <= 0 || current == _written)) return null;

        int gameCost = _gameCost ??= current;
        int cost = _isFree ? 0 : RefreshCost.Target(gameCost, _settings);
        bool isPutBack = _written is { } && !isChanged;
        _written = cost;
        _isChanged = false;
        // _written is kept even when no write is returned, so a matching current is skipped next
        // time.
        return cost == current ? null : new CostWrite(cost, gameCost, isPutBack);
    }
}
