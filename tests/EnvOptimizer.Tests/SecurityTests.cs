/*
 * Tests the integrity manifest check, the order-independent integrity token, and lease validation.
 * Each test builds its input from a fresh key pair or a temporary directory and expects a specific
 * refusal reason.
 */
using System.Text.Json;
using EnvOptimizer.Auth;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;
using EnvOptimizer.Core.Security;

namespace EnvOptimizer.Tests;

public class SecurityTests
{
    [Fact]
    public void IntegrityVerifier_FailsClosedWithoutAValidManifest()
    {
        using var dir = new TempDir();
        var strict = IntegrityVerifier.Verify(dir.Path, allowUnsigned: false);
        Assert.False(strict.Ok);
        // An empty directory yields exactly one failure, for the missing manifest.
        Assert.Equal(new IntegrityFailure("integrity.json", "missing"), Assert.Single(strict.Failures));
        var unsigned = IntegrityVerifier.Verify(dir.Path, allowUnsigned: true);
        // With allowUnsigned, the missing manifest is accepted, but SignatureOk stays false.
        Assert.True(unsigned.Ok);
        Assert.False(unsigned.SignatureOk);

        File.WriteAllText(dir.File(IntegrityManifest.IntegrityFileName), "{");
        // An unparsable manifest fails even with allowUnsigned.
        Assert.StartsWith("invalid json", Assert.Single(IntegrityVerifier.Verify(dir.Path, true).Failures).Reason);

        // A manifest present is checked even with allowUnsigned; one signed by another key fails.
        using var key = RsaSecurity.CreateKeyPair();
        var payload = new IntegrityPayload("1.0.0", DateTimeOffset.UtcNow, [], IntegrityToken.Compute([]));
        File.WriteAllText(dir.File(IntegrityManifest.IntegrityFileName),
            JsonSerializer.Serialize(SignedJson.Sign(payload, key, IntegrityManifest.IntegrityContext), JsonDefaults.Options));
        var foreign = IntegrityVerifier.Verify(dir.Path, allowUnsigned: true);
        // A manifest signed with a foreign key fails both Ok and SignatureOk, with a reason
        // beginning "signature:".
        Assert.False(foreign.Ok || foreign.SignatureOk);
        Assert.StartsWith("signature:", Assert.Single(foreign.Failures).Reason);
    }

    [Fact]
    public void IntegrityToken_IgnoresOrderCaseAndTheManifest()
    {
        var a = new IntegrityFile("EnvOptimizer.dll", "AB", 1);
        var b = new IntegrityFile("lib/Core.dll", "cd", 2);
        var token = IntegrityToken.Compute([a, b]);
        // Path and hash case, the order of entries, and an integrity.json entry all leave the
        // token unchanged.
        Assert.Equal(token, IntegrityToken.Compute([b with { Path = "LIB/core.dll", Sha256 = "CD" }, a,
            new IntegrityFile("integrity.json", "ee", 3)]));
        // Changing one hash changes the token.
        Assert.NotEqual(token, IntegrityToken.Compute([a, b with { Sha256 = "ce" }]));
        // Backslash paths sort as their forward-slash form ("lib/…" before "lib1…").
        var c = new IntegrityFile("lib1.dll", "ef", 4);
        Assert.Equal(IntegrityToken.Compute([b, c]), IntegrityToken.Compute([b with { Path = "lib\\Core.dll" }, c]));
    }

    [Fact]
    public void Lease_RefusesBlankAccountMissingLeaseAndForeignSignature()
    {
        using var validator = new LeaseValidator();
        using var key = RsaSecurity.CreateKeyPair();
        var lease = ForeignKey.Lease(key, "alice");
        var now = DateTimeOffset.UtcNow;

        // An account of only a space counts as missing.
        Assert.StartsWith("Instance account is required", validator.Validate(lease, " ", now, null).Reason);
        Assert.Equal("No lease present.", validator.Validate(null, "alice", now, null).Reason);
        var foreign = validator.Validate(lease, "alice", now, null);
        Assert.False(foreign.Valid);
        // A lease that fails validation is not returned.
        Assert.Null(foreign.Lease);
        Assert.StartsWith("Lease signature invalid", foreign.Reason);
    }
}
