/*
 * Holds the license tier, whether it is premium and/or admin, plus an optional expiry. The
 * remaining time is computed against a server-supplied reference clock and advanced by a monotonic
 * stopwatch timestamp. Factory methods build free, premium and administrator states. Result
 * records pair a status with a message.
 */
using System.Diagnostics;

namespace SafeSweep.Models;

public sealed record LicenseStatus(
    bool IsPremium,
    bool IsAdmin,
    string PlanName,
    string Detail,
    DateTimeOffset? ExpiresAtUtc = null,
    DateTimeOffset? ServerReferenceUtc = null,
    long MonotonicReference = 0)
{
    public TimeSpan? Remaining
    {
        get
        {
            if (ExpiresAtUtc is null)
            {
                return null;
            }

            // Without a server time, the local clock is the reference.
            DateTimeOffset referenceUtc = ServerReferenceUtc ?? DateTimeOffset.UtcNow;
            // A zero reference means no stopwatch start was captured, so no elapsed time is
            // subtracted; the free status takes this path.
            TimeSpan elapsed = MonotonicReference > 0
                ? Stopwatch.GetElapsedTime(MonotonicReference)
                : TimeSpan.Zero;
            // The result goes negative once expiry has passed; callers receive that value
            // unclamped.
            return ExpiresAtUtc.Value - referenceUtc - elapsed;
        }
    }

    public static LicenseStatus Free(string detail = "Доступна стандартная очистка")
    {
        return new LicenseStatus(false, false, "Free", detail);
    }

    public static LicenseStatus Premium(
        string keyId,
        DateTimeOffset? expiresAtUtc = null,
        DateTimeOffset? serverReferenceUtc = null)
    {
        return new LicenseStatus(
            true,
            false,
            "Premium",
            $"Лицензия активна • {keyId}",
            expiresAtUtc,
            serverReferenceUtc,
            Stopwatch.GetTimestamp());
    }

    public static LicenseStatus Administrator(
        string keyId,
        DateTimeOffset? expiresAtUtc = null,
        DateTimeOffset? serverReferenceUtc = null)
    {
        return new LicenseStatus(
            true,
            true,
            "Administrator",
            $"Admin-лицензия активна • {keyId}",
            expiresAtUtc,
            serverReferenceUtc,
            Stopwatch.GetTimestamp());
    }

    public static string FormatRemaining(TimeSpan remaining)
    {
        // Rounds up and clamps at zero, so 3661.2 seconds becomes 3662, which prints 01H 01M 02S.
        // Hours are not capped at 24.
        long totalSeconds = Math.Max(0, (long)Math.Ceiling(remaining.TotalSeconds));
        long hours = totalSeconds / 3600;
        long minutes = totalSeconds % 3600 / 60;
        long seconds = totalSeconds % 60;
        return $"{hours:00}H {minutes:00}M {seconds:00}S";
    }
}

public sealed record LicenseActivationResult(
    bool Success,
    string Message,
    LicenseStatus Status,
    bool IsClockSkew = false);

public sealed record LicenseAuthorizationResult(
    bool Authorized,
    string Message,
    LicenseStatus Status);
