/*
 * Seals bytes with AES-256-GCM under a fresh random 12-byte nonce, with a string as associated
 * data. It returns two base64url strings: `N` holds the nonce, and `D` holds the 16-byte tag
 * followed by the ciphertext. `Open` needs the same key and associated data.
 */
using System.Text;
using System.Security.Cryptography;

namespace EnvOptimizer.Core.Crypto;

/// <summary>AES-256-GCM 安全封装：随机 nonce，tag 置于密文之前。</summary>
public sealed record SecureBox(string N, string D)
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static SecureBox Seal(byte[] key, ReadOnlySpan<byte> plaintext, string aad)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plaintext.Length];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plaintext, cipher, tag, Encoding.UTF8.GetBytes(aad));
        var payload = new byte[TagSize + cipher.Length];
        tag.CopyTo(payload, 0);
        cipher.CopyTo(payload, TagSize);
        return new SecureBox(Base64Url.Encode(nonce), Base64Url.Encode(payload));
    }

    public static byte[] Open(byte[] key, SecureBox box, string aad)
    {
        var nonce = Base64Url.Decode(box.N);
        var payload = Base64Url.Decode(box.D);
        // A payload of exactly 16 bytes passes this check and opens to an empty plaintext; a wrong
        // key, wrong aad or altered bytes make `Decrypt` throw.
        if (nonce.Length != NonceSize || payload.Length < TagSize)
            throw new CryptographicException("安全封装长度不合法。");
        var tag = payload.AsSpan(0, TagSize);
        var cipher = payload.AsSpan(TagSize);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }
}
