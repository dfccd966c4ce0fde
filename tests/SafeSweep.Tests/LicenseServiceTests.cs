/*
 * Tests how the license service refuses requests. A helper builds each service with a temporary
 * storage folder and a fixed fingerprint, and can also take a Keygen configuration. The activation
 * and authorization tests cover keys that are malformed, builds with no configuration, and a
 * missing stored key. A separate test checks key normalization and the service's JSON codec
 * self-test.
 */
using System.Security.Cryptography;
using SafeSweep.Services;

namespace SafeSweep.Tests;

/// <summary>
/// Each refusal here happens before any request: none of these tests needs a network.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _storage = Path.Combine(Path.GetTempPath(), "SafeSweep-License-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Guarded because a service that never stored anything may not have created the folder.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_storage)) Directory.Delete(_storage, true);
    }

    /// <summary>
    /// Passing no configuration yields an unconfigured service, as the first test asserts.
    /// </summary>
    private LicenseService Service(LicenseService.KeygenConfiguration? configuration = null) =>
        new(new AppLog(), _storage, configuration, "test-fingerprint");

    [Fact]
    public async Task ActivationRefusesBadKeyAndUnconfiguredBuild()
    {
        var service = Service();
        Assert.False(service.IsConfigured);

        var badKey = await service.ActivateAsync("not-a-key", CancellationToken.None);
        // A freshly generated key is well-formed, so this refusal comes from the missing
        // configuration rather than the key format.
        var unconfigured = await service.ActivateAsync(KeygenAdminService.GenerateSafeSweepKey(), CancellationToken.None);

        Assert.False(badKey.Success);
        Assert.StartsWith("Проверьте формат ключа", badKey.Message);
        Assert.False(unconfigured.Success);
        Assert.StartsWith("Keygen ещё не подключён", unconfigured.Message);
        // Both refusals leave the status non-premium and persist no key.
        Assert.False(service.CurrentStatus.IsPremium);
        Assert.False(service.HasStoredKey);
    }

    [Fact]
    public async Task OnlineAuthorizationWithoutStoredKeyRefuses()
    {
        using var rsa = RSA.Create(2048);
        // Random GUID strings plus a real 2048-bit RSA public key in SubjectPublicKeyInfo base64
        // are enough to make the service report itself configured.
        var configuration = new LicenseService.KeygenConfiguration(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
            Guid.NewGuid().ToString(), Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        var service = Service(configuration);
        Assert.True(service.IsConfigured);

        var result = await service.AuthorizeOnlineAsync(false, CancellationToken.None);

        Assert.False(result.Authorized);
        Assert.Equal("Activate a SafeSweep subscription first.", result.Message);
        Assert.False(result.Status.IsPremium);
    }

    [Fact]
    public void KeysAreRegroupedAndCodecRoundTrips()
    {
        // Spaces and hyphens in mixed-case input are replaced by one canonical upper-case hyphen
        // grouping.
        Assert.Equal("SSP1-ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", LicenseService.NormalizeKey(" ssp1 abcde-fghij klmno pqrst uvwxy "));
        // Input too short for that grouping is only trimmed and upper-cased.
        Assert.Equal("SHORT", LicenseService.NormalizeKey(" short "));
        Assert.True(LicenseService.RunJsonCodecSelfTest());
    }
}
