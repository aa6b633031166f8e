/*
 * Produces an output workbook whose smeta sheet is either filled in or newly built from the LRV
 * data, with prices taken from a _РС or RES sheet. The input is either one workbook or a folder
 * that is scanned for the LRV book and the price book, and any .xls book is first converted to a
 * temporary .xlsx. ClosedXML opens the books only to plan the edits. The LRV book is then copied
 * to the output path, and OpenXmlSurgeon writes the planned edits, the optional materials sheet
 * and the imported price sheet into that copy. Failures are recorded in GenerateReport rather than
 * thrown, and temporary files are deleted at the end.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>
/// Generates the smeta sheet from an LRV sheet and a price sheet: either fills an existing smeta
/// sheet or builds a new one from the LRV, optionally adding a materials register and an issue log.
/// </summary>
public static class Fo2Generator
{
    /// <summary>
    /// File extensions accepted by the folder scan; they are compared against lowercased
    /// extensions.
    /// </summary>
    private static readonly string[] ExcelExts = { ".xlsx", ".xlsm", ".xls" };

    static Fo2Generator()
    {
        // Registers the legacy code pages needed to read .xls files.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Errors come back in rep.Error; the early returns inside try still pass through finally, so
    /// the temporary files are always removed.
    /// </summary>
    public static GenerateReport Generate(string inputPath, string outputPath, GenerateOptions opt)
    {
        var rep = new GenerateReport();
        var temps = new List<string>();
        try
        {
            string lrvPath, rsPath;
            if (Directory.Exists(inputPath))
            {
                var f = FindFolderInputs(inputPath);
                if (f.Lrv != null && f.Rs != null) { lrvPath = f.Lrv; rsPath = f.Rs; }
                else if (f.Combined != null) { lrvPath = rsPath = f.Combined; }
                else { rep.Error = Loc.T("ErrFolderNoSheets"); return rep; }
                rep.SourceLrv = Path.GetFileName(lrvPath);
                rep.SourceRs = Path.GetFileName(rsPath);
            }
            else
            {
                lrvPath = rsPath = inputPath;
            }
            // Computed before conversion because EnsureXlsx returns fresh temp paths. A
            // single-file input is never split, and the case-insensitive compare keeps one file
            // from being converted twice.
            var split = !string.Equals(lrvPath, rsPath, StringComparison.OrdinalIgnoreCase);
            lrvPath = EnsureXlsx(lrvPath, temps, rep);
            rsPath = split ? EnsureXlsx(rsPath, temps, rep) : lrvPath;

            List<CellEdit>? fillEdits = null;
            NewSheetPlan? newPlan = null;
            MaterialsCollector? collector = opt.ExtractMaterials ? new MaterialsCollector() : null;
            // Fo2Filler.Plan fills this list, and ApplyFill later reuses it.
            var filledRows = new List<(int R0, int R1, int Eq, int Om)>();
            bool hasDst;
            string lrvSheetName;
            // The book is only read for planning and is disposed before File.Copy, so the output
            // is copied from the file on disk.
            using (var wb = new XLWorkbook(lrvPath))
            {
                // rsWb defaults to the LRV book; a separate book is opened only when split, and it
                // is disposed in the finally block.
                IXLWorkbook rsWb = wb;
                XLWorkbook? rsOwned = null;
                try
                {
                    var lrv = Cells.Sheet(wb, "_ЛРВ");
                    var layout = PriceLayout.Abc4;
                    // Fallback for a single book holding LRV and RES sheets.
                    if (lrv == null && !split)
                    {
                        var wLrv = SheetCI(wb, "LRV"); var wRes = SheetCI(wb, "RES");
                        if (wLrv != null && wRes != null) { lrv = wLrv; layout = PriceLayout.Tn; }
                    }
                    // Whether this sheet exists decides between filling it and creating a new
                    // sheet.
                    var dst = SheetCI(wb, opt.SheetName);
                    if (lrv == null)
                    {
                        // No LRV sheet: only the existing smeta form is filled, without prices.
                        if (dst == null)
                        {
                            rep.Error = Loc.T("ErrNotSmeta", opt.SheetName);
                            return rep;
                        }
                        // Prices and the collector are both null here, so form-only mode never
                        // collects materials.
                        fillEdits = Fo2Filler.Plan(dst, null, opt, rep, null, filledRows);
                        rep.Sheet = dst.Name;
                        rep.FormOnly = true;
                        hasDst = true;
                        lrvSheetName = dst.Name;
                    }
                    else
                    {
                        lrvSheetName = lrv.Name;
                        if (split)
                        {
                            rsOwned = new XLWorkbook(rsPath);
                            rsWb = rsOwned;
                        }
                        // The Tn layout reads RES by its trimmed, case-insensitive name, while
                        // Abc4 looks up _РС through Cells.Sheet.
                        var rs = layout == PriceLayout.Tn ? SheetCI(rsWb, "RES") : Cells.Sheet(rsWb, "_РС");
                        if (rs == null)
                        {
                            rep.Error = Loc.T(split ? "ErrNoRsSplit" : "ErrNoRs");
                            return rep;
                        }
                        var prices = PriceIndex.Build(rs, opt.Materials, layout);
                        hasDst = dst != null;
                        rep.Sheet = hasDst ? dst!.Name : lrv.Name;
                        if (hasDst) fillEdits = Fo2Filler.Plan(dst!, prices, opt, rep, collector, filledRows);
                        else
                        {
                            var els = LrvParser.Parse(lrv, out var skipped);
                            rep.SkippedNumbered = skipped;
                            // A new sheet needs at least one Work, Scena or Resource element;
                            // headings alone give an error.
                            if (!els.Any(e => e.Kind is ElKind.Work or ElKind.Scena or ElKind.Resource))
                            {
                                rep.Error = Loc.T("ErrNoWorks");
                                return rep;
                            }
                            newPlan = Fo2Writer.Plan(lrv, els, prices, opt, rep, collector);
                        }
                    }
                }
                finally { rsOwned?.Dispose(); }
            }

            // Overwrites any existing output; clearing the attributes removes a read-only flag
            // copied from the source.
            File.Copy(lrvPath, outputPath, true);
            File.SetAttributes(outputPath, FileAttributes.Normal);
            // With two books, the _РС sheet of the price book is brought into the output copy as
            // well.
            if (split)
                OpenXmlSurgeon.ImportSheet(outputPath, rsPath, "_РС");
            if (hasDst)
                OpenXmlSurgeon.ApplyFill(outputPath, opt.SheetName, fillEdits!, opt.Periods.Length, filledRows);
            else
                OpenXmlSurgeon.CreateFromLrv(outputPath, lrvSheetName, opt.SheetName, newPlan!);

            // The materials register is added as its own sheet.
            if (collector is { Count: > 0 })
            {
                var plan = collector.Build();
                rep.MaterialsSheet = OpenXmlSurgeon.CreateMaterialsSheet(outputPath, plan);
                rep.MaterialsCount = plan.ItemCount;
            }

            if (opt.IncludeIssueLog)
            {
                // Build can return null, and in that case the report keeps no log text or count.
                var logText = IssueLog.Build(rep, DateTime.Now);
                if (logText != null) { rep.IssueLog = logText; rep.IssueCount = IssueLog.Count(rep); }
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept; the stack trace is discarded.
            rep.Error = ex.Message;
        }
        finally
        {
            // Failed deletes are ignored so that cleanup cannot replace the report's result.
            foreach (var t in temps) { try { File.Delete(t); } catch { } }
        }
        return rep;
    }

    /// <summary>Output file extension for an input: .xlsm when the source book is macro-enabled, else .xlsx.</summary>
    public static string OutputExtension(string inputPath)
    {
        // Uses the same folder resolution as Generate, preferring the LRV book and then the
        // combined book, so an .xls source yields .xlsx.
        var p = inputPath;
        if (Directory.Exists(inputPath))
        {
            var f = FindFolderInputs(inputPath);
            p = f.Lrv ?? f.Combined ?? inputPath;
        }
        return Path.GetExtension(p).Equals(".xlsm", StringComparison.OrdinalIgnoreCase) ? ".xlsm" : ".xlsx";
    }

    private static string EnsureXlsx(string path, List<string> temps, GenerateReport rep)
    {
        // Only .xls is converted; .xlsx and .xlsm paths are returned unchanged.
        if (!Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase)) return path;
        // A GUID name keeps concurrent runs from colliding in the temp folder.
        var tmp = Path.Combine(Path.GetTempPath(), "Fo2conv_" + Guid.NewGuid().ToString("N") + ".xlsx");
        // The converters are tried in order: Excel on Windows, then soffice, then the ClosedXML
        // re-save. Each success registers tmp for deletion in Generate.
        if (OperatingSystem.IsWindows() && ExcelConverter.TryConvert(path, tmp))
        {
            temps.Add(tmp);
            return tmp;
        }
        if (SofficeConverter.TryConvert(path, tmp))
        {
            temps.Add(tmp);
            return tmp;
        }
        // Last resort: load the XLS and re-save it as XLSX; styling may be lost.
        using (var wb = WorkbookLoader.Open(path)) wb.SaveAs(tmp);
        temps.Add(tmp);
        // Assigning the warning overwrites any earlier one, so converting two books this way
        // leaves one warning.
        rep.Warning = Loc.T("WarnXlsStyles");
        return tmp;
    }

    /// <summary>The LRV book and the price book may be two files: LRV sheet + smeta sheet vs _РС.</summary>
    public static (string? Lrv, string? Rs, string? Combined) FindFolderInputs(string folder)
    {
        string? lrv = null, rs = null, combined = null;
        // The case-insensitive name order makes the first match deterministic: if a.xlsx and
        // b.xlsx both hold _ЛРВ, a.xlsx is chosen.
        foreach (var f in Directory.EnumerateFiles(folder).Where(f => ExcelExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                                          .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            // Skips Excel lock files, whose names start with "~$".
            if (Path.GetFileName(f).StartsWith("~$")) continue;
            List<string> names;
            // A file whose sheet list cannot be read is skipped, not treated as fatal.
            try { names = SheetNames(f); } catch { continue; }
            var sheets = names.Select(n => n.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A book holding both _ЛРВ and _РС supplies both roles, and the check below then ends
            // the scan.
            if (lrv == null && sheets.Contains("_ЛРВ")) { lrv = f; if (sheets.Contains("_РС")) rs = f; }
            if (rs == null && sheets.Contains("_РС")) rs = f;
            // A combined book needs RES together with LRV or F5; RES alone does not qualify.
            if (combined == null && sheets.Contains("RES")) { if (sheets.Contains("LRV") || sheets.Contains("F5")) combined = f; }
            // Stops at the first complete pair; the combined candidate may therefore stay null
            // even if a later file would have matched.
            if (lrv != null && rs != null) break;
        }
        return (lrv, rs, combined);
    }

    private static List<string> SheetNames(string path)
    {
        var list = new List<string>();
        if (Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase))
        {
            using var fs = File.Open(path, FileMode.Open, FileAccess.Read);
            using var rd = ExcelDataReader.ExcelReaderFactory.CreateReader(fs);
            // ExcelDataReader exposes each sheet as one result set, so stepping with NextResult
            // collects every sheet name.
            do { list.Add(rd.Name); } while (rd.NextResult());
            return list;
        }
        using var zip = ZipFile.OpenRead(path);
        var e = zip.GetEntry("xl/workbook.xml");
        // A package with no workbook part yields an empty list, so it matches no role in the
        // folder scan.
        if (e == null) return list;
        using var r = new StreamReader(e.Open());
        // The optional prefix matches namespaced <x:sheet> tags; names are HTML-decoded because
        // entities like &amp; stay escaped in the raw XML.
        foreach (Match m in Regex.Matches(r.ReadToEnd(), "<(?:[A-Za-z0-9]+:)?sheet [^>]*name=\"([^\"]*)\""))
            list.Add(System.Net.WebUtility.HtmlDecode(m.Groups[1].Value));
        return list;
    }

    private static IXLWorksheet? SheetCI(IXLWorkbook wb, string name)
    {
        foreach (var ws in wb.Worksheets)
            if (ws.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return ws;
        return null;
    }
}
