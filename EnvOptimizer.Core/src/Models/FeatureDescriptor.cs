namespace EnvOptimizer.Core.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A capability that can run against this machine, as published by the server. <see cref="Id"/>,
/// <see cref="Sha256"/> and <see cref="Size"/> pertain to the standalone payload; when the feature is shipped inside
/// a bundle, <see cref="PackagePath"/> resolves to that bundle's envelope and <see cref="EntryWithinBundle"/> names
/// which member of its plaintext holds this feature, while <see cref="PackageSha256"/> and <see cref="PackageSize"/>
/// pertain to the envelope so the bundle is downloaded and verified once however many of its members were selected.
/// </summary>
public sealed record FeatureDescriptor(
    string Id,
    FeatureZone Zone,
    string Name,
    string Summary,
    string Description,
    string Entry,
    string EntryWithinBundle,
    string Version,
    long Size,
    string Sha256,
    string PackagePath,
    long PackageSize,
    string PackageSha256,
    bool RequiresAdmin,
    bool Network,
    ExecutionMode Execution,
    string LaunchUrl,
    IReadOnlyList<string> Tags
)
{
    /// <summary>Whether execution blocks until the process exits; omitted from the wire to take the runtime's default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WaitForExit { get; init; }
}
