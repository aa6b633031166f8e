namespace Fensario.Core;

/// <summary>An entity row with its cells.</summary>
public sealed record MatPlanRow(int Row, MatKind Kind, List<MatCell> Cells);
