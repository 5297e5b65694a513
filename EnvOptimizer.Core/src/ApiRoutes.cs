namespace EnvOptimizer.Core;

/// <summary>Routes of the licence server's API, shared by client and server.</summary>
public static class ApiRoutes
{
    public const string Handshake = "/api/handshake";
    public const string Status = "/api/status";
    public const string Subscribe = "/api/subscribe";
    public const string Confirm = "/api/confirm";
    public const string Authorize = "/api/authorize";
    public const string Exec = "/api/exec";
    public const string Catalog = "/api/catalog";
    public const string Download = "/api/download";

    /// <summary>
    /// Binds a package key box to its feature, bundle and session, so a box cannot be replayed for
    /// another of them.
    /// </summary>
    public static string PackageKeyAad(string featureId, string bundleSha256, string sessionId) =>
        "package-key\u001f" + featureId + "\u001f" + bundleSha256 + "\u001f" + sessionId;
}
