namespace Fensario.Licensing;

/// <summary>Snapshot of the current license posture for the app to act on.</summary>
/// <param name="Status">Why the license currently permits or blocks work (see <see cref="LicenseStatus"/>).</param>
/// <param name="DaysLeft">
///   Whole days until the last valid day: positive before the expiry date, <c>0</c> on the expiry date itself (the final usable day),
///   and negative once lapsed (overdue).
/// </param>
/// <param name="Expiry">Date the current token lapses, for display; <c>null</c> when unlicensed or perpetual.</param>
/// <param name="MachineKey">Short fingerprint of this PC; <c>null</c> when it can't be read.</param>
/// <param name="Fault">
///   Why the key, the quota or the store was refused (see <see cref="LicenseFault"/>); <see cref="LicenseFault.None"/> otherwise.
/// </param>
/// <param name="Detail">Human-readable explanation distinguishing the faults above (unused when <paramref name="Fault"/> is None).</param>
/// <param name="RunsLeft">Batch / mail-merge runs left in the lifetime cap.</param>
/// <param name="Quota">Total tokens the buyer purchased (the cap <paramref name="RunsLeft"/> counts down from); <c>null</c> for unrestricted.</param>
public sealed record LicenseState(
    LicenseStatus Status,
    int DaysLeft,
    DateOnly? Expiry,
    string? MachineKey,
    LicenseFault Fault = LicenseFault.None,
    string Detail = "",
    int RunsLeft = 0,
    int? Quota = null)
{
    /// <summary>True when independent runs are permitted in the current state.</summary>
    public bool CanRun => Status is LicenseStatus.Trial or LicenseStatus.Licensed;

    /// <summary>Convenience: licensed with neither an expiry nor a quota.</summary>
    public bool Perpetual => Status == LicenseStatus.Licensed && Expiry is null && Quota is null;

    /// <summary>Batch / mail-merge runs used so far against the cap (<c>0</c> when there is no quota).</summary>
    public int QuotaUsed => Quota is { } q ? Math.Max(0, q - RunsLeft) : 0;
}
