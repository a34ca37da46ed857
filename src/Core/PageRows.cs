/*
 * Positional records hold the mod's shop, ban, setting and page data; their properties are
 * init-only, so changed copies come from with-expressions rather than mutation.
 */
using System.Collections.Generic;

namespace MoreRewards.Core;

public sealed record ShopRow(int Id, string Name, string Desc, string Icon, int Cost, int Price,
    string Why, RewardLife Life, string Category, bool IsEarly);

/// <summary>
/// Record equality compares Names with the list's own Equals, so two rows whose names sit in
/// separate List or array instances are unequal even with identical contents.
/// </summary>
public sealed record BanRow(int Head, IReadOnlyList<string> Names, int Refund);

public sealed record SettingRow(
    string Key, string Section, string Name, SettingKind Kind, string Value,
    int Min, int Max, IReadOnlyList<string> Options, string Desc, bool IsRestart, bool IsShown);

public sealed record PageSetup(
    Language Language, ScreenSettings Settings, int GamePin,
    IReadOnlyList<RewardLock> Extras, IReadOnlyDictionary<int, RewardLife> Lives,
    float InterestRate, int InterestCap);
