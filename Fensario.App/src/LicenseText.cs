using System.Globalization;
using Fensario.Core;
using Fensario.Licensing;

namespace Fensario.App;

/// <summary>
/// The licence state turned into words, in the chosen language.
/// </summary>
public static class LicenseText
{
    public static string Head(LicenseState s) => s.Status switch
    {
        LicenseStatus.Trial => Loc.T("ActHeadTrial", s.RunsLeft),
        LicenseStatus.Licensed when s.Quota != null => Loc.T("ActHeadQuota", s.RunsLeft),
        LicenseStatus.Licensed => Loc.T("ActHeadLicensed"),
        _ => Loc.T("ActHeadNeed")
    };

    /// <summary>
    /// The text of the notice card for the given licence state.
    /// </summary>
    public static string Notice(LicenseState s) => s.Status switch
    {
        LicenseStatus.Trial => Loc.T("LicTrialLeft", s.RunsLeft),
        LicenseStatus.Licensed when s.Quota is { } n => Loc.T("LicQuotaOf", s.RunsLeft, n),
        LicenseStatus.Licensed when s.Expiry is { } d => Loc.T("LicBannerUntil", d.ToString("dd.MM.yyyy"), s.DaysLeft),
        LicenseStatus.Licensed => Loc.T("LicActivePerp"),
        LicenseStatus.TrialExpired => s.Fault != LicenseFault.None ? Fault(s.Fault) : Loc.T("LicTrialOver", LicenseManager.TrialRuns),
        LicenseStatus.QuotaSpent => Loc.T("LicQuotaSpent", s.Quota ?? 0),
        LicenseStatus.LicenseExpired => s.Fault == LicenseFault.KeyExpired
            ? Loc.T("LicKeyExpired", s.Expiry?.ToString("dd.MM.yyyy") ?? "")
            : Loc.T("LicExpiredOn", s.Expiry?.ToString("dd.MM.yyyy") ?? ""),
        LicenseStatus.Tampered => s.Fault != LicenseFault.None
            ? Loc.T("LicStoredMismatch", Fault(s.Fault))
            : Loc.T("LicTampered"),
        _ => Loc.T("LicStoreError", s.Detail)
    };

    /// <summary>The short status line; empty for a perpetual licence.</summary>
    public static string Banner(LicenseState s) => s.Status switch
    {
        LicenseStatus.Trial => Loc.T("LicTrialLeft", s.RunsLeft),
        LicenseStatus.Licensed when s.Quota != null => Loc.T("LicQuotaLeft", s.RunsLeft),
        LicenseStatus.Licensed when s.Expiry is { } d => Loc.T("LicBannerUntil", d.ToString("dd.MM.yyyy"), s.DaysLeft),
        LicenseStatus.Licensed => "",
        _ => Notice(s)
    };

    /// <summary>A documents figure for the price card, grouped, or ∞ when unlimited.</summary>
    public static string PriceDocs(PriceTier t) => t.Docs is { } n ? Group(n) : "∞";

    /// <summary>A price for the price card — a currency sign and a grouped amount.</summary>
    public static string PriceAmount(PriceTier t) => "$" + Group(t.TotalUsd);

    /// <summary>1500000 → "1 500 000".</summary>
    static string Group(int n) => n.ToString("#,##0", CultureInfo.InvariantCulture).Replace(",", " ");

    /// <summary>
    /// Unknown faults fall back to the unverifiable message so the notice never comes out blank.
    /// </summary>
    static string Fault(LicenseFault f) => f switch
    {
        LicenseFault.Malformed => Loc.T("LicBadKey"),
        LicenseFault.WrongVersion => Loc.T("LicWrongVersion"),
        LicenseFault.WrongMachine => Loc.T("LicWrongMachine"),
        LicenseFault.Unverifiable => Loc.T("LicUnverifiable"),
        LicenseFault.KeyExpired => Loc.T("LicKeyExpired", ""),
        LicenseFault.QuotaSpent => Loc.T("LicQuotaSpent", 0),
        _ => Loc.T("LicUnverifiable")
    };
}
