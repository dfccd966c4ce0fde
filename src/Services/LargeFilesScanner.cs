/*
 * Finds the largest files on fixed, ready drives (or on given root folders) without changing
 * anything, and returns them biggest first. ScanAsync only collects drive roots and hands them to
 * ScanRootsAsync, which walks every file on a background task. It keeps at most ResultLimit files
 * in a size-keyed priority queue, reports progress and logs what it skipped. Each kept file is
 * flagged through IsSystemLocation and IsBelow.
 */
using SafeSweep.Models;

using System.IO;

namespace SafeSweep.Services;

public sealed class LargeFilesScanner
{
    /// <summary>
    /// Upper bound on returned files; the queue never grows past this, so memory stays flat however
    /// many files qualify.
    /// </summary>
    private const int ResultLimit = 300;

    private readonly AppLog _log;

    public LargeFilesScanner(AppLog log) => _log = log;

    public Task<IReadOnlyList<LargeFileInfo>> ScanAsync(long minimumSizeBytes, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Drives that are not ready, such as an empty card reader, are left out; sorting by name
        // makes drives scan in a stable order.
        var roots = DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .OrderBy(drive => drive.Name, StringComparer.OrdinalIgnoreCase)
            .Select(drive => drive.RootDirectory.FullName)
            .ToArray();
        return ScanRootsAsync(roots, minimumSizeBytes, progress, cancellationToken);
    }

    public Task<IReadOnlyList<LargeFileInfo>> ScanRootsAsync(IReadOnlyList<string> roots, long minimumSizeBytes, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // The token is also passed to Task.Run, so a token cancelled before the task starts yields
        // a cancelled task without scanning.
        return Task.Run(() =>
        {
            // Min-queue keyed by size: the head is always the smallest file kept, which is the one
            // to evict.
            var largest = new PriorityQueue<LargeFileInfo, long>();
            long checkedFiles = 0;
            _log.Info($"Начат read-only поиск файлов от {CleanupCategory.FormatBytes(minimumSizeBytes)} в {roots.Count} корневых каталогах.");
            foreach (string root in roots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string fullRoot;
                // A root that cannot be turned into a full path is skipped silently.
                try { fullRoot = Path.GetFullPath(root); }
                catch { continue; }
                if (!Directory.Exists(fullRoot)) continue;
                string driveName = Path.GetPathRoot(fullRoot) ?? fullRoot;
                progress?.Report(LocalizationService.F("Large files: {0}", driveName));
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    ReturnSpecialDirectories = false,
                    AttributesToSkip = FileAttributes.ReparsePoint
                };
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(fullRoot, "*", options); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.Warning($"Каталог {fullRoot} частично недоступен для анализа: {ex.Message}");
                    continue;
                }
                try
                {
                    // Enumeration is lazy, so I/O errors can surface while iterating; the outer
                    // catch then drops the rest of this root but keeps the results so far.
                    foreach (string path in files)
                    {
                        checkedFiles++;
                        // The mask is true every 4096 files (4096, 8192, ...), which limits
                        // cancellation checks and progress reports to that rate.
                        if ((checkedFiles & 0x0FFF) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            progress?.Report(LocalizationService.F("Large files: {0:N0} checked", checkedFiles));
                        }
                        try
                        {
                            var info = new FileInfo(path);
                            // A file exactly at minimumSizeBytes is kept; only smaller ones are
                            // skipped.
                            if (!info.Exists || info.Length < minimumSizeBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                            var large = new LargeFileInfo
                            {
                                FullPath = info.FullName,
                                SizeBytes = info.Length,
                                LastWriteUtc = info.LastWriteTimeUtc,
                                IsSystemLocation = IsSystemLocation(info)
                            };
                            // Once 300 files are held, a new file replaces the smallest only if
                            // strictly larger. If the smallest kept is 5 GB, another 5 GB file is
                            // ignored and a 6 GB file evicts it.
                            if (largest.Count < ResultLimit) largest.Enqueue(large, large.SizeBytes);
                            else if (largest.TryPeek(out _, out long smallestKept) && large.SizeBytes > smallestKept)
                            {
                                largest.Dequeue();
                                largest.Enqueue(large, large.SizeBytes);
                            }
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                        {
                            // File vanished or became inaccessible while enumerating; keep the scan useful.
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.Warning($"Часть каталога {fullRoot} пропущена при поиске больших файлов: {ex.Message}");
                }
            }
            // UnorderedItems comes out in heap order, so the result is sorted here: size
            // descending, then path ignoring case for ties.
            var result = largest.UnorderedItems
                .Select(entry => entry.Element)
                .OrderByDescending(file => file.SizeBytes)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _log.Success($"Read-only анализ больших файлов завершён: проверено {checkedFiles:N0}, показано {result.Length:N0}. Удаление не выполнялось.");
            return (IReadOnlyList<LargeFileInfo>)result;
        }, cancellationToken);
    }

    private static bool IsSystemLocation(FileInfo file)
    {
        if (file.Attributes.HasFlag(FileAttributes.System)) return true;
        string[] systemRoots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        };
        string fullPath = Path.GetFullPath(file.FullName);
        // Blank folder paths are dropped so they cannot match every path.
        bool inSystemRoot = systemRoots.Where(root => !string.IsNullOrWhiteSpace(root)).Any(root => IsBelow(fullPath, Path.GetFullPath(root)));
        string name = file.Name;
        // These names count as system files wherever they sit, not only at a drive root.
        return inSystemRoot ||
            name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("memory.dmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The separator is appended so that root C:\Windows matches C:\Windows\a.dll but not
    /// C:\WindowsOld\a.dll.
    /// </summary>
    private static bool IsBelow(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
