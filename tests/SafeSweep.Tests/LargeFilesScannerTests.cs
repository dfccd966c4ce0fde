/*
 * Checks that scanning for large files only reports them and changes nothing. Each file is given a
 * set length, and the scan runs over a missing root plus the real root. The result must list only
 * files at or above the threshold, largest first. Afterwards every file, including the skipped
 * small one, must still have its original length.
 */
using SafeSweep.Services;

namespace SafeSweep.Tests;

public sealed class LargeFilesScannerTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named folder per test instance keeps FileMode.CreateNew from failing on files
    /// left by another run.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "SafeSweep-LargeFiles-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Recursive delete removes the nested folder and all three files.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SearchListsFilesFromTheThresholdLargestFirstAndDeletesNothing()
    {
        const long threshold = 1024 * 1024;
        var sizes = new Dictionary<string, long>
        {
            [Path.Combine(_root, "at-threshold.bin")] = threshold,
            [Path.Combine(_root, "nested", "larger.bin")] = 3 * threshold,
            [Path.Combine(_root, "small.bin")] = 10
        };
        foreach (var (path, size) in sizes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = new FileStream(path, FileMode.CreateNew);
            stream.SetLength(size);
        }

        // The missing root comes first, so one absent path must not abort the scan of the real
        // root.
        var files = await new LargeFilesScanner(new AppLog()).ScanRootsAsync(
            [Path.Combine(_root, "missing"), _root], threshold, null, CancellationToken.None);

        // With a threshold of 1 MiB, larger.bin (3 MiB) sorts before at-threshold.bin (exactly 1
        // MiB, still included), and small.bin (10 bytes) is left out.
        Assert.Equal(
            [(Path.Combine(_root, "nested", "larger.bin"), 3 * threshold), (Path.Combine(_root, "at-threshold.bin"), threshold)],
            files.Select(file => (file.FullPath, file.SizeBytes)));
        Assert.All(sizes, entry => Assert.Equal(entry.Value, new FileInfo(entry.Key).Length));
    }
}
