namespace SafeSweep.Models;

public sealed record GamingScanReport(IReadOnlyList<GamingTweakItem> Items);

public sealed record GamingTweakItem(string Id, string Name, string Description, string CurrentState, bool IsOptimized,
    bool RequiresAdministrator)
{
    /// <summary>The window's selection; not-yet-optimized items start selected.</summary>
    public bool IsSelected { get; set; } = !IsOptimized;
}
