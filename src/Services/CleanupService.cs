/*
 * Deletes the files a previous scan found in each selected cleanup category and returns the bytes
 * freed, deleted and skipped counts, and up to 50 error messages. Before deletion, each candidate
 * is rechecked: the safety policy must accept it, and it must still exist with its scanned size
 * and write time. System files and reparse points are also skipped. A service guard is obtained
 * for each category before its files are deleted and is released when they are done. Cancellation
 * throws out of the loop, so no result is returned.
 */
using System.IO;
using SafeSweep.Models;

namespace SafeSweep.Services;

public sealed class CleanupService
{
    private readonly PathSafetyPolicy safety;
    private readonly AppLog log;

    public CleanupService(PathSafetyPolicy safety, AppLog log)
    {
        this.safety = safety;
        this.log = log;
    }

    public async Task<CleanupResult> CleanAsync(
        IReadOnlyList<CleanupCategory> categories,
        IProgress<(int Completed, int Total, string Category)>? progress,
        CancellationToken cancellationToken)
    {
        // Categories with no files are dropped here, so total counts only the candidates of
        // selected, non-empty categories.
        CleanupCategory[] selected = categories.Where(category => category.IsSelected && category.FileCount > 0).ToArray();
        int deleted = 0, skipped = 0;
        long freed = 0;
        List<string> errors = [];
        bool isAdmin = PathSafetyPolicy.IsAdministrator();
        int total = selected.Sum(category => category.Candidates.Count);
        int completed = 0;
        log.Info($"Начата очистка {selected.Length} выбранных категорий.");

        foreach (CleanupCategory category in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Without admin rights the whole category counts as skipped and its files are added to
            // completed, so progress still reaches total.
            if (category.RequiresAdmin && !isAdmin)
            {
                skipped += category.Candidates.Count;
                completed += category.Candidates.Count;
                category.Status = LocalizationService.T("Administrator required");
                log.Warning($"{category.Name} пропущена: нет прав администратора.");
                continue;
            }

            // The guard may be null; it is disposed asynchronously when this category's iteration
            // ends, after all its files are processed.
            await using WindowsServiceGuard? serviceGuard = await WindowsServiceGuard.StopForCategoryAsync(category.Id, log, cancellationToken);
            foreach (CleanupCandidate candidate in category.Candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is reported on every 64th file and on the last one: with a total of
                // 200, reports go out at 64, 128, 192 and 200. Math.Max keeps the reported total
                // at least 1.
                if ((++completed & 63) == 0 || completed == total)
                    progress?.Report((completed, Math.Max(1, total), LocalizationService.F("Cleaning: {0}", LocalizationService.T(category.Name))));
                if (!safety.TryValidateCandidate(candidate, out string reason))
                {
                    skipped++;
                    log.Warning($"Заблокирован путь {candidate.FilePath}: {reason}.");
                    continue;
                }

                try
                {
                    var info = new FileInfo(candidate.FilePath);
                    if (!info.Exists) { skipped++; continue; }
                    // A file changed since scanning is skipped: a different size, or a write time
                    // more than 2 seconds off (for example 3 s), fails the check.
                    if (info.Length != candidate.SizeBytes || Math.Abs((info.LastWriteTimeUtc - candidate.LastWriteUtc).TotalSeconds) > 2)
                    {
                        skipped++;
                        log.Warning("Файл изменился после сканирования и пропущен: " + candidate.FilePath);
                        continue;
                    }
                    var attributes = info.Attributes;
                    if (attributes.HasFlag(FileAttributes.System) || attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        skipped++;
                        continue;
                    }
                    bool clearedReadOnly = false;
                    if (attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        File.SetAttributes(candidate.FilePath, attributes & ~FileAttributes.ReadOnly);
                        clearedReadOnly = true;
                    }
                    // If deletion fails, the original attributes, read-only included, are restored
                    // before the exception reaches the outer handler.
                    try { File.Delete(candidate.FilePath); }
                    catch
                    {
                        if (clearedReadOnly && File.Exists(candidate.FilePath))
                            File.SetAttributes(candidate.FilePath, attributes);
                        throw;
                    }
                    deleted++;
                    freed += candidate.SizeBytes;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    skipped++;
                    // Only the first 50 failures are kept as messages; later ones still increase
                    // skipped.
                    if (errors.Count < 50) errors.Add(candidate.FilePath + ": " + ex.Message);
                }
            }
            // This status is set even when some files in the category were skipped or failed.
            category.Status = LocalizationService.T("Cleaned — scan again");
        }
        log.Success($"Очистка завершена: удалено {deleted:N0} файлов, освобождено {CleanupCategory.FormatBytes(freed)}, пропущено {skipped:N0}.");
        return new CleanupResult(freed, deleted, skipped, errors);
    }
}
