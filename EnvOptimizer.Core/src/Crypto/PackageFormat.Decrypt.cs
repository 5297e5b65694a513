using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace EnvOptimizer.Core.Crypto;

public static partial class PackageFormat
{
    /// <summary>
    /// Reads back what Encrypt writes. The header's chunk size and count fix the package's exact
    /// length, so a truncated or extended package fails before anything is written; each chunk is
    /// written only once its tag verifies, so nothing past an altered or reordered chunk comes out.
    /// </summary>
    public static void Decrypt(Stream input, Stream output, byte[] key, string context)
    {
        if (key.Length != 32)
            throw new ArgumentException("离线包密钥必须是 32 字节。", nameof(key));

        var header = new byte[24];
        if (ReadAtLeast(input, header, header.Length) != header.Length
            || !header.AsSpan(0, 4).SequenceEqual(Magic) || header[4] != Version)
            throw new InvalidDataException("离线包头无效。");
        var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4));
        var totalChunks = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12, 4));
        if (chunkSize <= 0 || totalChunks < 0)
            throw new InvalidDataException("离线包分块参数无效。");

        // Every chunk but the last is a tag and chunkSize bytes; the last holds 1 to chunkSize
        // bytes after its tag. An empty package is the header alone.
        var remaining = input.Length - input.Position;
        var fullChunks = Math.Max(0, totalChunks - 1) * (16L + chunkSize);
        var lastChunk = totalChunks == 0 ? 0 : remaining - fullChunks - 16;
        if (totalChunks == 0 ? remaining != 0 : lastChunk < 1 || lastChunk > chunkSize)
            throw new InvalidDataException("离线包长度与包头不符。");

        var tag = new byte[16];
        Span<byte> nonce = stackalloc byte[12];
        header.AsSpan(16, 8).CopyTo(nonce);
        using var aesGcm = new AesGcm(key, 16);
        for (var i = 0; i < totalChunks; i++)
        {
            var ciphertext = new byte[i == totalChunks - 1 ? (int)lastChunk : chunkSize];
            if (ReadAtLeast(input, tag, tag.Length) != tag.Length
                || ReadAtLeast(input, ciphertext, ciphertext.Length) != ciphertext.Length)
                throw new InvalidDataException("离线包比预期短。");
            BinaryPrimitives.WriteInt32BigEndian(nonce.Slice(8, 4), i);
            var plaintext = new byte[ciphertext.Length];
            var aad = Encoding.UTF8.GetBytes(context + "\u001f" + i);
            // Throws on a wrong key or context and on any altered or moved chunk.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            output.Write(plaintext);
        }
    }
}
