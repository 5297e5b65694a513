/*
 * Loads and saves client settings as indented JSON. A missing file or a JSON `null` document gives
 * the defaults, which point at a local server. Malformed JSON raises the deserializer's exception.
 */
using System.Text.Json;

namespace EnvOptimizer.Core.Config;

public sealed class ClientConfig
{
    public string ServerBaseUrl { get; set; } = "http://127.0.0.1:8470";
    public string TrustedKeyId { get; set; } = "release-2026-01";
    public bool AllowUnsignedDev { get; set; }
    public string DataDir { get; set; } = string.Empty;

    public static ClientConfig Load(string path)
    {
        if (!File.Exists(path)) return new ClientConfig();
        return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path), JsonDefaults.Indented) ?? new ClientConfig();
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, JsonDefaults.Indented));
}
