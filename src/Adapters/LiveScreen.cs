using System;
using MoreRewards.Core;

namespace MoreRewards.Adapters
{
    // The rewards screen's live state: the file settings with the run's perks and free
    // bans on top, and the run's book of locks, bans and refreshes.
    internal static class LiveScreen
    {
        private static ScreenSettings _fromConfig = ScreenSettings.Game;

        public static bool IsOn { get; set; }
        public static ScreenSettings Settings { get; private set; } = ScreenSettings.Game;
        public static Perks Perks { get; private set; } = Perks.None;
        public static int Version { get; private set; }
        public static readonly RunBook Book = new RunBook(new GameCounters());

        public static event Action PerksChanged;

        public static int FreeBansLeft => Math.Max(Perks.BanTokens + Book.FreeBansBought - Book.FreeBansUsed, 0);
        public static bool IsFreeRefreshReady => IsOn && Perks.FreeRefreshes > Book.FreeRefreshesUsed;

        public static void Changed() => Version++;
        public static void UseConfig(ScreenSettings settings) { _fromConfig = settings; Rebuild(); }

        public static void UsePerks(Perks perks)
        {
            if (perks == Perks) return;
            Perks = perks;
            Rebuild();
            PerksChanged?.Invoke();
        }

        // A banned reward spends one free ban.
        public static void UseFreeBan()
        {
            Book.UseFreeBan();
            Rebuild();
            PerksChanged?.Invoke();
        }

        public static void AddFreeBans(int count)
        {
            if (count <= 0) return;
            Book.AddFreeBans(count);
            Rebuild();
            PerksChanged?.Invoke();
        }

        public static void UseFreeRefresh()
        {
            Book.UseFreeRefresh();
            PerksChanged?.Invoke();
        }

        // A new game day starts the day's refresh count over.
        public static void NewDay()
        {
            Book.NewDayOfRefreshes();
            PerksChanged?.Invoke();
        }

        // The file settings with the perks and the free bans left.
        private static void Rebuild()
        {
            Settings = _fromConfig.With(Perks, FreeBansLeft);
            Changed();
        }
    }
}
