/*
 * Turns raw ScreenInput knobs into clamped, immutable screen settings. From clamps every number
 * into its range, and With then layers per-run perks and the free-Ban balance on top through a
 * non-destructive copy. Game is the result of a default ScreenInput.
 */
namespace MoreRewards.Core;

// The reward screen's settings, each raw knob clamped into its range.
public sealed record ScreenSettings
{
    /// <summary>
    /// The game's own single lock; MaxLocked never drops below it, and LocksMore compares against
    /// it.
    /// </summary>
    public const int GameMaxLocked = 1;
    public const int MostBanCost = 99;
    public const int MostUnbanRefund = 100;
    public const int MostCashOut = 1_000;
    public const int MostShopMarkup = 200;
    public const int MostShopIncrease = 100;
    public const int MostShopPerDay = 99;

    public int OptionCount { get; private init; }
    public int MaxLocked { get; private init; }
    public bool NoRepeatOnRefresh { get; private init; }

    // Ban button; BanCost falls to zero while free Bans remain.
    public bool BanButton { get; private init; }
    public int BanCost { get; private init; }
    public bool BanWholeLine { get; private init; }
    public int UnbanRefund { get; private init; }

    public bool Labels { get; private init; }
    public int CashOut { get; private init; }
    public bool ShopEnabled { get; private init; }
    public bool ShopHidesUnavailable { get; private init; }
    public int ShopMarkup { get; private init; }
    public int ShopIncrease { get; private init; }
    public ShopReset ShopReset { get; private init; }
    public int ShopPerDay { get; private init; }
    public bool ShopLocked { get; private init; }

    /// <summary>
    /// True only when the settings allow more locks than the game's one.
    /// </summary>
    public bool LocksMore => MaxLocked > GameMaxLocked;

    // +X cards to the offer, +Y locks on top of the game's one
    public ScreenSettings With(Perks perks, int freeBansLeft)
    {
        // Perks can only add cards, and the total stays capped at 20. For example, 5 cards plus 3
        // gives 8.
        var optionCount = System.Math.Min(OptionCount + System.Math.Max(perks.MoreCards, 0), RewardSettings.MostOptions);
        return this with
        {
            OptionCount = optionCount,
            MaxLocked = System.Math.Clamp(
                MaxLocked + System.Math.Max(perks.MoreLocks, 0),
                GameMaxLocked,
                optionCount - 1),
            BanButton = BanButton || freeBansLeft > 0,
            BanCost = freeBansLeft > 0 ? 0 : BanCost // free Bans cost nothing
        };
    }

    // Clamps each raw screen knob into its range.
    public static ScreenSettings From(ScreenInput input)
    {
        // Because at least 3 cards are offered, optionCount - 1 is always at least 2, so the next
        // clamp's range is never empty.
        var optionCount = System.Math.Clamp(input.OptionCount, RewardSettings.GameOptionCount, RewardSettings.MostOptions);
        return new ScreenSettings
        {
            OptionCount = optionCount,
            MaxLocked = System.Math.Clamp(input.MaxLocked, GameMaxLocked, optionCount - 1),
            NoRepeatOnRefresh = input.NoRepeatOnRefresh,
            BanButton = input.BanButton,
            BanCost = System.Math.Clamp(input.BanCost, 0, MostBanCost),
            BanWholeLine = input.BanWholeLine,
            UnbanRefund = System.Math.Clamp(input.UnbanRefund, 0, MostUnbanRefund),
            Labels = input.Labels,
            CashOut = System.Math.Clamp(input.CashOut, 0, MostCashOut),
            ShopEnabled = input.ShopEnabled,
            ShopHidesUnavailable = input.ShopHidesUnavailable,
            ShopMarkup = System.Math.Clamp(input.ShopMarkup, 0, MostShopMarkup),
            ShopIncrease = System.Math.Clamp(input.ShopIncrease, 0, MostShopIncrease),
            ShopReset = input.ShopReset,
            ShopPerDay = System.Math.Clamp(input.ShopPerDay, 0, MostShopPerDay),
            ShopLocked = input.ShopLocked
        };
    }

    /// <summary>
    /// Built from a fresh ScreenInput with every knob clamped like any other input.
    /// </summary>
    public static readonly ScreenSettings Game = From(new ScreenInput());
}
