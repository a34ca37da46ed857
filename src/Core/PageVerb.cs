namespace MoreRewards.Core;

/// <summary>
/// Enumerates the actions a page request can name, pin through focus.
/// </summary>
public enum PageVerb
{
    Pin,
    Ban,
    Shop,
    ShopBuy,
    CashOut,
    Bans,
    Unban,
    Settings,
    Set,
    Focus
}
