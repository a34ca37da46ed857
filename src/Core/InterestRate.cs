/*
 * Converts a percentage rate into the game's scaled units and back.
 */
namespace MoreRewards.Core;

public static class InterestRate
{
    public const int GameRate = 5;
    public const int DefaultRate = 0;
    public const int MostRate = 100;

    public static int? From(int interestRate)
    {
        return interestRate > 0 ? Math.Min(interestRate, MostRate) : null;
    }

    public static int Units(int rate, float scaling)
    {
        // Midpoints round to even: rate 5 with scaling 1000 gives 50, and with scaling 10 it gives
        // 0.
        return (int)Math.Round((double)rate * scaling / 100);
    }

    public static float GameValue(int units, float scaling)
    {
        return units / scaling;
    }
}
