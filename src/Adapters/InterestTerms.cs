/*
 * Holds a float rate and an integer cap together as one immutable value.
 */
namespace MoreRewards.Adapters
{
    internal readonly record struct InterestTerms(float Rate, int Cap);
}
