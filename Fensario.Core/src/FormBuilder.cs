/*
 * Holds plain data for sheet generation with ClosedXML: a NewSheetPlan describes the cells,
 * periods, rows and merges of a sheet to create, and a GenerateReport collects counts, notes,
 * source names and an optional error from populating one sheet. Neither type has behaviour beyond
 * the derived Ok flag.
 */
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>
/// Chrome cell: hardcoded text/number plus the cell its style copies FROM.
/// </summary>
public sealed record ChromeCell(int Row, int Col, string? Text, double? Number,
                                int StyleFromRow, int StyleFromCol);

/// <summary>
/// Layout of a sheet to create: hardcoded chrome, period header and data rows.
/// </summary>
public sealed class NewSheetPlan
{
    /// <summary>
    /// The list properties here are get-only and start empty, so callers add entries rather than
    /// assign a new list.
    /// </summary>
    public List<ChromeCell> Chrome { get; } = new();
    /// <summary>
    /// Starts as an empty array rather than null, so reading it before a caller sets it gives no
    /// periods.
    /// </summary>
    public string[] Periods { get; set; } = Array.Empty<string>();
    public int BlockLast { get; set; }
    public List<PlanRow> Rows { get; } = new();
    public bool BalanceLastPeriod { get; set; }
    /// <summary>
    /// Each tuple gives two corners of a range, (r1, c1) to (r2, c2).
    /// </summary>
    public List<(int r1, int c1, int r2, int c2)> ExtraMerges { get; } = new();
    public int LastRow { get; set; }
}

/// <summary>Outcome of populating one sheet.</summary>
public sealed class GenerateReport
{
    public bool FilledExisting { get; set; }

    public bool FormOnly { get; set; }
    public string Sheet { get; set; } = "";
    public int Works { get; set; }
    public int ResourceLines { get; set; }
    public int RowsWritten { get; set; }
    public string? IssueLog { get; set; }
    public int IssueCount { get; set; }
    public int SkippedNumbered { get; set; }
    public List<UnmatchedRow> Unmatched { get; } = new();
    public string? Error { get; set; }

    public List<UnitNote> UnitNotes { get; } = new();

    public List<GroupNote> GroupNotes { get; } = new();

    public List<CodelessNote> CodelessNotes { get; } = new();

    public List<NameNote> NameNotes { get; } = new();

    public List<UnmatchedRow> PricedInFormOnly { get; } = new();

    public List<VolumeNote> VolumeNotes { get; } = new();

    public string? MaterialsSheet { get; set; }
    public int MaterialsCount { get; set; }
    public string? Warning { get; set; }
    public string? SourceLrv { get; set; }
    public string? SourceRs { get; set; }
    /// <summary>
    /// Derived from Error rather than stored, so assigning any non-null Error turns Ok false and
    /// resetting Error to null turns it true again.
    /// </summary>
    public bool Ok => Error is null;
}
