namespace Fensario.Core;

/// <summary>One MAT cell, holding text, a formula or a number.</summary>
public sealed record MatCell(int Col, string? Text = null, string? Formula = null, double? Number = null);
