namespace Fensario.Core;

/// <summary>
/// Описывает, где в табличной части прайса лежат колонки:
/// код сборника, название, ед. изм., цена, и с какой строки начинается.
/// Сами значения — 1-based (как второй арг-ом у worksheet.Cell(row, col)).
/// </summary>
public sealed record PriceLayout(string Sheet, int Code, int Name, int Unit, int Price)
{
    /// <summary>Ссылка на цену в исходном листе — "_РС!$F$17".</summary>
    public string PriceRef(int row) => $"{Sheet}!${OpenXmlSurgeon.ColName(Price)}${row}";

    // Встроенные раскладки известных форматов
    public static readonly PriceLayout Abc4 = new("_РС", 2, 3, 4, 6);
    /// <summary>
    /// Tn reads sheet RES with 1-based columns: code 2, name 4, unit 5, price 7; this layout maps
    /// nothing to column 3.
    /// </summary>
    public static readonly PriceLayout Tn = new("RES", 2, 4, 5, 7);
}
