/*
 * Holds the two plan ids that the rest of MembershipPlans accepts.
 */
namespace EnvOptimizer.Core.Models;

public static partial class MembershipPlans
{
    public const string PlanWeek = "week";
    public const string PlanMonth = "month";
}
