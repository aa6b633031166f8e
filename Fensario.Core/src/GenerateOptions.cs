/*
 * Holds the settings for one generation run, each with a default: the target sheet name, switches
 * for embedding prices, extracting materials, adding the summary and the issue log, a list of
 * periods, and nested summary coefficients and material keywords.
 */
namespace Fensario.Core;

/// <summary>Коэффициенты сводки.</summary>
public sealed class SvodkaCoefficients
{
    public double TransportMaterials { get; set; } = 0.03;
    public double ZsrMaterials { get; set; } = 0.02;
    public double TransportMetal { get; set; } = 0.02;
    public double ZsrMetal { get; set; } = 0.0075;
    public double TransportCable { get; set; } = 0.015;
    public double ZsrCable { get; set; } = 0.02;
    public double TransportInert { get; set; } = 0.03;
    public double TransportEquipment { get; set; } = 0.02;
    public double Production { get; set; } = 0.018;
    public double Contractor { get; set; } = 0.17;
    public double Insurance { get; set; } = 0.0032;
    public double Vat { get; set; } = 0.12;
}

public sealed class GenerateOptions
{
    public string SheetName { get; set; } = "Ф2";
    public bool EmbedPrices { get; set; } = true;
    public bool ExtractMaterials { get; set; } = false;
    public bool IncludeSvodka { get; set; } = true;
    public bool IncludeIssueLog { get; set; } = true;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    public string[] Periods { get; set; } = System.Array.Empty<string>();
    public bool BalanceLastPeriod { get; set; } = true;
    /// <summary>
    /// Both nested objects are created along with the options, so Coeffs and Materials start
    /// non-null.
    /// </summary>
    public SvodkaCoefficients Coeffs { get; set; } = new();
    public MaterialKeywords Materials { get; set; } = new();
}
