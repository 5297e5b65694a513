/*
 * Carries the client's licence calls over HTTP, and HandshakeAsync must run first. It makes a
 * 32-byte key, wraps it with RSA-OAEP and checks the server's HMAC proof before it stores the key
 * and the session id. PostSealedAsync then seals each request and opens each reply under that key,
 * binding both to the route and the session id. GetCatalogAsync and DownloadAsync need no session.
 * Every send goes through SendRawAsync, which turns transport failures and error replies into
 * AuthException, and buffered replies pass through Deserialize, which turns unreadable bodies into
 * code bad_response.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer.Auth;

/// <summary>
/// HTTP transport to the licence server. A handshake wraps a fresh session key under the trusted
/// public key; afterwards requests and replies travel sealed in a SecureBox under that key. Every
/// failure surfaces as an AuthException, with code "network" when the server cannot be reached.
/// </summary>
public sealed class SessionClient : IDisposable
{
    private const string SessionHeader = "X-Session-Id";
    private static readonly string ClientVersion = typeof(SessionClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    private readonly HttpClient _http = new();
    /// <summary>
    /// Set only after a handshake proof matches and zeroed by ResetSession; HasSession needs both
    /// this key and SessionId.
    /// </summary>
    private byte[]? _sessionKey;

    public SessionClient(string baseUrl, string deviceId)
    {
        // Trailing slashes are removed because every URL below is built by plain concatenation of
        // BaseUrl and a route.
        BaseUrl = baseUrl.TrimEnd('/');
        DeviceId = deviceId;
    }

    public string BaseUrl { get; }
    public string DeviceId { get; }
    public string Account { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
    public string? SessionId { get; private set; }
    public bool HasSession => SessionId is not null && _sessionKey is not null;
    /// <summary>
    /// Stays 24 until a successful handshake overwrites it with the server's value.
    /// </summary>
    public int GraceHours { get; private set; } = 24;
    public string MemberBinding { get; private set; } = string.Empty;
    public DateTimeOffset ServerTime { get; private set; }

    /// <summary>Drops the session and zeroes its key.</summary>
    public void ResetSession()
    {
        if (_sessionKey is not null) CryptographicOperations.ZeroMemory(_sessionKey);
        _sessionKey = null;
        SessionId = null;
    }

    public async Task HandshakeAsync(CancellationToken ct = default)
    {
        // Runs first so that a handshake that fails at any later step leaves no earlier session
        // usable.
        ResetSession();
        var key = RandomNumberGenerator.GetBytes(32);
        // 32 random bytes, sent as 43 Base64Url characters; it returns in the proof, so an old
        // proof cannot be replayed against a new handshake.
        var clientNonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        byte[] wrappedKey;
        // The RSA key is disposed as soon as the session key is wrapped.
        using (var publicKey = TrustedKeys.LoadPublicKey())
            wrappedKey = RsaSecurity.EncryptOaep(publicKey, key);
        var request = new HandshakeRequest(ClientVersion, DeviceId, Account, clientNonce, Base64Url.Encode(wrappedKey),
            TrustedKeys.KeyId, string.IsNullOrEmpty(AuthToken) ? null : AuthToken);

        using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + ApiRoutes.Handshake)
        {
            Content = JsonContent.Create(request, options: JsonDefaults.Options)
        };
        // A network or HTTP error propagates from here, and the session stays reset.
        var response = await SendAsync<HandshakeResponse>(message, ct).ConfigureAwait(false);

        // Only the holder of the trusted private key can unwrap the session key and so compute the
        // proof over both nonces and the session id.
        var expected = HMACSHA256.HashData(key, JsonSerializer.SerializeToUtf8Bytes(
            new HandshakeProof(clientNonce, response.ServerNonce, response.SessionId), JsonDefaults.Options));
        // On a mismatch the fresh key is zeroed and nothing is stored, so HasSession stays false.
        if (!ProofMatches(expected, response.Proof))
        {
            CryptographicOperations.ZeroMemory(key);
            throw new AuthException("bad_signature", "Handshake proof does not match the session key.");
        }

        // Session state is assigned only after the proof has been verified.
        _sessionKey = key;
        SessionId = response.SessionId;
        GraceHours = response.GraceHours;
        MemberBinding = response.MemberBinding;
        ServerTime = response.ServerTime;
    }

    public async Task<TResponse> PostSealedAsync<TRequest, TResponse>(string route, TRequest request, CancellationToken ct = default)
    {
        var sessionId = SessionId;
        var key = _sessionKey;
        // Checked before anything is sent, so a missing session fails with status 401 and no
        // request goes out.
        if (sessionId is null || key is null)
            throw new AuthException("no_session", "No active session.", 401);

        var aad = route + "\u001f" + sessionId;
        var box = SecureBox.Seal(key, JsonSerializer.SerializeToUtf8Bytes(request, JsonDefaults.Options), aad);
        using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + route)
        {
            Content = JsonContent.Create(box, options: JsonDefaults.Options)
        };
        message.Headers.Add(SessionHeader, sessionId);
        var reply = await SendAsync<SecureBox>(message, ct).ConfigureAwait(false);
        // OpenSessionBox maps cryptographic failures to bad_signature, and Deserialize maps JSON
        // failures to bad_response.
        return Deserialize<TResponse>(OpenSessionBox(reply, aad));
    }

    public async Task<SignedEnvelope> GetCatalogAsync(CancellationToken ct = default)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, BaseUrl + ApiRoutes.Catalog);
        // The envelope is returned as received; this method does not check its signature.
        return await SendAsync<SignedEnvelope>(message, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the package into a temp file beside the destination and moves it into place only
    /// once it is complete.
    /// </summary>
    public async Task DownloadAsync(string featureId, string ticket, string destinationPath, IProgress<double>? progress, CancellationToken ct = default)
    {
        // Both query values are escaped, so a ticket containing '&' or '=' cannot add parameters.
        var url = BaseUrl + ApiRoutes.Download + "?featureId=" + Uri.EscapeDataString(featureId) + "&ticket=" + Uri.EscapeDataString(ticket);
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        // Reading only the headers lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await SendRawAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // ContentLength may be null, and progress is reported only when it is positive; for
        // example, 40960 bytes done of 81920 reports 0.5.
        var total = response.Content.Headers.ContentLength;
        var tmp = destinationPath + ".part";
        // GetFullPath gives a bare file name a parent directory, so GetDirectoryName does not
        // return null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(tmp))
            {
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    if (total > 0) progress?.Report((double)done / total.Value);
                }
            }
            // The destination is replaced only after the streams are closed. Progress 1 is
            // reported even when the length was unknown.
            File.Move(tmp, destinationPath, overwrite: true);
            progress?.Report(1);
        }
        catch (Exception ex)
        {
            // The partial file is removed on every failure, including cancellation; File.Delete
            // does not throw when the file is absent.
            File.Delete(tmp);
            // Only transport errors become code "network". Cancellation and file errors are
            // rethrown unchanged.
            if (ex is HttpIOException or HttpRequestException)
                throw new AuthException("network", "Download interrupted: " + ex.Message, 0, ex);
            throw;
        }
    }

    public byte[] OpenSessionBox(SecureBox box, string aad)
    {
        // Needs only the key, not SessionId, so callers can open boxes that arrived by other
        // routes with their own aad.
        var key = _sessionKey ?? throw new AuthException("no_session", "No active session.", 401);
        try
        {
            return SecureBox.Open(key, box, aad);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Status 0 marks this as a client-side rejection rather than a server reply.
            throw new AuthException("bad_signature", "Sealed reply could not be opened: " + ex.Message, 0, ex);
        }
    }

    private static bool ProofMatches(byte[] expected, string proof)
    {
        try
        {
            // FixedTimeEquals returns false when the lengths differ, and a null proof is compared
            // as empty.
            return CryptographicOperations.FixedTimeEquals(expected, Base64Url.Decode(proof ?? string.Empty));
        }
        catch (FormatException)
        {
            // Malformed Base64Url counts as a mismatch instead of escaping as FormatException.
            return false;
        }
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage message, CancellationToken ct)
    {
        // ResponseContentRead buffers the whole body before the response is disposed.
        using var response = await SendRawAsync(message, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return Deserialize<T>(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
    }

    private static T Deserialize<T>(byte[] body)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonDefaults.Options)
                   ?? throw new AuthException("bad_response", "The server sent an empty reply.");
        }
        catch (JsonException ex)
        {
            throw new AuthException("bad_response", "The server sent an unreadable reply: " + ex.Message, 0, ex);
        }
    }

    /// <summary>
    /// A connection failure or timeout becomes code "network"; a non-success reply becomes its
    /// ApiError, or the bare HTTP status when the body is not one.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage message, HttpCompletionOption option, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(message, option, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new AuthException("network", "Server unreachable: " + ex.Message, 0, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new AuthException("network", "Server timed out.", 0, ex);
        }

        // A successful response is handed back undisposed, and the caller owns it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var status = (int)response.StatusCode;
            ApiError? error = null;
            try
            {
                // An error body that is not JSON leaves error null; for example, status 500 with
                // body "oops" becomes code http_500.
                error = JsonSerializer.Deserialize<ApiError>(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), JsonDefaults.Options);
            }
            catch (JsonException)
            {
            }

            if (string.IsNullOrEmpty(error?.Code))
                throw new AuthException("http_" + status, $"Server replied {status} {response.ReasonPhrase}.", status);
            // When the server gives a code but no message, the code is used as the message.
            throw new AuthException(error.Code, error.Message ?? error.Code, status);
        }
    }

    public void Dispose()
    {
        // The key is zeroed before the HttpClient is disposed.
        ResetSession();
        _http.Dispose();
    }
}
