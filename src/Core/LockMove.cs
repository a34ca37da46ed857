/*
 * Enumerates the five kinds of lock move the mod distinguishes.
 */
namespace MoreRewards.Core;

public enum LockMove
{
    UnpinGame,
    RemoveExtra,
    PinGame,
    AddExtra,
    Full
}
