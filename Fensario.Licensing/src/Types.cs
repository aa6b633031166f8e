namespace Fensario.Licensing;

/// <summary>
/// Why a stored license key was rejected.
/// </summary>
public enum LicenseFault
{
    /// <summary>
    /// None is the default value, meaning no rejection.
    /// </summary>
    None,
    Malformed,
    WrongVersion,
    WrongMachine,
    Unverifiable,
    KeyExpired,
    QuotaSpent,
    StoreError,
}

/// <summary>
/// QuotaSpent also exists in LicenseFault; the enums are separate types.
/// </summary>
public enum LicenseStatus { Trial, TrialExpired, Licensed, LicenseExpired, QuotaSpent, Tampered, Error }
