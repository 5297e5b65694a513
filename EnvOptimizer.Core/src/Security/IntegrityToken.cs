/*
 * Reduces a list of file hashes to one digest, so a manifest's file list can be compared with the
 * token stored alongside it. ComputeFromDirectory hashes the files on disk and passes them to
 * Compute.
 */
using System.Security.Cryptography;
using System.Text;
using EnvOptimizer.Core.Models;

namespace EnvOptimizer.Core.Security;

public static class IntegrityToken
{
    public static string Compute(IEnumerable<IntegrityFile> files)
    {
        // The manifest file is excluded, paths use forward slashes and lowercase, and sorting
        // removes any dependence on input order; for example, Bin\App.DLL with hash AB12
        // contributes the line bin/app.dll|ab12.
        var body = string.Join('\n',
            files.Where(f => !string.Equals(f.Path, IntegrityManifest.IntegrityFileName, StringComparison.OrdinalIgnoreCase))
                 .OrderBy(f => f.Path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
                 .Select(f => $"{f.Path.Replace('\\', '/').ToLowerInvariant()}|{f.Sha256.ToLowerInvariant()}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
    }

    public static string ComputeFromDirectory(string baseDir, IEnumerable<string> relativePaths)
    {
        var files = new List<IntegrityFile>();
        foreach (var relative in relativePaths)
        {
            var fullPath = Path.Combine(baseDir, relative);
            // Absent files are skipped, so they simply drop out of the token.
            if (!File.Exists(fullPath))
            {
                continue;
            }

            using var stream = File.OpenRead(fullPath);
            files.Add(new IntegrityFile(relative.Replace('\\', '/'), Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), stream.Length));
        }

        return Compute(files);
    }
}
