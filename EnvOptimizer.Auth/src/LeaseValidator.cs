using System.Security.Cryptography;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer.Auth;

/// <summary>
/// Result of offline lease verification.
/// </summary>
public sealed record LeaseCheck(
    bool Valid,
    string? Reason,
    LeasePayload? Lease,
    DateTimeOffset ValidUntil,
    bool ClockAnomaly);

/// <summary>
/// Fail-closed lease validator.
/// 
/// Verification order:
/// 1. Instance account and envelope present.
/// 2. Signature against the trusted public key.
/// 3. Instance account binding.
/// 4. Clock anomaly detection beyond +-5 minutes.
/// 5. Lease expiry.
/// 6. Local grace window expiry.
/// </summary>
public sealed class LeaseValidator : IDisposable
{
    private readonly RSA _publicKey = TrustedKeys.LoadPublicKey();
    private readonly object _gate = new();

    /// <summary>
    /// Always returns a LeaseCheck and never throws. Each failure reports its reason, and Valid is
    /// true only once every check passes.
    /// </summary>
    public LeaseCheck Validate(
        SignedEnvelope? envelope,
        string expectedAccount,
        DateTimeOffset now,
        DateTimeOffset? lastSeenUtc)
    {
        if (string.IsNullOrWhiteSpace(expectedAccount))
            return new LeaseCheck(false, "Instance account is required for lease validation.", null, DateTimeOffset.MinValue, false);

        if (envelope is null)
            return new LeaseCheck(false, "No lease present.", null, DateTimeOffset.MinValue, false);

        LeasePayload lease;
        try
        {
            lock (_gate)
            {
                // The check is made under a lock because the single RSA instance is shared across
                // callers.
                lease = SignedJson.Verify<LeasePayload>(envelope, _publicKey, SignedJson.LeaseSignatureDomain);
            }
        }
        catch (Exception ex)
        {
            return new LeaseCheck(false, "Lease signature invalid: " + ex.Message, null, DateTimeOffset.MinValue, false);
        }

        // Hard instance binding - any mismatch is fatal
        if (!string.Equals(lease.Account, expectedAccount, StringComparison.Ordinal))
            return new LeaseCheck(false, "Instance binding mismatch (account changed).", lease, DateTimeOffset.MinValue, false);

        // Fail-closed: calculate hard local validity considering grace
        var graceHours = lease.GraceHours > 0 ? lease.GraceHours : 24;
        // The earlier of expiry and issue plus grace. Issued 10:00 with 24 h grace and expiring in
        // 30 days gives next day 10:00. A lease with no grace value gets 24 h.
        var localValidUntil = lease.ExpiresAt < lease.IssuedAt.AddHours(graceHours)
            ? lease.ExpiresAt
            : lease.IssuedAt.AddHours(graceHours);

        // Clock manipulation detection (+- 5 min tolerance)
        if (now < lease.IssuedAt.AddMinutes(-5))
            return new LeaseCheck(false, "Clock anomaly: local time is before lease issue.", lease, localValidUntil, true);

        // The last online contact is the floor. A clock more than 5 minutes behind it is treated
        // as tampering.
        if (lastSeenUtc is { } seen && now < seen.AddMinutes(-5))
            return new LeaseCheck(false, "Clock went backwards.", lease, localValidUntil, true);

        if (lease.ExpiresAt <= now)
            return new LeaseCheck(false, "Lease expired.", lease, localValidUntil, false);

        // Hard stop after the local grace window
        if (localValidUntil <= now)
            return new LeaseCheck(false, "Lease local grace expired - must reconnect to validate.", lease, localValidUntil, false);

        return new LeaseCheck(true, "Lease valid.", lease, localValidUntil, false);
    }

    public void Dispose()
    {
        _publicKey.Dispose();
    }
}
