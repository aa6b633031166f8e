namespace Fensario.Core;

/// <summary>One source element.</summary>
public sealed record LrvEl(ElKind Kind, string A = "", string B = "", string C = "", string D = "", double? E = null, int SourceRow = 0);
