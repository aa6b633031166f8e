namespace Fensario.Core;

public sealed record UnitNote(int Row, string Name, string FormUnit, string PriceUnit, double Factor, UnitFit Fit);
/// <summary>
/// Record equality compares these collections by reference, not by their contents.
/// </summary>
public sealed record TnFillPlan(List<CellEdit> Edits, Dictionary<int, List<string>> QtyRefs);
public sealed record CellEdit(int Row, int Col, string? Formula = null, double? Number = null, bool Clear = false, bool Amount = false, string? Text = null, bool Alert = false);
public sealed record PlanCell(int Col, string? Formula = null, double? Number = null, string? Text = null, bool Amount = false, bool Alert = false);
/// <summary>
/// PeriodsBlank and VolumeCol can be set later but still count in equality and hash, so changing
/// them changes both.
/// </summary>
public sealed record PlanRow(int Row, int StyleRow, List<PlanCell> Cells, int SourceRow = 0) { public bool PeriodsBlank { get; set; } public int VolumeCol { get; set; } }
