/*
 * Enumerates three setup steps: skip, check the run, try sending.
 */
namespace MoreRewards.Core;

public enum SetupStep
{
    Skip,
    CheckRun,
    TrySend
}
