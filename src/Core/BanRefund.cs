namespace MoreRewards.Core;

/// <summary>What unbanning a reward gives back.</summary>
public static class BanRefund
{
    /// <summary>
    /// The survival points an unban gives back: the cost the ban was paid at,
    /// at <paramref name="percent"/>, rounded down. A free ban returns nothing.
    /// </summary>
    public static int Of(BanGroup ban, int banCost, int percent)
        => Math.Max(ban.Paid ?? banCost, 0) * Math.Clamp(percent, 0, 100) / 100;
}
