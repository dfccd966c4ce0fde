/*
 * Holds the result of checking files against a manifest, with trust levels; the computed flags
 * require an available manifest and no missing or modified files.
 */
namespace SafeSweep.Services;

public sealed record IntegrityReport(
    bool ManifestAvailable,
    int VerifiedFiles,
    IReadOnlyList<string> MissingFiles,
    IReadOnlyList<string> ModifiedFiles,
    PublisherTrust PublisherTrust,
    ManifestSignatureTrust SignatureTrust)
{
    public bool FilesMatch => ManifestAvailable && MissingFiles.Count == 0 && ModifiedFiles.Count == 0;
    public bool TrustedForProtectedOperations => FilesMatch && SignatureTrust == ManifestSignatureTrust.Valid;
}
