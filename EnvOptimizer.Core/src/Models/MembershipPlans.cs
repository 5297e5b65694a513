/*
 * Validates plan codes and derives use counts and expiry times, measuring month length on the
 * UTC+8 calendar. The zone is resolved once at type initialization: the Windows identifier is
 * tried first, then the IANA one, then a fixed-offset zone is built.
 */
namespace EnvOptimizer.Core.Models;

public static partial class MembershipPlans
{
    private static readonly TimeZoneInfo ChinaZone = ResolveChinaZone();

    public static string NormalizePlan(string plan)
    {
        var normalized = (plan ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized != PlanWeek && normalized != PlanMonth)
        {
            throw new ArgumentException("plan must be week or month");
        }

        return normalized;
    }

    /// <summary>
    /// This does not validate, so any code other than the month code displays as the week package.
    /// </summary>
    public static string DisplayName(string planCode) => planCode == PlanMonth ? "package.month" : "package.week";

    public static int UsesForPlan(string planCode) => NormalizePlan(planCode) == PlanMonth ? 30 : 7;

    public static DateTimeOffset AddDuration(DateTimeOffset from, string planCode)
    {
        return NormalizePlan(planCode) == PlanWeek
            ? from.AddDays(7)
            : from.AddDays(DaysInMonth(from));
    }

    public static int DaysInMonth(DateTimeOffset from)
    {
        // Converting first matters near month ends: an instant late on a month's last UTC day is
        // already in the next month at UTC+8, so that month's length is used.
        var local = TimeZoneInfo.ConvertTime(from, ChinaZone);
        return DateTime.DaysInMonth(local.Year, local.Month);
    }

    private static TimeZoneInfo ResolveChinaZone()
    {
        foreach (var id in new[] { "China Standard Time", "Asia/Shanghai" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.CreateCustomTimeZone("UTC+08:00", TimeSpan.FromHours(8), "China Standard Time", "China Standard Time");
    }
}
