/*
 * Lists the possible trust outcomes for a manifest signature and for a publisher.
 */
namespace SafeSweep.Services;

public enum ManifestSignatureTrust
{
    Valid,
    Missing,
    Invalid,
    Unconfigured
}

public enum PublisherTrust
{
    Trusted,
    Unsigned,
    Invalid
}
