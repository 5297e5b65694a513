/*
 * Wraps the runtime's URL-safe, unpadded Base64 codec; Decode throws FormatException on malformed
 * text.
 */
namespace EnvOptimizer.Core.Crypto;

/// <summary>URL 安全、无填充的 Base64 编码。</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    public static byte[] Decode(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}
