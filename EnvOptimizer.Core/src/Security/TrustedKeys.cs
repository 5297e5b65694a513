/*
 * Supplies the verification public key from a PEM resource embedded in this assembly and re-reads
 * it on each access.
 */
using System.Security.Cryptography;

namespace EnvOptimizer.Core.Security;

public static class TrustedKeys
{
    public const string KeyId = "eokey-1";

    public static string PublicKeyPem
    {
        get
        {
            using var stream = typeof(TrustedKeys).Assembly.GetManifestResourceStream("EnvOptimizer.RotationPublicKey.pem")
                               ?? throw new InvalidOperationException("embedded rotation public key is missing");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The caller owns the returned RSA and disposes it, as IntegrityVerifier does.
    /// </summary>
    public static RSA LoadPublicKey() => Crypto.RsaSecurity.LoadPublicKey(PublicKeyPem);
}
