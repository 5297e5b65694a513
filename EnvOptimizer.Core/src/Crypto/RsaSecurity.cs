/*
 * Thin wrappers over .NET RSA for 3072-bit keys: PEM import, RSA-PSS signing and verification with
 * SHA-256, and OAEP-SHA256 encryption. Both loaders run the same import, so either accepts any key
 * PEM that `ImportFromPem` understands.
 */
using System.Security.Cryptography;

namespace EnvOptimizer.Core.Crypto;

/// <summary>RSA-3072 包签名/加密接口；不使用 RSA 直接加密载荷。</summary>
public static class RsaSecurity
{
    public const int KeySizeBits = 3072;

    public static RSA CreateKeyPair() => RSA.Create(KeySizeBits);

    public static RSA LoadPrivateKey(string pem)
    {
        var key = RSA.Create();
        key.ImportFromPem(pem.AsSpan());
        return key;
    }

    public static RSA LoadPublicKey(string pem)
    {
        var key = RSA.Create();
        key.ImportFromPem(pem.AsSpan());
        return key;
    }

    /// <summary>
    /// Signing hashes the data with SHA-256 and uses PSS padding; `VerifyPss` uses the same hash
    /// and padding, so the two pair up.
    /// </summary>
    public static byte[] SignPss(RSA privateKey, ReadOnlySpan<byte> data) =>
        privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    public static bool VerifyPss(RSA publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature) =>
        publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    public static byte[] EncryptOaep(RSA publicKey, ReadOnlySpan<byte> data) =>
        publicKey.Encrypt(data, RSAEncryptionPadding.OaepSHA256);

    public static byte[] DecryptOaep(RSA privateKey, ReadOnlySpan<byte> data) =>
        privateKey.Decrypt(data, RSAEncryptionPadding.OaepSHA256);
}
