/*
 * Reads an estimate worksheet and turns columns 1 to 5 (number, code, name, unit, quantity) into a
 * flat list of typed elements, each tagged with its source row. A first pass finds the header row,
 * the first section caption, and a stop row at the local-estimate total or the resource-statement
 * caption. A second pass classifies every row from the start row up to the stop row by the shape
 * of its number cell.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Fensario.Core;

public static class LrvParser
{
    /// <summary>
    /// Matches text such as "А.1": longer than two characters, with a letter first and a dot
    /// second.
    /// </summary>
    private static bool IsPartCaption(string aUpper) => aUpper.Length > 2 && aUpper[1] == '.' && char.IsLetter(aUpper[0]);

    public static List<LrvEl> Parse(IXLWorksheet lrv) => Parse(lrv, out _);

    /// <summary>
    /// skippedNumbered — число номеров (целых и дробных) раньше начала сечения.
    /// </summary>
    public static List<LrvEl> Parse(IXLWorksheet lrv, out int skippedNumbered)
    {
        var lr = lrv.LastRowUsed()?.RowNumber() ?? 0;
        int hr = Cells.ColumnNumberRow(lrv);
        int first = 0;
        int stopRow = lr + 1;
        for (int r = 1; r <= lr; r++)
        {
            string u = Cells.Fold(Cells.S(lrv.Cell(r, 1)).ToUpperInvariant());
            // Only rows below the header row count here, and only the first caption is kept;
            // continue skips the stop check for that row.
            if (first == 0 && r > hr && (u.StartsWith("РАЗДЕЛ") || IsPartCaption(u))) { first = r; continue; }
            // The stop row itself is not parsed; with no match, stopRow stays one past the last
            // used row, so every row is read.
            if (r > hr && (u.StartsWith("ИТОГО ПО ЛОКАЛЬН") || u.StartsWith("ВЕДОМОСТЬ РЕСУРСОВ"))) { stopRow = r; break; }
        }
        // Start right after the header row if there is one, otherwise at the first section
        // caption, otherwise at row 1.
        int secMin = hr > 0 ? hr + 1 : (first > 0 ? first : 1);
        int skipped = 0;
        // With a header row, secMin is hr+1, so this loop runs zero times; it counts only when hr
        // is 0 and a caption was found, e.g. first = 5 counts the numbered cells in rows 1 to 4.
        for (int r = hr + 1; r < secMin; r++)
        { string nb = Cells.S(lrv.Cell(r, 1)); if (Cells.IsInt(nb) || Cells.IsDec(nb)) skipped++; }
        skippedNumbered = skipped;
        var els = new List<LrvEl>(Math.Max(16, stopRow - secMin));
        for (int r = secMin; r < stopRow; r++)
        {
            if (r == hr) continue;
            string n = Cells.S(lrv.Cell(r, 1)), sh = Cells.S(lrv.Cell(r, 2)), nm = Cells.S(lrv.Cell(r, 3));
            string un = Cells.S(lrv.Cell(r, 4)); double? q = Cells.Num(lrv.Cell(r, 5));
            string up = n.ToUpperInvariant();
            LrvEl el;
            // A decimal-shaped number is excluded from the caption test, so it reaches the
            // resource branch instead; rows matching no branch are dropped.
            if (up.StartsWith("РАЗДЕЛ") || (IsPartCaption(Cells.Fold(up)) && !Cells.IsDec(n)))
                el = new LrvEl(ElKind.Section, nm.Length == 0 ? n : n + "  " + nm, "", "", "", null, 0);
            else if (n.Length == 0 && nm.Length > 0)
                el = new LrvEl(ElKind.SubHeader, "", "", nm, "", null, 0);
            else if (Cells.IsInt(n))
                el = Cells.IsScena(sh) ? new LrvEl(ElKind.Scena, n, sh, nm, un, q, 0)
                                       : new LrvEl(ElKind.Work, n, sh, nm, un, q, 0);
            else if (Cells.IsDec(n))
                el = new LrvEl(ElKind.Resource, n, sh, nm, un, q, 0);
            else continue;
            // Attaching the sheet row lets callers map each element back to its source cell.
            els.Add(el with { SourceRow = r });
        }
        return els;
    }
}
