/*
 * Builds the fixed list of cleanup categories, each holding directory locations paired with a
 * minimum file age in hours and a file search pattern. CreateCategories resolves the local,
 * roaming, Windows and common program data folders once and passes them to the Build helpers.
 * Those helpers expand browser profiles, Store packages, app folders and launcher caches into
 * locations. Category then wraps each group, dropping blank and duplicate entries. Helpers that
 * look for profile or package subfolders read the disk when CreateCategories runs, so the result
 * reflects folders present at that moment. Fixed paths are emitted whether or not they exist.
 */
using SafeSweep.Models;

namespace SafeSweep.Services;

public static class CleanupCatalog
{
    /// <summary>
    /// Returns a new list on every call, so callers can mutate selection, candidates and totals on
    /// the categories without affecting other calls. The list order matters downstream: the scanner
    /// shares one set of seen files across categories, so a file reachable from two categories is
    /// counted only under the earlier one.
    /// </summary>
    public static IReadOnlyList<CleanupCategory> CreateCategories()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // In every Category call below, the two booleans are requiresAdmin and then recommended.
        // Ages are in hours, for example 24 is one day, 48 two days, 168 one week and 720 thirty
        // days.
        var categories = new List<CleanupCategory>
        {
            Category(
                "user-temp",
                "Временные файлы",
                "Файлы TEMP старше суток. Личные папки не затрагиваются.",
                "◷",
                false,
                true,
                Location(Path.GetTempPath(), 24),
                Location(Path.Combine(local, "Temp"), 24)),

            Category(
                "browser-cache",
                "Кэши браузеров",
                "Chrome, Edge, Brave, Vivaldi, Opera и Firefox. Пароли, история, cookies и закладки исключены.",
                "◎",
                false,
                true,
                BuildBrowserCacheLocations(local, roaming).ToArray()),

            Category(
                "app-cache",
                "Кэши приложений",
                "Безопасные каталоги Cache, Code Cache и GPUCache популярных приложений.",
                "▦",
                false,
                true,
                BuildApplicationCacheLocations(local, roaming).ToArray()),

            Category(
                "game-launcher-cache",
                "Game launcher caches",
                "Steam, Epic Games, EA, Battle.net, GOG and Rockstar display caches. Installed games, saves, login data and launcher settings are excluded.",
                "🎮",
                false,
                true,
                BuildGameLauncherCacheLocations(local, roaming, programData).ToArray()),

            Category(
                "shader-cache",
                "Графика и шейдеры",
                "DirectX, NVIDIA и AMD. Файлы будут созданы заново при запуске игр и приложений.",
                "✦",
                false,
                true,
                Location(Path.Combine(local, "D3DSCache"), 12),
                Location(Path.Combine(local, "NVIDIA", "DXCache"), 12),
                Location(Path.Combine(local, "NVIDIA", "GLCache"), 12),
                Location(Path.Combine(local, "NVIDIA", "ComputeCache"), 12),
                Location(Path.Combine(local, "AMD", "DxCache"), 12),
                Location(Path.Combine(local, "AMD", "GLCache"), 12),
                Location(Path.Combine(local, "AMD", "VkCache"), 12),
                Location(Path.Combine(local, "AMD", "OglCache"), 12)),

            Category(
                "crash-reports",
                "Сбои и отчёты",
                "Дампы аварий и очереди Windows Error Reporting старше суток.",
                "!",
                false,
                true,
                Location(Path.Combine(local, "CrashDumps"), 24),
                Location(Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"), 24),
                Location(Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue"), 24)),

            Category(
                "thumbnail-cache",
                "Эскизы и значки",
                "Только базы thumbcache/iconcache. Проводник восстановит их автоматически.",
                "▧",
                false,
                true,
                Location(Path.Combine(local, "Microsoft", "Windows", "Explorer"), 6, "thumbcache_*.db"),
                Location(Path.Combine(local, "Microsoft", "Windows", "Explorer"), 6, "iconcache_*.db")),

            Category(
                "developer-cache",
                "Кэши разработчика",
                "npm, Yarn, pnpm и NuGet HTTP-кэш. Нужные пакеты могут загружаться повторно.",
                "⌘",
                false,
                false,
                Location(Path.Combine(local, "npm-cache", "_cacache"), 72),
                Location(Path.Combine(local, "Yarn", "Cache"), 72),
                Location(Path.Combine(local, "pnpm-cache"), 72),
                Location(Path.Combine(local, "NuGet", "v3-cache"), 72),
                Location(Path.Combine(local, "NuGet", "plugins-cache"), 72)),

            Category(
                "windows-temp",
                "Временные файлы Windows",
                "Системный TEMP старше двух суток. Требуются права администратора.",
                "⊞",
                true,
                true,
                Location(Path.Combine(windows, "Temp"), 48)),

            Category(
                "system-reports",
                "Системные отчёты об ошибках",
                "Системные WER-отчёты и дампы. Требуются права администратора.",
                "⚑",
                true,
                true,
                Location(Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"), 48),
                Location(Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"), 48),
                Location(Path.Combine(windows, "System32", "config", "systemprofile", "AppData", "Local", "CrashDumps"), 48)),

            Category(
                "windows-update",
                "Загрузки Windows Update",
                "Уже загруженные пакеты обновлений. Службы обновления временно останавливаются и обязательно запускаются обратно.",
                "⇩",
                true,
                false,
                Location(Path.Combine(windows, "SoftwareDistribution", "Download"), 48)),

            Category(
                "delivery-optimization",
                "Оптимизация доставки",
                "Кэш раздачи обновлений Windows. Требуются права администратора.",
                "⇄",
                true,
                false,
                Location(Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"), 48),
                Location(Path.Combine(programData, "Microsoft", "Windows", "DeliveryOptimization", "Cache"), 48)),

            Category(
                "deep-web-cache",
                "Глубокие web-кэши",
                "Service Worker, Media Cache, WebView и дополнительные Chromium-кэши. Сайты и приложения могут повторно скачать офлайн-данные.",
                "◉",
                false,
                false,
                BuildDeepWebCacheLocations(local, roaming).ToArray()),

            Category(
                "uwp-temp",
                "Временные файлы Store-приложений",
                "Только TempState, AC\\Temp и интернет-кэш пакетов Microsoft Store. LocalState и пользовательские данные исключены.",
                "▣",
                false,
                false,
                BuildUwpTempLocations(local).ToArray()),

            Category(
                "system-dumps-extra",
                "Старые системные дампы",
                "Minidump, LiveKernelReports и временные WER-файлы старше недели. Нужны права администратора.",
                "⚠",
                true,
                false,
                Location(Path.Combine(windows, "Minidump"), 168),
                Location(Path.Combine(windows, "LiveKernelReports"), 168),
                Location(Path.Combine(programData, "Microsoft", "Windows", "WER", "Temp"), 48)),

            Category(
                "archived-windows-logs",
                "Архивы диагностики Windows",
                "Старые архивные CBS-журналы обслуживания Windows. Активные журналы не удаляются.",
                "≋",
                true,
                false,
                Location(Path.Combine(windows, "Logs", "CBS"), 720, "CbsPersist_*.cab"),
                Location(Path.Combine(windows, "Logs", "CBS"), 720, "CbsPersist_*.log")),

            Category(
                "driver-download-cache",
                "Кэш загрузок видеодрайвера",
                "Старые установочные загрузки и общий NV_Cache NVIDIA. Драйвер и настройки не удаляются.",
                "◆",
                true,
                false,
                Location(Path.Combine(programData, "NVIDIA Corporation", "NV_Cache"), 24),
                Location(Path.Combine(programData, "NVIDIA Corporation", "Downloader"), 168)),

            Category(
                "safesweep-update-cache",
                "Old SafeSweep update files",
                "Update ZIPs and abandoned staging or rollback copies older than three days. The installed app, current settings and active update are excluded.",
                "↻",
                false,
                false,
                BuildSafeSweepUpdateCacheLocations(local).ToArray())
        };

        // Recommended categories start selected and extra ones start cleared. Any later change to
        // IsRecommended does not update IsSelected, because this loop runs only once per
        // CreateCategories call.
        foreach (var category in categories)
        {
            category.IsSelected = category.IsRecommended;
        }

        return categories;
    }

    private static CleanupCategory Category(
        string id,
        string name,
        string description,
        string icon,
        bool requiresAdmin,
        bool recommended,
        params CleanupLocation[] locations)
    {
        // IsExtraCleanup is always the inverse of recommended, so a category is exactly one of the
        // two kinds. Locations drop blank paths, then de-duplicate on path plus pattern, ignoring
        // case and keeping the first occurrence. For example, the two Explorer entries in
        // thumbnail-cache share a path but differ in pattern, so both survive. For Opera, profile
        // and base are the same folder, so the base-level GrShaderCache entry duplicates the
        // per-profile one and is removed.
        return new CleanupCategory
        {
            Id = id,
            Name = name,
            Description = description,
            Icon = icon,
            RequiresAdmin = requiresAdmin,
            IsRecommended = recommended,
            IsExtraCleanup = !recommended,
            Locations = locations
                .Where(location => !string.IsNullOrWhiteSpace(location.Path))
                .DistinctBy(location => location.Path + "|" + location.SearchPattern, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    /// <summary>
    /// The default pattern "*" matches every file name, so a location without a pattern covers all
    /// files under its path.
    /// </summary>
    private static CleanupLocation Location(string path, int minimumAgeHours, string searchPattern = "*")
    {
        return new CleanupLocation(path, minimumAgeHours, searchPattern);
    }

    /// <summary>
    /// Chromium browsers listed first keep per-user profile folders under their User Data base.
    /// Opera bases are passed with hasProfileFolders false, so the base folder itself is treated as
    /// the only profile. All of these locations use a two-hour minimum age, except Crashpad
    /// reports. Because this is an iterator consumed by ToArray in CreateCategories, its directory
    /// lookups happen at catalog build time.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildBrowserCacheLocations(string local, string roaming)
    {
        var chromiumBases = new[]
        {
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
            Path.Combine(local, "Vivaldi", "User Data")
        };

        foreach (var browserBase in chromiumBases)
        {
            foreach (var location in ChromiumLocations(browserBase, true))
            {
                yield return location;
            }
        }

        var operaBases = new[]
        {
            Path.Combine(roaming, "Opera Software", "Opera Stable"),
            Path.Combine(roaming, "Opera Software", "Opera GX Stable")
        };

        foreach (var operaBase in operaBases)
        {
            foreach (var location in ChromiumLocations(operaBase, false))
            {
                yield return location;
            }
        }

        // Firefox profiles are taken from the local (not roaming) Profiles folder, and only
        // subfolders that exist and are not links are used. Each profile contributes its cache2,
        // startupCache and thumbnails folders.
        var firefoxProfiles = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
        foreach (var profile in SafeTopLevelDirectories(firefoxProfiles))
        {
            yield return Location(Path.Combine(profile, "cache2"), 2);
            yield return Location(Path.Combine(profile, "startupCache"), 2);
            yield return Location(Path.Combine(profile, "thumbnails"), 2);
        }
    }

    /// <summary>
    /// For each profile this yields five cache folders, then three shared folders at the browser
    /// base. Crashpad reports get 24 hours instead of 2. When hasProfileFolders is false, the
    /// profile and the base are the same path, so GrShaderCache appears twice and is collapsed by
    /// Category.
    /// </summary>
    private static IEnumerable<CleanupLocation> ChromiumLocations(string browserBase, bool hasProfileFolders)
    {
        foreach (var profile in ChromiumProfiles(browserBase, hasProfileFolders))
        {
            yield return Location(Path.Combine(profile, "Cache"), 2);
            yield return Location(Path.Combine(profile, "Code Cache"), 2);
            yield return Location(Path.Combine(profile, "GPUCache"), 2);
            yield return Location(Path.Combine(profile, "GrShaderCache"), 2);
            yield return Location(Path.Combine(profile, "DawnCache"), 2);
        }

        yield return Location(Path.Combine(browserBase, "ShaderCache"), 2);
        yield return Location(Path.Combine(browserBase, "GrShaderCache"), 2);
        yield return Location(Path.Combine(browserBase, "Crashpad", "reports"), 24);
    }

    /// <summary>
    /// With profile folders, Default and Guest Profile are always yielded even if absent. Numbered
    /// profiles come from disk: any top-level folder whose name starts with "Profile "
    /// (case-insensitive, trailing space included) and is not a reparse point. Without profile
    /// folders, only the base is returned.
    /// </summary>
    private static IEnumerable<string> ChromiumProfiles(string browserBase, bool hasProfileFolders)
    {
        if (!hasProfileFolders)
        {
            yield return browserBase;
            yield break;
        }

        yield return Path.Combine(browserBase, "Default");
        yield return Path.Combine(browserBase, "Guest Profile");

        foreach (var profile in SafeTopLevelDirectories(browserBase)
                     .Where(path => Path.GetFileName(path).StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)))
        {
            yield return profile;
        }
    }

    /// <summary>
    /// Covers the same six Chromium browsers as the browser cache, pairing each base with its
    /// profile-folder flag in one tuple list. It then adds the same Electron-style app bases as the
    /// application cache, Store Teams WebView profiles, and two fixed folders. Every location here
    /// points at deeper per-site or media data rather than the plain HTTP caches.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildDeepWebCacheLocations(string local, string roaming)
    {
        var chromiumBases = new[]
        {
            (Path.Combine(local, "Google", "Chrome", "User Data"), true),
            (Path.Combine(local, "Microsoft", "Edge", "User Data"), true),
            (Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"), true),
            (Path.Combine(local, "Vivaldi", "User Data"), true),
            (Path.Combine(roaming, "Opera Software", "Opera Stable"), false),
            (Path.Combine(roaming, "Opera Software", "Opera GX Stable"), false)
        };

        foreach (var (browserBase, hasProfileFolders) in chromiumBases)
        {
            // Distinct ignores case and keeps a profile folder from being expanded twice. For
            // example, a disk folder listed in a differing case next to a fixed name would
            // otherwise yield duplicates.
            foreach (var profile in ChromiumProfiles(browserBase, hasProfileFolders).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var location in DeepChromiumProfileLocations(profile))
                {
                    yield return location;
                }
            }
        }

        var applicationDataBases = new[]
        {
            Path.Combine(roaming, "discord"),
            Path.Combine(roaming, "discordcanary"),
            Path.Combine(roaming, "discordptb"),
            Path.Combine(roaming, "Slack"),
            Path.Combine(roaming, "Spotify"),
            Path.Combine(roaming, "Code"),
            Path.Combine(local, "Microsoft", "Teams"),
            Path.Combine(local, "slack")
        };

        foreach (var applicationDataBase in applicationDataBases)
        {
            foreach (var location in DeepChromiumProfileLocations(applicationDataBase))
            {
                yield return location;
            }
        }

        // Only Store packages whose folder name starts with MSTeams_ are used. Each package's
        // WebView Default profile is expanded the same way as a browser profile.
        var packages = Path.Combine(local, "Packages");
        foreach (var package in SafeTopLevelDirectories(packages)
                     .Where(path => Path.GetFileName(path).StartsWith("MSTeams_", StringComparison.OrdinalIgnoreCase)))
        {
            var teamsBase = Path.Combine(package, "LocalCache", "Microsoft", "MSTeams", "EBWebView", "Default");
            foreach (var location in DeepChromiumProfileLocations(teamsBase))
            {
                yield return location;
            }
        }

        // These two fixed folders sit directly under the local folder and use a one-day age.
        yield return Location(Path.Combine(local, "Microsoft", "Windows", "INetCache"), 24);
        yield return Location(Path.Combine(local, "SquirrelTemp"), 24);
    }

    /// <summary>
    /// Yields five per-profile folders. Service Worker storage waits 24 hours; media and Dawn GPU
    /// caches wait 12. The caller decides what counts as a profile: a browser profile, an app data
    /// base, or a Teams WebView profile.
    /// </summary>
    private static IEnumerable<CleanupLocation> DeepChromiumProfileLocations(string profile)
    {
        yield return Location(Path.Combine(profile, "Service Worker", "CacheStorage"), 24);
        yield return Location(Path.Combine(profile, "Service Worker", "ScriptCache"), 24);
        yield return Location(Path.Combine(profile, "Media Cache"), 12);
        yield return Location(Path.Combine(profile, "DawnGraphiteCache"), 12);
        yield return Location(Path.Combine(profile, "DawnWebGPUCache"), 12);
    }

    /// <summary>
    /// Every top-level folder under Packages that is not a reparse point yields exactly three
    /// subpaths. Nothing else inside a package, such as LocalState, is ever listed, because only
    /// these fixed names are combined with the package path.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildUwpTempLocations(string local)
    {
        var packages = Path.Combine(local, "Packages");
        foreach (var package in SafeTopLevelDirectories(packages))
        {
            yield return Location(Path.Combine(package, "TempState"), 24);
            yield return Location(Path.Combine(package, "AC", "Temp"), 24);
            yield return Location(Path.Combine(package, "AC", "INetCache"), 24);
        }
    }

    /// <summary>
    /// Each of the eight app bases is combined with each of the six cache names, giving 48
    /// locations before de-duplication. None of them are checked for existence here.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildApplicationCacheLocations(string local, string roaming)
    {
        var applicationDataBases = new[]
        {
            Path.Combine(roaming, "discord"),
            Path.Combine(roaming, "discordcanary"),
            Path.Combine(roaming, "discordptb"),
            Path.Combine(roaming, "Slack"),
            Path.Combine(roaming, "Spotify"),
            Path.Combine(roaming, "Code"),
            Path.Combine(local, "Microsoft", "Teams"),
            Path.Combine(local, "slack")
        };

        string[] cacheNames =
        [
            "Cache",
            "Code Cache",
            "GPUCache",
            "CachedData",
            "DawnCache",
            "logs"
        ];

        foreach (var appBase in applicationDataBases)
        {
            foreach (var cacheName in cacheNames)
            {
                // Logs wait 48 hours and caches wait 12. For example, roaming\discord\logs gets 48
                // while roaming\discord\Cache gets 12.
                yield return Location(Path.Combine(appBase, cacheName), cacheName == "logs" ? 48 : 12);
            }
        }

        // New Teams from the Store keeps its WebView data inside the package. Only the Cache, Code
        // Cache and GPUCache folders of its Default profile are added here; the deeper folders are
        // in the deep web cache category.
        var packages = Path.Combine(local, "Packages");
        foreach (var package in SafeTopLevelDirectories(packages)
                     .Where(path => Path.GetFileName(path).StartsWith("MSTeams_", StringComparison.OrdinalIgnoreCase)))
        {
            var teamsBase = Path.Combine(package, "LocalCache", "Microsoft", "MSTeams", "EBWebView", "Default");
            yield return Location(Path.Combine(teamsBase, "Cache"), 12);
            yield return Location(Path.Combine(teamsBase, "Code Cache"), 12);
            yield return Location(Path.Combine(teamsBase, "GPUCache"), 12);
        }
    }

    /// <summary>
    /// Collects display and web caches for several game launchers. Most are Chromium or CEF
    /// profiles expanded through ChromiumDisplayCacheLocations with an age that depends on the
    /// launcher.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildGameLauncherCacheLocations(
        string local,
        string roaming,
        string programData)
    {
        // Steam's htmlcache is treated as a Chromium user data folder: its Default profile gets
        // the six display caches, and three shader caches at the htmlcache level are added
        // separately.
        var steamHtmlCache = Path.Combine(local, "Steam", "htmlcache");
        foreach (var location in ChromiumDisplayCacheLocations(Path.Combine(steamHtmlCache, "Default"), 12))
        {
            yield return location;
        }

        yield return Location(Path.Combine(steamHtmlCache, "GraphiteDawnCache"), 12);
        yield return Location(Path.Combine(steamHtmlCache, "GrShaderCache"), 12);
        yield return Location(Path.Combine(steamHtmlCache, "ShaderCache"), 12);

        var epicSaved = Path.Combine(local, "EpicGamesLauncher", "Saved");
        // Every top-level folder under Saved whose name starts with "webcache" (case-insensitive)
        // is treated as its own Chromium profile, so differently named webcache folders are all
        // covered.
        foreach (var webCache in SafeTopLevelDirectories(epicSaved)
                     .Where(path => Path.GetFileName(path).StartsWith("webcache", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var location in ChromiumDisplayCacheLocations(webCache, 12))
            {
                yield return location;
            }
        }

        var eaCache = Path.Combine(local, "Electronic Arts", "EA Desktop", "CEF", "BrowserCache", "EADesktop");
        foreach (var location in ChromiumDisplayCacheLocations(eaCache, 12))
        {
            yield return location;
        }

        // The in-game overlay cache waits one day and the logs wait three days (72 hours).
        yield return Location(Path.Combine(local, "Electronic Arts", "EA Desktop", "IGOCache"), 24);
        yield return Location(Path.Combine(local, "Electronic Arts", "EA Desktop", "Logs"), 72);

        // These launcher browser caches are fixed paths treated as Chromium profiles with a
        // one-day age. The Battle.net and GOG entries are under the common program data folder, so
        // they are shared by all users.
        string[] genericWebCacheProfiles =
        [
            Path.Combine(local, "Battle.net", "BrowserCache"),
            Path.Combine(roaming, "Battle.net", "BrowserCache"),
            Path.Combine(programData, "Battle.net", "Setup", "BrowserCache"),
            Path.Combine(programData, "GOG.com", "Galaxy", "webcache"),
            Path.Combine(local, "Rockstar Games", "Launcher", "WebCache")
        ];

        foreach (var cacheProfile in genericWebCacheProfiles)
        {
            foreach (var location in ChromiumDisplayCacheLocations(cacheProfile, 24))
            {
                yield return location;
            }
        }
    }

    /// <summary>
    /// Yields six standard Chromium display cache subfolders of the given profile, all with the
    /// same minimum age.
    /// </summary>
    private static IEnumerable<CleanupLocation> ChromiumDisplayCacheLocations(string profile, int minimumAgeHours)
    {
        yield return Location(Path.Combine(profile, "Cache"), minimumAgeHours);
        yield return Location(Path.Combine(profile, "Code Cache"), minimumAgeHours);
        yield return Location(Path.Combine(profile, "GPUCache"), minimumAgeHours);
        yield return Location(Path.Combine(profile, "DawnCache"), minimumAgeHours);
        yield return Location(Path.Combine(profile, "DawnGraphiteCache"), minimumAgeHours);
        yield return Location(Path.Combine(profile, "DawnWebGPUCache"), minimumAgeHours);
    }

    /// <summary>
    /// Update ZIPs are matched by name pattern under the Updates folder. The scanner enumerates
    /// recursively, so matching ZIPs in subfolders are included too.
    /// </summary>
    private static IEnumerable<CleanupLocation> BuildSafeSweepUpdateCacheLocations(string local)
    {
        var updates = Path.Combine(local, "SafeSweep", "Updates");
        yield return Location(updates, 72, "SafeSweep-Update-*.zip");
        // Only top-level folders whose names start with staged- or rollback- are added. Each is
        // scanned in full with a 72-hour age that is checked per file, not per folder, so a folder
        // with some recent files is only partly listed.
        foreach (var staged in SafeTopLevelDirectories(updates))
        {
            var name = Path.GetFileName(staged);
            if (name.StartsWith("staged-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("rollback-", StringComparison.OrdinalIgnoreCase))
            {
                yield return Location(staged, 72);
            }
        }
    }

    /// <summary>
    /// Lists the immediate subfolders of root, skipping reparse points so that junctions and
    /// symbolic links are never followed into other trees. The method returns nothing if root is
    /// missing or listing it throws. Any folder whose attributes cannot be read is skipped
    /// silently.
    /// </summary>
    private static IEnumerable<string> SafeTopLevelDirectories(string root)
    {
        if (!Directory.Exists(root))
        {
            yield break;
        }

        IEnumerable<string> directories;
        try
        {
            directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
        }
        catch
        {
            yield break;
        }

        foreach (var directory in directories)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(directory);
            }
            catch
            {
                continue;
            }

            if (!attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                yield return directory;
            }
        }
    }
}
