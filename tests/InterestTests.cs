/*
 * Drives interest through the shared plugin run, and each test starts a new run. SettleWith
 * empties the points, adds a chosen amount and settles a day, so the interest paid can be read
 * back. Settings given to run.Set revert when disposed, and run.Wait comes before settling so a
 * change takes effect.
 */
using Xunit;

namespace MoreRewards.Tests;

[Collection("plugin")]
public sealed class InterestTests
{
    private readonly PluginRun run;

    public InterestTests(PluginRun run)
    {
        this.run = run;
        run.NewRun();
    }

    private int SettleWith(int points)
    {
        // Spending exactly the current points first means the interest depends only on the amount
        // added.
        run.Results.TrySpendSurvivalPoint(run.Results.GetSurvivalPoint());
        run.Results.AddSurvivalPoint(points);
        run.Results.SettleDailySurvivalPoints();
        return run.Results.LastInterest;
    }

    [Fact]
    public void InterestRate_and_MaxInterest_change_what_a_day_pays_and_0_gives_the_games_back()
    {
        Assert.Equal(10, SettleWith(400));
        using (run.Set("Interest", "InterestRate", 20))
        {
            var cap = run.Set("Interest", "MaxInterest", 30);
            run.Wait();
            // At 20% with a cap of 30, 200 points earn 40 but pay 30, while 100 points pay 20.
            Assert.Equal(30, SettleWith(200));
            Assert.Equal(20, SettleWith(100));
            // Disposing the cap alone brings back 10 while the rate stays at 20.
            Assert.Contains("interest is back to the game's cap of 10", run.LogOf(cap.Dispose));
            Assert.Equal(10, SettleWith(200));
        }
        // Leaving the rate's scope logs the return to 5%. After that, 100 points pay 5 and 3
        // points still pay 1.
        Assert.Contains("interest rate is back to the character's own, 5%", run.LogOf(() => run.Wait()));
        Assert.Equal(5, SettleWith(100));
        Assert.Equal(1, SettleWith(3));
    }
}
