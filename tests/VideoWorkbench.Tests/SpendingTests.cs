/*
 * Checks the spending quote's price arithmetic and the rule tying the daily limit to the per-task
 * limit.
 */
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class SpendingTests
{
    [Fact]
    public void QuoteUsesTheUserPriceAndRoundsUpToFourDecimals()
    {
        var settings = new BudgetSettings { UnitPrices = new() { ["tts"] = 0.33335m } };
        // Three units at the user's price of 0.33335 give 1.00005, which rounds up to 1.0001. The
        // 9 in the quote is ignored because a user price exists for "tts".
        Assert.Equal(1.0001m, new SpendingQuote("配音", "tts", 3, 9m, "按字").Estimate(settings));
        // With no user price for "other", the quote's own price is used: 3 × 0.5 = 1.5. A null
        // price gives a null estimate.
        Assert.Equal(1.5m, new SpendingQuote("配音", "other", 3, 0.5m, "按字").Estimate(settings));
        Assert.Null(new SpendingQuote("配音", "other", 3, null, "按字").Estimate(settings));
    }

    [Fact]
    public void BudgetRejectsADailyLimitBelowTheTaskLimit()
    {
        new BudgetSettings().Validate();
        Assert.Throws<ArgumentException>(() => new BudgetSettings { DailyLimit = 20m }.Validate());
    }
}
