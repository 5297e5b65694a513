/*
 * Immutable records hold token and ticket payloads keyed by feature, version, hash, account,
 * device, session, nonce and expiry, plus a file integrity manifest and an error code and message.
 */
using System;
using System.Collections.Generic;

namespace EnvOptimizer.Core.Models;

public sealed record ExecTokenPayload(
    string FeatureId,
    string Version,
    string BundleSha256,
    string Account,
    string DeviceId,
    string SessionId,
    string Nonce,
    DateTimeOffset ExpiresAt);

public sealed record DownloadTicketPayload(
    string FeatureId,
    string Version,
    string PackageSha256,
    string Account,
    string DeviceId,
    string SessionId,
    string Nonce,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Value equality compares path, hash text and size together.
/// </summary>
public sealed record IntegrityFile(string Path, string Sha256, long Size);

public sealed record IntegrityPayload(
    string AppVersion,
    DateTimeOffset BuiltAt,
    IReadOnlyList<IntegrityFile> Files,
    string CrossToken);

public sealed record DownloadError(string Code, string Message);
