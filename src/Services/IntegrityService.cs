using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SafeSweep.Services;

/// <summary>
/// Checks the installed files against the signed release manifest in the app's folder and reads
/// the Authenticode signature of the running executable.
/// </summary>
public sealed class IntegrityService
{
    private readonly string _installDirectory;
    private readonly string _manifestPublicKey;

    public IntegrityService(string? installDirectory = null, string? manifestPublicKey = null)
    {
        _installDirectory = installDirectory ?? AppContext.BaseDirectory;
        _manifestPublicKey = manifestPublicKey ?? ReleaseManifest.PublicKeyFromAssembly();
    }

    public async Task<IntegrityReport> VerifyInstalledFilesAsync(CancellationToken cancellationToken)
    {
        var publisherTrust = ReadPublisherTrust();
        var manifestBytes = await TryReadAllBytesAsync(
            Path.Combine(_installDirectory, ReleaseManifest.ManifestFileName), cancellationToken);
        var signatureBytes = await TryReadAllBytesAsync(
            Path.Combine(_installDirectory, ReleaseManifest.SignatureFileName), cancellationToken);
        var signatureTrust = ReleaseManifest.VerifySignature(manifestBytes, signatureBytes, _manifestPublicKey);
        var manifest = manifestBytes is null ? null : ReleaseManifest.TryRead(manifestBytes);
        if (manifest is null) return new IntegrityReport(false, 0, [], [], publisherTrust, signatureTrust);

        var verified = 0;
        var missing = new List<string>();
        var modified = new List<string>();
        foreach (var (path, sha256) in manifest.Files)
        {
            var fullPath = ReleaseManifest.ToLocalPath(_installDirectory, path);
            if (!File.Exists(fullPath))
            {
                missing.Add(path);
                continue;
            }
            // A listed file that cannot be read cannot be verified, so it counts as modified.
            string actual;
            try { actual = await ReleaseManifest.HashFileAsync(fullPath, cancellationToken); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { actual = string.Empty; }
            if (actual == sha256) verified++;
            else modified.Add(path);
        }
        return new IntegrityReport(true, verified, missing, modified, publisherTrust, signatureTrust);
    }

    private static async Task<byte[]?> TryReadAllBytesAsync(string path, CancellationToken cancellationToken)
    {
        try { return File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// CreateFromSignedFile throws when the file carries no Authenticode signature; a certificate
    /// whose chain does not build counts as Invalid.
    /// </summary>
    private static PublisherTrust ReadPublisherTrust()
    {
        var executable = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(executable)) return PublisherTrust.Unsigned;
        X509Certificate2 certificate;
        // X509CertificateLoader cannot read an Authenticode signature, so the obsolete call stays.
#pragma warning disable SYSLIB0057
        try { certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(executable)); }
#pragma warning restore SYSLIB0057
        catch (CryptographicException) { return PublisherTrust.Unsigned; }
        using (certificate)
        using (var chain = new X509Chain())
        {
            try { return chain.Build(certificate) ? PublisherTrust.Trusted : PublisherTrust.Invalid; }
            catch (CryptographicException) { return PublisherTrust.Invalid; }
        }
    }
}

/// <summary>
/// The release manifest, release-manifest.json: {"version": "x.y.z", "files": [{"path":
/// "relative/path", "sha256": "64 hex digits"}]}, signed by release-manifest.sig. Read by the
/// integrity check and by the in-place update.
/// </summary>
internal sealed record ReleaseManifest(Version Version, IReadOnlyList<(string Path, string Sha256)> Files)
{
    internal const string ManifestFileName = "release-manifest.json";
    internal const string SignatureFileName = "release-manifest.sig";
    private const int MinimumKeyBits = 4096;

    /// <summary>
    /// Null for anything but a well-formed manifest: every path must be safe and unique
    /// (case-insensitive, as on Windows) and every hash 64 hex digits. Hashes are uppercased.
    /// </summary>
    internal static ReleaseManifest? TryRead(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var versionElement) || versionElement.ValueKind != JsonValueKind.String ||
                !Version.TryParse(versionElement.GetString(), out var version) ||
                !root.TryGetProperty("files", out var filesElement) || filesElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var files = new List<(string Path, string Sha256)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in filesElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("path", out var pathElement) || pathElement.ValueKind != JsonValueKind.String ||
                    !item.TryGetProperty("sha256", out var hashElement) || hashElement.ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                var path = pathElement.GetString()!;
                var sha256 = hashElement.GetString()!;
                if (!IsSafeRelativePath(path) || !seen.Add(path) || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
                    return null;
                files.Add((path, sha256.ToUpperInvariant()));
            }
            return new ReleaseManifest(UpdateService.NormalizeVersion(version), files);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Unconfigured when the key is empty, cannot be imported or is shorter than 4096 bits, since
    /// nothing can be verified then; Missing when the manifest or its signature is absent.
    /// </summary>
    internal static ManifestSignatureTrust VerifySignature(byte[]? manifestBytes, byte[]? signatureBytes, string publicKeyBase64)
    {
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (rsa.KeySize < MinimumKeyBits) return ManifestSignatureTrust.Unconfigured;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return ManifestSignatureTrust.Unconfigured;
        }
        if (manifestBytes is null || signatureBytes is null) return ManifestSignatureTrust.Missing;
        try
        {
            var signature = Convert.FromBase64String(Encoding.UTF8.GetString(signatureBytes).Trim());
            return rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? ManifestSignatureTrust.Valid
                : ManifestSignatureTrust.Invalid;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return ManifestSignatureTrust.Invalid;
        }
    }

    /// <summary>
    /// Relative, '/'-separated, with no empty, "." or ".." segment. Backslashes and colons are
    /// refused too, so no drive, UNC path or alternate data stream can be named on Windows.
    /// </summary>
    internal static bool IsSafeRelativePath(string path) =>
        path.Length > 0 && !path.Contains('\\') && !path.Contains(':') && !Path.IsPathRooted(path) &&
        path.Split('/').All(segment => segment.Length > 0 && segment != "." && segment != "..");

    internal static string ToLocalPath(string directory, string relativePath) =>
        Path.Combine(directory, relativePath.Replace('/', Path.DirectorySeparatorChar));

    internal static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 80, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    internal static string PublicKeyFromAssembly() =>
        typeof(IntegrityService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SafeSweepReleaseManifestPublicKey")?.Value ?? string.Empty;
}
