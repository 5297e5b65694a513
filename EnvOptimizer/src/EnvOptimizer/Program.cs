/*
 * Exits with 1 when the integrity report fails and 2 when the account argument is rejected. It
 * exits with 0 otherwise, including when the server is unreachable or refuses, because those
 * results are only printed. The device id and the AuthService it feeds are built only after the
 * integrity check passes, and the catalog service reuses that AuthService.
 */
using System.Security.Cryptography;
using System.Text;
using EnvOptimizer.Auth;
using EnvOptimizer.Catalog;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Config;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer;

/// <summary>
/// The client's start: EnvOptimizer [config.json] [account] [authToken]. Checks the program's
/// integrity, binds the account, asks the licence server for the entitlement and loads the
/// signed feature catalog, printing what each step gives.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The first argument is the config path, with config.json as the default.
        var config = ClientConfig.Load(args.Length > 0 ? args[0] : "config.json");
        // A blank DataDir keeps AppPaths' default location.
        if (!string.IsNullOrWhiteSpace(config.DataDir))
            AppPaths.DataDir = config.DataDir;

        var report = IntegrityVerifier.Verify(AppContext.BaseDirectory, config.AllowUnsignedDev);
        foreach (var failure in report.Failures)
            Console.WriteLine($"Integrity: {failure.Path}: {failure.Reason}");
        if (!report.Ok)
            return 1;

        // The lowercase hex SHA-256 of the machine name and user name, joined by the unit
        // separator, gives 64 characters that stay the same for the same machine and user.
        var deviceId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Environment.MachineName + "\u001f" + Environment.UserName))).ToLowerInvariant();
        using var auth = new AuthService(config.ServerBaseUrl, deviceId);
        try
        {
            // A missing account argument is passed as null. Only an ArgumentException ends the
            // run, with exit code 2.
            auth.SetAccount(args.Length > 1 ? args[1] : null);
        }
        catch (ArgumentException ex)
        {
            Console.WriteLine("Account: " + ex.Message);
            return 2;
        }
        // A missing token is passed as null.
        auth.SetAuthToken(args.Length > 2 ? args[2] : null);
        await auth.InitializeAsync();

        Console.WriteLine($"Online: {auth.Online}");
        Console.WriteLine($"LastError: {auth.LastError}");
        Console.WriteLine(auth.Entitlement is { } e
            ? $"Entitlement: {e.PlanName} ({e.State}), expires {e.ExpiresAt:u}"
            : "Entitlement: none");
        Console.WriteLine($"Lease: {auth.GetLeaseCheck().Reason}");
        Console.WriteLine($"Member access: {auth.HasMemberAccess}");

        using var catalog = new CatalogService(auth);
        try
        {
            // Catalog failures are printed and do not change the exit code.
            foreach (var f in (await catalog.LoadAsync(false)).Features)
                Console.WriteLine($"Feature: {f.Id} [{f.Zone}] {f.Name} {f.Version}");
        }
        catch (AuthException ex)
        {
            Console.WriteLine("Catalog: " + ex.Message);
        }
        return 0;
    }
}
