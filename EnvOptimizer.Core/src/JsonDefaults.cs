using System.Text.Json;

namespace EnvOptimizer.Core;

/// <summary>
/// Web defaults: camelCase names, case-insensitive reading. Indented is the same, written with
/// indentation for files a person may read.
/// </summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
