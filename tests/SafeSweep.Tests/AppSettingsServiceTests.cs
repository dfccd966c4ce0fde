/*
 * Each test gets its own temp folder, which is deleted on dispose. The tests check three cases:
 * with nothing stored the service returns Defaults, a save round-trips through a fresh service as
 * one file, and unreadable or wrongly typed JSON falls back to defaults.
 */
using SafeSweep.Services;

namespace SafeSweep.Tests;

public sealed class AppSettingsServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "SafeSweep-Settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void SettingsSaveAndLoad()
    {
        var service = new AppSettingsService(new AppLog(), _folder);
        Assert.Equal(AppSettingsService.Defaults, service.Load());

        service.Save(new AppSettings("uk", false));

        Assert.Equal(new AppSettings("uk", false), new AppSettingsService(new AppLog(), _folder).Load());
        // Exactly one file remains after saving, so no temporary or backup copy is left beside
        // settings.json.
        Assert.Single(Directory.GetFiles(_folder));
        Assert.True(AppSettingsService.RunJsonCodecSelfTest());
    }

    [Fact]
    public void CorruptOrForeignSettingsGiveDefaults()
    {
        var service = new AppSettingsService(new AppLog(), _folder);
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, "settings.json");

        File.WriteAllText(path, "{ not json");
        Assert.Equal(AppSettingsService.Defaults, service.Load());

        File.WriteAllText(path, "{\"language\":\"de\",\"checkForUpdatesAtStartup\":\"no\"}");
        // The file parses, but because the flag is a string the "de" language is not kept either;
        // the result is ("en", true).
        Assert.Equal(new AppSettings("en", true), service.Load());
    }
}
