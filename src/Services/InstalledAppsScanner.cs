/*
 * Builds a list of installed applications from the registry's Uninstall entries and estimates when
 * each was last run. It reads that key under both hives in both registry views on a thread-pool
 * task, skipping system components, child entries and update-like names. The last-use guess comes
 * from matching executable names from each entry's icon and install folder against the newest
 * write time of Windows Prefetch files, which are indexed once per scan. Entries found more than
 * once are merged, and the result is sorted with the longest-unused apps first.
 */
using System.IO;
using Microsoft.Win32;
using SafeSweep.Models;

namespace SafeSweep.Services;

public sealed class InstalledAppsScanner
{
    private readonly AppLog _log;
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public InstalledAppsScanner(AppLog log) => _log = log;

    /// <summary>
    /// Runs all work inside Task.Run, so a cancel requested before the task starts yields a
    /// canceled task, and a cancel seen while reading subkeys ends the scan with
    /// OperationCanceledException.
    /// </summary>
    public Task<IReadOnlyList<InstalledAppInfo>> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            _log.Info("Анализируется список установленных приложений и локальные признаки запуска.");

            // The Prefetch index is built once and shared by all four registry passes rather than
            // re-read for each entry.
            var prefetch = ReadPrefetchIndex();
            var apps = new List<InstalledAppInfo>();
            // Both registry views of both hives are read because 32-bit installers register under
            // a separate view; a failure in one view is logged and the others still run, while a
            // cancel ends the scan.
            ReadRegistryHive(RegistryHive.LocalMachine, RegistryView.Registry64, prefetch, apps, cancellationToken);
            ReadRegistryHive(RegistryHive.LocalMachine, RegistryView.Registry32, prefetch, apps, cancellationToken);
            ReadRegistryHive(RegistryHive.CurrentUser, RegistryView.Registry64, prefetch, apps, cancellationToken);
            ReadRegistryHive(RegistryHive.CurrentUser, RegistryView.Registry32, prefetch, apps, cancellationToken);

            // The same program can appear in several hive/view passes; grouping case-insensitively
            // on "Name|Publisher|Version" keeps one copy, preferring the latest last-use date (a
            // null date sorts last in descending order), then the larger size.
            var result = apps
                .GroupBy(app => $"{app.Name}|{app.Publisher}|{app.Version}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(app => app.LastUsedDate).ThenByDescending(app => app.EstimatedSizeBytes).First())
                .OrderBy(app => app.LastUsedDate is null ? 1 : 0)
                .ThenBy(app => app.LastUsedDate)
                .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            _log.Success($"Найдено {result.Length:N0} установленных приложений. Удаление приложений не выполнялось.");
            // The cast gives the lambda the declared result type, so Task.Run produces a Task of
            // the read-only list rather than a Task of an array.
            return (IReadOnlyList<InstalledAppInfo>)result;
        }, cancellationToken);
    }

    /// <summary>
    /// Appends the entries of one hive/view to destination. A failing subkey is skipped silently;
    /// any other failure stops this pass, is logged as a warning and leaves entries already added
    /// in place, while cancellation is rethrown.
    /// </summary>
    private void ReadRegistryHive(RegistryHive hive, RegistryView view, IReadOnlyDictionary<string, DateTime> prefetch, List<InstalledAppInfo> destination, CancellationToken cancellationToken)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(UninstallPath);
            if (uninstall is null)
            {
                return;
            }

            foreach (var subName in uninstall.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var sub = uninstall.OpenSubKey(subName);
                    // SystemComponent = 1 marks entries hidden from the user, and a
                    // ParentDisplayName marks an entry that belongs to another product, so both
                    // are left out.
                    if (sub is null || ReadInt(sub, "SystemComponent") == 1 || !string.IsNullOrWhiteSpace(ReadString(sub, "ParentDisplayName")))
                    {
                        continue;
                    }

                    var name = ReadString(sub, "DisplayName");
                    if (string.IsNullOrWhiteSpace(name) || LooksLikeUpdate(name))
                    {
                        continue;
                    }

                    // Null unless the stored path, after expanding variables and stripping quotes,
                    // names a directory that exists right now.
                    var installLocation = NormalizeExistingDirectory(ReadString(sub, "InstallLocation"));
                    var displayIcon = ParseIconPath(ReadString(sub, "DisplayIcon"));
                    var estimate = EstimateLastUse(displayIcon, installLocation, prefetch);
                    var lastUsed = estimate.LastUsed;
                    // A date 10.7 days ago gives 10 because the cast truncates; a future date
                    // clamps to 0, and an unknown date also gives 0.
                    var days = lastUsed is null ? 0 : Math.Max(0, (int)(DateTime.Now - lastUsed.Value.ToLocalTime()).TotalDays);

                    destination.Add(new InstalledAppInfo
                    {
                        Name = name.Trim(),
                        Publisher = ReadString(sub, "Publisher") ?? "—",
                        Version = ReadString(sub, "DisplayVersion") ?? "—",
                        EstimatedSizeBytes = Math.Max(0, ReadLong(sub, "EstimatedSize")) * 1024,
                        InstallDate = ParseInstallDate(ReadString(sub, "InstallDate")),
                        LastUsedDate = lastUsed,
                        InstallLocation = installLocation,
                        DisplayIconPath = displayIcon,
                        Evidence = estimate.Evidence,
                        InactivityDays = days
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // Частный раздел реестра недоступен — остальные не затрагиваются.
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warning($"Не удалось прочитать часть реестра {hive}/{view}: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps an executable name to the latest write time among its Prefetch files. If the folder
    /// cannot be listed, the names collected so far are returned, possibly none.
    /// </summary>
    private static Dictionary<string, DateTime> ReadPrefetchIndex()
    {
        var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.pf", SearchOption.TopDirectoryOnly))
            {
                var raw = Path.GetFileNameWithoutExtension(file);
                // Names are split at the last hyphen, so "MY-APP.EXE-HASH.pf" gives "MY-APP.EXE";
                // a name with no hyphen or one starting with it is skipped.
                var separator = raw.LastIndexOf('-');
                if (separator <= 0)
                {
                    continue;
                }
                var name = raw[..separator];
                var time = File.GetLastWriteTime(file);
                // Several Prefetch files can share one executable name; only the newest time is
                // kept.
                if (!result.TryGetValue(name, out var existing) || time > existing)
                {
                    result[name] = time;
                }
            }
        }
        catch
        {
            // Prefetch может быть отключён политикой Windows.
        }
        return result;
    }

    /// <summary>
    /// Collects candidate executable names, looks each up in the Prefetch index and returns the
    /// most recent hit with its name as evidence, or null with an explanatory note.
    /// </summary>
    private static (DateTime? LastUsed, string Evidence) EstimateLastUse(string? displayIcon, string? installLocation, IReadOnlyDictionary<string, DateTime> prefetch)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The icon executable is added without the helper-name filter, so it counts even if its
        // name contains "update" or "setup".
        if (!string.IsNullOrWhiteSpace(displayIcon) && string.Equals(Path.GetExtension(displayIcon), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            names.Add(Path.GetFileName(displayIcon));
        }
        if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
        {
            try
            {
                // At most 40 files are read before filtering, which bounds the work on folders
                // with many executables.
                foreach (var file in Directory.EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly).Take(40))
                {
                    var name = Path.GetFileName(file);
                    if (!IsHelperExecutable(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch
            {
                // Каталог приложения мог исчезнуть или быть недоступен.
            }
        }

        var matches = names
            .Select(name => new { name, time = prefetch.TryGetValue(name, out var t) ? t : (DateTime?)null })
            .Where(match => match.time.HasValue)
            .OrderByDescending(match => match.time)
            .ToArray();

        if (matches.Length > 0)
        {
            return (matches[0].time, $"Оценка по Windows Prefetch: {matches[0].name}");
        }
        return (null, "Windows не предоставила надёжных данных о последнем запуске");
    }

    private static bool IsHelperExecutable(string name)
    {
        var lower = name.ToLowerInvariant();
        // Plain substring matching, so "unins000.exe" and "myservice.exe" are both treated as
        // helpers.
        return new[] { "unins", "uninstall", "update", "setup", "crash", "report", "helper", "service" }.Any(lower.Contains);
    }

    private static bool LooksLikeUpdate(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.StartsWith("update for ") || lower.StartsWith("security update") ||
               lower.StartsWith("hotfix for ") || lower.Contains("language pack") ||
               lower.Contains("redistributable update");
    }

    /// <summary>
    /// Extracts a file path from a DisplayIcon value, which may be quoted and may end in an icon
    /// index.
    /// </summary>
    private static string? ParseIconPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var value = Environment.ExpandEnvironmentVariables(raw.Trim());
        string path;
        if (value.StartsWith('"'))
        {
            var close = value.IndexOf('"', 1);
            // For "\"C:\App\app.exe\",0" this takes the text between the quotes; with no closing
            // quote it just trims the quotes.
            path = close > 1 ? value[1..close] : value.Trim('"');
        }
        else
        {
            var comma = value.LastIndexOf(',');
            // For "C:\App\app.exe,0" the trailing ",0" is cut; the comma > 2 check keeps a comma
            // within the first three characters from being used as the split point.
            path = comma > 2 ? value[..comma] : value;
        }
        try { return Path.GetFullPath(path.Trim()); }
        catch { return null; }
    }

    private static string? NormalizeExistingDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            var normalized = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            return Directory.Exists(normalized) ? normalized : null;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? ParseInstallDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Any value outside these four patterns gives null rather than an error.
        string[] formats = ["yyyyMMdd", "yyyy-MM-dd", "MM/dd/yyyy", "dd.MM.yyyy"];
        return DateTime.TryParseExact(value.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var date) ? date : null;
    }

    private static string? ReadString(RegistryKey key, string name) => key.GetValue(name)?.ToString();
    /// <summary>
    /// Going through ToString lets both DWORD and string values parse; a missing or non-numeric
    /// value yields 0.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name) => int.TryParse(key.GetValue(name)?.ToString(), out var value) ? value : 0;
    private static long ReadLong(RegistryKey key, string name) => long.TryParse(key.GetValue(name)?.ToString(), out var value) ? value : 0;
}
