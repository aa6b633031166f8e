using System.Collections.Generic;

namespace Fensario.Licensing;

/// <summary>
/// Price list: fixed documents-per-month tiers with their unit and total
/// prices, plus the sales contacts.
/// </summary>
public static class PriceList
{
    /// <summary>
    /// Contact numbers shown to customers; PhoneLine repeats both numbers and must be edited along
    /// with Phone and Phone2.
    /// </summary>
    public const string Phone = "+000 (00) 555-01-01";
    public const string Phone2 = "+000 (00) 555-01-02";
    public const string PhoneLine = "+000 (00) 555-01-01  ·  +000 (00) 555-01-02";
    public const string Founder = "Jane Example";

    /// <summary>
    /// TierOf matches Docs exactly, so each Docs value must be unique; 120 at 0.83 gives 99.6,
    /// shown as total 100.
    /// </summary>
    public static readonly IReadOnlyList<PriceTier> Tiers =
    [
        new(Docs: 50,   UnitUsd: 1.00, TotalUsd: 50),
        new(Docs: 120,  UnitUsd: 0.83, TotalUsd: 100),
        new(Docs: 1200, UnitUsd: 0.83, TotalUsd: 1000),
    ];

    /// <summary>
    /// The tier for an exact documents-per-month quantity, or null when the
    /// quantity is off the list. Null docs returns null.
    /// </summary>
    public static PriceTier? TierOf(int? docs)
    {
        // A null docs never equals a tier's Docs, so it falls through to null.
        foreach (var tier in Tiers)
            if (tier.Docs == docs) return tier;
        return null;
    }

    /// <summary>The total price for an exact docs-per-month quantity, or null
    /// when the quantity is off the list.</summary>
    public static int? PriceOf(int? docs)
    {
        return TierOf(docs)?.TotalUsd;
    }
}
