/*
 * Round-trips and tampering tests for PackageFormat, SecureBox and SignedJson, all sharing one
 * random 32-byte key. Each failure test changes exactly one thing (key, context, aad, a byte,
 * order, length, or key id) and expects decryption or verification to throw.
 */
using System.Security.Cryptography;
using System.Text;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer.Tests;

public class CryptoTests
{
    /// <summary>
    /// A single random key for the whole class, so the tests use no fixed key bytes.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void Package_RoundTripsSeveralChunksAndEmptyInput()
    {
        var data = RandomNumberGenerator.GetBytes(50);
        var package = PackageFormat.EncryptBytes(data, Key, "feat", chunkSize: 16);
        // At chunkSize 16, 50 bytes make four chunks (16, 16, 16, 2). The expected length is a
        // 24-byte header plus the 50 data bytes plus 16 extra bytes per chunk: 24 + 64 + 50 = 138.
        Assert.Equal(24 + 4 * 16 + 50, package.Length);
        Assert.Equal(data, PackageFormat.DecryptBytes(package, Key, "feat"));

        var empty = PackageFormat.EncryptBytes([], Key, "feat", chunkSize: 16);
        // Empty input gives a header with no chunks.
        Assert.Equal(24, empty.Length);
        Assert.Empty(PackageFormat.DecryptBytes(empty, Key, "feat"));
    }

    [Fact]
    public void Package_RefusesWrongKeyContextAndEveryTampering()
    {
        var package = PackageFormat.EncryptBytes(RandomNumberGenerator.GetBytes(50), Key, "feat", chunkSize: 16);
        byte[] Altered(Action<byte[]> change) { var copy = (byte[])package.Clone(); change(copy); return copy; }
        // Swaps the first two 32-byte chunk records (offsets 24 and 56), keeping every chunk
        // intact but out of order.
        var swapped = Altered(p => { p.AsSpan(24, 32).CopyTo(p.AsSpan(56, 32)); package.AsSpan(56, 32).CopyTo(p.AsSpan(24, 32)); });

        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(package, RandomNumberGenerator.GetBytes(32), "feat"));
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(package, Key, "other"));
        // A 31-byte key is refused.
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(package, new byte[31], "feat"));
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(Altered(p => p[0] ^= 1), Key, "feat"));
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(swapped, Key, "feat"));
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(package[..^1], Key, "feat"));
        // Cutting 18 bytes removes the whole final chunk (2 data bytes plus 16), so a package cut
        // at a chunk boundary is still detected.
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes(package[..^18], Key, "feat"));
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes([.. package, 0], Key, "feat"));
        // A trailing byte after an empty package is refused as well.
        Assert.ThrowsAny<Exception>(() => PackageFormat.DecryptBytes([.. PackageFormat.EncryptBytes([], Key, "feat"), 0], Key, "feat"));

        // An altered third chunk stops the output after the two chunks before it.
        using var output = new MemoryStream();
        // Offset 24 + 2 * 32 + 20 falls 20 bytes into the third chunk record.
        using var input = new MemoryStream(Altered(p => p[24 + 2 * 32 + 20] ^= 1));
        Assert.ThrowsAny<Exception>(() => PackageFormat.Decrypt(input, output, Key, "feat"));
        // 32 bytes equals the two 16-byte chunks decrypted before the damaged one.
        Assert.Equal(32, output.Length);
    }

    [Fact]
    public void SecureBox_OpensOnlyWithItsKeyAadAndBytes()
    {
        var box = SecureBox.Seal(Key, "secret"u8, "aad");
        Assert.Equal("secret", Encoding.UTF8.GetString(SecureBox.Open(Key, box, "aad")));
        // Two seals of the same data differ, so each seal adds its own randomness.
        Assert.NotEqual(box, SecureBox.Seal(Key, "secret"u8, "aad"));

        var data = Base64Url.Decode(box.D);
        // Flips the last byte of the sealed data for the third check.
        data[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SecureBox.Open(Key, box, "other"));
        Assert.ThrowsAny<CryptographicException>(() => SecureBox.Open(RandomNumberGenerator.GetBytes(32), box, "aad"));
        Assert.ThrowsAny<CryptographicException>(() => SecureBox.Open(Key, box with { D = Base64Url.Encode(data) }, "aad"));
    }

    [Fact]
    public void SignedJson_VerifiesOwnKeyAndRejectsKeyIdPayloadAndForeignKey()
    {
        using var key = RsaSecurity.CreateKeyPair();
        var envelope = SignedJson.Sign(new StatusRequest("alice"), key, "test-key");
        Assert.Equal("alice", SignedJson.Verify<StatusRequest>(envelope, key, "test-key").Account);

        var altered = envelope with { Payload = Base64Url.Encode("{\"account\":\"mallory\"}"u8) };
        // Verifying under a different key id fails even with the right key.
        Assert.Throws<CryptographicException>(() => SignedJson.Verify<StatusRequest>(envelope, key, "other-key"));
        // A payload replaced after signing fails verification.
        Assert.Throws<CryptographicException>(() => SignedJson.Verify<StatusRequest>(altered, key, "test-key"));

        // The trusted key is a placeholder whose private half nobody has: it accepts no envelope.
        using var trusted = TrustedKeys.LoadPublicKey();
        var foreign = SignedJson.Sign(new StatusRequest("alice"), key, TrustedKeys.KeyId);
        Assert.Throws<CryptographicException>(() => SignedJson.Verify<StatusRequest>(foreign, trusted, TrustedKeys.KeyId));
    }
}
