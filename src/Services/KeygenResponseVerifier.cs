/*
 * Checks that a Keygen HTTP response was signed by the expected account and, depending on the
 * caller, that it answers a given nonce or is recent enough. TryVerify recomputes the SHA-256 body
 * digest and parses the Signature header's quoted fields. It then rebuilds the signing string from
 * method, path, host, date and digest, and verifies it against an RSA public key given as base64
 * DER SubjectPublicKeyInfo. Failures return false with a message; clock failures start with
 * ClockSkewErrorPrefix so that IsClockSkewError can tell them apart.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SafeSweep.Services
{
    public static partial class KeygenResponseVerifier
    {
        /// <summary>
        /// Prefix returned when the signed Date header falls outside the allowed window relative
        /// to this machine's UTC clock. Callers may convert this one narrow condition into a
        /// user-actionable Windows time-sync error; all other verification failures stay unchanged.
        /// </summary>
        public const string ClockSkewErrorPrefix = "CLOCK_SKEW:";

        /// <summary>
        /// Convenience overload with no nonce check and the freshness window enforced.
        /// </summary>
        public static bool TryVerify(
            string method, Uri requestUri, ReadOnlySpan<byte> responseBody,
            string dateHeader, string digestHeader, string signatureHeader,
            string expectedAccountId, string rsaPublicKeyDerBase64,
            TimeSpan maximumAge, out string error) =>
            TryVerify(method, requestUri, responseBody, dateHeader, digestHeader, signatureHeader,
                expectedAccountId, rsaPublicKeyDerBase64, maximumAge, null, true, out error);

        /// <summary>
        /// Checks date format, digest, signature fields, the RSA signature, and then either the
        /// nonce or freshness, in that order. It stops at the first failure and puts that failure's
        /// message in error. When a nonce is expected, it replaces the date window: a matching
        /// nonce returns true without checking age.
        /// </summary>
        public static bool TryVerify(
            string method, Uri requestUri, ReadOnlySpan<byte> responseBody,
            string dateHeader, string digestHeader, string signatureHeader,
            string expectedAccountId, string rsaPublicKeyDerBase64,
            TimeSpan maximumAge, long? expectedNonce, bool requireFreshDate,
            out string error)
        {
            error = string.Empty;
            try
            {
                // The "r" format is RFC 1123, as used in HTTP Date headers; the date must parse
                // even when freshness is not required.
                if (!DateTimeOffset.TryParseExact(dateHeader, "r", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var responseDate))
                {
                    return Fail("Invalid signed response date.", out error);
                }

                // The digest is recomputed from the body bytes and also placed into the signing
                // string, so a body changed after signing fails either here or in the RSA check.
                var expectedDigest = "sha-256=" + Convert.ToBase64String(SHA256.HashData(responseBody));
                if (!FixedEquals(expectedDigest, digestHeader))
                    return Fail("Response digest does not match its body.", out error);

                // Each name="value" pair becomes a dictionary entry. A name repeated, even in
                // different case, makes ToDictionary throw ArgumentException, which ends in the
                // generic failure message.
                var signatureFields = SignatureFieldPattern().Matches(signatureHeader)
                    .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
                // keyid must equal the expected account ID. The signed header list must be exactly
                // these four names in this order, because the signing string below is built with
                // that fixed layout.
                if (!signatureFields.TryGetValue("keyid", out var keyId) ||
                    !FixedEquals(keyId, expectedAccountId) ||
                    !signatureFields.TryGetValue("algorithm", out var algorithm) ||
                    !string.Equals(algorithm, "rsa-sha256", StringComparison.OrdinalIgnoreCase) ||
                    !signatureFields.TryGetValue("headers", out var headersList) ||
                    !string.Equals(headersList, "(request-target) host date digest", StringComparison.OrdinalIgnoreCase) ||
                    !signatureFields.TryGetValue("signature", out var signatureBase64))
                {
                    return Fail("Response signature header is incomplete or unexpected.", out error);
                }

                // Lines are joined with \n with no trailing newline. The method is lowercased and
                // the target is path plus query, so a GET to /v1/x?y=1 signs "(request-target):
                // get /v1/x?y=1".
                var signingString =
                    $"(request-target): {method.ToLowerInvariant()} {requestUri.PathAndQuery}\n" +
                    $"host: {requestUri.Host}\n" +
                    $"date: {dateHeader}\n" +
                    $"digest: {expectedDigest}";
                var rsa = RSA.Create();
                try
                {
                    // Malformed base64 in the key or signature throws FormatException, and an
                    // unusable key throws CryptographicException; both are caught below.
                    var publicKeyBytes = Convert.FromBase64String(rsaPublicKeyDerBase64);
                    rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signingString),
                            Convert.FromBase64String(signatureBase64),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return Fail("RSA response signature is invalid.", out error);
                    }

                    // The nonce is read from meta.nonce in the body and must be an Int64 equal to
                    // the expected value.
                    if (expectedNonce is { } expected)
                    {
                        using var validationDocument = JsonDocument.Parse(responseBody.ToArray());
                        if (!validationDocument.RootElement.TryGetProperty("meta", out var meta) ||
                            !meta.TryGetProperty("nonce", out var actualNonceElement) ||
                            !actualNonceElement.TryGetInt64(out var actualNonce) ||
                            actualNonce != expected)
                        {
                            return Fail("Signed response nonce does not match this validation request.", out error);
                        }
                        return true;
                    }

                    // With freshness turned off, a valid signature alone is enough.
                    if (!requireFreshDate) return true;

                    // Non-nonce license responses are signed but are not replay-protected by themselves.
                    // Keep the Date requirement in this branch; validation's nonced branch above bypasses it.
                    var now = DateTimeOffset.UtcNow;
                    var age = now - responseDate;
                    // The response may be at most maximumAge old and at most 10 minutes ahead of
                    // this clock. With maximumAge of 5 minutes, a response dated 12 minutes ago
                    // fails with difference=12.0 minutes, while one dated 3 minutes ago passes.
                    if (age > maximumAge || age < -TimeSpan.FromMinutes(10))
                    {
                        var minutesDifference = Math.Abs(age.TotalMinutes);
                        return Fail(
                            $"{ClockSkewErrorPrefix} Keygen UTC={responseDate:O}; Windows UTC={now:O}; " +
                            $"difference={minutesDifference:0.0} minutes.", out error);
                    }

                    return true;
                }
                finally
                {
                    rsa.Dispose();
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            {
                // Do not surface parser/key details through a potentially untrusted response path.
                error = "Response signature could not be verified.";
                return false;
            }
        }

        /// <summary>
        /// Matches ordinally at the start of the text, so only messages built with the prefix in
        /// TryVerify qualify.
        /// </summary>
        public static bool IsClockSkewError(string error) =>
            error.StartsWith(ClockSkewErrorPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Compares UTF-8 bytes in time that does not depend on where they differ; strings of
        /// different byte length return false at once.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left);
            var rightBytes = Encoding.UTF8.GetBytes(right);
            return leftBytes.Length == rightBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }

        /// <summary>
        /// Sets error and returns false, so each failure in TryVerify is a single return statement.
        /// </summary>
        private static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }

        /// <summary>
        /// Group 1 is the field name, made of letters and hyphens. Group 2 is the text between the
        /// double quotes, which may be empty but cannot contain a quote.
        /// </summary>
        [GeneratedRegex("([a-zA-Z-]+)=\\\"([^\\\"]*)\\\"", RegexOptions.CultureInvariant)]
        private static partial Regex SignatureFieldPattern();
    }
}
