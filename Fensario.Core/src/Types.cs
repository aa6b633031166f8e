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

/// <summary>The three interface languages of <see cref="Loc"/>.</summary>
public enum Lang { UzCyrl, UzLatn, Ru }

/// <summary>Kinds of _ЛРВ element: headings (Section, SubHeader) and the lines (Work, Scena, Resource).</summary>
public enum ElKind { Section, SubHeader, Work, Scena, Resource }

/// <summary>Row kinds of the materials sheet; Section is a category title row.</summary>
public enum MatKind { Title, Header, Section, Item, Subtotal, Total }

/// <summary>Resource group of an estimate line or a price row.</summary>
public enum ResGroup { Labour, Machines, Material }

/// <summary>
/// How a price row's unit fits the line's: the same unit (factor 1), a unit converted by a factor,
/// or units that do not compare (price taken unconverted).
/// </summary>
public enum UnitFit { Direct, Converted, Incomparable }
