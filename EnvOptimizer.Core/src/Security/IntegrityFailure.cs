namespace EnvOptimizer.Core.Security;

/// <summary>One file, or the manifest itself, that failed the integrity check, and why.</summary>
public sealed record IntegrityFailure(string Path, string Reason);
