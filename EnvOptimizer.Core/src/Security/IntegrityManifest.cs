namespace EnvOptimizer.Core.Security;

public static class IntegrityManifest
{
    /// <summary>The signed integrity manifest, next to the program's files.</summary>
    public const string IntegrityFileName = "integrity.json";

    /// <summary>The key id the integrity manifest is signed under.</summary>
    public const string IntegrityContext = TrustedKeys.KeyId;
}
