namespace Fensario.Core;

/// <summary>Ключевые слова для распознавания материалов по наименованию: кабельная продукция и инертные материалы.
/// Настраиваются, чтобы менять списки без рекомпиляции.</summary>
public sealed class MaterialKeywords
{
    /// <summary>
    /// Settings replace each list as a whole; these defaults are not merged with configured
    /// entries.
    /// </summary>
    public string[] Cable { get; set; } = ["КАБЕЛЬ", "ПРОВОД", "КРПГ", "ВВГ", "АВВГ", "ШВВП", "ПВС", "ПУНП", "СИП"];
    public string[] Inert { get; set; } = ["ПЕСОК", "ГРАВИЙ", "ЩЕБЕНЬ", "ГПС", "ОТСЕВ", "КЕРАМЗИТ"];
}
