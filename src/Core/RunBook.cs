/*
 * Keeps one run's reward-screen state as integer counters read and written through ICounters, so
 * the record itself holds nothing but key caches. Locks live in numbered positions packed from
 * zero, which Locks reads and SetLocks rewrites. A Ban marks each card, points it at the head card
 * whose Ban took it and stores the cost on that head; Bans regroups banned cards by head and Unban
 * lifts a whole group. The shop tally keeps a period count, a per-day count and per-card buy days,
 * and free Bans and free refreshes are plain running counts.
 */
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

// A run's locks, bans, shop buys and free refreshes, all kept as named counters.
public sealed class RunBook(ICounters counters)
{
    /// <summary>
    /// Caps both lock key arrays and SetLocks, so locks past the nineteenth are never stored.
    /// </summary>
    public const int MostLocks = 19;

    // One counter per position, written to.
    private static readonly string[] LockKeys = Keys(LockKey, MostLocks);
    /// <summary>
    /// Static key arrays are built once, so lock reads and writes never concatenate strings.
    /// </summary>
    private static readonly string[] LockSlotKeys = Keys(LockSlotKey, MostLocks);

    private const string LockKey = "slmr.lock."; // + position: a card's id
    private const string LockSlotKey = "slmr.lockslot."; // + position: its slot

    private const string BanKey = "slmr.ban."; // + id: set once the card is off the list
    private const string BanPaidKey = "slmr.banpaid."; // + head: 1 + what the Ban cost, so unbanning gets it back
    private const string BanByKey = "slmr.banby."; // + id: the head whose Ban took it

    private const string ShopBuysKey = "slmr.shop.buys"; // shop buys since the current reset period began
    private const string ShopStartKey = "slmr.shop.reset"; // the day the current reset period began
    private const string ShopTodayKey = "slmr.shop.today"; // buys made on the day in ShopDayKey
    private const string ShopDayKey = "slmr.shop.day"; // the day ShopTodayKey is for

    private const string FreeBansUsedKey = "slmr.freebans.used"; // free Bans taken
    private const string FreeBansBoughtKey = "slmr.freebans.bought"; // free Bans earned, bought or given

    private const string BoughtOnKey = "slmr.boughton."; // + id: 1 + the day the card was last bought
    private const string FreeRefreshesUsedKey = "slmr.freerefresh.used"; // free refreshes taken since the last new day

    private static string[] Keys(string prefix, int count)
    {
        // Each key is prefix plus its index, running from 0 to count - 1.
        var keys = new string[count];
        for (var i = 0; i < count; i++) keys[i] = prefix + i;
        return keys;
    }

    // Ban key per card id, built once
    private readonly Dictionary<int, string> _banKeys = [];

    /// <summary>
    /// Caches each card's ban key on first use, since IsBanned runs for every id that Ban and Bans
    /// are given.
    /// </summary>
    private string BanKeyOf(int id) =>
        _banKeys.TryGetValue(id, out var key) ? key : _banKeys[id] = BanKey + id;

    // locks

    public IReadOnlyList<RewardLock> Locks()
    {
        var locks = new List<RewardLock>();
        for (var i = 0; i < MostLocks; i++)
        {
            var id = counters.Get(LockKeys[i]);
            // Positions are packed from zero, so the first position holding an id of 0 or less
            // ends the list and nothing after it is read.
            if (id <= 0) break;
            locks.Add(new RewardLock(id, counters.Get(LockSlotKeys[i])));
        }

        return locks;
    }

    public void SetLocks(IReadOnlyList<RewardLock> locks)
    {
        // The old count is read before anything is written, so positions the new list no longer
        // fills can be zeroed. With 4 stored and 2 given, positions 2 and 3 become 0 and Locks
        // then stops at 2.
        var old = Locks().Count;
        var now = System.Math.Min(locks.Count, MostLocks);
        for (var i = 0; i < now; i++)
        {
            counters.Set(LockKeys[i], locks[i].Id);
            counters.Set(LockSlotKeys[i], locks[i].Slot);
        }

        for (var i = now; i < old; i++)
        {
            counters.Set(LockKeys[i], 0);
            counters.Set(LockSlotKeys[i], 0);
        }
    }

    // bans

    public bool IsBanned(int id) => counters.Get(BanKeyOf(id)) > 0;

    // Bans head and every id not yet banned, each recorded against head. What
    // the Ban cost is kept on head, and only when head itself was newly banned.
    // The ids newly banned are returned.
    public IReadOnlyList<int> Ban(int head, IEnumerable<int> ids, int paid)
    {
        var banned = new List<int>();
        // Prepend and Distinct put head first and handle it once, even when ids repeats it. Ids
        // that are already banned are skipped, so their BanBy still points at the earlier head.
        foreach (var id in ids.Prepend(head).Distinct().Where(id => !IsBanned(id)))
        {
            counters.Set(BanKeyOf(id), 1);
            counters.Set(BanByKey + id, head);
            banned.Add(id);
        }

        // Ban(5, [5, 7, 9], 3) with 7 already banned bans 5 and 9 and stores 4 on head 5. A
        // negative cost is stored as 0 + 1.
        if (banned.Contains(head)) counters.Set(BanPaidKey + head, System.Math.Max(paid, 0) + 1);

        return banned;
    }

    // The banned ids among ids, grouped by the head whose Ban took them, in
    // the order their heads first appear.
    public IReadOnlyList<BanGroup> Bans(IEnumerable<int> ids)
    {
        var members = new Dictionary<int, List<int>>();
        var heads = new List<int>();
        foreach (var id in ids.Distinct())
        {
            if (!IsBanned(id)) continue;
            // Every banned id files under its head; a banned id with no BanBy files under itself.
            var head = HeadOf(id);
            if (!members.TryGetValue(head, out var group))
            {
                members[head] = group = [];
                heads.Add(head);
            }

            group.Add(id);
        }

        return heads.Select(head => new BanGroup(head, members[head], PaidFor(head))).ToList();
    }

    // Lifts every ban in head's line and returns the line. Null when head
    // heads no banned line among ids.
    public BanGroup? Unban(int head, IEnumerable<int> ids)
    {
        // Only the members found among ids are lifted. Banned cards of the same line that are
        // missing from ids stay banned, with BanBy still pointing at head.
        var group = Bans(ids).FirstOrDefault(group => group.Head == head);
        if (group is null) return null;

        foreach (var id in group.Members)
        {
            counters.Set(BanKeyOf(id), 0);
            counters.Set(BanByKey + id, 0);
        }

        // The returned group was built before this line, so it still carries the cost that was
        // cleared here.
        counters.Set(BanPaidKey + head, 0);
        return group;
    }

    // The head of id's line; id itself when no ban took it
    private int HeadOf(int id)
    {
        var head = counters.Get(BanByKey + id);
        // A BanBy of 0 means no head is recorded, so ids used as heads must be positive.
        return head > 0 ? head : id;
    }

    // What head's Ban cost, stored as 1 + the cost; null when nothing was recorded.
    private int? PaidFor(int head)
    {
        var paid = counters.Get(BanPaidKey + head);
        return paid > 0 ? paid - 1 : null;
    }

    public int FreeBansUsed => counters.Get(FreeBansUsedKey);

    public void UseFreeBan() => counters.Set(FreeBansUsedKey, FreeBansUsed + 1);

    // Earned, bought, given: every grant lands in this one balance
    public int FreeBansBought => counters.Get(FreeBansBoughtKey);

    /// <summary>
    /// Negative counts add nothing.
    /// </summary>
    public void AddFreeBans(int count) =>
        counters.Set(FreeBansBoughtKey, FreeBansBought + System.Math.Max(count, 0));

    // shop

    // True when id was last bought on day; stored as 1 + day, so 0 means never.
    public bool WasBoughtOn(int id, int day) => counters.Get(BoughtOnKey + id) == day + 1;

    /// <summary>
    /// Stores 1 + day, so a stored 0 can only mean never bought.
    /// </summary>
    public void RecordBuy(int id, int day) => counters.Set(BoughtOnKey + id, day + 1);

    // The buys in the current reset period and the buys made on day; the
    // period's count drops to zero once the reset has run out.
    public ShopTally Shop(int day, ShopReset reset)
    {
        // The period count reads as zero once the reset has run out; the stored value is
        // overwritten on the next buy.
        var buys = HasRiseRunOut(day, reset) ? 0 : counters.Get(ShopBuysKey);
        // Today's count only holds while ShopDayKey matches day, so a new day reads as 0 without
        // anything being written.
        var today = counters.Get(ShopDayKey) == day ? counters.Get(ShopTodayKey) : 0;
        return new ShopTally(buys, today);
    }

    public void RecordShopBuy(int day, ShopReset reset)
    {
        var shop = Shop(day, reset);
        // A period begins with the first buy after a run-out, or with the first buy ever, not on a
        // fixed calendar.
        if (shop.Buys == 0) counters.Set(ShopStartKey, day);
        counters.Set(ShopBuysKey, shop.Buys + 1);
        counters.Set(ShopDayKey, day);
        counters.Set(ShopTodayKey, shop.Today + 1);
    }

    private bool HasRiseRunOut(int day, ShopReset reset)
    {
        var start = counters.Get(ShopStartKey);
        // Week, with the period begun on day 10: day 16 gives 6 < 7 and still counts, day 17 runs
        // out, and any day before 10 also runs out.
        return reset switch
        {
            ShopReset.Day => day != start,
            ShopReset.Week => day - start >= 7 || day < start,
            ShopReset.Never => false,
            _ => throw new System.ArgumentOutOfRangeException(nameof(reset), reset, null),
        };
    }

    // refreshes

    public int FreeRefreshesUsed => counters.Get(FreeRefreshesUsedKey);

    public void UseFreeRefresh() => counters.Set(FreeRefreshesUsedKey, FreeRefreshesUsed + 1);

    /// <summary>
    /// Clears the used count, so all free refreshes are available again.
    /// </summary>
    public void NewDayOfRefreshes() => counters.Set(FreeRefreshesUsedKey, 0);

}
