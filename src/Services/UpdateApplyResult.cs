/*
 * Immutable records holding the file paths and version text of a staged in-place update, plus a
 * success flag with version and detail text.
 */
namespace SafeSweep.Services;

internal sealed record PreparedInPlaceUpdate(
    string PackagePath,
    string StagingPath,
    string InstallPath,
    string ManifestPath,
    string ResultPath,
    string VersionText);

internal sealed record UpdateApplyResult(bool Success, string Version, string Detail);
