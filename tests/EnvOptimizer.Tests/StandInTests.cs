/*
 * Starts the in-process licence server, which refuses every request, and runs the client against
 * it. Each test either runs Program.Main with a config written to a temporary directory and
 * captures its console output, or drives AuthService and CatalogService directly. The server
 * starts in the constructor and is stopped in Dispose.
 */
using System.Net;
using EnvOptimizer.Auth;
using EnvOptimizer.Catalog;
using EnvOptimizer.Core.Config;

namespace EnvOptimizer.Tests;

/// <summary>The client against the licence-server stand-in, started in-process.</summary>
public sealed class StandInTests : IDisposable
{
    private const string Refusal = "This licence-server stand-in refuses every request.";
    /// <summary>
    /// Each test instance gets a free loopback URL, and the server listens on it.
    /// </summary>
    private readonly string _url = Loopback.FreeUrl();
    private readonly HttpListener _server;
    private readonly TempDir _dir = new();

    public StandInTests()
    {
        _server = LicenseServer.Program.Start(_url);
        // The serving task is not awaited; it runs until Dispose stops the listener.
        _ = LicenseServer.Program.ServeAsync(_server);
    }

    private async Task<(int Code, string Output)> StartClient(bool allowUnsigned, params string[] args)
    {
        var config = _dir.File("config.json");
        // Every run writes a new config pointing at this server, with data under the temporary
        // directory.
        new ClientConfig { ServerBaseUrl = _url, AllowUnsignedDev = allowUnsigned, DataDir = _dir.File("data") }.Save(config);
        var output = new StringWriter();
        var original = Console.Out;
        // Console.Out is process-wide, so it is swapped only for the duration of Main and restored
        // in finally.
        Console.SetOut(output);
        try
        {
            return (await Program.Main([config, .. args]), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public async Task Start_ShowsTheRefusalAndNoMemberAccess()
    {
        // allowUnsigned lets the run pass the integrity check without a manifest, so it reaches
        // the server.
        var (code, output) = await StartClient(true, "alice.01", "token");
        Assert.Equal(0, code);
        Assert.Contains("Online: False", output);
        Assert.Contains("LastError: " + Refusal, output);
        Assert.Contains("Entitlement: none", output);
        Assert.Contains("Member access: False", output);
        Assert.Contains("Catalog: " + Refusal, output);
    }

    [Fact]
    public async Task Start_StopsWithoutManifestOrWithInvalidAccount()
    {
        var (unsignedCode, unsignedOutput) = await StartClient(false, "alice.01");
        Assert.NotEqual(0, unsignedCode);
        Assert.Contains("integrity.json: missing", unsignedOutput);
        // An account with a character that is not allowed and fewer than 4 characters stops the
        // run with a non-zero code.
        var (accountCode, accountOutput) = await StartClient(true, "a!");
        Assert.NotEqual(0, accountCode);
        Assert.Contains("account must be 4-64", accountOutput);
    }

    [Fact]
    public async Task AuthAndCatalog_GetTheRefusalNotTheOfflinePath()
    {
        using var auth = new AuthService(_url, "dev", _dir.File("state.bin"));
        auth.SetAccount("alice.01");
        await auth.InitializeAsync();
        Assert.False(auth.Online);
        Assert.Equal(Refusal, auth.LastError);

        foreach (var call in new Func<Task>[] { () => auth.SubscribeAsync("week"), () => auth.ConfirmAsync(["f1"]) })
        {
            var error = await Assert.ThrowsAsync<AuthException>(call);
            // The refusal arrives as code license_refused with status 403, not as a network error.
            Assert.Equal(("license_refused", 403, false), (error.Code, error.Status, error.IsNetwork));
        }

        using var catalog = new CatalogService(auth, _dir.File("catalog.json"));
        Assert.Equal("license_refused", (await Assert.ThrowsAsync<AuthException>(() => catalog.LoadAsync(false))).Code);
        // A refusal leaves the catalog's LastError null, whereas an unreachable server sets it.
        Assert.Null(catalog.LastError);
    }

    public void Dispose()
    {
        _server.Stop();
        _dir.Dispose();
    }
}
