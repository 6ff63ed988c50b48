/*
 * Builds throwaway self-signed RSA certificates, chains them with revocation checking off, and
 * passes each with a chosen set of SslPolicyErrors to
 * TunnelContainerContext.ValidateServerCertificate on a fresh context whose configuration holds a
 * pinned SHA-256 hash. The tests expect a pin that matches the certificate to excuse name and
 * untrusted-root faults in any letter case. They expect a missing, malformed or non-matching pin
 * to throw AuthenticationException naming the fault. They also expect an expired certificate to be
 * refused even when pinned.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ElleZo.Tests.Tunnel;

/// <summary>
/// ValidateServerCertificate with a self-signed gateway certificate (its chain ends in an untrusted
/// root) and the profile's pinned SHA-256 hash.
/// </summary>
public class CertificateValidationTests
{
    /// <summary>
    /// The validity window is a parameter so callers can make a current certificate or one that has
    /// already expired.
    /// </summary>
    private static X509Certificate2 SelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest("CN=gateway.invalid", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(notBefore, notAfter);
    }

    private static X509Chain BuildChain(X509Certificate2 certificate)
    {
        var chain = new X509Chain();
        // A self-signed certificate has nothing to check revocation against, so checking is off to
        // keep revocation flags out of the chain status.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The result of Build is ignored; the chain's status, such as an untrusted root, is what
        // the validator gets to inspect.
        chain.Build(certificate);
        return chain;
    }

    private static bool Validate(X509Certificate2 certificate, string pinnedHash, SslPolicyErrors errors)
    {
        // Each call gets its own context, so a pin set by one assertion never carries into the
        // next.
        using var context = TunnelTestContext.Create();
        context.elleZoConfiguration.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = pinnedHash;
        using var chain = BuildChain(certificate);
        // The policy errors are passed apart from the chain, so a test picks which faults are
        // reported while the chain shows the real certificate's status.
        return context.ValidateServerCertificate(null, certificate, chain, errors);
    }

    /// <summary>
    /// This pair is what a self-signed certificate on the wrong host name produces.
    /// </summary>
    private const SslPolicyErrors NameAndChain = SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors;

    [Fact]
    public void PinnedHash_AcceptsNameMismatchAndUntrustedRoot()
    {
        // Valid from yesterday for thirty days, so the chain carries no time fault.
        using var certificate = SelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var hash = certificate.GetCertHashString(HashAlgorithmName.SHA256);

        Assert.True(Validate(certificate, hash, NameAndChain));
        // GetCertHashString gives upper-case hex, so the lower-case pin checks that the comparison
        // ignores case.
        Assert.True(Validate(certificate, hash.ToLowerInvariant(), SslPolicyErrors.RemoteCertificateNameMismatch));
    }

    /// <summary>
    /// The cases cover no pin, a pin that is not hex with each fault alone, and a well-formed
    /// 64-digit pin of another certificate; with both faults present the name fault is the one
    /// expected in the message.
    /// </summary>
    [Theory]
    [InlineData(null, SslPolicyErrors.RemoteCertificateNameMismatch, "name did not match")]
    [InlineData("not hexadecimal", SslPolicyErrors.RemoteCertificateNameMismatch, "name did not match")]
    [InlineData("not hexadecimal", SslPolicyErrors.RemoteCertificateChainErrors, "chain has errors")]
    [InlineData("00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF", NameAndChain, "name did not match")]
    public void WithoutMatchingPin_FaultsAreRefused(string pinnedHash, SslPolicyErrors errors, string expectedMessage)
    {
        using var certificate = SelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        var exception = Assert.Throws<AuthenticationException>(() => Validate(certificate, pinnedHash, errors));
        Assert.Contains(expectedMessage, exception.Message);
    }

    [Fact]
    public void PinnedHash_DoesNotExcuseOtherChainFaults()
    {
        // It expired yesterday, so the chain status carries NotTimeValid.
        using var expired = SelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));

        var exception = Assert.Throws<AuthenticationException>(() => Validate(expired, expired.GetCertHashString(HashAlgorithmName.SHA256), NameAndChain));
        // The pin matches, so the name fault is excused and the message must name only the time
        // fault.
        Assert.Contains(nameof(X509ChainStatusFlags.NotTimeValid), exception.Message);
        Assert.DoesNotContain("name did not match", exception.Message);
    }
}
