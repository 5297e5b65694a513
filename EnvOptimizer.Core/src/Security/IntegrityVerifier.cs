/*
 * Checks an install directory against a signed manifest. The JSON is parsed and its signature is
 * checked with the embedded public key. Then each listed file is re-hashed and its size compared,
 * unlisted program binaries in the top directory are flagged, and the token is recomputed from the
 * signed list. A parse or signature error ends the check at once with SignatureOk false. Later
 * checks add to the failure list, so a single report can hold many problems.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;

namespace EnvOptimizer.Core.Security;

public static class IntegrityVerifier
{
    public static IntegrityReport Verify(string baseDir, bool allowUnsigned)
    {
        var failures = new List<IntegrityFailure>();
        var integrityPath = Path.Combine(baseDir, IntegrityManifest.IntegrityFileName);
        if (!File.Exists(integrityPath))
        {
            // Without a manifest, allowUnsigned decides between a passing report and a single
            // "missing" failure; SignatureOk is false in both cases.
            if (allowUnsigned)
            {
                return new IntegrityReport(true, false, string.Empty, string.Empty, failures);
            }

            failures.Add(new IntegrityFailure(IntegrityManifest.IntegrityFileName, "missing"));
            return new IntegrityReport(false, false, string.Empty, string.Empty, failures);
        }

        SignedEnvelope envelope;
        try
        {
            // A JSON literal null deserializes to null and is turned into an exception, so it
            // takes the same failure path as malformed JSON.
            envelope = JsonSerializer.Deserialize<SignedEnvelope>(File.ReadAllText(integrityPath), JsonDefaults.Options)
                       ?? throw new CryptographicException("empty integrity.json");
        }
        catch (Exception ex)
        {
            failures.Add(new IntegrityFailure(IntegrityManifest.IntegrityFileName, "invalid json: " + ex.Message));
            return new IntegrityReport(false, false, string.Empty, string.Empty, failures);
        }

        IntegrityPayload payload;
        try
        {
            using var publicKey = TrustedKeys.LoadPublicKey();
            payload = SignedJson.Verify<IntegrityPayload>(envelope, publicKey, IntegrityManifest.IntegrityContext);
        }
        catch (Exception ex)
        {
            failures.Add(new IntegrityFailure(IntegrityManifest.IntegrityFileName, "signature: " + ex.Message));
            return new IntegrityReport(false, false, string.Empty, string.Empty, failures);
        }

        foreach (var item in payload.Files)
        {
            var fullPath = Path.Combine(baseDir, item.Path);
            if (!File.Exists(fullPath))
            {
                failures.Add(new IntegrityFailure(item.Path, "missing"));
                continue;
            }

            // Hash and size are compared separately, so one altered file can produce two failures.
            using var stream = File.OpenRead(fullPath);
            var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (!string.Equals(actual, item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add(new IntegrityFailure(item.Path, "hash mismatch"));
            }

            if (stream.Length != item.Size)
            {
                failures.Add(new IntegrityFailure(item.Path, "size mismatch"));
            }
        }

        // Declared paths are lowercased with forward slashes. The scan below looks up bare file
        // names, so only entries without a folder part can match.
        var declared = new HashSet<string>(payload.Files.Select(f => f.Path.Replace('\\', '/').ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(baseDir, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // Only files whose names start like the application or the runtime host, or that are
            // createdump.exe, and that end in .dll or .exe are checked; all other files are
            // ignored.
            if (!name.StartsWith("EnvOptimizer", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("dotnet", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "createdump.exe", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!(name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var key = name.ToLowerInvariant();
            if (!declared.Contains(key))
            {
                failures.Add(new IntegrityFailure(name, "undeclared file"));
            }
        }

        // The token comes from the signed list, not from disk, so this confirms that the list and
        // its stored token agree.
        var crossToken = IntegrityToken.Compute(payload.Files);
        if (!string.Equals(crossToken, payload.CrossToken, StringComparison.OrdinalIgnoreCase))
        {
            failures.Add(new IntegrityFailure("KeyringToken", "mismatch"));
        }

        // Ok is true only when no check added a failure.
        return new IntegrityReport(failures.Count == 0, true, payload.CrossToken, crossToken, failures);
    }
}
