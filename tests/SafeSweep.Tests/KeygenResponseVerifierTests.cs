/*
 * A static RSA key stands in for the server's key. Sign builds the date, digest and signature
 * headers over a body. Verify passes them to TryVerify for a POST with a 10-minute window. One
 * test checks that changing the body, the account, the nonce or the date each causes a failure.
 */
using System.Security.Cryptography;
using System.Text;
using SafeSweep.Services;

namespace SafeSweep.Tests;

public class KeygenResponseVerifierTests
{
    /// <summary>
    /// The key is generated once per test run and shared by Sign and PublicKey.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    private static readonly Uri RequestUri = new("https://api.keygen.sh/v1/accounts/acct/licenses/actions/validate-key");
    private const string AccountId = "0b4b1a8e-4f8c-4a34-9f0e-3c2b6f1d7a11";

    /// <summary>
    /// Signs a response the way the licence server does: the request target, host, date and body
    /// digest, joined by newlines.
    /// </summary>
    private static (string Date, string Digest, string Signature) Sign(byte[] body, DateTimeOffset date)
    {
        var dateHeader = date.ToString("r");
        var digest = "sha-256=" + Convert.ToBase64String(SHA256.HashData(body));
        // The four lines are joined by "\n" with no trailing newline, and the verifier must
        // rebuild exactly the same string.
        var signingString = $"(request-target): post {RequestUri.PathAndQuery}\nhost: {RequestUri.Host}\ndate: {dateHeader}\ndigest: {digest}";
        // PKCS#1 v1.5 padding with SHA-256 matches the "rsa-sha256" algorithm named in the header.
        var signature = Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(signingString), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return (dateHeader, digest,
            $"keyid=\"{AccountId}\", algorithm=\"rsa-sha256\", headers=\"(request-target) host date digest\", signature=\"{signature}\"");
    }

    private static bool Verify(byte[] body, (string Date, string Digest, string Signature) signed, string accountId, long? nonce, out string error) =>
        KeygenResponseVerifier.TryVerify("POST", RequestUri, body, signed.Date, signed.Digest, signed.Signature,
            accountId, PublicKey, TimeSpan.FromMinutes(10), nonce, true, out error);

    [Fact]
    public void SignedResponseIsCheckedForBodyAccountNonceAndDate()
    {
        var body = Encoding.UTF8.GetBytes("{\"meta\":{\"nonce\":42,\"valid\":true}}");
        var signed = Sign(body, DateTimeOffset.UtcNow);

        // The expected nonce, 42, matches meta.nonce in the body.
        Assert.True(Verify(body, signed, AccountId, 42, out _));
        // With a null nonce the nonce check is skipped.
        Assert.True(Verify(body, signed, AccountId, null, out _));
        // A body changed after signing no longer matches the signed digest.
        Assert.False(Verify(Encoding.UTF8.GetBytes("{\"meta\":{\"nonce\":42,\"valid\":false}}"), signed, AccountId, 42, out _));
        // The signature is valid, but the keyid names a different account.
        Assert.False(Verify(body, signed, Guid.NewGuid().ToString(), 42, out _));
        Assert.False(Verify(body, signed, AccountId, 43, out var nonceError));
        Assert.Contains("nonce", nonceError);

        // A date one hour old is outside the 10-minute window, and the error is classified as
        // clock skew.
        var stale = Sign(body, DateTimeOffset.UtcNow.AddHours(-1));
        Assert.False(Verify(body, stale, AccountId, null, out var staleError));
        Assert.True(KeygenResponseVerifier.IsClockSkewError(staleError));
    }
}
