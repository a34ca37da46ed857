/*
 * Delegate giving an id for a group from those offered, or null.
 */
using System.Collections.Generic;

namespace MoreRewards.Core;

public delegate int? RewardDraw(int groupId, IReadOnlyList<int> offeredSoFar);
