namespace EnvOptimizer.Core.Models;

using System.Collections.Generic;

/// <summary>The unsigned body of a release manifest: the feature catalog.</summary>
public sealed record CatalogPayload(int Schema, string CatalogVersion, System.DateTimeOffset GeneratedAt, IReadOnlyList<FeatureDescriptor> Features);
