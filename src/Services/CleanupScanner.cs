/*
 * Scans the categories' locations on a background task. Files that are old enough and accepted by
 * the path safety policy are collected as candidates on each category, along with size and count
 * totals and a status text. One case-insensitive set of normalized paths is shared across the
 * whole scan, so a file reachable from several locations or categories is listed only under the
 * first, and the category order decides which one owns it. Each category is reset before it is
 * scanned, so a rescan replaces earlier results rather than adding to them.
 */
using SafeSweep.Models;

namespace SafeSweep.Services;

public sealed class CleanupScanner
{
    private readonly PathSafetyPolicy _safety;
    private readonly AppLog _log;
    /// <summary>
    /// Cap on candidates for each category. Reaching it stops that category's scan, including its
    /// remaining locations, and sets a status asking the user to clean and scan again.
    /// </summary>
    private const int CandidateLimitPerCategory = 500_000;

    public CleanupScanner(PathSafetyPolicy safety, AppLog log)
    {
        _safety = safety;
        _log = log;
    }

    public Task ScanAsync(
        IReadOnlyList<CleanupCategory> categories,
        IProgress<(int Current, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            _log.Info(LocalizationService.T("Safe allowlist scan started."));
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Progress is reported before and after each category. For three categories the
            // sequence is 0/3, 1/3, 1/3, 2/3, 2/3, 3/3. Cancellation is checked here and during
            // file enumeration, and it faults the returned task as canceled.
            for (var categoryIndex = 0; categoryIndex < categories.Count; categoryIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var category = categories[categoryIndex];
                progress?.Report((categoryIndex, categories.Count, LocalizationService.F("Scanning: {0}", LocalizationService.T(category.Name))));
                ScanCategory(category, seenFiles, cancellationToken);
                progress?.Report((categoryIndex + 1, categories.Count, LocalizationService.F("Done: {0}", LocalizationService.T(category.Name))));
            }

            // The totals are summed over every category passed in, whether or not it was selected.
            _log.Success($"Сканирование завершено: {categories.Sum(c => c.FileCount):N0} файлов, {CleanupCategory.FormatBytes(categories.Sum(c => c.SizeBytes))}.");
        }, cancellationToken);
    }

    private void ScanCategory(
        CleanupCategory category,
        HashSet<string> seenFiles,
        CancellationToken cancellationToken)
    {
        // The earlier results are cleared first, so nothing from a previous scan survives, even if
        // this category is stopped partway by cancellation.
        category.Candidates.Clear();
        category.SizeBytes = 0;
        category.FileCount = 0;
        category.Status = LocalizationService.T("Scanning…");

        var limitReached = false;
        foreach (var location in category.Locations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The catalog emits paths without checking them. Paths that fail normalization and
            // folders that do not exist are skipped without logging.
            var root = PathSafetyPolicy.Normalize(location.Path);
            if (root is null || !Directory.Exists(root))
            {
                continue;
            }

            try
            {
                // A root that is itself a link is skipped. The enumeration options below skip
                // links inside the tree, so the scan never leaves a location's real folder.
                if (File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint))
                {
                    _log.Warning("Пропущен корневой каталог-ссылка: " + root);
                    continue;
                }
            }
            catch (Exception ex)
            {
                _log.Warning("Нет доступа к каталогу " + root + ": " + ex.Message);
                continue;
            }

            // A file qualifies only if its last write is at or before this moment. For example,
            // with a 24-hour location, a file written 30 hours ago qualifies, while one written 10
            // hours ago is left out.
            var threshold = DateTime.UtcNow.AddHours(-location.MinimumAgeHours);
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            };

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(root, location.SearchPattern, options);
            }
            catch (Exception ex)
            {
                _log.Warning("Не удалось просканировать " + root + ": " + ex.Message);
                continue;
            }

            try
            {
                var visited = 0;
                foreach (var filePath in files)
                {
                    // Cancellation is checked every 256 enumerated files, accepted or not (when the
                    // low 8 bits of the count are zero), to keep the per-file cost small.
                    if ((visited++ & 0xFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // The check runs before each file is examined, so a category stops at exactly
                    // 500,000 candidates.
                    if (category.Candidates.Count >= CandidateLimitPerCategory)
                    {
                        limitReached = true;
                        break;
                    }

                    try
                    {
                        var info = new FileInfo(filePath);
                        // Files that vanished, are too new, are links, or carry the System
                        // attribute are dropped before any safety check.
                        if (!info.Exists
                            || info.LastWriteTimeUtc > threshold
                            || info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                            || info.Attributes.HasFlag(FileAttributes.System))
                        {
                            continue;
                        }

                        var normalized = PathSafetyPolicy.Normalize(info.FullName);
                        if (normalized is null || seenFiles.Contains(normalized))
                        {
                            continue;
                        }

                        var candidate = new CleanupCandidate(
                            normalized,
                            root,
                            Math.Max(0, info.Length),
                            info.LastWriteTimeUtc,
                            category.Id);

                        // A rejected file is not added to the shared seen set, so a later location
                        // or category still gets its own validation attempt for it.
                        if (!_safety.TryValidateCandidate(candidate, out _))
                        {
                            continue;
                        }

                        seenFiles.Add(normalized);
                        category.Candidates.Add(candidate);
                        category.SizeBytes += candidate.SizeBytes;
                        category.FileCount++;
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warning($"Часть каталога пропущена: {root} ({ex.Message})");
            }

            if (limitReached)
            {
                break;
            }
        }

        // Precedence is: limit reached, then no files (status "Clean"), then files found.
        category.Status = limitReached
            ? LocalizationService.T("List limit — clean and scan again")
            : category.FileCount == 0 ? LocalizationService.T("Clean") : LocalizationService.T("Can be cleaned");
        _log.Info($"{category.Name}: {category.FileCount:N0} файлов, {category.SizeText}.");
    }
}
