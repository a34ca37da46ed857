using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using MoreRewards.Core;

namespace MoreRewards.Adapters
{
    // Counts the run's perks from the grants, once a second and whenever an offer is
    // shaped. A count only runs again when the run, its save, the grants or the screen's
    // switch changed.
    internal static class PerkWatch
    {
        private const float CheckSeconds = 1f;
        private static float _nextCheckAt;
        private static (IntPtr Planning, int Saved, object Grants, bool Live) _seen;

        public static Func<IReadOnlyList<MrGrant>> Grants { get; set; } = () => Array.Empty<MrGrant>();

        public static void Tick(float now)
        {
            if (now < _nextCheckAt) return;
            _nextCheckAt = now + CheckSeconds;
            Refresh();
        }

        public static void Refresh()
        {
            var planning = LiveScreen.IsOn ? RunGame.Planning() : null;
            var grants = Grants();
            var state = (planning?.Pointer ?? IntPtr.Zero, planning?._SaveCache_k__BackingField?.Count ?? -1, (object)grants, LiveScreen.IsOn);
            if (state.Equals(_seen)) return;
            _seen = state;
            LiveScreen.UsePerks(planning == null
                ? Perks.None
                : Perks.Of(grants, planning.HasActivated));
        }
    }
}
