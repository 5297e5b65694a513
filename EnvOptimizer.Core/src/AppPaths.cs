namespace EnvOptimizer.Core;

/// <summary>
/// Where the client keeps its state and catalog cache; both follow DataDir.
/// </summary>
public static class AppPaths
{
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EnvOptimizer");

    public static string StateFile => Path.Combine(DataDir, "state.bin");
    public static string CatalogCacheFile => Path.Combine(DataDir, "catalog.json");
}
