/*
 * Keeps a client's membership state against a licensing server and on disk. It binds an account
 * and auth token to a SessionClient, sends sealed requests through one retry path, and persists a
 * signed lease, server times, catalog version and per-feature package keys through SecureStore.
 * Sealed posts go through SendAsync, which handshakes when there is no session, retries once after
 * a fresh handshake on session errors, and updates Online and LastError. When the server cannot be
 * reached, access falls back to the persisted lease, which LeaseValidator checks offline against
 * the bound account and the local clock. Subscribe and Confirm refuse to run until SetAccount has
 * bound a non-empty account.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;
using EnvOptimizer.Core.Storage;

namespace EnvOptimizer.Auth;

public sealed class AuthService : IDisposable
{
    /// <summary>
    /// Owns the session, handshake and sealed transport; its Account and AuthToken are kept equal
    /// to the fields below.
    /// </summary>
    private readonly SessionClient _client;
    private readonly ClientState _state;
    private readonly string _statePath;
    private bool _disposed;
    /// <summary>
    /// Verifies the persisted lease offline; disposed together with the client in Dispose.
    /// </summary>
    private readonly LeaseValidator _leaseValidator = new();
    /// <summary>
    /// Guards _state, Entitlement, Online, LastError and Save; network awaits happen outside it.
    /// </summary>
    private readonly object _gate = new();

    // Instance-bound account used for all requests
    private string _account = string.Empty;

    // Auth token for server authentication (account+password)
    private string _authToken = string.Empty;

    /// <summary>
    /// Only loads persisted state here; the first network traffic happens in InitializeAsync or the
    /// first request.
    /// </summary>
    public AuthService(string serverBaseUrl, string deviceId, string? statePath = null)
    {
        _client = new SessionClient(serverBaseUrl, deviceId);
        _statePath = statePath ?? AppPaths.StateFile;
        // LoadState does not throw; an unreadable file yields an empty state.
        _state = LoadState(_statePath);
    }

    public string DeviceId => _client.DeviceId;
    public string BaseUrl => _client.BaseUrl;

    public string Account => _account;
    public bool Online { get; private set; }
    public string? LastError { get; private set; }
    public EntitlementView? Entitlement { get; private set; }
    public int GraceHours => _client.GraceHours;
    public string MemberBinding => _client.MemberBinding;
    public DateTimeOffset ServerTime => _client.ServerTime;

    /// <summary>
    /// Set instance-bound account. All subsequent requests use this account.
    /// Resets the session so the next request performs a fresh handshake.
    /// </summary>
    public void SetAccount(string? account)
    {
        // A null or blank account becomes empty, which makes Subscribe and Confirm throw
        // not_authenticated and makes a status refresh return an empty status without a request.
        var normalized = string.IsNullOrWhiteSpace(account) ? string.Empty : AccountKey.Normalize(account);
        lock (_gate)
        {
            // The comparison uses the normalized value, so passing the same account again keeps
            // the session and entitlement.
            if (string.Equals(_account, normalized, StringComparison.Ordinal))
                return;

            _account = normalized;
            _client.Account = normalized;
            // Dropping the session forces the next SendAsync to handshake under the new account.
            _client.ResetSession();
            Online = false;
            LastError = null;

            // Only hydrate from persisted state when this is the same account as before.
            // Switching accounts clears the lease so no previous-account entitlement is reused.
            if (!string.Equals(_state.Account, normalized, StringComparison.Ordinal))
            {
                _state.Account = normalized;
                _state.Lease = null;
                _state.LastSeenUtc = null;
                _state.LastServerTime = null;
                Entitlement = null;
            }
            else
            {
                // ViewFromLease yields null when there is no account or the lease signature does
                // not verify.
                Entitlement = _state.Lease is not null ? ViewFromLease(_state.Lease) : null;
            }

            // Persists the cleared or kept state immediately, so a restart sees the new account
            // binding.
            Save();
        }
    }

    /// <summary>
    /// Set authentication token for server requests (instance-bound account+password).
    /// Resets the session so the next request performs a fresh handshake.
    /// </summary>
    public void SetAuthToken(string? authToken)
    {
        // Unlike the account, the token is kept only in memory: it is not written to ClientState
        // and no Save is made.
        var normalized = authToken?.Trim() ?? string.Empty;
        lock (_gate)
        {
            if (string.Equals(_authToken, normalized, StringComparison.Ordinal))
                return;

            _authToken = normalized;
            _client.AuthToken = normalized;
            _client.ResetSession();
            // Entitlement and LastError are left unchanged here.
            Online = false;
        }
    }

    /// <summary>
    /// Initialise: handshake with the server and refresh the status.
    /// When offline, falls back to the persisted lease.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            // The explicit handshake makes Online reflect whether the server is reachable, even
            // when no account is bound.
            await _client.HandshakeAsync(ct).ConfigureAwait(false);
            Online = true;
            await RefreshStatusCoreAsync(ct).ConfigureAwait(false);
        }
        catch (AuthException e)
        {
            // Any AuthException is absorbed here, not only network failures; other exceptions
            // propagate. The lease is used only when no entitlement is already set.
            Online = false;
            LastError = e.Message;
            if (Entitlement is null && _state.Lease is not null)
                Entitlement = ViewFromLease(_state.Lease);
        }
    }

    public async Task<StatusResponse> RefreshStatusAsync(CancellationToken ct = default)
    {
        try
        {
            return await RefreshStatusCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // RefreshStatusCoreAsync updates state without saving it, so the save happens here,
            // and it also runs when the refresh throws.
            lock (_gate) Save();
        }
    }

    public async Task<StatusResponse> SubscribeAsync(string? plan, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_account))
            throw new AuthException("not_authenticated", "No account bound. Call SetAccount first.", 401);

        // Routed through SendAsync, so the lazy handshake and the single session retry apply.
        var response = await SendAsync<SubscribeRequest, AccountGrantResponse>(
            ApiRoutes.Subscribe,
            new SubscribeRequest(_account, plan),
            ct).ConfigureAwait(false);

        lock (_gate)
        {
            // Unlike a status refresh, the stored lease is overwritten unconditionally, including
            // with null.
            Entitlement = response.Entitlement;
            _state.Lease = response.Lease;
            _state.Account = _account;
            _state.LastServerTime = response.ServerTime;
            _state.LastSeenUtc = DateTimeOffset.UtcNow;
            Online = true;
            LastError = null;
            Save();
        }

        // Built locally from the grant response, with the client's current GraceHours.
        return new StatusResponse(response.Entitlement, response.Lease, response.ServerTime, GraceHours, _account);
    }

    public async Task<ConfirmResponse> ConfirmAsync(
        IReadOnlyList<string> featureIds,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_account))
            throw new AuthException("not_authenticated", "No account bound. Call SetAccount first.", 401);
        if (featureIds is null || featureIds.Count == 0)
            throw new AuthException("invalid_features", "At least one feature must be specified.", 400);

        // A generated key is 32 hex characters without hyphens, so two calls made without a key
        // are separate requests to the server.
        var key = string.IsNullOrWhiteSpace(idempotencyKey)
            ? Guid.NewGuid().ToString("N")
            : idempotencyKey!;

        var response = await SendAsync<ConfirmRequest, ConfirmResponse>(
            ApiRoutes.Confirm,
            new ConfirmRequest(_account, DeviceId, featureIds, key),
            ct).ConfigureAwait(false);

        // Same persistence as in SubscribeAsync: entitlement, lease, account binding and times are
        // saved together.
        lock (_gate)
        {
            Entitlement = response.Entitlement;
            _state.Lease = response.Lease;
            _state.Account = _account;
            _state.LastServerTime = response.ServerTime;
            _state.LastSeenUtc = DateTimeOffset.UtcNow;
            Online = true;
            LastError = null;
            Save();
        }
        return response;
    }

    public async Task<AuthorizeResponse> AuthorizeAsync(AuthorizeRequest request, CancellationToken ct = default)
    {
        // A pass-through; only MarkOnline or MarkOffline inside SendAsync touches state.
        return await SendAsync<AuthorizeRequest, AuthorizeResponse>(ApiRoutes.Authorize, request, ct).ConfigureAwait(false);
    }

    public async Task<ExecResponse> ExecAsync(ExecRequest request, CancellationToken ct = default)
    {
        return await SendAsync<ExecRequest, ExecResponse>(ApiRoutes.Exec, request, ct).ConfigureAwait(false);
    }

    public async Task<SignedEnvelope> GetCatalogEnvelopeAsync(CancellationToken ct = default)
    {
        try
        {
            // Fetched directly from the client rather than through SendAsync, so there is no lazy
            // handshake or session retry here; only network failures mark the service offline.
            var env = await _client.GetCatalogAsync(ct).ConfigureAwait(false);
            MarkOnline();
            return env;
        }
        catch (AuthException ex) when (ex.IsNetwork)
        {
            MarkOffline(ex);
            throw;
        }
    }

    public async Task DownloadAsync(
        string featureId,
        string ticket,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken ct = default)
    {
        try
        {
            // Same handling as the catalog: a success marks the service online, and only a network
            // failure marks it offline and rethrows.
            await _client.DownloadAsync(featureId, ticket, destinationPath, progress, ct).ConfigureAwait(false);
            MarkOnline();
        }
        catch (AuthException ex) when (ex.IsNetwork)
        {
            MarkOffline(ex);
            throw;
        }
    }

    public byte[] OpenPackageKey(ExecResponse response)
    {
        // Needs the session that sealed the response; after ResetSession (an account or token
        // change, or a retry) SessionId is null and this throws no_session.
        var sid = _client.SessionId
            ?? throw new AuthException("no_session", "No active session.", 401);
        // The feature id, bundle hash and session id are passed as associated data for opening the
        // box.
        var key = _client.OpenSessionBox(
            response.PackageKey,
            ApiRoutes.PackageKeyAad(response.FeatureId, response.BundleSha256, sid));
        // Only 32-byte keys are accepted.
        if (key.Length != 32)
            throw new AuthException("bad_key", "The server returned an invalid package key.");
        return key;
    }

    public void StorePackageKey(string featureId, string version, string bundleSha256, byte[] key)
    {
        lock (_gate)
        {
            // Holds one entry per feature id, compared case-insensitively; a new version replaces
            // the old entry, and the key is saved as Base64 in the state file.
            _state.PackageKeys[featureId] = new StoredPackageKey
            {
                Version = version,
                BundleSha256 = bundleSha256,
                KeyBase64 = Convert.ToBase64String(key),
                StoredAt = DateTimeOffset.UtcNow
            };
            Save();
        }
    }

    public bool TryGetPackageKey(string featureId, string version, string bundleSha256, out byte[] key)
    {
        lock (_gate)
        {
            // A hit needs an ordinal version match and a case-insensitive hash match, so a stored
            // "ABCD…" matches a requested "abcd…".
            if (_state.PackageKeys.TryGetValue(featureId, out var stored) &&
                string.Equals(stored.Version, version, StringComparison.Ordinal) &&
                string.Equals(stored.BundleSha256, bundleSha256, StringComparison.OrdinalIgnoreCase))
            {
                key = Convert.FromBase64String(stored.KeyBase64);
                // A decoded key that is not 32 bytes returns false, while key still holds those
                // bytes; corrupt Base64 throws FormatException from here.
                return key.Length == 32;
            }
        }
        key = Array.Empty<byte>();
        return false;
    }

    public void RemovePackageKey(string featureId)
    {
        lock (_gate)
        {
            // Saves only when an entry was actually removed.
            if (_state.PackageKeys.Remove(featureId))
                Save();
        }
    }

    public void ClearPackageKeys()
    {
        lock (_gate)
        {
            _state.PackageKeys.Clear();
            Save();
        }
    }

    /// <summary>
    /// Validate current lease against current instance account. The account binding is enforced in LeaseValidator.
    /// </summary>
    public LeaseCheck GetLeaseCheck()
    {
        // LastSeenUtc is passed so the validator can detect a clock that moved backwards.
        lock (_gate)
            return _leaseValidator.Validate(_state.Lease, _account, DateTimeOffset.UtcNow, _state.LastSeenUtc);
    }

    /// <summary>
    /// LeaseCheck carries the decoded lease even for expired, clock-anomaly or account-mismatch
    /// results, so this returns the features of any lease whose signature verifies.
    /// </summary>
    public IReadOnlyList<string> GetLeaseFeatures()
        => GetLeaseCheck().Lease?.Features ?? Array.Empty<string>();

    /// <summary>
    /// Full access decision: online server status attests, otherwise a verified live lease is required.
    /// </summary>
    public bool HasMemberAccess
    {
        get
        {
            // Without a bound account, access is never granted.
            if (string.IsNullOrEmpty(_account))
                return false;

            // An online active entitlement grants access without checking the lease; otherwise
            // only a valid lease does.
            if (Online && Entitlement is { State: "active" })
                return true;

            return GetLeaseCheck().Valid;
        }
    }

    /// <summary>
    /// Reports only whether a session currently exists.
    /// </summary>
    public bool IsLocalSignatureKeyUsable => _client.HasSession;

    public void SetCatalogVersion(string? catalogVersion)
    {
        lock (_gate)
        {
            _state.CatalogVersion = catalogVersion;
            Save();
        }
    }

    public string? CachedCatalogVersion
    {
        get { lock (_gate) return _state.CatalogVersion; }
    }

    /// <summary>
    /// Core refresh logic. Does NOT set entitlement to member from local state.
    /// </summary>
    private async Task<StatusResponse> RefreshStatusCoreAsync(CancellationToken ct)
    {
        // With no account no request is sent, yet the service is marked online.
        if (string.IsNullOrEmpty(_account))
        {
            lock (_gate)
            {
                Entitlement = null;
                Online = true;
                LastError = null;
            }
            return new StatusResponse(null, null, DateTimeOffset.UtcNow, GraceHours, string.Empty);
        }

        var response = await SendAsync<StatusRequest, StatusResponse>(
            ApiRoutes.Status,
            new StatusRequest(_account),
            ct).ConfigureAwait(false);

        // Account binding: response account MUST match our expected account
        if (!string.IsNullOrEmpty(response.Account) &&
            !string.Equals(response.Account, _account, StringComparison.Ordinal))
        {
            // A response with an empty account is accepted; a mismatch throws before any state
            // changes.
            throw new AuthException("account_mismatch", "Server returned a different account.", 403);
        }

        lock (_gate)
        {
            Entitlement = response.Entitlement;
            // Persist a lease when a new one is supplied; drop it when the entitlement is not active.
            if (response.Lease is not null)
                _state.Lease = response.Lease;
            else if (response.Entitlement is null || response.Entitlement.State != "active")
                _state.Lease = null;

            // The lease, times and account are updated in memory only; callers decide when to
            // save.
            _state.Account = _account;
            _state.LastServerTime = response.ServerTime;
            _state.LastSeenUtc = DateTimeOffset.UtcNow;
            Online = true;
            LastError = null;
        }
        return response;
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(string route, TRequest request, CancellationToken ct)
    {
        try
        {
            // A lazy handshake on first use or after a reset.
            if (!_client.HasSession)
                await _client.HandshakeAsync(ct).ConfigureAwait(false);

            try
            {
                var response = await _client.PostSealedAsync<TRequest, TResponse>(route, request, ct)
                    .ConfigureAwait(false);
                MarkOnline();
                return response;
            }
            catch (AuthException ex) when (ex.IsSessionIssue)
            {
                // Only one retry: a second failure from the handshake or the post propagates, and
                // a network failure from either attempt reaches the outer catch.
                _client.ResetSession();
                await _client.HandshakeAsync(ct).ConfigureAwait(false);
                var response = await _client.PostSealedAsync<TRequest, TResponse>(route, request, ct)
                    .ConfigureAwait(false);
                MarkOnline();
                return response;
            }
        }
        catch (AuthException ex) when (ex.IsNetwork)
        {
            // AuthExceptions that are not network failures leave Online and LastError unchanged.
            MarkOffline(ex);
            throw;
        }
    }

    private void MarkOnline()
    {
        lock (_gate)
        {
            Online = true;
            LastError = null;
            _state.LastSeenUtc = DateTimeOffset.UtcNow;
            // Records the server time from the client's last response.
            _state.LastServerTime = _client.ServerTime;
            Save();
        }
    }

    private void MarkOffline(AuthException ex)
    {
        lock (_gate)
        {
            Online = false;
            LastError = ex.Message;
            Save();
        }
    }

    private EntitlementView? ViewFromLease(SignedEnvelope envelope)
    {
        // The validator returns the lease for expired or mismatched cases too, so a view is still
        // built then; it is null only when there is no account, no envelope, or a bad signature.
        var check = _leaseValidator.Validate(envelope, _account, DateTimeOffset.UtcNow, _state.LastSeenUtc);
        var lease = check.Lease;
        if (lease is null) return null;
        var now = DateTimeOffset.UtcNow;
        // Remaining seconds are clamped at 0; for example, 90 minutes left gives 5400, and a lease
        // past expiry gives 0 with state "none".
        var remaining = (long)Math.Max(0, (lease.ExpiresAt - now).TotalSeconds);
        return new EntitlementView(
            lease.Account,
            lease.PlanCode,
            lease.PlanName,
            lease.ActivatedAt,
            lease.ExpiresAt,
            remaining,
            Entitlement?.RenewalCount ?? 0,
            lease.ExpiresAt > now ? "active" : "none",
            lease.UsesTotal,
            lease.UsesRemaining);
    }

    private static ClientState LoadState(string path)
    {
        try
        {
            var bytes = SecureStore.Read(path);
            if (bytes is null) return new ClientState();
            var state = JsonSerializer.Deserialize<ClientState>(bytes, JsonDefaults.Options) ?? new ClientState();
            // Rebuilds the dictionary with a case-insensitive comparer, so lookups ignore case
            // however deserialization built it.
            state.PackageKeys = new Dictionary<string, StoredPackageKey>(
                state.PackageKeys, StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception ex)
        {
            // Any read, decrypt or parse failure discards the whole state, including the lease and
            // package keys, and logs a warning.
            Log.Warn("Client state could not be read and was reset: " + ex.Message);
            return new ClientState();
        }
    }

    private void Save()
    {
        // Rewrites the whole state each time; the serialized bytes contain package keys and are
        // zeroed once written. A write failure is not caught here.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(_state, JsonDefaults.Options);
        SecureStore.Write(_statePath, bytes);
        CryptographicOperations.ZeroMemory(bytes);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; disposing does not save state.
        if (_disposed) return;
        _disposed = true;
        _leaseValidator.Dispose();
        _client.Dispose();
    }
}

/// <summary>
/// One persisted package key per feature, valid only for the recorded version and bundle hash.
/// </summary>
public sealed class StoredPackageKey
{
    public string Version { get; set; } = string.Empty;
    public string BundleSha256 { get; set; } = string.Empty;
    public string KeyBase64 { get; set; } = string.Empty;
    public DateTimeOffset StoredAt { get; set; }
}

/// <summary>
/// The JSON shape of the state file; Account is the account that the lease and times belong to, and
/// SetAccount compares against it.
/// </summary>
public sealed class ClientState
{
    public string Account { get; set; } = string.Empty;
    public SignedEnvelope? Lease { get; set; }
    public DateTimeOffset? LastServerTime { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
    public string? CatalogVersion { get; set; }
    public Dictionary<string, StoredPackageKey> PackageKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
