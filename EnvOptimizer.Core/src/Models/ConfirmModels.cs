using EnvOptimizer.Core.Crypto;

namespace EnvOptimizer.Core.Models;

/// <summary>客户端发起升级确认的请求。</summary>
public sealed record ConfirmRequest(
    string Account,
    string DeviceId,
    IReadOnlyList<string> FeatureIds,
    string? IdempotencyKey = null);

/// <summary>confirmToken 内部的签名 payload。</summary>
public sealed record ConfirmTokenPayload(
    string ConfirmationId,
    string Account,
    string DeviceId,
    IReadOnlyList<string> FeatureIds,
    DateTimeOffset ExpiresAt);

/// <summary>升级确认响应。</summary>
public sealed record ConfirmResponse(
    string ConfirmationId,
    SignedEnvelope Confirmation,
    EntitlementView Entitlement,
    SignedEnvelope Lease,
    DateTimeOffset ExpiresAt,
    DateTimeOffset ServerTime);

/// <summary>账号权益授予响应。</summary>
public sealed record AccountGrantResponse(
    EntitlementView Entitlement,
    SignedEnvelope Lease,
    DateTimeOffset ServerTime);
