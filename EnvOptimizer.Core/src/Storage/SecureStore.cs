using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Core.Crypto;

namespace EnvOptimizer.Core.Storage;

/// <summary>
/// Keeps a file encrypted at rest: AES-256-GCM through SecureBox under a random 32-byte key held
/// in a key file beside the data file, made on the first write.
/// </summary>
public static class SecureStore
{
    private const string Aad = "EnvOptimizer.SecureStore";

    /// <summary>
    /// Null when the data file is absent; throws when it or its key cannot be read or opened.
    /// </summary>
    public static byte[]? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var box = JsonSerializer.Deserialize<SecureBox>(File.ReadAllBytes(path), JsonDefaults.Options)
                  ?? throw new CryptographicException("secure store file is empty");
        return SecureBox.Open(File.ReadAllBytes(KeyPath(path)), box, Aad);
    }

    public static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var keyPath = KeyPath(path);
        if (!File.Exists(keyPath))
        {
            File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        var box = SecureBox.Seal(File.ReadAllBytes(keyPath), data, Aad);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(box, JsonDefaults.Options));
    }

    private static string KeyPath(string path) => path + ".key";
}
