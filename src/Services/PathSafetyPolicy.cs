using System.IO.Enumeration;
using System.Security.Principal;
using SafeSweep.Models;

namespace SafeSweep.Services;

/// <summary>
/// The last check before a file is listed or deleted: the categories shown in the window are the
/// allowlist, and personal or system places named in the safety texts are refused even inside it.
/// </summary>
public sealed class PathSafetyPolicy
{
    /// <summary>
    /// Folder names refused wherever they appear in a path; "OneDrive" also covers business
    /// folders such as "OneDrive - Company".
    /// </summary>
    private static readonly string[] ProtectedFolderNames =
        ["OneDrive", "Windows.old", "WinSxS", "DriverStore", "$Recycle.Bin", "System Volume Information"];

    /// <summary>
    /// Each category's normalized roots with their file patterns, worked out once because every
    /// scanned file is checked against them.
    /// </summary>
    private readonly Dictionary<string, (string? Root, string Pattern)[]> _locations;
    private readonly string[] _protectedRoots;

    public PathSafetyPolicy(IEnumerable<CleanupCategory> categories)
    {
        _locations = categories.ToDictionary(category => category.Id,
            category => category.Locations.Select(location => (Normalize(location.Path), location.SearchPattern)).ToArray(),
            StringComparer.Ordinal);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _protectedRoots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                string.IsNullOrEmpty(profile) ? string.Empty : Path.Combine(profile, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            }
            .Select(Normalize)
            .OfType<string>()
            .ToArray();
    }

    /// <summary>
    /// Returns the full path without a trailing separator, or null for an empty, relative or
    /// device path and for one that cannot be made full.
    /// </summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return null;
        }

        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return null; }
    }

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public bool TryValidateCandidate(CleanupCandidate candidate, out string reason)
    {
        var path = Normalize(candidate.FilePath);
        var root = Normalize(candidate.Root);
        if (path is null || root is null || path != candidate.FilePath || root != candidate.Root)
            return Refuse("path or root is not normalized", out reason);
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            path.Length <= root.Length + 1)
            return Refuse("path is not below its root", out reason);
        if (!_locations.TryGetValue(candidate.CategoryId, out var locations))
            return Refuse("unknown category", out reason);

        var fileName = Path.GetFileName(path);
        if (!locations.Any(location =>
                string.Equals(location.Root, root, StringComparison.OrdinalIgnoreCase) &&
                FileSystemName.MatchesSimpleExpression(location.Pattern, fileName, ignoreCase: true)))
            return Refuse("root or file name is not on the category's allowlist", out reason);

        if (IsProtected(path))
            return Refuse("protected location", out reason);

        // Every folder strictly between the root and the file is checked, so a link created inside
        // an allowlisted cache cannot lead the cleanup elsewhere.
        try
        {
            for (var directory = Path.GetDirectoryName(path);
                 directory is not null && directory.Length > root.Length;
                 directory = Path.GetDirectoryName(directory))
            {
                if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                    return Refuse("a folder in the path is a link", out reason);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse("folder attributes could not be read", out reason);
        }

        reason = string.Empty;
        return true;
    }

    private bool IsProtected(string path)
    {
        var segments = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => ProtectedFolderNames.Any(name =>
                   name == "OneDrive"
                       ? segment.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                       : segment.Equals(name, StringComparison.OrdinalIgnoreCase))) ||
               _protectedRoots.Any(protectedRoot =>
                   path.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Refuse(string message, out string reason)
    {
        reason = message;
        return false;
    }
}
