/*
 * Tests RetentionPolicy. The cutoff is today minus the retention in days, with a floor of 30, so a
 * retention of 7 still keeps 30 days. A day on the cutoff is kept and only earlier days expire.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class RetentionPolicyTests
{
    static readonly DateOnly Today = new(2025, 3, 31);

    [Fact]
    public void Retention_below_the_minimum_still_keeps_thirty_days()
    {
        Assert.Equal(new DateOnly(2025, 3, 1), RetentionPolicy.CutoffDate(Today, 7));
        Assert.Equal(new DateOnly(2024, 12, 31), RetentionPolicy.CutoffDate(Today, 90));
    }

    [Fact]
    public void Cutoff_day_is_kept_and_the_day_before_expires()
    {
        Assert.False(RetentionPolicy.IsExpired(new(2025, 3, 1), Today, 30));
        Assert.True(RetentionPolicy.IsExpired(new(2025, 2, 28), Today, 30));
    }
}
