using System.Security.Cryptography;
using System.Text;

namespace SafeSweep.Tests;

/// <summary>
/// One release-manifest key for the integrity and update tests: a 4096-bit key is slow to make.
/// </summary>
internal static class ReleaseSigner
{
    private static readonly RSA Key = RSA.Create(4096);
    public static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    public static byte[] Manifest(string version, IEnumerable<(string Path, string Content)> files) =>
        Encoding.UTF8.GetBytes($"{{\"version\": \"{version}\", \"files\": [" + string.Join(",", files.Select(file =>
            $"{{\"path\": \"{file.Path}\", \"sha256\": \"{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.Content)))}\"}}")) + "]}");

    /// <summary>
    /// The contents of release-manifest.sig: base64 of the RSA-SHA256 signature.
    /// </summary>
    public static byte[] Sign(byte[] manifest) =>
        Encoding.UTF8.GetBytes(Convert.ToBase64String(Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
}
