using System.Globalization;

namespace Fensario.Core;

/// <summary>Единицы измерения: ключ для сравнения, числа в формулах и выбор строки прайса по единице.</summary>
public static class Units
{
    /// <summary>Единица как ключ сравнения: «чел.-ч» → «ЧЕЛЧ», «100 м» → «100М», «м³» → «М3».</summary>
    public static string Norm(string unit) => Cells.NormName(unit.Replace('²', '2').Replace('³', '3'));

    /// <summary>Число как текст формулы — всегда с точкой.</summary>
    public static string Inv(double v) => TnRes.Inv(v);

    /// <summary>
    /// Строка прайса для строки сметы среди строк с тем же наименованием. Та же единица (сначала
    /// совпадение по коду) — Direct, множитель 1. Иначе единица, которая пересчитывается
    /// (множитель «100 м», «1000 шт»; т/кг, км/м…) — Converted, с множителем, переводящим цену за
    /// единицу прайса в цену за единицу строки. Иначе одна строка (сначала по коду) без пересчёта —
    /// Incomparable. Нет строк — null.
    /// </summary>
    public static PriceHit? Pick(IReadOnlyList<int> rows, string unit, Func<int, string> unitOf, Func<int, bool> isCodeMatch)
    {
        if (rows.Count == 0) return null;
        string want = Norm(unit);
        // OrderBy is stable: code matches come first, each group in its own order.
        var same = rows.Where(r => unitOf(r) == want).OrderByDescending(isCodeMatch).ToList();
        if (same.Count > 0) return new PriceHit(same[0], 1, UnitFit.Direct);
        var converted = rows.Select(r => (Row: r, Factor: Factor(unitOf(r), want)))
                            .Where(x => x.Factor is not null).OrderByDescending(x => isCodeMatch(x.Row)).ToList();
        if (converted.Count > 0) return new PriceHit(converted[0].Row, converted[0].Factor!.Value, UnitFit.Converted);
        return new PriceHit(rows.OrderByDescending(isCodeMatch).First(), 1, UnitFit.Incomparable);
    }

    /// <summary>Во сколько раз единица строки больше единицы прайса; null, если они не сравнимы.</summary>
    private static double? Factor(string priceUnit, string lineUnit)
    {
        var (priceDim, priceSize) = Measure(priceUnit);
        var (lineDim, lineSize) = Measure(lineUnit);
        return priceDim == lineDim ? lineSize / priceSize : null;
    }

    /// <summary>Нормализованная единица → (величина, размер в базовой единице): «100М» → (длина, 100), «Т» → (масса, 1000).</summary>
    private static (string Dim, double Size) Measure(string key)
    {
        int i = 0;
        while (i < key.Length && char.IsDigit(key[i])) i++;
        double mult = i > 0 && double.TryParse(key[..i], NumberStyles.None, CultureInfo.InvariantCulture, out var m) && m > 0 ? m : 1;
        string unit = key[i..];
        return Steps.TryGetValue(unit, out var step) ? (step.Dim, mult * step.Scale) : (unit, mult);
    }

    private static readonly Dictionary<string, (string Dim, double Scale)> Steps = new(StringComparer.Ordinal)
    {
        ["Г"] = ("МАССА", 0.001), ["КГ"] = ("МАССА", 1), ["Т"] = ("МАССА", 1000), ["ТН"] = ("МАССА", 1000),
        ["ММ"] = ("ДЛИНА", 0.001), ["СМ"] = ("ДЛИНА", 0.01), ["М"] = ("ДЛИНА", 1), ["КМ"] = ("ДЛИНА", 1000),
    };
}
