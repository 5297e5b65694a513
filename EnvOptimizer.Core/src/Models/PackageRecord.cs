namespace EnvOptimizer.Core.Models;

/// <summary>
/// One feature as one envelope, the unit the server actually publishes and this client fetches and verifies.
/// A feature stored on its own carries its own digest and size; one stored inside a bundle shares its bundle's.
/// </summary>
public sealed record PackageRecord(
    string FeatureId,
    string Version,
    string PackageFile,
    long PackageSize,
    string PackageSha256,
    string BundleSha256,
    long BundleSize,
    string WrappedKey,
    string Context,
    string EntryWithinBundle
);
