/*
 * Describes an available update package, including its hash, size, download address and package
 * kind, plus download progress that can report a percentage only when the total size is known.
 */
namespace SafeSweep.Models;

public readonly record struct UpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// Null when the total is missing or zero; otherwise clamped, so 512 of 1024 bytes gives 50 and
    /// an overshoot of 1100 of 1024 gives 100.
    /// </summary>
    public double? Percentage => TotalBytes is > 0
        ? Math.Clamp(BytesReceived * 100d / TotalBytes.Value, 0, 100)
        : null;
}

public sealed record UpdateInfo(
    string ReleaseId,
    Version Version,
    string VersionText,
    string Name,
    string Notes,
    string PackageFileName,
    string Sha256,
    long SizeBytes,
    Uri DownloadRequestUri,
    UpdatePackageKind PackageKind = UpdatePackageKind.InPlaceZip)
{
    public bool IsInstallerless => PackageKind == UpdatePackageKind.InPlaceZip;
    /// <summary>
    /// Zero or negative sizes show the localized unknown-size text instead of a formatted byte
    /// count.
    /// </summary>
    public string SizeText => SizeBytes > 0 ? CleanupCategory.FormatBytes(SizeBytes) : Services.LocalizationService.T("Unknown size");
}

public enum UpdatePackageKind
{
    InPlaceZip,
    LegacyInstaller
}

public enum AdminLicenseKind
{
    PremiumLifetime,
    PremiumOneDay,
    PremiumSevenDays,
    PremiumOneMonth,
    Administrator
}
