/*
 * Each test writes a small install into its own temp folder: two files, their manifest and, if
 * asked, a signature. It then checks the report from VerifyInstalledFilesAsync. The report covers
 * whether the manifest is available, which files match, which are modified or missing, and how far
 * the signature is trusted. A matching install counts as trusted for protected operations only
 * when its signature is valid; every other signature state leaves it untrusted even though the
 * files match.
 */
using System.Security.Cryptography;
using SafeSweep.Services;

namespace SafeSweep.Tests;

public sealed class IntegrityServiceTests : IDisposable
{
    private static readonly string PublicKey = ReleaseSigner.PublicKey;
    private readonly string _folder = Directory.CreateTempSubdirectory("SafeSweep-Integrity-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ValidSignedManifestIsTrusted()
    {
        WriteInstall(sign: true);

        var report = await new IntegrityService(_folder, PublicKey).VerifyInstalledFilesAsync(CancellationToken.None);

        Assert.True(report.ManifestAvailable);
        Assert.Equal(2, report.VerifiedFiles);
        Assert.Equal(ManifestSignatureTrust.Valid, report.SignatureTrust);
        Assert.True(report.TrustedForProtectedOperations);
        // Publisher trust is checked only off Windows, where these plain text files report
        // Unsigned.
        if (!OperatingSystem.IsWindows()) Assert.Equal(PublisherTrust.Unsigned, report.PublisherTrust);
    }

    [Theory]
    [InlineData("no key", ManifestSignatureTrust.Unconfigured)]
    [InlineData("short key", ManifestSignatureTrust.Unconfigured)]
    [InlineData("no signature", ManifestSignatureTrust.Missing)]
    [InlineData("bad signature", ManifestSignatureTrust.Invalid)]
    public async Task SignatureProblemsAreReportedAndNotTrusted(string situation, ManifestSignatureTrust expected)
    {
        var manifest = WriteInstall(sign: situation != "no signature");
        if (situation == "bad signature")
            File.WriteAllBytes(Path.Combine(_folder, "release-manifest.sig"), ReleaseSigner.Sign([.. manifest, 32]));
        // A new 2048-bit key is reported as Unconfigured, the same as having no key, rather than
        // as Invalid.
        using var shortKey = RSA.Create(2048);
        var key = situation switch
        {
            "no key" => string.Empty,
            "short key" => Convert.ToBase64String(shortKey.ExportSubjectPublicKeyInfo()),
            _ => PublicKey
        };

        var report = await new IntegrityService(_folder, key).VerifyInstalledFilesAsync(CancellationToken.None);

        Assert.Equal(expected, report.SignatureTrust);
        // File hashing is reported separately from signature trust, so FilesMatch holds in every
        // one of these cases.
        Assert.True(report.FilesMatch);
        Assert.False(report.TrustedForProtectedOperations);
    }

    [Fact]
    public async Task ModifiedAndMissingFilesAreListed()
    {
        WriteInstall(sign: true);
        File.WriteAllText(Path.Combine(_folder, "SafeSweep.exe"), "tampered");
        File.Delete(Path.Combine(_folder, "lib", "core.dll"));

        var report = await new IntegrityService(_folder, PublicKey).VerifyInstalledFilesAsync(CancellationToken.None);

        Assert.Equal(0, report.VerifiedFiles);
        // Paths are reported with forward slashes, as the manifest lists them.
        Assert.Equal(["SafeSweep.exe"], report.ModifiedFiles);
        Assert.Equal(["lib/core.dll"], report.MissingFiles);
        Assert.False(report.FilesMatch);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"version\": \"1.2.3\", \"files\": [")]
    [InlineData("{\"version\": \"1.2.3\", \"files\": [{\"path\": \"../outside.txt\", \"sha256\": \"" + Zeros + "\"}]}")]
    [InlineData("{\"version\": \"1.2.3\", \"files\": [{\"path\": \"/etc/passwd\", \"sha256\": \"" + Zeros + "\"}]}")]
    [InlineData("{\"version\": \"1.2.3\", \"files\": [{\"path\": \"lib\\\\core.dll\", \"sha256\": \"" + Zeros + "\"}]}")]
    [InlineData("{\"version\": \"1.2.3\", \"files\": [{\"path\": \"a.txt\", \"sha256\": \"123\"}]}")]
    public async Task MissingOrUnsafeManifestIsUnavailable(string? manifest)
    {
        // A null value leaves no manifest at all. The other cases are truncated JSON, a path
        // climbing out of the folder, a rooted path, a backslash separator, and a digest that is
        // too short. Each one makes the whole manifest unavailable rather than marking one entry
        // as bad.
        if (manifest is not null) File.WriteAllText(Path.Combine(_folder, "release-manifest.json"), manifest);

        var report = await new IntegrityService(_folder, PublicKey).VerifyInstalledFilesAsync(CancellationToken.None);

        Assert.False(report.ManifestAvailable);
        Assert.False(report.FilesMatch);
    }

    /// <summary>
    /// This has the full 64-digit length of a SHA-256 hex string, so the unsafe-path cases fail on
    /// the path alone.
    /// </summary>
    private const string Zeros = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Writes SafeSweep.exe and lib/core.dll with their manifest and, when asked, its signature.
    /// </summary>
    private byte[] WriteInstall(bool sign)
    {
        // lib must exist before lib/core.dll is written.
        Directory.CreateDirectory(Path.Combine(_folder, "lib"));
        var files = new (string Path, string Content)[] { ("SafeSweep.exe", "exe"), ("lib/core.dll", "dll") };
        foreach (var (path, content) in files) File.WriteAllText(Path.Combine(_folder, path), content);
        var manifest = ReleaseSigner.Manifest("1.2.3", files);
        File.WriteAllBytes(Path.Combine(_folder, "release-manifest.json"), manifest);
        if (sign) File.WriteAllBytes(Path.Combine(_folder, "release-manifest.sig"), ReleaseSigner.Sign(manifest));
        // The manifest bytes are returned so the bad-signature case can sign an altered copy.
        return manifest;
    }
}
