namespace Fensario.Core;

/// <summary>Строка загрузки, сопоставленная только по названию: наименование в MasterFo и в справочнике цен.</summary>
public sealed record NameNote(int Row, string Name, string PriceName, int RsRow);

/// <summary>Код найден не в той группе: ожидаемая и фактическая группы.</summary>
public sealed record GroupNote(int Row, string Name, string Unit, ResGroup Want, ResGroup Got, int RsRow);

/// <summary>У строки MasterFo пустой код, а по названию и ед. изм. кандидатов несколько — назначить нельзя.</summary>
public sealed record CodelessNote(int Row, string Name, string Unit, int RsRow, int Candidates);

/// <summary>Подозрительный объём в строке MasterFo; сам объём не изменяется.</summary>
public sealed record VolumeNote(int Row, string Name, bool Both);
