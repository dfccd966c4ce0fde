/*
 * Checks four things. A scan reports exactly the allowlisted tweak ids. An id list passes only
 * when every id is known and none repeats. The restore-point JSON codec round-trips. An apply
 * request containing an unknown id changes nothing and leaves no restore point.
 */
using SafeSweep.Services;

namespace SafeSweep.Tests;

public class GamingOptimizationServiceTests
{
    [Fact]
    public async Task ScanListsEveryAllowlistedSetting()
    {
        var report = await new GamingOptimizationService(new AppLog(), Path.GetTempPath()).ScanAsync(CancellationToken.None);
        var ids = report.Items.Select(item => item.Id).ToArray();
        Assert.Equal(GamingOptimizationService.AllowedTweakCount, ids.Length);
        Assert.True(GamingOptimizationService.AreTweakIdsAllowed(ids));
        Assert.False(GamingOptimizationService.AreTweakIdsAllowed([ids[0], "disable-defender"]));
        // Repeating a known id is refused just like an unknown one.
        Assert.False(GamingOptimizationService.AreTweakIdsAllowed([ids[0], ids[0]]));
    }

    [Fact]
    public void RestorePointRoundTripsThroughJson() => Assert.True(GamingOptimizationService.RunJsonCodecSelfTest());

    [Fact]
    public async Task ApplyRefusesUnknownIdWithoutRestorePoint()
    {
        // A fresh directory ensures HasRestorePoint cannot see a restore point left by another
        // run.
        var directory = Directory.CreateTempSubdirectory("safesweep-fps-").FullName;
        try
        {
            var service = new GamingOptimizationService(new AppLog(), directory);
            // One known id next to an unknown one fails the whole request before any setting
            // changes.
            var result = await service.ApplyAsync(["game-mode", "disable-defender"], CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal(0, result.ChangedSettings);
            Assert.False(service.HasRestorePoint);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
