namespace SafeSweep.Models;

public sealed record AdminLicenseInfo(
    string Id,
    string Name,
    string Key,
    string Plan,
    string Status,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? LastValidatedAtUtc,
    int MachineCount,
    int MaxMachines);

public sealed record AdminGeneratedKey(string Key, string PlanName);
