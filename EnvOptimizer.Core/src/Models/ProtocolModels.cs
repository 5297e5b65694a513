/*
 * Record types carrying entitlement, lease and authorization data; a status response pairs an
 * entitlement view with a signed lease envelope, server time and grace hours.
 */
using System.Text.Json.Serialization;
using EnvOptimizer.Core.Crypto;

namespace EnvOptimizer.Core.Models;

public sealed record EntitlementView(
    string Account,
    string PlanCode,
    string PlanName,
    DateTimeOffset ActivatedAt,
    DateTimeOffset ExpiresAt,
    long RemainingSeconds,
    int RenewalCount,
    string State,
    int UsesTotal = 0,
    int UsesRemaining = 0)
{
    /// <summary>
    /// Never makes the derived count serialize even when a global ignore-default setting would drop
    /// zero. Math.Max clamps to zero, so total 5 with remaining 7 yields 0, not -2.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public int UsesUsed => Math.Max(0, UsesTotal - UsesRemaining);
}

public sealed record StatusResponse(
    EntitlementView Entitlement,
    SignedEnvelope Lease,
    DateTimeOffset ServerTime,
    int GraceHours,
    string Account);

/// <summary>
/// The usage counts default to zero when omitted.
/// </summary>
public sealed record LeasePayload(
    string LeaseId,
    string Account,
    string PlanCode,
    string PlanName,
    DateTimeOffset ActivatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset IssuedAt,
    int GraceHours,
    IReadOnlyList<string> Features,
    string ServerVersion,
    int UsesTotal = 0,
    int UsesRemaining = 0);

public sealed partial record AuthorizeRequest(
    string FeatureId,
    string Account,
    string DeviceId,
    string CachedVersion,
    SignedEnvelope? Confirmation = null);
