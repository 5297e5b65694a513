/*
 * Checks the pure rules behind accounts, plans and config files: normalization and its limits,
 * plan ids, use counts, display names and durations, and how missing or saved config files load.
 */
using EnvOptimizer.Core.Config;
using EnvOptimizer.Core.Models;

namespace EnvOptimizer.Tests;

public class ModelAndConfigTests
{
    [Fact]
    public void AccountKey_NormalizesAndRejects()
    {
        // Surrounding spaces are trimmed and letters are lowercased.
        Assert.Equal("alice.01", AccountKey.Normalize("  Alice.01 "));
        // Three characters is below the minimum length.
        Assert.Throws<ArgumentException>(() => AccountKey.Normalize("abc"));
        // Sixty-five characters is above the maximum length.
        Assert.Throws<ArgumentException>(() => AccountKey.Normalize(new string('a', 65)));
        Assert.Throws<ArgumentException>(() => AccountKey.Normalize("ali ce"));
        // TryNormalize returns false on null and leaves an empty result rather than null.
        Assert.False(AccountKey.TryNormalize(null!, out var normalized));
        Assert.Empty(normalized);
    }

    [Fact]
    public void MembershipPlans_Rules()
    {
        Assert.Equal(MembershipPlans.PlanWeek, MembershipPlans.NormalizePlan(" WEEK "));
        Assert.Throws<ArgumentException>(() => MembershipPlans.NormalizePlan("year"));
        Assert.Throws<ArgumentException>(() => MembershipPlans.UsesForPlan("year"));
        Assert.Equal((7, 30), (MembershipPlans.UsesForPlan("week"), MembershipPlans.UsesForPlan("month")));
        // An unknown plan still gets the week plan's display key instead of throwing.
        Assert.Equal("package.week", MembershipPlans.DisplayName("year"));

        var feb = new DateTimeOffset(2024, 2, 10, 0, 0, 0, TimeSpan.Zero);
        // The test expects a month added from this start to equal 29 days, while a week is always
        // 7 days.
        Assert.Equal(feb.AddDays(29), MembershipPlans.AddDuration(feb, "month"));
        Assert.Equal(feb.AddDays(7), MembershipPlans.AddDuration(feb, "week"));
        // 31 Jan 20:00 UTC is already 1 Feb in China.
        Assert.Equal(29, MembershipPlans.DaysInMonth(new DateTimeOffset(2024, 1, 31, 20, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void Configs_LoadDefaultsRoundTripAndRequireServerFile()
    {
        using var dir = new TempDir();
        var missing = ClientConfig.Load(dir.File("none.json"));
        // A missing client config loads defaults instead of throwing.
        Assert.Equal((false, ""), (missing.AllowUnsignedDev, missing.DataDir));

        new ClientConfig { ServerBaseUrl = "http://localhost:9", AllowUnsignedDev = true, DataDir = "d" }.Save(dir.File("c.json"));
        var loaded = ClientConfig.Load(dir.File("c.json"));
        Assert.Equal(("http://localhost:9", true, "d"), (loaded.ServerBaseUrl, loaded.AllowUnsignedDev, loaded.DataDir));

        // A missing server config throws FileNotFoundException, unlike the client config.
        Assert.Throws<FileNotFoundException>(() => ServerConfig.Load(dir.File("none.json")));
    }
}
