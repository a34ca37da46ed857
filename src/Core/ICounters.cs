/*
 * Reads and writes whole-number counters by string key.
 */
namespace MoreRewards.Core;

public interface ICounters
{
    int Get(string key);
    void Set(string key, int value);
}
