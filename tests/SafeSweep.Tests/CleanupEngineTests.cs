/*
 * Each test creates files under its own temp root and uses OldFile to backdate the ones that
 * should count as old. It then runs the scanner and cleaner through one shared policy. The scan
 * writes FileCount and SizeBytes onto the category. The clean returns freed bytes, deleted files
 * and skipped files. The cases cover filtering by age and pattern, a file that changes between
 * scan and clean, policy refusals, symbolic links, admin-only categories and byte formatting.
 */
using SafeSweep.Models;
using SafeSweep.Services;

namespace SafeSweep.Tests;

/// <summary>
/// Scans and cleans temporary folders through the scanner, the cleaner and one path policy over
/// the categories, joined as the main window joins them.
/// </summary>
public sealed class CleanupEngineTests : IDisposable
{
    /// <summary>
    /// A GUID in the name gives every test instance a folder of its own; Dispose removes it
    /// recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "SafeSweep-Cleanup-" + Guid.NewGuid().ToString("N"));
    private readonly AppLog _log = new();

    public CleanupEngineTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private static CleanupCategory Category(string id, string path, string pattern = "*", bool requiresAdmin = false) => new()
    {
        Id = id,
        Name = id,
        Description = id,
        Icon = "*",
        RequiresAdmin = requiresAdmin,
        IsSelected = true,
        Locations = [new CleanupLocation(path, 24, pattern)]
    };

    private string OldFile(string relativePath, int bytes)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        // The 48-hour backdate is what makes a file old enough to be found; young.tmp below is
        // written without it and survives.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-48));
        return path;
    }

    private (CleanupScanner Scanner, CleanupService Cleaner, PathSafetyPolicy Policy) Engine(params CleanupCategory[] categories)
    {
        // The scanner and the cleaner share one policy, so the cleaner checks candidates against
        // the same category roots the scan used.
        var policy = new PathSafetyPolicy(categories);
        return (new CleanupScanner(policy, _log), new CleanupService(policy, _log), policy);
    }

    [Fact]
    public async Task ScanThenCleanDeletesOnlyOldMatchingFiles()
    {
        var old = OldFile(Path.Combine("cache", "old.tmp"), 1000);
        var otherPattern = OldFile("keep.db", 10);
        var young = Path.Combine(_root, "young.tmp");
        File.WriteAllBytes(young, new byte[10]);
        var category = Category("temp", _root, "*.tmp");
        var (scanner, cleaner, _) = Engine(category);

        // Only cache/old.tmp is found: keep.db fails the *.tmp pattern and young.tmp fails the age
        // check. That gives 1 file and 1000 bytes.
        await scanner.ScanAsync([category], null, CancellationToken.None);
        Assert.Equal(1, category.FileCount);
        Assert.Equal(1000, category.SizeBytes);

        var result = await cleaner.CleanAsync([category], null, CancellationToken.None);
        // Nothing is skipped, because files filtered out during the scan never become candidates.
        Assert.Equal((1000L, 1, 0), (result.FreedBytes, result.DeletedFiles, result.SkippedFiles));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(young) && File.Exists(otherPattern));
    }

    [Fact]
    public async Task FileChangedAfterScanIsSkipped()
    {
        var file = OldFile("changed.tmp", 100);
        var category = Category("temp", _root);
        var (scanner, cleaner, _) = Engine(category);
        await scanner.ScanAsync([category], null, CancellationToken.None);

        // The length grows from 100 to 200 and the time is backdated again, so age alone would
        // still allow deletion; the mismatch with the scanned candidate is what makes the cleaner
        // skip it.
        File.WriteAllBytes(file, new byte[200]);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-48));
        var result = await cleaner.CleanAsync([category], null, CancellationToken.None);

        Assert.Equal((0, 1), (result.DeletedFiles, result.SkippedFiles));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void PolicyRefusesCandidatesOffTheAllowlist()
    {
        var file = OldFile(Path.Combine("a", "file.tmp"), 10);
        var rootA = Path.Combine(_root, "a");
        var (_, _, policy) = Engine(Category("a", rootA, "*.tmp"), Category("b", Path.Combine(_root, "b")));
        var info = new FileInfo(file);
        // Every candidate uses the real file's length and time, so only the path, root and
        // category differ between the checks below.
        CleanupCandidate Candidate(string path, string root, string categoryId) =>
            new(path, root, info.Length, info.LastWriteTimeUtc, categoryId);

        Assert.True(policy.TryValidateCandidate(Candidate(file, rootA, "a"), out _));
        // The file lies outside b's root, so validation fails and returns a non-empty reason.
        Assert.False(policy.TryValidateCandidate(Candidate(file, Path.Combine(_root, "b"), "b"), out var outside));
        Assert.NotEmpty(outside);
        // The root is right, but category b does not own it.
        Assert.False(policy.TryValidateCandidate(Candidate(file, rootA, "b"), out _));
        Assert.False(policy.TryValidateCandidate(Candidate(file, rootA, "unknown"), out _));
        // A path containing ".." is refused even though it resolves back to the same file.
        Assert.False(policy.TryValidateCandidate(Candidate(rootA + "/../a/file.tmp", rootA, "a"), out _));
        // A path under Documents/OneDrive inside an allowed root is still refused.
        Assert.False(policy.TryValidateCandidate(Candidate(Path.Combine(rootA, "Documents", "OneDrive", "x.tmp"), rootA, "a"), out _));
        // file.db does not match category a's *.tmp pattern.
        Assert.False(policy.TryValidateCandidate(Candidate(Path.Combine(rootA, "file.db"), rootA, "a"), out _));
    }

    [Fact]
    public async Task SymlinkedFolderIsNotFollowed()
    {
        var outside = Path.Combine(_root, "outside");
        var target = OldFile(Path.Combine("outside", "precious.tmp"), 10);
        var cache = Path.Combine(_root, "cache");
        Directory.CreateDirectory(cache);
        // The link inside cache points at a folder holding an old .tmp file. A FileCount of 0
        // shows the scan did not go through it, and the policy also refuses a candidate path that
        // runs through the link.
        Directory.CreateSymbolicLink(Path.Combine(cache, "link"), outside);
        var category = Category("cache", cache);
        var (scanner, _, policy) = Engine(category);

        await scanner.ScanAsync([category], null, CancellationToken.None);

        Assert.Equal(0, category.FileCount);
        var linked = new CleanupCandidate(Path.Combine(cache, "link", "precious.tmp"), cache, 10, File.GetLastWriteTimeUtc(target), "cache");
        Assert.False(policy.TryValidateCandidate(linked, out _));
    }

    [Fact]
    public async Task AdminOnlyCategoryIsSkippedWhenNotElevated()
    {
        var file = OldFile("system.tmp", 10);
        var category = Category("windows-temp", _root, requiresAdmin: true);
        var (scanner, cleaner, _) = Engine(category);
        await scanner.ScanAsync([category], null, CancellationToken.None);

        // This assumes the test process is not elevated. The found file is counted as skipped
        // rather than deleted, and the category status is set to the localized text.
        var result = await cleaner.CleanAsync([category], null, CancellationToken.None);

        Assert.Equal((0, 1), (result.DeletedFiles, result.SkippedFiles));
        Assert.True(File.Exists(file));
        Assert.Equal(LocalizationService.T("Administrator required"), category.Status);
    }

    [Fact]
    public void FormatBytesStepsThroughUnits()
    {
        // English is set first so the unit names and decimal point are fixed. 1536 = 1.5 × 1024
        // gives "1.5 KB", 2L << 30 gives "2 GB", and 1L << 50 stays at "1024 TB", so TB is the
        // largest unit.
        LocalizationService.SetLanguage("en");
        Assert.Equal("512 B", CleanupCategory.FormatBytes(512));
        Assert.Equal("1.5 KB", CleanupCategory.FormatBytes(1536));
        Assert.Equal("2 GB", CleanupCategory.FormatBytes(2L << 30));
        Assert.Equal("1024 TB", CleanupCategory.FormatBytes(1L << 50));
    }
}
