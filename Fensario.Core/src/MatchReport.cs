namespace Fensario.Core;

/// <summary>Строка MasterFo, для которой не нашлось кода в справочнике.
/// Unit — исходная ед. изм. MasterFo; по умолчанию "".</summary>
public sealed record UnmatchedRow(int Row, string Code, string Name, string Unit = "");

/// <summary>Разбор сопоставления кода для одной строки MasterFo: ожидаемая и фактически найденная группы,
/// число кандидатов и признак пустого кода.</summary>
public sealed record MatchInfo(ResGroup Want, ResGroup Got, int Candidates, bool CodeBlank)
{
    /// <summary>Найденная группа отличается от ожидаемой.</summary>
    public bool GroupMismatch => Want != Got;
    /// <summary>Код пустой, а кандидатов больше одного.</summary>
    public bool CodelessAmbiguous => CodeBlank && Candidates > 1;
    /// <summary>Пояснение об ослабленном поиске; null, если он не выполнялся.</summary>
    public string? LooseFrom { get; init; }
}
