using System.Text.Json.Serialization;
namespace EnvOptimizer.Core.Models;

/// <summary>Package store with its schema and catalog version.</summary>
public sealed record PackageStorePayload(int Schema, string CatalogVersion, IReadOnlyList<PackageRecord> Packages);

/// <summary>Handshake request sent by the client.</summary>
public sealed record HandshakeRequest(
    string ClientVersion,
    string DeviceId,
    string Account,
    string ClientNonce,
    string WrappedKey,
    string KeyId,
    string? AuthToken = null);

/// <summary>Handshake response returned by the API.</summary>
public sealed record HandshakeResponse(
    string SessionId,
    DateTimeOffset ServerTime,
    int GraceHours,
    string MemberBinding,
    string ServerNonce,
    string Proof);

/// <summary>Proof inputs of a handshake.</summary>
public sealed record HandshakeProof(string ClientNonce, string ServerNonce, string SessionId);

/// <summary>Generic API error response.</summary>
public sealed record ApiError(string Code, string Message, string? Detail = null);

/// <summary>Status request for an account.</summary>
public sealed record StatusRequest(string Account);
