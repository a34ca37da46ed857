using System.Collections.Generic;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// The game facts for one reward, pulled out of the game's own
/// <c>RewardOptionInfo</c> (and, for the requirements, its
/// <c>RewardConditionInfo</c>s). Everything here is an ordinary value, although
/// the reading of it has to go through the game's deserialiser because its
/// fields are not ordinary properties; what the rules then do is decided
/// entirely by the core.
internal sealed record PlanRow(
    int Id,
    string Name,
    string Desc,
    string Icon,
    int LvUpCost,
    bool IsAvailable,
    bool IsReget,
    int DemoTwoMode,
    int EndlessMode,
    IReadOnlyList<int> Characters,
    IReadOnlyList<string> CharacterNames,
    IReadOnlyList<int> Needs,
    IReadOnlyList<string> NeedNames,
    int FromDay,
    string Category,
    RewardLife Life);
