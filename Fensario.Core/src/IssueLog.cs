using System.Globalization;
using System.Text;

namespace Fensario.Core;

/// <summary>
/// Text log of every row whose price was not found or is doubtful, with WHO exactly and WHY.
/// The report's issue lists are read in order, and the output is sorted by row.
/// </summary>
public static class IssueLog
{
    /// <summary>
    /// Appended to the workbook's file name without its extension, so for a workbook at
    /// C:\data\smeta.xlsx, PathFor returns C:\data\ plus smeta followed by this suffix.
    /// </summary>
    public const string FileSuffix = "_muammolar.txt";

    /// <summary>The log file sits next to the workbook.</summary>
    public static string PathFor(string workbookPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(workbookPath)) ?? "",
                     Path.GetFileNameWithoutExtension(workbookPath) + FileSuffix);

    /// <summary>Content (null if there are no issues — then the file is not created).</summary>
    public static string? Build(GenerateReport rep, DateTime stamp)
    {
        // Collect rebuilds the item list on every call, so Build and Count each gather it from the
        // report independently.
        var items = Collect(rep);
        if (items.Count == 0) return null;

        string[] heads = { Loc.T("LogDate"), Loc.T("LogSheet"), Loc.T("LogSource"),
                           Loc.T("LogRows"), Loc.T("LogTotal") };
        // Header labels are padded to the longest one so that the colons after them line up in the
        // header block.
        int head = heads.Max(l => l.Length);
        string H(string key) => Loc.T(key).PadRight(head);

        var sb = new StringBuilder();
        sb.AppendLine(Loc.T("LogTitle"));
        // The underline is as long as the localized title.
        sb.AppendLine(new string('=', Loc.T("LogTitle").Length));
        sb.AppendLine($"{H("LogDate")} : {stamp:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"{H("LogSheet")} : {rep.Sheet}");
        // The source line is written only when SourceLrv is set; SourceRs is joined with " + "
        // only when it is non-empty and differs from SourceLrv.
        if (!string.IsNullOrEmpty(rep.SourceLrv))
            sb.AppendLine(!string.IsNullOrEmpty(rep.SourceRs) && rep.SourceRs != rep.SourceLrv
                ? $"{H("LogSource")} : {rep.SourceLrv} + {rep.SourceRs}"
                : $"{H("LogSource")} : {rep.SourceLrv}");
        sb.AppendLine($"{H("LogRows")} : {Loc.T("LogRowsValue", rep.RowsWritten, rep.Works, rep.ResourceLines)}");
        sb.AppendLine($"{H("LogTotal")} : {Loc.T("LogCount", items.Count)}");

        // GroupBy keeps the order in which each kind first appears in Collect's list, so this
        // per-kind summary follows Collect's category order rather than the row order used below.
        foreach (var (kind, n) in items.GroupBy(i => i.Kind).Select(g => (g.Key, g.Count())))
            sb.AppendLine($"   · {kind}: {Loc.T("LogCount", n)}");
        sb.AppendLine();
        sb.AppendLine(Loc.T("LogHint"));
        sb.AppendLine();

        // The width of the field column — for the whole file at once (no misalignment between rows)
        int w = items.SelectMany(i => i.Fields).Select(f => f.Key.Length)
                     .Append(Loc.T("FldReason").Length).Max();
        int no = 0;
        // Items are sorted by row, and items on the same row are sorted by kind; because OrderBy
        // is stable, items of the same kind on the same row keep their Collect order.
        foreach (var i in items.OrderBy(i => i.Row).ThenBy(i => i.Kind, StringComparer.Ordinal))
        {
            sb.AppendLine("--------------------------------------------------------------------");
            // The running number starts at 1 and follows the sorted order, not the order in which
            // items were collected.
            sb.AppendLine($"[{++no}] {rep.Sheet}!{i.Row}-{Loc.T("LogRowWord")} — {i.Kind.ToUpperInvariant()}");
            // A field whose value is empty is left out, but the reason line after the fields is
            // always printed.
            foreach (var (key, val) in i.Fields)
                if (val.Length > 0) sb.AppendLine($"     {key.PadRight(w)}: {val}");
            sb.AppendLine($"     {Loc.T("FldReason").PadRight(w)}: {i.Reason}");
        }
        sb.AppendLine("--------------------------------------------------------------------");
        return sb.ToString();
    }

    /// <summary>How many diagnostics.</summary>
    public static int Count(GenerateReport rep) => Collect(rep).Count;

    /// <summary>
    /// One log entry: the sheet row, a localized kind label used for grouping and sorting,
    /// label–value pairs printed in array order, and the reason text.
    /// </summary>
    private sealed record Item(int Row, string Kind, (string Key, string Val)[] Fields, string Reason);

    /// <summary>
    /// Each note in the report becomes exactly one Item, and labels and reasons are localized here,
    /// once per item.
    /// </summary>
    private static List<Item> Collect(GenerateReport rep)
    {
        var items = new List<Item>();

        foreach (var u in rep.Unmatched)
            items.Add(new Item(u.Row, Loc.T("KindNoPrice"), new[]
                { (Loc.T("FldCode"), u.Code), (Loc.T("FldName"), u.Name), (Loc.T("FldUnit"), Units.Norm(u.Unit)) },
                Loc.T("ReasonNoPrice")));

        foreach (var unit in rep.UnitNotes)
        {
            // Any fit other than Converted is logged as a bad unit, with a different kind and
            // reason.
            bool conv = unit.Fit == UnitFit.Converted;
            items.Add(new Item(unit.Row, Loc.T(conv ? "KindUnitConv" : "KindUnitBad"),
                new[] { (Loc.T("FldName"), unit.Name), (Loc.T("FldFormUnit"), unit.FormUnit),
                        (Loc.T("FldPriceUnit"), unit.PriceUnit), (Loc.T("FldFactor"), Num(unit.Factor)) },
                conv ? Loc.T("ReasonUnitConv", unit.PriceUnit, unit.FormUnit, Num(unit.Factor))
                     : Loc.T("ReasonUnitBad", unit.FormUnit, unit.PriceUnit)));
        }

        // The reason names both the expected group (Want) and the group that was actually found
        // (Got).
        foreach (var g in rep.GroupNotes)
            items.Add(new Item(g.Row, Loc.T("KindGroup"),
                new[] { (Loc.T("FldName"), g.Name), (Loc.T("FldUnit"), g.Unit), (Loc.T("FldRsRow"), g.RsRow.ToString()) },
                Loc.T("ReasonGroup", PriceIndex.GroupName(g.Want), PriceIndex.GroupName(g.Got))));

        foreach (var c in rep.CodelessNotes)
            items.Add(new Item(c.Row, Loc.T("KindCodeless"),
                new[] { (Loc.T("FldName"), c.Name), (Loc.T("FldUnit"), c.Unit), (Loc.T("FldRsRow"), c.RsRow.ToString()),
                        (Loc.T("FldCandidates"), c.Candidates.ToString()) },
                Loc.T("ReasonCodeless", c.Candidates, c.RsRow)));

        foreach (var n in rep.NameNotes)
            items.Add(new Item(n.Row, Loc.T("KindLooseName"),
                new[] { (Loc.T("FldName"), n.Name), (Loc.T("FldPriceName"), n.PriceName), (Loc.T("FldRsRow"), n.RsRow.ToString()) },
                Loc.T("ReasonLooseName", n.PriceName, n.RsRow)));

        foreach (var p in rep.PricedInFormOnly)
            items.Add(new Item(p.Row, Loc.T("KindFormOnly"),
                new[] { (Loc.T("FldCode"), p.Code), (Loc.T("FldName"), p.Name), (Loc.T("FldUnit"), Units.Norm(p.Unit)) },
                Loc.T("ReasonFormOnly")));

        // The Both flag selects both the kind and the reason; a volume note has only a name field.
        foreach (var v in rep.VolumeNotes)
            items.Add(new Item(v.Row, Loc.T(v.Both ? "KindVolBoth" : "KindVolNone"),
                new[] { (Loc.T("FldName"), v.Name) },
                Loc.T(v.Both ? "ReasonVolBoth" : "ReasonVolNone")));

        return items;
    }

    /// <summary>
    /// Shows at most four decimals, drops trailing zeros and always uses '.', so 1.0 becomes "1"
    /// and 0.25 becomes "0.25".
    /// </summary>
    private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
