/*
 * Describes one installed application for display. It holds size, dates, location and the evidence
 * the entry rests on. Text properties turn these into localized strings, and a recommendation
 * grades how long the app has gone unused.
 */
using SafeSweep.Services;

namespace SafeSweep.Models;

public sealed class InstalledAppInfo
{
    public required string Name { get; init; }
    public string Publisher { get; init; } = "—";
    public string Version { get; init; } = "—";
    public long EstimatedSizeBytes { get; init; }
    public DateTime? InstallDate { get; init; }
    public DateTime? LastUsedDate { get; init; }
    public string? InstallLocation { get; init; }
    public string? DisplayIconPath { get; init; }
    public required string Evidence { get; init; }
    /// <summary>
    /// The only settable member, so the inactivity count can be filled in after construction; the
    /// recommendation reads it.
    /// </summary>
    public int InactivityDays { get; set; }
    /// <summary>
    /// A size of zero or below shows the localized no-data text instead of a formatted byte count.
    /// </summary>
    public string SizeText => EstimatedSizeBytes <= 0 ? LocalizationService.T("No data") : CleanupCategory.FormatBytes(EstimatedSizeBytes);
    /// <summary>
    /// The last-used date is converted to local time before formatting, while the install date
    /// below is formatted as stored.
    /// </summary>
    public string LastUsedText => LastUsedDate?.ToLocalTime().ToString("d", LocalizationService.CurrentCulture) ?? LocalizationService.T("Unknown");
    public string InstallDateText => InstallDate?.ToString("d", LocalizationService.CurrentCulture) ?? LocalizationService.T("Unknown");

    /// <summary>
    /// A missing last-used date wins over any inactivity value. Otherwise 400 days gives possibly
    /// unused, 200 gives worth reviewing, and 179 gives used recently.
    /// </summary>
    public string Recommendation =>
        LastUsedDate is null ? LocalizationService.T("Not enough data") :
        InactivityDays >= 365 ? LocalizationService.T("Possibly unused") :
        InactivityDays >= 180 ? LocalizationService.T("Worth reviewing") :
        LocalizationService.T("Used recently");
}
