/*
 * Encrypts a seekable stream into a chunked AES-256-GCM package: a 24-byte header, then for each
 * chunk a 16-byte tag followed by that chunk's ciphertext. Each chunk's nonce and associated data
 * carry its index and a caller-supplied context string. The byte-array helpers wrap the stream
 * routines in memory streams.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace EnvOptimizer.Core.Crypto;

/// <summary>离线包传输格式：分块 AES-256-GCM 流加密，每块带 tag 与块序号关联数据。</summary>
public static partial class PackageFormat
{
    private const byte Version = 1;
    private static readonly byte[] Magic = "EOPK"u8.ToArray();
    public const int DefaultChunkSize = 4 * 1024 * 1024;

    public static void Encrypt(Stream input, Stream output, byte[] key, string context, int chunkSize = DefaultChunkSize)
    {
        if (!input.CanSeek)
            throw new ArgumentException("离线更新源必须支持定位。", nameof(input));
        if (key.Length != 32)
            throw new ArgumentException("离线包密钥必须是 32 字节。", nameof(key));

        // Ceiling division: a 10 MiB input with 4 MiB chunks gives (10+4-1)/4 = 3 chunks of 4, 4
        // and 2 MiB; an empty input gives 0 chunks, so only the header is written.
        var totalChunks = (int)((input.Length + chunkSize - 1) / chunkSize);
        var baseNonce = RandomNumberGenerator.GetBytes(8);
        // Header layout: magic (bytes 0-3), version (4), three zero bytes (5-7), little-endian
        // chunk size (8-11), little-endian chunk count (12-15), random base nonce (16-23).
        Span<byte> header = stackalloc byte[24];
        Magic.CopyTo(header);
        header[4] = Version;
        header[5] = header[6] = header[7] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(8, 4), chunkSize);
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(12, 4), totalChunks);
        baseNonce.CopyTo(header.Slice(16, 8));
        output.Write(header);

        var buffer = new byte[chunkSize];
        var tag = new byte[16];
        Span<byte> nonce = stackalloc byte[12];
        baseNonce.CopyTo(nonce);
        using var aesGcm = new AesGcm(key, 16);
        for (var i = 0; i < totalChunks; i++)
        {
            var read = 0;
            while (read < chunkSize)
            {
                var n = input.Read(buffer, read, chunkSize - read);
                if (n <= 0) break;
                read += n;
            }
            if (read <= 0)
                throw new IOException("离线包源比预期短。");
            // The 12-byte nonce is the 8 random header bytes plus the big-endian chunk index, so
            // every chunk of one package gets a different nonce.
            BinaryPrimitives.WriteInt32BigEndian(nonce.Slice(8, 4), i);
            var ciphertext = new byte[read];
            var aad = Encoding.UTF8.GetBytes(context + "\u001f" + i);
            aesGcm.Encrypt(nonce, buffer.AsSpan(0, read), ciphertext, tag, aad);
            output.Write(tag);
            output.Write(ciphertext);
        }
    }

    public static byte[] EncryptBytes(byte[] plaintext, byte[] key, string context, int chunkSize = DefaultChunkSize)
    {
        using var input = new MemoryStream(plaintext, writable: false);
        using var output = new MemoryStream();
        Encrypt(input, output, key, context, chunkSize);
        return output.ToArray();
    }

    public static byte[] DecryptBytes(byte[] payload, byte[] key, string context)
    {
        using var input = new MemoryStream(payload, writable: false);
        using var output = new MemoryStream();
        Decrypt(input, output, key, context);
        return output.ToArray();
    }

    /// <summary>
    /// Fills the buffer until the stream ends, or until at least `minimum` bytes are read and the
    /// position has reached the length. It returns the count read, which is below `minimum` on a
    /// short stream.
    /// </summary>
    private static int ReadAtLeast(Stream stream, byte[] buffer, int minimum)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = stream.Read(buffer, total, buffer.Length - total);
            if (n <= 0)
                break;
            total += n;
            if (total >= minimum && stream.Position >= stream.Length)
                break;
        }
        return total;
    }
}
