/*
 * Tests the update and Keygen admin services on a build whose assembly carries no Keygen
 * configuration. An update check returns no result, and each admin call throws
 * InvalidOperationException. The JSON codec self-tests and the release-note cleanup run offline.
 */
using SafeSweep.Models;
using SafeSweep.Services;

namespace SafeSweep.Tests;

public class UpdateAndAdminServiceTests
{
    /// <summary>
    /// The test assembly is expected to hold no Keygen settings, which the first test asserts.
    /// </summary>
    private static readonly LicenseService.KeygenConfiguration Unconfigured = LicenseService.KeygenConfiguration.FromAssembly();

    [Fact]
    public async Task UnconfiguredBuildFindsNoUpdateWithoutRequest()
    {
        Assert.False(Unconfigured.IsConfigured);
        Assert.Null(await new UpdateService(Unconfigured, new AppLog()).CheckAsync(CancellationToken.None));
    }

    [Fact]
    public void UpdateCodecChoosesZipPackageAndNotesDropInternalLines()
    {
        Assert.True(UpdateService.RunJsonCodecSelfTest());
        // Both CRLF and lone CR split lines. The internal-tag line and the admin-console line are
        // dropped, trailing spaces are trimmed, and the lines are rejoined with
        // Environment.NewLine.
        Assert.Equal("Faster scan." + Environment.NewLine + "Fixes.",
            UpdateService.SanitizePublicReleaseNotes("Faster scan.\r\n[Internal] staging\r\nNew admin console page\rFixes.  "));
        Assert.Equal(string.Empty, UpdateService.SanitizePublicReleaseNotes("  "));
    }

    [Fact]
    public async Task AdminCallsOnUnconfiguredBuildThrowBeforeAnyRequest()
    {
        var admin = new KeygenAdminService(Unconfigured);
        Assert.False(admin.IsConfigured);
        Assert.True(KeygenAdminService.RunJsonCodecSelfTest());

        // Each call gets a 40-character token, so the missing configuration is what makes it
        // throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admin.ListLicensesAsync(new string('t', 40), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admin.CreateKeysAsync(new string('t', 40), AdminLicenseKind.PremiumLifetime, 1, "", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admin.SuspendAsync(new string('t', 40), Guid.NewGuid().ToString(), CancellationToken.None));
    }
}
