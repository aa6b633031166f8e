using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>One block per period, stamped at a fixed 6-column stride.</summary>
public static class Periods
{
    /// <summary>
    /// Offset(k) equals BlockWidth*(k+1), so period 0 begins at column K (11) and period 1 at Q
    /// (17). SourceOf uses the same stride.
    /// </summary>
    public const int BlockWidth = 6;
    public const int FirstCol = 5;   // first column of the source block (E)
    public const int LastCol = 10;   // last column of the source block (J)
    public const string SourceLabel = "СМЕТА";

    /// <summary>Column offset of block <paramref name="index"/> (0-based) behind the source block.</summary>
    public static int Offset(int index) => BlockWidth * (index + 1);

    /// <summary>Source block (FirstCol..LastCol) that column <paramref name="col"/> mirrors — any block offsets identically.</summary>
    public static int SourceOf(int col) => col >= FirstCol ? FirstCol + (col - FirstCol) % BlockWidth : col;

    /// <summary>The balance formula: source qty minus the qty of every block but the last.</summary>
    public static string Balance(int row, int qtyCol, int count)
    {
        // Balance subtracts every period block but the last from the source quantity. With qty in
        // column G, row 12 and three periods, that gives "G12-M12-S12"; the last block (Y) is
        // where the formula itself is placed.
        var ix = new List<string> { OpenXmlSurgeon.ColName(qtyCol) + row };
        // When count is 1 the loop does nothing and the result is the bare source reference, which
        // is why HasBalance requires at least two periods.
        for (var k = 0; k < count - 1; k++)
            ix.Add(OpenXmlSurgeon.ColName(qtyCol + Offset(k)) + row);
        return string.Join("-", ix);
    }

    /// <summary>The hard guards shared by both expanders: a balance needs somewhere to stand.</summary>
    public static bool HasBalance(bool wanted, int count) => wanted && count >= 2;

    /// <summary>A formula with its cell references shifted <paramref name="offset"/> columns right; $ anchors are kept, sheet-qualified refs are left alone.</summary>
    public static string Shift(string formula, int offset)
        => offset == 0 ? formula : RefRe.Replace(formula, m =>
        {
            if (m.Groups["sheet"].Success) return m.Value; // Лист2!J38 stays wherever it points
            var col = OpenXmlSurgeon.ColIndex(m.Groups["col"].Value);
            // ColIndex returning 0 means the letters do not name a column, and the match is left
            // untouched.
            return col == 0 ? m.Value
                : m.Groups["c1"].Value + OpenXmlSurgeon.ColName(col + offset) + m.Groups["c2"].Value + m.Groups["row"].Value;
        });

    /// <summary>
    /// The negative lookahead skips letters and digits followed by "(", such as LOG10(, so function
    /// names are not treated as cell references; it also bars a shorter run of the same digits.
    /// </summary>
    private static readonly Regex RefRe = new(
        // The sheet alternative matches only to be left alone, so a sheet-qualified
        // reference is returned unchanged as a whole.
        @"(?<sheet>(?:'[^']*'|\w+)!\$?[A-Za-z]{1,3}\$?\d+)|(?<c1>\$?)(?<col>[A-Za-z]{1,3})(?<c2>\$?)(?<row>\d+)(?!\d|\s*\()",
        RegexOptions.Compiled);

    /// <summary>Add one block per extra period to a planned sheet: repeater columns copied, balance stamped.</summary>
    public static void Expand(NewSheetPlan plan, IXLWorksheet lrv, int hdrRow, GenerateOptions opt)
    {
        var names = opt.Periods;
        if (names.Length == 0) return;
        plan.Periods = names;
        plan.BalanceLastPeriod = HasBalance(opt.BalanceLastPeriod, names.Length);
        ExpandBody(plan, names.Length, plan.BalanceLastPeriod);
        ExpandChrome(plan, lrv, hdrRow, names);
    }

    /// <summary>
    /// Periodize an existing sheet: per row, the balance in the last block (where that
    /// cell is still empty), and every cost cell of the source block — taken from the
    /// edit batch, else from the sheet — copied into each period block that is still
    /// empty. Exempt rows get no copies. Then the period labels above the header,
    /// if that band is still empty.
    /// </summary>
    public static void ExpandFill(IXLWorksheet f2, List<CellEdit> edits,
        IReadOnlyDictionary<int, (int qty, bool exempt)> volumeRows, int colNumberRow, GenerateOptions opt,
        List<(int r1, int c1, int r2, int c2)> merges)
    {
        var names = opt.Periods;
        if (names.Length == 0) return;
        var last = f2.LastRowUsed()?.RowNumber() ?? 0;
        if (last == 0) return;
        var balance = HasBalance(opt.BalanceLastPeriod, names.Length);
        var ours = new Dictionary<(int, int), CellEdit>(); // cells we already own
        // Edits in the source band take precedence over what the sheet currently holds when
        // choosing what to copy.
        foreach (var e in edits) if (e.Col is >= FirstCol and <= LastCol) ours[(e.Row, e.Col)] = e;
        var adds = new List<CellEdit>();
        for (var r = 1; r <= last; r++)
        {
            volumeRows.TryGetValue(r, out var vol); // a row not listed: qty 0, no balance
            // The balance is written only when the last block's quantity cell is empty, so a value
            // the user has already entered stays.
            if (balance && vol.qty > 0 && f2.Cell(r, vol.qty + Offset(names.Length - 1)).IsEmpty())
                adds.Add(new CellEdit(r, vol.qty + Offset(names.Length - 1), Balance(r, vol.qty, names.Length),
                    null, false, true, null, false));
            if (vol.exempt) continue; // blank row: no family to mirror
            for (var c = FirstCol; c <= LastCol; c++)
            {
                if (c == vol.qty) continue; // source balance done above
                ours.TryGetValue((r, c), out var e);
                // A pending clear of the source cell also blocks copies, so stale content is not
                // spread into the period blocks.
                if (e is { Clear: true }) continue; // a clear owns the cell across the band
                var formula = e?.Formula;
                var number = e?.Number;
                var text = e?.Text;
                // If no edit supplies content, the sheet cell is used, checked in this order:
                // formula, then number, then text. An empty cell produces no copies.
                if (formula is null && !number.HasValue && text is null)
                {
                    var ce = f2.Cell(r, c);
                    if (ce.HasFormula) formula = ce.FormulaA1;
                    else
                    {
                        var n = Cells.Num(ce);
                        if (n.HasValue) number = n.Value;
                        else
                        {
                            var s = Cells.S(ce);
                            if (s.Length == 0) continue;
                            text = s;
                        }
                    }
                }
                for (var k = 0; k < names.Length; k++)
                {
                    var by = Offset(k);
                    // Cells that already hold content in a period block are never overwritten, so
                    // running this again only fills the gaps.
                    if (f2.Cell(r, c + by).IsEmpty())
                        adds.Add(new CellEdit(r, c + by,
                            formula is null ? null : Shift(formula, by), number,
                            false, e?.Amount ?? false, text, e?.Alert ?? false));
                }
            }
        }
        // The copies are appended after the loop, so none of them is read back as a source edit
        // while the band is still being scanned.
        edits.AddRange(adds);

        // The period labels go three rows above the column-number row, and only
        // when at least one period is named and that band is still empty.
        var hdrRow = colNumberRow - 3;
        if (hdrRow < 1 || names.All(string.IsNullOrWhiteSpace)) return;
        // If anything is already in E..H of the label row, the labels are assumed to be present
        // and nothing is added.
        for (var c = 5; c <= 8; c++) if (!f2.Cell(hdrRow, c).IsEmpty()) return;
        for (var prev = -1; prev < names.Length; prev++)
        {
            var by = prev < 0 ? 0 : Offset(prev); // source block, then each period block over its own four columns
            edits.Add(new CellEdit(hdrRow, 5 + by, null, null, false, false, prev < 0 ? SourceLabel : names[prev], false));
            merges.Add((hdrRow, 5 + by, hdrRow, 8 + by));
        }
    }

    private static void ExpandBody(NewSheetPlan plan, int count, bool balance)
    {
        foreach (var r in plan.Rows)
        {
            var qty = r.VolumeCol;
            if (balance && qty > 0)
                r.Cells.Add(new PlanCell(qty + Offset(count - 1), Balance(r.Row, qty, count), null, null, true, false));
            // A row whose periods stay blank gets no per-period costs; it keeps the balance.
            if (r.PeriodsBlank) continue;
            // The template is taken before any copies are added, which keeps the shifted cells out
            // of it; the balance cell is left out because its column is qty.
            var template = r.Cells.Where(c => c.Col is >= FirstCol and <= LastCol && c.Col != qty).ToList();
            if (template.Count == 0) continue;
            for (var k = 0; k < count; k++)
            {
                var by = Offset(k);
                foreach (var c in template)
                    r.Cells.Add(c with { Col = c.Col + by, Formula = c.Formula is null ? null : Shift(c.Formula, by) });
            }
        }
    }

    private static void ExpandChrome(NewSheetPlan plan, IXLWorksheet lrv, int hdrRow, string[] names)
    {
        // The source block's header pad (columns E..H), overlaid with the plan's own
        // chrome, copied block by block.
        var pad = new Dictionary<(int, int), (string? text, double? number)>();
        // A numeric value wins over text in the pad, and an empty cell becomes (null, null) so the
        // copy blanks the target.
        for (var r = hdrRow; r <= plan.BlockLast; r++)
            for (var c = 5; c <= 8; c++)
            {
                var n = Cells.Num(lrv.Cell(r, c));
                pad[(r, c)] = n.HasValue ? ((string?)null, n.Value)
                    : (Cells.S(lrv.Cell(r, c)) is { Length: > 0 } s ? s : null, (double?)null);
            }
        // ToList takes a snapshot because Chrome grows inside the loop below.
        foreach (var ch in plan.Chrome.ToList())
            if (ch.Col is >= 5 and <= 8 && ch.Row >= hdrRow && ch.Row <= plan.BlockLast)
                pad[(ch.Row, ch.Col)] = (ch.Text, ch.Number);

        for (var k = 0; k < names.Length; k++)
        {
            var by = Offset(k);
            foreach (var ((r, c), (text, number)) in pad)
                plan.Chrome.Add(new ChromeCell(r, c + by, text, number, r, c <= 6 ? c : r == hdrRow ? 5 : 6));
            // A one-row header band has nothing to merge vertically.
            if (hdrRow >= plan.BlockLast) continue;
            plan.ExtraMerges.Add((hdrRow, 5 + by, hdrRow, 6 + by));
            if (hdrRow + 1 < plan.BlockLast)
            {
                plan.ExtraMerges.Add((hdrRow, 7 + by, plan.BlockLast - 1, 7 + by));
                plan.ExtraMerges.Add((hdrRow, 8 + by, plan.BlockLast - 1, 8 + by));
            }
        }

        // Labels only when at least one period is named.
        if (names.All(string.IsNullOrWhiteSpace)) return;
        // The labels go on the row directly above the header, and they are skipped when the header
        // is on row 1.
        var labelRow = hdrRow - 1;
        if (labelRow < 1) return;
        // One label per block on the row above the header, merged over its four columns.
        for (var k = -1; k < names.Length; k++)
        {
            var by = k < 0 ? 0 : Offset(k);
            plan.Chrome.Add(new ChromeCell(labelRow, 5 + by, k < 0 ? SourceLabel : names[k], null, hdrRow, 5));
            plan.ExtraMerges.Add((labelRow, 5 + by, labelRow, 8 + by));
        }
    }
}
