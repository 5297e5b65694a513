/*
 * Loads a signed catalog of feature descriptors, preferring a fresh copy from AuthService but
 * falling back to a verified on-disk copy. LoadAsync first adopts any cached envelope that passes
 * Verify, then fetches a new envelope, verifies its signature and contents, and rewrites the cache
 * file when the catalog version changed. The accepted payload and the last error are shared state
 * guarded by one lock object and read through the properties. On a network failure a cached
 * catalog is returned with an offline notice; with no cache the exception is rethrown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Auth;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;
using EnvOptimizer.Core.Storage;
using Messages;

namespace EnvOptimizer.Catalog;

public sealed class CatalogService : IDisposable
{
    private readonly AuthService _auth;
    private readonly RSA _publicKey = TrustedKeys.LoadPublicKey();
    private readonly string _cachePath;
    private readonly object _gate = new();
    private CatalogPayload? _catalog;
    private string? _lastError;

    public CatalogService(AuthService auth, string? cachePath = null)
    {
        _auth = auth;
        _cachePath = cachePath ?? AppPaths.CatalogCacheFile;
    }

    public CatalogPayload? Catalog { get { lock (_gate) return _catalog; } }
    public string? LastError { get { lock (_gate) return _lastError; } }
    public IReadOnlyList<FeatureDescriptor> Features { get { lock (_gate) return _catalog?.Features ?? Array.Empty<FeatureDescriptor>(); } }

    public async Task<CatalogPayload> LoadAsync(bool forceRefresh, CancellationToken ct = default)
    {
        // The cache is adopted before the network call so Catalog has a value even if the fetch
        // fails; an unreadable or unverifiable cache yields null rather than an exception.
        var cached = TryLoadCache();
        if (cached is not null) lock (_gate) _catalog = cached;

        try
        {
            var envelope = await _auth.GetCatalogEnvelopeAsync(ct).ConfigureAwait(false);
            var fresh = Verify(envelope);
            // The file is rewritten only when there was no valid cache or the version strings
            // differ ordinally, so a matching version keeps the existing file.
            if (cached is null || !string.Equals(fresh.CatalogVersion, cached.CatalogVersion, StringComparison.Ordinal))
                WriteCache(envelope);
            lock (_gate) { _catalog = fresh; _lastError = null; }
            _auth.SetCatalogVersion(fresh.CatalogVersion);
            return fresh;
        }
        catch (AuthException ex) when (ex.IsNetwork)
        {
            // Only network AuthExceptions land here; verification failures propagate without
            // changing LastError.
            if (cached is not null) { lock (_gate) _lastError = MessageTable.GetOfflineNotice(); return cached; }
            lock (_gate) _lastError = ex.Message;
            throw;
        }
    }

    private CatalogPayload Verify(SignedEnvelope envelope)
    {
        CatalogPayload payload;
        // A signature failure is rewrapped as an AuthException, so callers of LoadAsync handle a
        // single exception type.
        try { lock (_gate) payload = SignedJson.Verify<CatalogPayload>(envelope, _publicKey, MessageTable.GetVerifyContext()); }
        catch (CryptographicException ex) { throw new AuthException(MessageTable.GetErrorCode(), MessageTable.GetSignatureErrorPrefix() + ex.Message, 0, ex); }

        // Only schema 1 with a non-blank version is accepted.
        if (payload.Schema != 1 || string.IsNullOrWhiteSpace(payload.CatalogVersion))
            throw new AuthException(MessageTable.GetErrorCode(), MessageTable.GetInvalidCatalogMessage(), 0, null);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Ids are compared ordinally, so "a" and "A" both pass but a second "a" throws; each
        // feature also needs a non-blank entry and hash, and a size of zero is allowed.
        foreach (var f in payload.Features)
        {
            if (!seen.Add(f.Id)) throw new AuthException(MessageTable.GetErrorCode(), MessageTable.GetDuplicateFeatureMessage() + f.Id, 0, null);
            if (string.IsNullOrWhiteSpace(f.EntryWithinBundle) || string.IsNullOrWhiteSpace(f.Sha256) || f.Size < 0)
                throw new AuthException(MessageTable.GetErrorCode(), MessageTable.GetInvalidFeatureMessage() + f.Id, 0, null);
        }
        return payload;
    }

    private CatalogPayload? TryLoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return null;
            var env = JsonSerializer.Deserialize<SignedEnvelope>(File.ReadAllText(_cachePath), JsonDefaults.Options);
            // The cached envelope passes the same signature and content checks as a network one.
            return env is null ? null : Verify(env);
        }
        catch (Exception ex) { Log.Warn(MessageTable.GetCacheReadWarning() + ex.Message); return null; }
    }

    private void WriteCache(SignedEnvelope envelope)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var json = JsonSerializer.Serialize(envelope, JsonDefaults.Indented);
            // Writing to a uniquely named temporary file and then moving it over the cache means a
            // reader never sees a half-written cache; any failure is only logged.
            var tmp = _cachePath + MessageTable.GetTempSeparator() + Guid.NewGuid().ToString(MessageTable.GetGuidFormat()) + MessageTable.GetTempExtension();
            File.WriteAllText(tmp, json);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex) { Log.Warn(MessageTable.GetCacheWriteWarning() + ex.Message); }
    }

    /// <summary>
    /// Errors while deleting are swallowed.
    /// </summary>
    public void ClearCache() { try { if (File.Exists(_cachePath)) File.Delete(_cachePath); } catch { } }

    /// <summary>
    /// Releases the RSA key; Verify cannot run after this.
    /// </summary>
    public void Dispose() => _publicKey.Dispose();
}
