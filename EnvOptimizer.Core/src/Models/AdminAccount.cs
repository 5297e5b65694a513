/*
 * Declares immutable records for an admin's view of an account and for the payloads of account
 * register, login, refresh and logout requests.
 */
using System;

namespace EnvOptimizer.Core.Models {
    public sealed record AdminAccountView(
        string Account,
        string PlanCode,
        string PlanName,
        DateTimeOffset ActivatedAt,
        DateTimeOffset ExpiresAt,
        int RenewalCount,
        string State,
        // 以下字段均带默认值以保证向后兼容。
        int UsesTotal = 0,
        int UsesRemaining = 0,
        DateTimeOffset? DisabledAt = null,
        string? DisabledBy = null,
        string? DisableReason = null,
        DateTimeOffset? DeletedAt = null);

    /// <summary>
    /// DeviceId may be omitted here and in the login request, in which case it is null.
    /// </summary>
    public sealed record AccountRegisterRequest(string Account, string Password, string? DeviceId = null);
    public sealed record AccountLoginRequest(string Account, string Password, string? DeviceId = null);
    public sealed record AccountRefreshRequest(string RefreshToken);
    /// <summary>
    /// Both tokens are optional, so a logout request may carry either one, both or neither.
    /// </summary>
    public sealed record AccountLogoutRequest(string? AccessToken = null, string? RefreshToken = null);
}
