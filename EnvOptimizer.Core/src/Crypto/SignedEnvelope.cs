/*
 * `Sign` serializes a value with the shared JSON options and signs those exact UTF-8 bytes with
 * RSA-PSS. It stores payload and signature as base64url next to a key id. `Verify` checks the key
 * id, then the signature, and only then deserializes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer.Core.Crypto;

public sealed record SignedEnvelope(string KeyId, string Payload, string Signature);

public static class SignedJson
{
    /// <summary>The key id leases are signed under.</summary>
    public const string LeaseSignatureDomain = TrustedKeys.KeyId;

    public static SignedEnvelope Sign<T>(T value, RSA privateKey, string keyId)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options);
        var signature = RsaSecurity.SignPss(privateKey, payload);
        return new SignedEnvelope(keyId, Base64Url.Encode(payload), Base64Url.Encode(signature));
    }

    public static T Verify<T>(SignedEnvelope envelope, RSA publicKey, string expectedKeyId)
    {
        // The key id is compared ordinally before any cryptography, so an envelope naming another
        // key version is rejected even if its signature would verify.
        if (!string.Equals(envelope.KeyId, expectedKeyId, StringComparison.Ordinal))
            throw new CryptographicException("签名密钥版本与客户端信任锚不一致。");
        var payload = Base64Url.Decode(envelope.Payload);
        var signature = Base64Url.Decode(envelope.Signature);
        if (!RsaSecurity.VerifyPss(publicKey, payload, signature))
            throw new CryptographicException("签名验证失败。");
        // A payload that is the JSON literal `null` deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(payload, JsonDefaults.Options)
            ?? throw new CryptographicException("签名载荷为空。");
    }
}
