/*
 * Holds a computed license result for callers. Use is allowed when either activation or an
 * unexpired trial holds, as CanUseApplication shows.
 */
namespace StreamCam.Models;

public sealed class LicenseStatus
{
    public required string MachineCode { get; init; }
    public required bool IsActivated { get; init; }
    public required bool IsTrialActive { get; init; }
    public required int TrialDaysRemaining { get; init; }
    public required DateTime TrialExpiresUtc { get; init; }
    public required string Message { get; init; }

    public bool CanUseApplication => IsActivated || IsTrialActive;
}
