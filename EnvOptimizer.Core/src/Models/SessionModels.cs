using System.Text.Json.Serialization;
using EnvOptimizer.Core.Crypto;

namespace EnvOptimizer.Core.Models;

/// <summary>
/// Request to authorize an exec session (control plane).
/// The client never directly fetches the package URL; the package key is returned
/// via SecureBox encrypted with a key derived from this request's nonce (forward secrecy).
/// </summary>
/// <param name="FeatureId">Feature id to run.</param>
/// <param name="Account">Account making the request.</param>
/// <param name="DeviceId">Device fingerprint hash.</param>
public sealed partial record AuthorizeRequest
{
    /// <summary>Per-request cryptographically strong random nonce.</summary>
    [JsonPropertyName("clientNonce")] public string ClientNonce { get; init; } = string.Empty;

    /// <summary>Optional client public key (reserved for future compatibility).</summary>
    [JsonPropertyName("clientPublicKey")] public string? ClientPublicKey { get; init; }
}

/// <summary>
/// Server response to authorization: content summary, session token, and download ticket.
/// </summary>
/// <param name="FeatureId">Feature id.</param>
/// <param name="Version">Latest version name.</param>
/// <param name="BundleSha256">SHA-256 (X-SHA256) of the bundle, used for local data cache validation.</param>
/// <param name="PackageSha256">SHA-256 of the package archive.</param>
/// <param name="PackageSize">Package size in bytes.</param>
/// <param name="UpToDate">True if the client's local version is already latest.</param>
/// <param name="ExecToken">Signed execution token.</param>
/// <param name="DownloadTicket">Signed download ticket.</param>
/// <param name="ServerTime">Server UTC time.</param>
public sealed record AuthorizeResponse(
    [property: JsonPropertyName("featureId")] string FeatureId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("bundleSha256")] string BundleSha256,
    [property: JsonPropertyName("packageSha256")] string PackageSha256,
    [property: JsonPropertyName("packageSize")] long PackageSize,
    [property: JsonPropertyName("upToDate")] bool UpToDate,
    [property: JsonPropertyName("execToken")] SignedEnvelope ExecToken,
    [property: JsonPropertyName("downloadTicket")] SignedEnvelope DownloadTicket,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime);

/// <summary>
/// Package key exchange request (after receiving the download URL).
/// </summary>
/// <param name="FeatureId">Feature id.</param>
/// <param name="Account">Account.</param>
/// <param name="DeviceId">Device fingerprint.</param>
/// <param name="ExecToken">Signed execution token returned by authorize.</param>
public sealed record ExecRequest(
    [property: JsonPropertyName("featureId")] string FeatureId,
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("execToken")] SignedEnvelope ExecToken);

/// <summary>
/// Package key exchange response: package key encrypted with SecureBox.
/// </summary>
/// <param name="FeatureId">Feature id.</param>
/// <param name="Version">Version name.</param>
/// <param name="BundleSha256">SHA-256 of the bundle.</param>
/// <param name="PackageSha256">SHA-256 of the package archive (client re-verifies before decryption).</param>
/// <param name="PackageKey">Package key encrypted with SecureBox.</param>
/// <param name="ServerTime">Server UTC time.</param>
public sealed record ExecResponse(
    [property: JsonPropertyName("featureId")] string FeatureId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("bundleSha256")] string BundleSha256,
    [property: JsonPropertyName("packageSha256")] string PackageSha256,
    [property: JsonPropertyName("packageKey")] SecureBox PackageKey,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime);

/// <summary>
/// Lightweight scan-mode session refresh request.
/// </summary>
/// <param name="DeviceId">Device fingerprint.</param>
public sealed record SessionRefreshRequest([property: JsonPropertyName("deviceId")] string DeviceId);

/// <summary>
/// Lightweight scan-mode session refresh response (no package association, returns session expiry time).
/// </summary>
/// <param name="ServerTime">Server UTC time.</param>
/// <param name="SessionExpiresAt">Session expiry time.</param>
/// <param name="GraceHours">Offline grace hours.</param>
/// <param name="SessionMinutes">Session duration in minutes.</param>
public sealed record SessionRefreshResponse(
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime,
    [property: JsonPropertyName("sessionExpiresAt")] DateTimeOffset SessionExpiresAt,
    [property: JsonPropertyName("graceHours")] int GraceHours,
    [property: JsonPropertyName("sessionMinutes")] int SessionMinutes);
