namespace Fensario.Licensing;

/// <summary>A single tier of a price list.</summary>
public sealed record PriceTier(
    int? Docs,
    double? UnitUsd,
    int TotalUsd);
