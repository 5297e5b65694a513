/*
 * Tests AuthService, CatalogService and SessionClient against a loopback URL with no listener. Any
 * call that reaches the network therefore fails with a network error, unless a test starts
 * Loopback.Reply on that URL. Each test keeps its state files in its own TempDir, and several
 * tests reopen the same file with a new AuthService to check what persists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Auth;
using EnvOptimizer.Catalog;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Storage;

namespace EnvOptimizer.Tests;

public class AuthServiceTests
{
    /// <summary>
    /// A fresh URL per test instance; nothing listens there unless Loopback.Reply is started on it.
    /// </summary>
    private readonly string _url = Loopback.FreeUrl();

    [Fact]
    public void PackageKeys_PersistEncryptedAndMatchOnlyVersionAndHash()
    {
        using var dir = new TempDir();
        var state = dir.File("state.bin");
        var key = RandomNumberGenerator.GetBytes(32);
        using (var first = new AuthService(_url, "dev", state))
            first.StorePackageKey("feat", "1.0", "ABCD", key);

        var onDisk = File.ReadAllText(state);
        // Neither the key in Base64 nor the feature id appears in the file, so the stored state is
        // not plain text.
        Assert.DoesNotContain(Convert.ToBase64String(key), onDisk);
        Assert.DoesNotContain("feat", onDisk);

        using (var second = new AuthService(_url, "dev", state))
        {
            // The lookup matches feature id and hash regardless of case, so "FEAT" and "abcd" find
            // the entry stored as "feat" and "ABCD".
            Assert.True(second.TryGetPackageKey("FEAT", "1.0", "abcd", out var stored));
            Assert.Equal(key, stored);
            // A different version or hash finds nothing, even with the same feature id.
            Assert.False(second.TryGetPackageKey("feat", "1.1", "abcd", out _));
            Assert.False(second.TryGetPackageKey("feat", "1.0", "abce", out _));
        }

        // A state file that no longer opens under its key is reset, not trusted.
        File.WriteAllBytes(state + ".key", RandomNumberGenerator.GetBytes(32));
        using var third = new AuthService(_url, "dev", state);
        Assert.False(third.TryGetPackageKey("feat", "1.0", "abcd", out _));
    }

    [Fact]
    public void Lease_ForeignSignatureGivesNoAccessAndSwitchingAccountDropsIt()
    {
        using var dir = new TempDir();
        var state = dir.File("state.bin");
        using var key = RsaSecurity.CreateKeyPair();
        // The lease is built by ForeignKey.Lease with a newly created key pair, not the trusted
        // one.
        var lease = ForeignKey.Lease(key, "alice");
        SecureStore.Write(state, JsonSerializer.SerializeToUtf8Bytes(new ClientState { Account = "alice", Lease = lease }, JsonDefaults.Options));

        using var auth = new AuthService(_url, "dev", state);
        Assert.False(auth.HasMemberAccess);
        // The account stored in the state file is not applied on load; until SetAccount runs, the
        // lease check reports a missing account.
        Assert.StartsWith("Instance account is required", auth.GetLeaseCheck().Reason);

        // A differently cased account normalizes to the stored one, so the lease is kept and
        // checked, and its signature then fails.
        auth.SetAccount("Alice");
        Assert.Null(auth.Entitlement);
        Assert.False(auth.HasMemberAccess);
        Assert.StartsWith("Lease signature invalid", auth.GetLeaseCheck().Reason);

        auth.SetAccount("bob.2");
        auth.SetAccount("alice");
        // Switching to another account and back drops the stored lease.
        Assert.Equal("No lease present.", auth.GetLeaseCheck().Reason);
    }

    [Fact]
    public async Task Requests_RefusedBeforeSendingWithoutAccountOrFeatures()
    {
        using var dir = new TempDir();
        using var auth = new AuthService(_url, "dev", dir.File("state.bin"));
        // SubscribeAsync without an account fails with not_authenticated, not a network error,
        // which shows it was refused before any send.
        Assert.Equal("not_authenticated", (await Assert.ThrowsAsync<AuthException>(() => auth.SubscribeAsync("week"))).Code);
        auth.SetAccount("alice");
        // An empty feature list is rejected locally in the same way.
        Assert.Equal("invalid_features", (await Assert.ThrowsAsync<AuthException>(() => auth.ConfirmAsync([]))).Code);
    }

    [Fact]
    public async Task UnreachableServer_IsNetworkAndOffline()
    {
        using var dir = new TempDir();
        using var auth = new AuthService(_url, "dev", dir.File("state.bin"));
        auth.SetAccount("alice");
        await auth.InitializeAsync();
        Assert.False(auth.Online);
        Assert.NotNull(auth.LastError);
        // Online stays false after the failed subscribe as well.
        Assert.True((await Assert.ThrowsAsync<AuthException>(() => auth.SubscribeAsync("week"))).IsNetwork);
        Assert.False(auth.Online);
    }

    [Fact]
    public async Task Catalog_WithoutServerRethrowsAndIgnoresAnAlteredCache()
    {
        using var dir = new TempDir();
        using var auth = new AuthService(_url, "dev", dir.File("state.bin"));
        using var catalog = new CatalogService(auth, dir.File("catalog.json"));
        var error = await Assert.ThrowsAsync<AuthException>(() => catalog.LoadAsync(false));
        Assert.True(error.IsNetwork);
        // A network failure is recorded in LastError with the same message.
        Assert.Equal(error.Message, catalog.LastError);

        using var key = RsaSecurity.CreateKeyPair();
        var payload = new CatalogPayload(1, "1", DateTimeOffset.UtcNow, []);
        // This cache is signed by a foreign key under key id "any", so it must not serve as an
        // offline fallback.
        File.WriteAllText(dir.File("catalog.json"), JsonSerializer.Serialize(SignedJson.Sign(payload, key, "any"), JsonDefaults.Options));
        Assert.True((await Assert.ThrowsAsync<AuthException>(() => catalog.LoadAsync(false))).IsNetwork);
        // The rejected cache leaves Catalog null.
        Assert.Null(catalog.Catalog);
    }

    [Fact]
    public async Task Handshake_RejectsWrongProofAndMapsBareErrors()
    {
        // The reply is well-formed, but its proof was not computed with the client's session key.
        using var listener = Loopback.Reply(_url, 200,
            JsonSerializer.Serialize(new HandshakeResponse("s1", DateTimeOffset.UtcNow, 24, "", "n", Base64Url.Encode(new byte[32])), JsonDefaults.Options));
        using var client = new SessionClient(_url, "dev");
        Assert.Equal("bad_signature", (await Assert.ThrowsAsync<AuthException>(() => client.HandshakeAsync())).Code);
        // After the proof check fails, no session remains, so the sealed post below fails with
        // no_session without sending.
        Assert.False(client.HasSession);
        Assert.Equal("no_session", (await Assert.ThrowsAsync<AuthException>(() => client.PostSealedAsync<StatusRequest, StatusResponse>(ApiRoutes.Status, new("alice")))).Code);

        var brokenUrl = Loopback.FreeUrl();
        // A 500 reply whose body is not JSON.
        using var broken = Loopback.Reply(brokenUrl, 500, "oops");
        using var brokenClient = new SessionClient(brokenUrl, "dev");
        var error = await Assert.ThrowsAsync<AuthException>(() => brokenClient.GetCatalogAsync());
        // The failure maps to the bare status: Status 500, and not a network error.
        Assert.Equal((500, false), (error.Status, error.IsNetwork));
    }
}
