/*
 * Describes one large file found on disk, from its full path, size, write time and a
 * system-location flag. Display strings are derived from those values: name, folder, drive, size
 * and a safety hint.
 */
using SafeSweep.Services;

namespace SafeSweep.Models;

public sealed class LargeFileInfo
{
    public required string FullPath { get; init; }
    public required long SizeBytes { get; init; }
    public required DateTime LastWriteUtc { get; init; }
    public required bool IsSystemLocation { get; init; }
    public string Name => Path.GetFileName(FullPath);
    /// <summary>
    /// When the path has no parent directory, such as a drive root, the full path itself is shown.
    /// </summary>
    public string Folder => Path.GetDirectoryName(FullPath) ?? FullPath;
    public string Drive => Path.GetPathRoot(FullPath) ?? "—";
    public string SizeText => CleanupCategory.FormatBytes(SizeBytes);
    public string LastWriteText => LastWriteUtc.ToLocalTime().ToString("g", LocalizationService.CurrentCulture);

    /// <summary>
    /// System-location files are labelled as not to delete; every other file is left to manual
    /// review.
    /// </summary>
    public string SafetyText => IsSystemLocation ? LocalizationService.T("System — do not delete") : LocalizationService.T("Review manually");
}
