using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>Small cell helpers shared across the library.</summary>
public static class Cells
{
    public static string S(IXLCell c)
    {
        if (c.IsEmpty()) return "";
        // A number is formatted in the invariant culture, so 1.5 is always read as "1.5" whatever
        // the thread culture is.
        return c.DataType == XLDataType.Number && c.TryGetValue(out double d)
            ? d.ToString(CultureInfo.InvariantCulture) : c.GetString().Trim();
    }
    private static readonly Regex IntRe = new(@"^\d+$", RegexOptions.Compiled);
    public static bool IsInt(string s) => IntRe.IsMatch(s);
    private static readonly Regex DecRe = new(@"^\d+\.\d+$", RegexOptions.Compiled);
    /// <summary>
    /// IsDec accepts a decimal comma and thousands spaces, but requires digits on both sides of the
    /// point.
    /// </summary>
    public static bool IsDec(string s) => DecRe.IsMatch(s.Replace(",", ".").Replace(" ", "").Replace("\u00A0", ""));

    /// <summary>
    /// Numeric value of a cell: a number cell, or a text cell holding a number
    /// (decimal comma allowed, spaces and non-breaking spaces dropped), parsed
    /// in the invariant culture.
    /// </summary>
    public static double? Num(IXLCell c)
    {
        // A text cell is sent on to string parsing, so "1 234,5" is read as 1234.5.
        if (c.DataType != XLDataType.Text && c.TryGetValue(out double d)) return d;
        var s = c.GetString().Trim();
        if (s.Length == 0) return null;
        // Spaces are removed before the decimal comma is turned into a point, so a thousands
        // separator never breaks the parse. A string like "1,2,3" becomes "1.2.3" and returns
        // null.
        s = s.Replace("\u00A0", "").Replace(" ", "").Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>A text cell that holds a number, such as "12,5" typed as text.</summary>
    public static bool IsTextNumber(IXLCell c) => c.DataType == XLDataType.Text && Num(c) is not null;

    /// <summary>
    /// Name normalization for comparing resource names: uppercased in the
    /// invariant culture, letters and digits only, Latin look-alikes folded
    /// to Cyrillic.
    /// </summary>
    public static string NormName(string s)
    {
        var sb = new StringBuilder();
        // Uppercasing first means the fold table only has to cover capital letters. Punctuation
        // and whitespace are removed, so "Маш-ист" and "Машист" compare as equal.
        foreach (var c in s.ToUpperInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        // Fold after the filter, so a Latin letter in a Cyrillic name compares as its Cyrillic twin.
        return Fold(sb.ToString());
    }

    /// <summary>Latin look-alike capitals (and Ё) fold to their Cyrillic counterparts.</summary>
    internal static string Fold(string upper)
    {
        var sb = new StringBuilder(upper.Length);
        foreach (var ch in upper)
            sb.Append(ch switch { 'A' => 'А', 'B' => 'В', 'C' => 'С', 'E' => 'Е', 'H' => 'Н',
                'K' => 'К', 'M' => 'М', 'O' => 'О', 'P' => 'Р', 'T' => 'Т', 'X' => 'Х', 'Y' => 'У', 'Ё' => 'Е', _ => ch });
        return sb.ToString();
    }
    /// <summary>
    /// A quantityless row: the normalized name holds МАШИНИСТ or
    /// МАССАОБОРУДОВАНИЯ.
    /// </summary>
    public static bool IsQuantityOnly(string name)
    {
        var n = NormName(name);
        return n.Contains("МАШИНИСТ") || n.Contains("МАССАОБОРУДОВАНИЯ");
    }
    /// <summary>A row whose normalized code is СЦЕНА or ЦЕНА.</summary>
    public static bool IsScena(string code)
    {
        var k = NormName(code);
        return k == "СЦЕНА" || k == "ЦЕНА";
    }

    public static IXLWorksheet? Sheet(IXLWorkbook wb, string name)
    {
        foreach (var ws in wb.Worksheets)
            if (ws.Name.Trim() == name) return ws;
        return null;
    }

    /// <summary>The row (within the first 60) whose columns 1..3 read "1","2","3"; 0 if none.</summary>
    public static int ColumnNumberRow(IXLWorksheet ws)
    {
        // Only the first 60 rows are searched. A sheet with no used rows returns 0 straight away.
        var last = Math.Min(ws.LastRowUsed()?.RowNumber() ?? 0, 60);
        for (var r = 1; r <= last; r++)
            if (S(ws.Cell(r, 1)) == "1" && S(ws.Cell(r, 2)) == "2" && S(ws.Cell(r, 3)) == "3")
                return r;
        return 0;
    }
}
