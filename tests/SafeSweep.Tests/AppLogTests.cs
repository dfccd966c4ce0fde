using SafeSweep.Services;

namespace SafeSweep.Tests;

public sealed class AppLogTests
{
    [Fact]
    public void WrittenLineIsReadBackWithLevelAndDate()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppLog.LogPath)!);
        var marker = "log-test-" + Guid.NewGuid().ToString("N");

        new AppLog().Warning(marker);

        // Read as the Log page reads it: shared, since AppLog may append at the same moment.
        using var stream = new FileStream(AppLog.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var line = Assert.Single(new StreamReader(stream).ReadToEnd().Split(Environment.NewLine), text => text.Contains(marker));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} \[WARN\] " + marker + "$", line);
    }
}
