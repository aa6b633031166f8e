/*
 * Edits .xlsx packages in place through the Open XML SDK, along four entry paths. ApplyFill writes
 * values, formulas, text and styles into an existing sheet. CreateFromLrv clones a template sheet
 * into a new part and writes planned rows into it. CreateMaterialsSheet builds a fresh sheet with
 * cell formats of its own, and ImportSheet copies a sheet from another workbook after merging that
 * workbook's styles. The paths share PartByName for sheet lookup, ColOf/RowOf/ColName for A1
 * addresses, and the style helper classes, which add or reuse cell formats before the stylesheet
 * is saved. All but ImportSheet end in FinishWorkbook, so the calc chain is dropped and Excel
 * recomputes on load.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Fensario.Core;

/// <summary>
/// Performs targeted ("surgical") edits on an .xlsx file using the Open XML SDK.
/// Every cell we change has its value, type and formula replaced, inline strings
/// removed, and the calculation chain dropped so Excel recalculates on open.
/// All other parts of the package are left untouched.
/// </summary>
public static class OpenXmlSurgeon
{
    /// <summary>Apply cell edits to one sheet and set the fullCalcOnLoad flag.</summary>
    public static void ApplyFill(string path, string sheetName, IReadOnlyList<CellEdit> edits, int periods = 0,
        IReadOnlyList<(int R1, int C1, int R2, int C2)>? extraMerges = null)
    {
        // The document stays open for the whole method and is disposed when it returns. The
        // explicit saves below write each changed part back before that.
        using var doc = SpreadsheetDocument.Open(path, isEditable: true);

        WorkbookPart wbp = doc.WorkbookPart ?? throw new InvalidOperationException("WorkbookPart yo'q.");
        // The lookup ignores case and surrounding spaces in the workbook's sheet names. A missing
        // sheet throws before anything has been changed.
        WorksheetPart wsp = PartByName(wbp, sheetName)
            ?? throw new InvalidOperationException($"'{sheetName}' varag'i topilmadi.");

        SheetData sheetData = wsp.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidOperationException("SheetData yo'q.");
        // Shared formulas are expanded before any edit. Overwriting or clearing a master cell
        // below could otherwise leave its dependent cells holding only a shared index and no
        // formula text.
        ExpandSharedFormulas(sheetData);

        // Per column: row -> style of every styled cell, so a new cell can take its neighbour's look.
        var colStyles = new Dictionary<int, SortedList<uint, uint>>();
        // colStyles is built from the sheet as it was before the edits, so styles set by the edits
        // never feed back into it. A row without an index is recorded under row 0.
        foreach (Row row in sheetData.Elements<Row>())
        {
            uint rowIndex = row.RowIndex?.Value ?? 0;
            foreach (Cell c in row.Elements<Cell>())
            {
                if (c.StyleIndex is null) continue;
                string? cellRef = c.CellReference?.Value;
                if (cellRef is null) continue;
                int col = ColOf(cellRef);
                if (!colStyles.TryGetValue(col, out SortedList<uint, uint>? list))
                    colStyles[col] = list = new SortedList<uint, uint>();
                // Each column's SortedList stays ordered by row. GetOrCreateCell depends on that
                // order when it walks upward for the nearest style.
                list[rowIndex] = c.StyleIndex.Value;
            }
        }

        // Period blocks reuse the column styles of E–J.
        for (int p = 0; p < periods; p++)
            for (int col = 5; col <= 10; col++)
                if (colStyles.TryGetValue(col, out SortedList<uint, uint>? list))
                    colStyles.TryAdd(col + Periods.Offset(p), list);

        // The same dictionary is passed to every GetOrCreateRow call, so rows that call creates
        // are found again by later edits to the same row. Rows without an index are not in it.
        var cache = sheetData.Elements<Row>().Where(r => r.RowIndex is not null)
            .ToDictionary(r => r.RowIndex!.Value, r => r);
        // Both helpers append to the one stylesheet of this workbook and cache per base style.
        // Many edits that share a look therefore reuse a single format index instead of appending
        // duplicates.
        AmountStyles amounts = new(wbp);
        AlertStyles alerts = new(wbp);

        foreach (CellEdit edit in edits)
        {
            // A newly created cell inherits the style of the nearest styled cell at or above it in
            // its column. For period-block columns, the E–J entries copied into colStyles above
            // supply that style.
            Cell cell = GetOrCreateCell(GetOrCreateRow(sheetData, cache, (uint)edit.Row), edit.Row, edit.Col, colStyles);

            // The amount format is applied before the red fill. An alert on an amount cell
            // therefore becomes a red copy of the amount format and keeps its number format.
            // Cleared cells keep their current style.
            if (edit.Amount && !edit.Clear)
                cell.StyleIndex = amounts.ForCell(edit.Col, cell.StyleIndex?.Value);
            if (edit.Alert && !edit.Clear)
                cell.StyleIndex = alerts.For(cell.StyleIndex?.Value);

            // Any inline string is dropped for every kind of edit. The text branch writes a fresh
            // one through SetInlineText.
            cell.InlineString = null;

            // Precedence is Clear, then Formula, then Number, then Text. An edit carrying none of
            // them only changes the style and loses any inline string.
            if (edit.Clear)
            {
                // The cell element and its style stay, so a cleared cell remains formatted but
                // empty.
                cell.CellFormula = null;
                cell.CellValue = null;
                cell.DataType = null;
            }
            else if (edit.Formula is not null)
            {
                cell.DataType = null;              // a number cell carries no t="str"
                cell.CellValue = null;             // remove the cached value -> Excel recalcs
                // The new formula element has no type or shared index, so it is an ordinary
                // formula whatever the cell held before.
                cell.CellFormula = new CellFormula(edit.Formula);
            }
            else if (edit.Number is double n)
            {
                // A number goes in as a number, not text: `0` must read as zero.
                // The invariant culture keeps the decimal point a point.
                cell.CellFormula = null;
                cell.DataType = null;
                cell.CellValue = new CellValue(n.ToString(CultureInfo.InvariantCulture));
            }
            else if (edit.Text is not null)
            {
                // Text is stored inline, not in the shared string table, so that table part is
                // never read or modified.
                SetInlineText(cell, edit.Text);
            }
        }

        // The target is the minimum width of each distinct amount column's source column. An
        // amount edit in column 8 gives {8: 18}, and a column whose Periods.SourceOf is 6 gets 13.
        var widths = edits.Where(e => e.Amount && !e.Clear)
            .Select(e => e.Col)
            .Distinct()
            .Where(c => AmountWidths.ContainsKey(Periods.SourceOf(c)))
            .ToDictionary(c => c, c => AmountWidths[Periods.SourceOf(c)]);
        // EnsureColumnWidths only widens, so a column already wider than its target keeps its
        // width.
        if (widths.Count > 0)
            EnsureColumnWidths(wsp.Worksheet, widths);

        // With periods at 0 this is skipped and no merges, hidden columns or block widths are
        // added.
        if (periods > 0) AddPeriodBlocks(wsp.Worksheet, periods, extraMerges);
        // Both helpers hold the stylesheet of the same styles part, so it is saved before the
        // worksheet. FinishWorkbook then saves the workbook part last.
        amounts.Save();
        alerts.Save();
        wsp.Worksheet.Save();
        FinishWorkbook(wbp);
    }

    /// <summary>Create a new sheet from an existing "_ЛРВ" template sheet.</summary>
    /// <param name="lrvName">_ЛРВ sheet to copy dimensions/styles from.</param>
    public static void CreateFromLrv(string path, string lrvName, string newName, NewSheetPlan plan)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, isEditable: true);
        WorkbookPart wbp = doc.WorkbookPart ?? throw new InvalidOperationException("WorkbookPart yo'q.");

        // The template lookup throws before any part is added, so a missing template leaves the
        // package as it was.
        WorksheetPart lrv = PartByName(wbp, lrvName)
            ?? throw new InvalidOperationException($"'{lrvName}' varag'i topilmadi.");

        // 1. New worksheet part, cloned structure from _ЛРВ
        WorksheetPart newPart = wbp.AddNewPart<WorksheetPart>();
        // FeedData copies only the template's XML stream and none of its relationships. Elements
        // that point at related parts are therefore removed by StripCloneLeftovers further down.
        using (Stream src = lrv.GetStream(FileMode.Open, FileAccess.Read))
            newPart.FeedData(src);

        Worksheet newWs = newPart.Worksheet;
        // The cloned rows are read here, before the body rows are removed, so template styles and
        // heights can still be looked up.
        SheetData lrvSd = newWs.GetFirstChild<SheetData>() ?? throw new InvalidOperationException("_ЛРВ SheetData yo'q.");
        // These are the template rows whose styles matter: every positive StyleRow and SourceRow
        // of the plan, plus each chrome cell's StyleFromRow.
        var chromeSourceRows = plan.Rows.Select(r => r.StyleRow)
            .Concat(plan.Rows.Select(r => r.SourceRow))
            .Where(r => r > 0)
            .Concat(plan.Chrome.Select(c => c.StyleFromRow))
            .Distinct()
            .ToHashSet();

        // Each needed template row is keyed by its row number. The value holds the style index of
        // each of columns A–H, the row height and the custom-height flag.
        var sourceHeights = new Dictionary<int, (uint?[] Styles, double? Height, bool Custom)>();
        foreach (Row? r in lrvSd.Elements<Row>())
        {
            int rowIndex = (int)(r.RowIndex?.Value ?? 0);
            if (!chromeSourceRows.Contains(rowIndex))
                continue;

            // Slots are indexed by column number, so slot 0 is never filled. A column with no
            // styled cell keeps null.
            uint?[] styles = new uint?[9];
            foreach (Cell c in r.Elements<Cell>())
            {
                string? cellRef = c.CellReference?.Value;
                if (cellRef is null) continue;
                int col = ColOf(cellRef);
                if (col is >= 1 and <= 8 && c.StyleIndex is not null)
                    styles[col] = c.StyleIndex.Value;
            }

            // A row without a height stores null here and a false custom flag.
            sourceHeights[rowIndex] = (styles, r.Height?.Value, r.CustomHeight?.Value ?? false);
        }

        // Merge ranges are read from the clone before StripCloneLeftovers deletes the ones
        // starting below the header block. This list is then the only record of them.
        var sourceMerges = new List<(int R1, int C1, int R2, int C2)>();
        foreach (MergeCell? mc in newWs.GetFirstChild<MergeCells>()?.Elements<MergeCell>() ?? Enumerable.Empty<MergeCell>())
        {
            // A reference without exactly one colon, such as a single cell, is skipped.
            string[] parts = (mc.Reference?.Value ?? "").Split(':');
            if (parts.Length != 2) continue;
            int r1 = RowOf(parts[0]),
                r2 = RowOf(parts[1]);
            // Body ranges below the header block are remembered so they can be
            // restated at their new rows.
            if (r1 > plan.BlockLast)
                sourceMerges.Add((r1, ColOf(parts[0]), r2, ColOf(parts[1])));
        }

        // 2. Body rows: drop cloned rows below the header block
        List<Row> bodyRows =
            newWs.GetFirstChild<SheetData>()?.Elements<Row>().Where(r => (r.RowIndex?.Value ?? 0) > (uint)plan.BlockLast).ToList()
            ?? [];
        // Only header rows stay, meaning rows at or above BlockLast and rows with no index. Row
        // index 0 compares as not below the block.
        foreach (Row? r in bodyRows) r.Remove();
        StripCloneLeftovers(newWs, plan.BlockLast);
        SheetData sheetData = newWs.GetFirstChild<SheetData>()!;
        // The cache holds the remaining header rows, so chrome cells that land in them are written
        // into the existing row.
        var cache = sheetData.Elements<Row>().Where(r => r.RowIndex is not null)
            .ToDictionary(r => r.RowIndex!.Value, r => r);
        foreach (ChromeCell chrome in plan.Chrome)
        {
            // Chrome cells take their style from the _ЛРВ cell they mirror.
            Cell cell = GetOrCreateCell(GetOrCreateRow(sheetData, cache, (uint)chrome.Row), chrome.Row, chrome.Col);
            // A style is copied only if the chrome's StyleFromRow was recorded and that column has
            // one. A StyleFromCol above 8 is clamped, so column 10 reads H's style.
            if (sourceHeights.TryGetValue(chrome.StyleFromRow, out var dims) &&
                dims.Styles[Math.Min(chrome.StyleFromCol, 8)] is { } cst)
                cell.StyleIndex = cst;
            // Text wins over Number. A chrome cell with neither keeps the cloned content and only
            // gets the new style.
            if (chrome.Text is not null) SetInlineText(cell, chrome.Text);
            else if (chrome.Number is double num)
            {
                cell.DataType = null;   // a number must carry no t="str"
                cell.CellFormula = null;   // nor the cloned cell's formula or inline text
                cell.InlineString = null;
                cell.CellValue = new CellValue(num.ToString(CultureInfo.InvariantCulture));
            }
        }

        AmountStyles amounts = new(wbp);
        AlertStyles alerts = new(wbp);

        // Plan rows are built fresh, in ascending row order, and appended after the header rows
        // left in sheetData.
        foreach (PlanRow plr in plan.Rows.OrderBy(r => r.Row))
        {
            Row row = new() { RowIndex = (uint)plr.Row };
            (uint?[] Styles, double? Height, bool Custom) styleDims = default;
            (uint?[] Styles, double? Height, bool Custom) sourceDims = default;
            // Each flag is true only for a positive row that was recorded in sourceHeights. The
            // matching out-value is read only when its flag is set.
            var cloneFrom = plr.StyleRow > 0 && sourceHeights.TryGetValue(plr.StyleRow, out styleDims);
            var sourceFrom = plr.SourceRow > 0 && sourceHeights.TryGetValue(plr.SourceRow, out sourceDims);
            // The SourceRow's height comes first, then the StyleRow's. With neither, the row
            // carries no height attribute.
            if (sourceFrom && sourceDims.Height is { } sh)
            {
                row.Height = sh;
                row.CustomHeight = sourceDims.Custom;
            }
            else if (cloneFrom && styleDims.Height is { } eh)
            {
                row.Height = eh;
                row.CustomHeight = styleDims.Custom;
            }

            // Two plan cells in one row with the same column make ToDictionary throw.
            Dictionary<int, PlanCell> byCol = plr.Cells.ToDictionary(c => c.Col);
            // Every row spans at least A–H. For example, cells in columns 2 and 11 give lastCol
            // 11.
            int lastCol = Math.Max(8, byCol.Count != 0 ? byCol.Keys.Max() : 8);
            // If period blocks exist and the row writes anything in E–H, the walk reaches the H
            // column of the last block, so styled cells are created there too.
            if (plan.Periods.Length > 0 && byCol.Keys.Any(c => c is >= 5 and <= 8))
                lastCol = Math.Max(lastCol, 8 + Periods.Offset(plan.Periods.Length - 1));

            for (int col = 1; col <= lastCol; col++)
            {
                byCol.TryGetValue(col, out PlanCell? pc);
                // Styles come from the _ЛРВ cell of the source column: G, H and the
                // columns past J borrow F's, I and J stay bare.
                int source = Periods.SourceOf(col);
                // Column 3 (source 3) takes C's style and column 8 takes F's. Column 9 gets none,
                // and source 12 takes F's through the Math.Min.
                int? srcCol = source is > 8 and <= 10 ? null
                            : source is 7 or 8 ? 6
                            : Math.Min(source, 6);
                // The source row's style for that column wins. The style row is used only when the
                // source row has none there.
                uint? baseStyle = srcCol is int sc
                    ? (sourceFrom ? sourceDims.Styles[sc] : null) ?? (cloneFrom ? styleDims.Styles[sc] : null)
                    : null;

                // A column with neither a planned cell nor a template style is not written, which
                // keeps the row sparse.
                if (pc is null && baseStyle is null) continue;
                Cell cell = new() { CellReference = $"{ColName(col)}{plr.Row}" };
                if (baseStyle is uint cs) cell.StyleIndex = cs;

                // As in ApplyFill, the amount format goes first and the red fill is layered on top
                // of it.
                if (pc is not null && pc.Amount)
                    cell.StyleIndex = amounts.ForCell(col, cell.StyleIndex?.Value);
                if (pc is not null && pc.Alert)
                    cell.StyleIndex = alerts.For(cell.StyleIndex?.Value);

                // Formula beats Number, and Number beats non-empty Text. An empty or null text
                // writes no content, but the cell keeps its style.
                if (pc?.Formula is not null)
                {
                    cell.CellFormula = new CellFormula(pc.Formula);
                }
                else if (pc?.Number is double dn)
                {
                    cell.CellValue = new CellValue(dn.ToString(CultureInfo.InvariantCulture));
                }
                else if (pc?.Text is string t && t.Length > 0)
                {
                    SetInlineText(cell, t);
                }

                // Cells are appended in ascending column order because col increases, which Excel
                // expects inside a row.
                row.Append(cell);
            }

            sheetData.Append(row);
        }
        amounts.Save();
        alerts.Save();

        // Merges are rebuilt only after the rows are written and the template's body merges are
        // gone. The only body merges are therefore the ones RebuildBodyMerges selects.
        RebuildBodyMerges(newWs, plan, sourceMerges);

        // 3. Column widths
        SetupColumns(newWs, plan.Periods.Length);

        // 4. Dimension of used range (also covers period blocks to their right)
        SheetDimension? dim = newWs.GetFirstChild<SheetDimension>();
        // Without periods, LastRow 40 and BlockLast 12 give "A1:J40". With periods, the right edge
        // is J shifted by the last block's offset. A clone with no dimension element gets none.
        if (dim is not null)
            dim.Reference = $"A1:{ColName(10 + (plan.Periods.Length > 0 ? Periods.Offset(plan.Periods.Length - 1) : 0))}{Math.Max(plan.LastRow, plan.BlockLast)}";

        // 5. Register sheet in workbook (appended last)
        Sheets sheets = wbp.Workbook.Sheets ?? wbp.Workbook.AppendChild(new Sheets());
        // The new id is one above the highest existing id, or 1 when the list is empty. Gaps left
        // by deleted sheets are not reused.
        uint newSheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0).DefaultIfEmpty().Max() + 1;
        sheets.Append(new Sheet
        {
            Name = newName,
            SheetId = newSheetId,
            Id = wbp.GetIdOfPart(newPart),
        });
        // The worksheet is saved before FinishWorkbook saves the workbook part that now lists the
        // new sheet.
        newWs.Save();
        FinishWorkbook(wbp);
    }

    /// <summary>
    /// Add the materials register as a new sheet: each plan row's cells (text, formula, number)
    /// styled by <see cref="StyleFor"/>, readable column widths. The sheet is named after
    /// <c>plan.SheetName</c>, or a free variant when the book already has that name.
    /// </summary>
    /// <returns>The name the sheet got.</returns>
    public static string CreateMaterialsSheet(string path, MaterialsSheetPlan plan)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, isEditable: true);
        WorkbookPart wbp = doc.WorkbookPart ?? throw new InvalidOperationException("WorkbookPart yo'q.");
        // The formats come first because StyleFor needs their indices. Each call appends new
        // fonts, a border, a fill and nine cell formats without looking for earlier copies.
        MatStyles st = EnsureMaterialStyles(wbp);

        var sheetData = new SheetData();
        // Rows and cells are sorted here whatever order the plan gives them in, since both must be
        // ascending in the file.
        foreach (MatPlanRow mr in plan.Rows.OrderBy(r => r.Row))
        {
            var row = new Row { RowIndex = (uint)mr.Row };
            foreach (MatCell mc in mr.Cells.OrderBy(c => c.Col))
            {
                // Every listed cell gets a style even without content, so borders and fills also
                // show on empty cells.
                var cell = new Cell { CellReference = $"{ColName(mc.Col)}{mr.Row}", StyleIndex = StyleFor(mr.Kind, mc.Col, st) };
                // Formula beats Number, and Number beats Text. A cell with none of them is written
                // styled and empty.
                if (mc.Formula is not null) cell.CellFormula = new CellFormula(mc.Formula);
                else if (mc.Number is double n) cell.CellValue = new CellValue(n.ToString(CultureInfo.InvariantCulture));
                else if (mc.Text is not null) SetInlineText(cell, mc.Text);
                row.Append(cell);
            }
            sheetData.Append(row);
        }
        // №, code, name, unit, quantity, price, amount.
        double[] widths = [6, 14, 60, 10, 14, 14, 18];
        // Array slot i becomes a single-column entry for column i+1, so A gets 6 and G gets 18.
        var cols = new Columns(widths.Select((w, i) => new Column { Min = (uint)i + 1, Max = (uint)i + 1, Width = w, CustomWidth = true }));
        WorksheetPart part = wbp.AddNewPart<WorksheetPart>();
        // Columns is passed before SheetData because the worksheet schema puts cols ahead of
        // sheetData.
        part.Worksheet = new Worksheet(cols, sheetData);

        Sheets sheets = wbp.Workbook.Sheets ?? wbp.Workbook.AppendChild(new Sheets());
        // Existing names are trimmed and compared ignoring case, the same way PartByName matches
        // them.
        var taken = sheets.Elements<Sheet>().Select(s => s.Name?.Value?.Trim() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        string name = plan.SheetName;
        // If "X" and "X (2)" are both taken, the sheet becomes "X (3)". A free plain name is used
        // unchanged.
        for (int k = 2; taken.Contains(name); k++) name = $"{plan.SheetName} ({k})";
        // As in the other entry points, the id is one above the highest existing one.
        uint sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0).DefaultIfEmpty().Max() + 1;
        sheets.Append(new Sheet { Name = name, SheetId = sheetId, Id = wbp.GetIdOfPart(part) });
        part.Worksheet.Save();
        FinishWorkbook(wbp);
        return name;
    }

    /// <summary>
    /// Holds cellXfs indices for each kind of cell on the materials sheet. EnsureMaterialStyles
    /// fills them and StyleFor reads them.
    /// </summary>
    private readonly record struct MatStyles(
        uint Title, uint Hdr, uint Sec, uint Text, uint Center, uint Qty, uint Money, uint BoldText, uint BoldMoney);

    /// <summary>
    /// Item rows pick by column: 1 and 4 centred, 2 and 3 text, 5 quantity, anything else money.
    /// Any kind not listed uses bold money in column 7 and bold text elsewhere.
    /// </summary>
    private static uint StyleFor(MatKind kind, int col, in MatStyles st) => kind switch
    {
        MatKind.Title => st.Title,
        MatKind.Header => st.Hdr,
        MatKind.Section => st.Sec,
        MatKind.Item => col switch
        {
            1 or 4 => st.Center,
            2 or 3 => st.Text,
            5 => st.Qty,
            _ => st.Money,
        },
        // total
        _ => col == 7 ? st.BoldMoney : st.BoldText,
    };

    /// <summary>
    /// Cell formats of the material estimate sheet: title, header, section, text, centred,
    /// quantity and money cells, plus the bold total variants.
    /// </summary>
    private static MatStyles EnsureMaterialStyles(WorkbookPart wbp)
    {
        // Missing parts and collections are created with minimal defaults, so the counts read
        // below are valid starting indices.
        WorkbookStylesPart wsp = wbp.WorkbookStylesPart ?? wbp.AddNewPart<WorkbookStylesPart>();
        // counters carries the stylesheet together with the border id, fill id and next cellXfs
        // index. MakeCellFormat and AddCellFormat read these values.
        StyleCounters counters = default;
        wsp.Stylesheet ??= new Stylesheet();
        counters.ss = wsp.Stylesheet;
        Stylesheet ss = counters.ss;
        ss.Fonts ??= new Fonts(new Font());
        ss.Fills ??= new Fills(new Fill(), new Fill());
        ss.Borders ??= new Borders(new Border());
        ss.CellStyleFormats ??= new CellStyleFormats(new CellFormat());
        ss.CellFormats ??= new CellFormats(new CellFormat());

        // Inherit the workbook's own face and size (Arial/10 when it names none).
        Font? dn = ss.Fonts.Elements<Font>().FirstOrDefault();
        // The first font of the stylesheet serves as the workbook's base font. Face and size fall
        // back only when it lacks them.
        string face = dn?.FontName?.Val?.Value ?? "Arial";
        double size = dn?.FontSize?.Val?.Value ?? 10;
        // New font ids are offsets from the current count. With 3 fonts already present, plain is
        // 3, bold 4 and title 5.
        uint baseFonts = (uint)ss.Fonts.Elements<Font>().Count();
        ss.Fonts.Append(MakeFont(face, size, false));                  // +0 plain
        ss.Fonts.Append(MakeFont(face, size, true));                   // +1 bold
        ss.Fonts.Append(MakeFont(face, size + 2, true));               // +2 title
        uint plain = baseFonts;
        uint bold = baseFonts + 1;
        uint title = baseFonts + 2;
        ss.Fonts.Count = (uint)ss.Fonts.Elements<Font>().Count();

        // Thin box on all four sides.
        counters.border = (uint)ss.Borders.Elements<Border>().Count();
        // counters.border holds the count taken just before this append, which is the index this
        // border receives.
        ss.Borders.Append(new Border(new LeftBorder { Style = BorderStyleValues.Thin }, new RightBorder { Style = BorderStyleValues.Thin },
            new TopBorder { Style = BorderStyleValues.Thin }, new BottomBorder { Style = BorderStyleValues.Thin }, new DiagonalBorder()));
        ss.Borders.Count = (uint)ss.Borders.Elements<Border>().Count();

        // Pale grey header fill, FFF2F2F2.
        counters.fill = (uint)ss.Fills.Elements<Fill>().Count();
        // As with the border, counters.fill is the index of the fill appended here.
        ss.Fills.Append(new Fill(new PatternFill(new ForegroundColor { Rgb = "FFF2F2F2" }) { PatternType = PatternValues.Solid }));
        ss.Fills.Count = (uint)ss.Fills.Elements<Fill>().Count();

        // This returns the id of an existing number format with the same code, or adds one.
        uint numFmt = EnsureNumFmt(ss, "[<1000]0.00;[<1000000]# ##0.00;# ### ### ##0.00");

        // The next cell format lands at the current count, so that count is the first index
        // AddCellFormat returns.
        counters.xf = (uint)ss.CellFormats.Elements<CellFormat>().Count();

        // Each AddCellFormat returns the next index from counters.xf, so these calls must stay in this
        // order and nothing else may append cell formats in between.
        uint titleXf = AddCellFormat(MakeCellFormat(title, false, false, null, HorizontalAlignmentValues.Center, false, ref counters), ref counters);
        uint hdrXf = AddCellFormat(MakeCellFormat(bold, true, true, null, HorizontalAlignmentValues.Center, true, ref counters), ref counters);
        uint secXf = AddCellFormat(MakeCellFormat(bold, true, false, null, null, false, ref counters), ref counters);
        uint textXf = AddCellFormat(MakeCellFormat(plain, true, false, null, null, true, ref counters), ref counters);
        uint centerXf = AddCellFormat(MakeCellFormat(plain, true, false, null, HorizontalAlignmentValues.Center, true, ref counters), ref counters);
        uint qtyXf = AddCellFormat(MakeCellFormat(plain, true, false, numFmt, null, false, ref counters), ref counters);
        uint moneyXf = AddCellFormat(MakeCellFormat(plain, true, false, numFmt, null, false, ref counters), ref counters);
        uint boldTextXf = AddCellFormat(MakeCellFormat(bold, true, false, null, null, false, ref counters), ref counters);
        uint boldMoneyXf = AddCellFormat(MakeCellFormat(bold, true, false, numFmt, null, false, ref counters), ref counters);
        var styles = new MatStyles(
            Title: titleXf, Hdr: hdrXf, Sec: secXf,
            Text: textXf, Center: centerXf, Qty: qtyXf, Money: moneyXf, BoldText: boldTextXf, BoldMoney: boldMoneyXf);
        // The cellXfs count is written once, after all nine appends.
        ss.CellFormats.Count = (uint)ss.CellFormats.Elements<CellFormat>().Count();
        ss.Save();
        return styles;
    }

    /// <summary>
    /// Produces, for a given base cell format, a format with the same look plus a fixed number
    /// format and, optionally, a horizontal alignment, reusing any identical format already
    /// present. The number format is registered as soon as the instance is built, even if For is
    /// never called.
    /// </summary>
    private sealed class NumberStyles(Stylesheet ss, string formatCode, HorizontalAlignmentValues? horizontal = null)
    {
        private readonly uint _numFmtId = EnsureNumFmt(ss, formatCode);
        private readonly Dictionary<uint, uint> _cache = new();

        public uint For(uint? baseIndex)
        {
            // The cache is keyed by base index, with null read as format 0, so each base is
            // resolved at most once per instance.
            if (_cache.TryGetValue(baseIndex ?? 0, out uint cached)) return cached;

            CellFormats formats = ss.CellFormats!;
            var all = formats.Elements<CellFormat>().ToList();
            // A base index past the end of cellXfs falls back to an empty format.
            CellFormat? source = (baseIndex ?? 0) < all.Count ? all[(int)(baseIndex ?? 0)] : null;
            // The base is cloned, so cells that already use the original keep their look.
            CellFormat? look = source?.CloneNode(true) as CellFormat ?? new CellFormat();
            look.NumberFormatId = _numFmtId;
            look.ApplyNumberFormat = true;
            if (horizontal is { } h)
            {
                look.Alignment ??= new Alignment();
                look.Alignment.Horizontal = h;
                look.ApplyAlignment = true;
            }

            // The first existing format with the same font, fill, border, parent style, number
            // format and alignment XML is reused. Protection and the apply flags are not compared.
            for (int i = 0; i < all.Count; i++)
                if (SameLook(all[i], look)) return _cache[baseIndex ?? 0] = (uint)i;

            formats.Append(look);
            formats.Count = (uint)formats.Elements<CellFormat>().Count();
            // The appended format's index is the count before appending. With 12 formats it
            // becomes index 12.
            return _cache[baseIndex ?? 0] = (uint)all.Count;
        }

        /// <summary>
        /// Missing ids count as 0, and two formats without alignment compare equal because both
        /// sides are null.
        /// </summary>
        private static bool SameLook(CellFormat a, CellFormat b) =>
            (a.FontId?.Value ?? 0) == (b.FontId?.Value ?? 0) &&
            (a.FillId?.Value ?? 0) == (b.FillId?.Value ?? 0) &&
            (a.BorderId?.Value ?? 0) == (b.BorderId?.Value ?? 0) &&
            (a.FormatId?.Value ?? 0) == (b.FormatId?.Value ?? 0) &&
            (a.NumberFormatId?.Value ?? 0) == (b.NumberFormatId?.Value ?? 0) &&
            a.Alignment?.OuterXml == b.Alignment?.OuterXml;
    }

    /// <summary>
    /// Chooses between two number styles for amount cells: column 8 exactly gets the right-aligned
    /// "#,##0" style, and every other column gets the amount format. Both share this workbook's
    /// stylesheet.
    /// </summary>
    private sealed class AmountStyles
    {
        private const int SumCol = 8;
        private readonly Stylesheet _ss;
        private readonly NumberStyles _amount;
        private readonly NumberStyles _sum;

        public AmountStyles(WorkbookPart wbp)
        {
            WorkbookStylesPart wsp = wbp.WorkbookStylesPart ?? wbp.AddNewPart<WorkbookStylesPart>();
            wsp.Stylesheet ??= new Stylesheet();
            _ss = wsp.Stylesheet;
            _ss.CellStyleFormats ??= new CellStyleFormats(new CellFormat());
            _ss.CellFormats ??= new CellFormats(new CellFormat());
            // Both NumberStyles add their number format to the stylesheet here, when AmountStyles
            // is created.
            _amount = new(_ss, "[<1000]0.00;[<1000000]# ##0.00;# ### ### ##0.00");
            _sum = new(_ss, "#,##0", HorizontalAlignmentValues.Right);
        }

        /// <summary>
        /// ForCell(8, 3) returns the sum variant of format 3, while ForCell(6, 3) returns its
        /// amount variant.
        /// </summary>
        public uint ForCell(int col, uint? baseIndex) => (col == SumCol ? _sum : _amount).For(baseIndex);

        public void Save() => _ss.Save();
    }

    /// <summary>
    /// Derives red-filled copies of existing cell formats, reusing a solid red fill and any
    /// matching red format already present. Results are cached per base index.
    /// </summary>
    private sealed class AlertStyles
    {
        // Red-filled variants of existing cell formats, for cells that need flagging.
        private const string Red = "FFFF0000";
        private readonly Stylesheet _ss;
        private readonly uint _fillId;
        private readonly Dictionary<uint, uint> _cache = new();

        public AlertStyles(WorkbookPart wbp)
        {
            WorkbookStylesPart wsp = wbp.WorkbookStylesPart ?? wbp.AddNewPart<WorkbookStylesPart>();
            wsp.Stylesheet ??= new Stylesheet();
            _ss = wsp.Stylesheet;
            _ss.CellStyleFormats ??= new CellStyleFormats(new CellFormat());
            _ss.CellFormats ??= new CellFormats(new CellFormat());
            _ss.Fills ??= new Fills(new Fill(), new Fill());
            // fillId counts the fills before the first solid red one. If red sits at position 4,
            // fillId is 4.
            uint fillId = 0;
            bool found = false;
            foreach (Fill f in _ss.Fills!.Elements<Fill>())
            {
                if (f.PatternFill?.ForegroundColor?.Rgb?.Value == Red
                    && f.PatternFill.PatternType?.Value == PatternValues.Solid)
                {
                    found = true;
                    break;
                }
                fillId++;
            }
            // When no red fill is found, fillId ends equal to the old fill count, which is exactly
            // the index of the fill appended here.
            if (!found)
            {
                _ss.Fills!.Append(new Fill(new PatternFill(new ForegroundColor { Rgb = Red }) { PatternType = PatternValues.Solid }));
                _ss.Fills.Count = (uint)_ss.Fills.Elements<Fill>().Count();
            }
            _fillId = fillId;
        }

        /// <summary>Same cell, red fill: every other flag is carried over unchanged.</summary>
        public uint For(uint? baseIndex)
        {
            // The cache is keyed by base index, with null read as format 0.
            if (_cache.TryGetValue(baseIndex ?? 0, out uint cached)) return cached;
            CellFormats formats = _ss.CellFormats!;
            List<CellFormat> all = formats.Elements<CellFormat>().ToList();
            // A base index past the end falls back to comparing against zero ids and no alignment
            // or protection.
            CellFormat? source = (baseIndex ?? 0) < all.Count ? all[(int)(baseIndex ?? 0)] : null;
            // A format with the same font, border, number format, alignment, protection and the
            // red fill is reused instead of appending a duplicate.
            for (int i = 0; i < all.Count; i++)
                if ((all[i].FontId?.Value ?? 0) == (source?.FontId?.Value ?? 0) &&
                    (all[i].BorderId?.Value ?? 0) == (source?.BorderId?.Value ?? 0) &&
                    (all[i].NumberFormatId?.Value ?? 0) == (source?.NumberFormatId?.Value ?? 0) &&
                    all[i].Alignment?.OuterXml == source?.Alignment?.OuterXml &&
                    all[i].Protection?.OuterXml == source?.Protection?.OuterXml &&
                    all[i].FillId?.Value == _fillId)
                    return _cache[baseIndex ?? 0] = (uint)i;
            // A clone of the base, so every attribute except the fill is carried into the red
            // copy.
            CellFormat look = (CellFormat?)source?.CloneNode(true) ?? new CellFormat();
            look.FillId = _fillId;
            look.ApplyFill = true;
            formats.Append(look);
            formats.Count = (uint)formats.Elements<CellFormat>().Count();
            // The appended format's index is the count read before appending.
            return _cache[baseIndex ?? 0] = (uint)all.Count;
        }

        public void Save() => _ss.Save();
    }

    /// <summary>
    /// Copy a sheet from another workbook with full formatting (styles, dimensions, merges).
    /// Shared strings become inline to avoid pulling in the donor's string table.
    /// </summary>
    public static void ImportSheet(string basePath, string donorPath, string sheetName)
    {
        // The donor is opened read-only and only read from. The base workbook is opened editable
        // next.
        using var donor = SpreadsheetDocument.Open(donorPath, isEditable: false);
        WorkbookPart dwbp = donor.WorkbookPart ?? throw new InvalidOperationException("Donor WorkbookPart yo'q.");
        WorksheetPart dwsp = PartByName(dwbp, sheetName)
            ?? throw new InvalidOperationException($"Donorda '{sheetName}' varag'i topilmadi.");
        SharedStringTable? dsst = dwbp.SharedStringTablePart?.SharedStringTable;
        Stylesheet? dss = dwbp.WorkbookStylesPart?.Stylesheet;

        using var book = SpreadsheetDocument.Open(basePath, isEditable: true);
        WorkbookPart bwbp = book.WorkbookPart ?? throw new InvalidOperationException("WorkbookPart yo'q.");
        // A sheet name already in the base, ignoring case and surrounding spaces, stops the import
        // before anything is written.
        if (PartByName(bwbp, sheetName) != null)
            throw new InvalidOperationException($"'{sheetName}' varag'i bazada allaqachon bor.");

        // 1. Merge donor styles into the base stylesheet (ids offset by base counts).
        WorkbookStylesPart bsp = bwbp.WorkbookStylesPart ?? bwbp.AddNewPart<WorkbookStylesPart>();
        Stylesheet bss = bsp.Stylesheet ??= new Stylesheet();
        // map sends each donor cellXfs index to its index in the base stylesheet. Every style
        // reference on the sheet goes through it.
        Dictionary<uint, uint> map = MergeStyles(bss, dss);

        // 2. Import the worksheet part and remove parts that would not carry over.
        WorksheetPart nsp = bwbp.AddNewPart<WorksheetPart>();
        // Only the sheet XML is copied. None of the donor part's relationships come with it.
        using (Stream src = dwsp.GetStream(FileMode.Open, FileAccess.Read))
            nsp.FeedData(src);
        Worksheet ws = nsp.Worksheet;

        // Drawings, controls and similar elements point at parts of the donor package.
        ws.RemoveAllChildren<Drawing>();
        // These elements all point at related parts that were not copied.
        ws.RemoveAllChildren<LegacyDrawing>();
        ws.RemoveAllChildren<LegacyDrawingHeaderFooter>();
        ws.RemoveAllChildren<Picture>();
        ws.RemoveAllChildren<OleObjects>();
        ws.RemoveAllChildren<Controls>();

        // Tables, hyperlinks, conditional formats and custom views are dropped as well.
        ws.RemoveAllChildren<TableParts>();
        ws.RemoveAllChildren<Hyperlinks>();
        ws.RemoveAllChildren<ConditionalFormatting>();
        ws.RemoveAllChildren<CustomSheetViews>();
        PageSetup? pgs = ws.GetFirstChild<PageSetup>();
        // PageSetup's relationship id is cleared because the part it names was not copied.
        if (pgs?.Id != null) pgs.Id = null;
        // Cleared so the imported sheet does not also show as a selected tab next to the base
        // workbook's active one.
        foreach (SheetView? sv in ws.GetFirstChild<SheetViews>()?.Elements<SheetView>() ?? Enumerable.Empty<SheetView>())
            sv.TabSelected = null;

        // 3. Remap style indices (per-column, per-row, per-cell).
        foreach (Column? col in ws.GetFirstChild<Columns>()?.Elements<Column>() ?? Enumerable.Empty<Column>())
            if (col.Style != null) col.Style = Remap(map, col.Style.Value);

        SheetData? sd = ws.GetFirstChild<SheetData>();
        // A dependent cell of a shared formula has empty formula text, so the check further down
        // would otherwise drop its formula.
        if (sd != null) ExpandSharedFormulas(sd);   // must precede shared→inline removal
        foreach (Row? row in sd?.Elements<Row>() ?? Enumerable.Empty<Row>())
        {
            // Column, row and cell styles all go through the same map.
            if (row.StyleIndex != null) row.StyleIndex = Remap(map, row.StyleIndex.Value);
            foreach (Cell cell in row.Elements<Cell>())
            {
                // Every cell is remapped. A cell without a style takes the base index of donor
                // format 0.
                cell.StyleIndex = Remap(map, cell.StyleIndex?.Value ?? 0);
                // This runs only if the donor has a string table. An unparsable or out-of-range
                // index leaves the cell as it was.
                if (cell.DataType?.Value == CellValues.SharedString && dsst != null)
                {
                    if (int.TryParse(cell.CellValue?.InnerText, out int idx) &&
                        dsst.ElementAtOrDefault(idx) is SharedStringItem si)
                    {
                        cell.CellValue = null;
                        cell.DataType = CellValues.InlineString;
                        var inline = new InlineString();
                        // The item's children, whether plain text or rich-text runs, are cloned so
                        // run formatting survives in the inline string.
                        foreach (OpenXmlElement child in si.ChildElements) inline.Append(child.CloneNode(true));
                        cell.InlineString = inline;
                    }
                }
                if (cell.CellFormula != null)
                {
                    // A formula that is empty or reaches other sheets or workbooks cannot
                    // carry over: only its cached value is kept.
                    string src = cell.CellFormula.Text ?? "";
                    // "SUM(A1:A3)" is kept. "Other!A1", "[1]Data!A1" and an empty formula are
                    // dropped.
                    if (!(src.Length > 0 && !src.Contains('!') && !src.Contains('[')))
                    {
                        string cached = cell.CellValue?.InnerText ?? "";
                        // The type is read before the formula is removed.
                        bool wasText = cell.DataType?.Value == CellValues.String;
                        cell.CellFormula = null;
                        // A string result becomes inline text. Any other cached value stays as
                        // CellValue with the cell's existing type.
                        if (wasText) SetInlineText(cell, cached);
                    }
                }
            }
        }

        // 4. Register sheet in base workbook (last position).
        Sheets sheets = bwbp.Workbook.Sheets ?? bwbp.Workbook.AppendChild(new Sheets());
        // The id is one above the highest existing id, or 1 when there are none.
        uint sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0).DefaultIfEmpty().Max() + 1;
        sheets.Append(new Sheet { Name = sheetName, SheetId = sheetId, Id = bwbp.GetIdOfPart(nsp) });

        // Stylesheet, worksheet and workbook are saved here. FinishWorkbook is not called, so the
        // calc chain and calcPr stay as they were.
        bss.Save();
        ws.Save();
        bwbp.Workbook.Save();
    }

    /// <summary>
    /// An index missing from the map falls back to the mapping of 0, or to 0 when that is absent
    /// too. With 10 base formats, donor 2 maps to 12 and an unknown 9 maps to 10.
    /// </summary>
    private static uint Remap(Dictionary<uint, uint> map, uint s) => map.TryGetValue(s, out uint v) ? v : map.GetValueOrDefault(0u);

    // ── Helpers ──────────────────────────────────────────────────────────────────────────

    /// <summary>Add donor fonts/fills/borders/numFmts/cellXfs to base; return old-index → new-index.</summary>
    private static Dictionary<uint, uint> MergeStyles(Stylesheet bss, Stylesheet? dss)
    {
        // The map is filled only by the cellXfs loop at the end, or by the fallbacks.
        var map = new Dictionary<uint, uint>();
        if (dss is null)
        {
            // With no donor stylesheet, only 0 maps to 0, and Remap then sends every cell to base
            // format 0.
            map[0] = 0;
            return map;
        }

        // Defaults are created so the base counts below start from valid collections.
        bss.Fonts ??= new Fonts(new Font());
        bss.Fills ??= new Fills(new Fill(), new Fill());
        bss.Borders ??= new Borders(new Border());
        bss.CellStyleFormats ??= new CellStyleFormats(new CellFormat());
        bss.CellFormats ??= new CellFormats(new CellFormat());

        // Donor font i lands at fontBase + i. The cellXfs loop shifts FontId by the same amount.
        uint fontBase = (uint)bss.Fonts.Elements<Font>().Count();
        foreach (Font f in dss.Fonts?.Elements<Font>() ?? Enumerable.Empty<Font>())
        {
            var c = (Font)f.CloneNode(true);
            // The cloned font is appended with all its other settings.
            c.RemoveAllChildren<FontScheme>();   // theme may be absent; harmless either way
            bss.Fonts.Append(c);
        }
        bss.Fonts.Count = (uint)bss.Fonts.Elements<Font>().Count();

        // Fills and borders are offset the same way as fonts.
        uint fillBase = (uint)bss.Fills.Elements<Fill>().Count();
        foreach (Fill f in dss.Fills?.Elements<Fill>() ?? Enumerable.Empty<Fill>())
            bss.Fills.Append(f.CloneNode(true));
        bss.Fills.Count = (uint)bss.Fills.Elements<Fill>().Count();

        uint borderBase = (uint)bss.Borders.Elements<Border>().Count();
        foreach (Border b in dss.Borders?.Elements<Border>() ?? Enumerable.Empty<Border>())
            bss.Borders.Append(b.CloneNode(true));
        bss.Borders.Count = (uint)bss.Borders.Elements<Border>().Count();

        // Custom number formats: donor ids are renumbered above the base workbook's highest id.
        var numMap = new Dictionary<uint, uint>();
        // next starts at 164 or one above the base's highest id. With base ids 164 and 170, donor
        // ids 164 and 165 become 171 and 172.
        uint next = 164;
        var baseNumFmts = bss.NumberingFormats?.Elements<NumberingFormat>().ToList()
            ?? new List<NumberingFormat>();
        if (baseNumFmts.Count > 0)
            next = Math.Max(next, baseNumFmts.Max(n => n.NumberFormatId?.Value ?? 0) + 1);
        var donorNF = dss.NumberingFormats?.Elements<NumberingFormat>().ToList() ?? new List<NumberingFormat>();
        // Nothing is added when the donor defines no custom formats, so numMap stays empty.
        if (donorNF.Count > 0)
        {
            bss.NumberingFormats ??= new NumberingFormats();
            foreach (NumberingFormat nf in donorNF)
            {
                uint oldId = nf.NumberFormatId?.Value ?? 0;
                var c = (NumberingFormat)nf.CloneNode(true);
                c.NumberFormatId = next;
                bss.NumberingFormats!.Append(c);
                numMap[oldId] = next;
                next++;
            }
            bss.NumberingFormats.Count = (uint)bss.NumberingFormats.Elements<NumberingFormat>().Count();
            // numFmts must precede fonts in a stylesheet. A new element is inserted there, and an
            // existing one found after Fonts is moved in front of it.
            if (bss.NumberingFormats.Parent == null)
                bss.InsertBefore(bss.NumberingFormats, bss.Fonts);
            else if (bss.Elements().TakeWhile(e => e != bss.Fonts).All(e => e != bss.NumberingFormats))
            {
                bss.NumberingFormats.Remove();
                bss.InsertBefore(bss.NumberingFormats, bss.Fonts);
            }
        }

        // Donor cell format k lands at formatBase + k.
        uint formatBase = (uint)bss.CellFormats.Elements<CellFormat>().Count();
        uint k = 0;
        foreach (CellFormat cf in dss.CellFormats?.Elements<CellFormat>() ?? Enumerable.Empty<CellFormat>())
        {
            var c = (CellFormat)cf.CloneNode(true);
            // With 3 base fonts, a donor format using font 1 now uses font 4. Fill and border ids
            // shift the same way.
            c.FontId = (c.FontId?.Value ?? 0) + fontBase;
            c.FillId = (c.FillId?.Value ?? 0) + fillBase;
            c.BorderId = (c.BorderId?.Value ?? 0) + borderBase;
            uint oldNum = c.NumberFormatId?.Value ?? 0;
            // Ids that are not in numMap, such as the built-in ones, are kept unchanged.
            if (numMap.TryGetValue(oldNum, out uint nn)) c.NumberFormatId = nn;
            // Donor cellStyleXfs are not merged, so every imported format points at the base's
            // first cell style.
            c.FormatId = 0;
            bss.CellFormats.Append(c);
            // Donor cell format k lands at position formatBase + k. For example, with 5 base formats,
            // donor format 2 becomes 7.
            map[k] = formatBase + k;
            k++;
        }
        bss.CellFormats.Count = (uint)bss.CellFormats.Elements<CellFormat>().Count();
        // A donor without cellXfs still gets the 0→0 fallback.
        if (map.Count == 0) map[0] = 0;
        return map;
    }

    /// <summary>
    /// Finds the first sheet whose trimmed name matches ignoring case and that has a relationship
    /// id. The cast throws if that id names a part other than a worksheet part.
    /// </summary>
    private static WorksheetPart? PartByName(WorkbookPart wbp, string name)
    {
        foreach (Sheet s in wbp.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            if (s.Name?.Value?.Trim().Equals(name, StringComparison.OrdinalIgnoreCase) == true &&
                s.Id?.Value is string rid)
            {
                return (WorksheetPart?)wbp.GetPartById(rid);
            }
        }
        return null;
    }

    /// <summary>
    /// Final workbook hygiene after any edit.
    ///
    /// 1. Drop the calcChain part: stale entries cost Excel a repair prompt.
    /// 2. Set fullCalcOnLoad so Excel recomputes every formula on open.
    ///
    /// calcPr must follow sheets and definedNames: the flag goes on the existing element
    /// or on a new one right after them.
    /// </summary>
    private static void FinishWorkbook(WorkbookPart wbp)
    {
        // A missing calc chain is left alone.
        if (wbp.CalculationChainPart != null)
            wbp.DeletePart(wbp.CalculationChainPart);
        // The CalculationId is set only on a newly created element. An existing one keeps all its
        // attributes.
        CalculationProperties calcPr = wbp.Workbook.CalculationProperties
            ?? new CalculationProperties { CalculationId = 125725 };
        // A new element goes after definedNames when it exists, otherwise after sheets. A workbook
        // with neither throws.
        if (calcPr.Parent == null)
            wbp.Workbook.InsertAfter(calcPr, (OpenXmlElement?)wbp.Workbook.DefinedNames ?? wbp.Workbook.Sheets
                ?? throw new InvalidOperationException("Workbook sheets yo'q."));
        calcPr.FullCalculationOnLoad = true;
        wbp.Workbook.Save();
    }

    /// <summary>
    /// A shared formula stores its text once, on the master cell, and every other cell in
    /// the range carries only the shared index. This turns every such cell into a plain
    /// formula: the master's text shifted by the cell's offset from the master.
    /// </summary>
    private static void ExpandSharedFormulas(SheetData sd)
    {
        // masters maps a shared index to its master's text, row and column. The master is the cell
        // of that group that carries non-empty text.
        var masters = new Dictionary<uint, (string Text, int R, int C)>();
        foreach (Row row in sd.Elements<Row>())
            foreach (Cell cell in row.Elements<Cell>())
            {
                CellFormula? fv = cell.CellFormula;
                // Only cells of shared type with an index take part. Ordinary formulas are skipped
                // on both passes.
                if (fv?.FormulaType?.Value != CellFormulaValues.Shared || fv.SharedIndex?.Value is not uint si)
                    continue;
                if (!string.IsNullOrEmpty(fv.Text) && cell.CellReference?.Value is string masterRef)
                    masters[si] = (fv.Text, RowOf(masterRef), ColOf(masterRef));
            }
        // With no masters there is nothing to expand.
        if (masters.Count == 0) return;

        foreach (Row row in sd.Elements<Row>())
            foreach (Cell cell in row.Elements<Cell>())
            {
                CellFormula? fv = cell.CellFormula;
                if (fv?.FormulaType?.Value != CellFormulaValues.Shared || fv.SharedIndex?.Value is not uint si)
                    continue;
                // A cell whose group has no master, or that has no reference, is left as a shared
                // formula.
                if (!masters.TryGetValue(si, out var m) || cell.CellReference?.Value is not string cellRef)
                    continue;
                // The master keeps its own text. A dependent gets the master's text shifted:
                // master C2 with "A2*B2" gives cell C5 (dr=3, dc=0) the formula "A5*B5".
                string formula = string.IsNullOrEmpty(fv.Text)
                    ? ShiftFormula(m.Text, RowOf(cellRef) - m.R, ColOf(cellRef) - m.C)
                    : fv.Text;
                // The new element drops the shared type and index. The cell's cached value is
                // kept.
                cell.CellFormula = new CellFormula(formula);
            }
    }

    /// <summary>An A1-style cell reference with optional $ on the column and the row.</summary>
    private static readonly Regex RefRe = new(@"(?<![A-Za-z0-9_.$])(\$?)([A-Za-z]{1,3})(\$?)([0-9]+)(?![\w(])", RegexOptions.Compiled);

    /// <summary>Moves every A1 reference by (dr, dc); absolute parts (leading $) stay put.</summary>
    internal static string ShiftFormula(string formula, int dr, int dc)
    {
        // Only the parts outside string literals move.
        string[] segments = formula.Split('"');
        // Even segments lie outside quotes. A doubled quote inside a literal leaves an empty even
        // segment, which the regex leaves alone.
        for (int i = 0; i < segments.Length; i += 2)
        {
            // The lookbehind stops matches inside longer names or after a '$' or '.'. The
            // lookahead skips function names such as LOG10( and tails like A1B.
            segments[i] = RefRe.Replace(segments[i], m =>
            {
                bool colAbs = m.Groups[1].Value == "$", rowAbs = m.Groups[3].Value == "$";
                int c0 = ColNum(m.Groups[2].Value.ToUpperInvariant());
                // Letters past column 16384 are not a reference: "ZZZ1" stays as written.
                if (c0 is < 1 or > 16384) return m.Value;
                // For example, with dr=2 and dc=1, A1 becomes B3, $A1 becomes $A3 and A$1 becomes B$1.
                int r0 = int.Parse(m.Groups[4].Value), c2 = colAbs ? c0 : c0 + dc, r2 = rowAbs ? r0 : r0 + dr;
                // A reference shifted off the sheet, above row 1, left of column A or below row
                // 1048576, is left unshifted.
                return (c2 < 1 || r2 < 1 || r2 > 1048576) ? m.Value : $"{m.Groups[1].Value}{ColName(c2)}{m.Groups[3].Value}{r2}";
            });
        }
        // The segments are rejoined with the same quotes, so literals come back unchanged.
        return string.Join("\"", segments);
    }

    /// <summary>
    /// Removes, from a cloned sheet, the elements that refer to the template's related parts or to
    /// its layout below the header. It also drops every merge whose top-left row lies below
    /// blockLast.
    /// </summary>
    private static void StripCloneLeftovers(Worksheet ws, int blockLast)
    {
        // These elements carry relationship ids into parts the clone does not have.
        ws.RemoveAllChildren<Drawing>();
        ws.RemoveAllChildren<LegacyDrawing>();
        ws.RemoveAllChildren<LegacyDrawingHeaderFooter>();
        ws.RemoveAllChildren<Picture>();
        ws.RemoveAllChildren<OleObjects>();
        ws.RemoveAllChildren<Controls>();

        // Validations, filters, page breaks and conditional formats would still cover the removed
        // body rows.
        ws.RemoveAllChildren<TableParts>();
        ws.RemoveAllChildren<Hyperlinks>();
        ws.RemoveAllChildren<DataValidations>();
        ws.RemoveAllChildren<AutoFilter>();
        ws.RemoveAllChildren<ConditionalFormatting>();
        ws.RemoveAllChildren<RowBreaks>();
        ws.RemoveAllChildren<ColumnBreaks>();
        ws.RemoveAllChildren<CustomSheetViews>();
        // The printer-settings relationship id is cleared for the same reason.
        PageSetup? pgs = ws.GetFirstChild<PageSetup>();
        if (pgs?.Id is not null)
            pgs.Id = null;
        foreach (SheetView? sv in ws.GetFirstChild<SheetViews>()?.Elements<SheetView>() ?? Enumerable.Empty<SheetView>())
            sv.TabSelected = null;
        // A merge is kept or dropped by its first cell's row. A range starting in the header stays
        // even if it reaches into the body.
        MergeCells? mc = ws.GetFirstChild<MergeCells>();
        if (mc is not null)
        {
            foreach (MergeCell m in mc.Elements<MergeCell>().ToList())
                if (RowOf((m.Reference?.Value ?? "").Split(':')[0]) > blockLast)
                    m.Remove();
            // An empty mergeCells element is removed rather than left with a count of 0.
            int left = mc.Elements<MergeCell>().Count();
            if (left == 0)
                mc.Remove();
            else
                mc.Count = (uint)left;
        }
    }

    /// <summary>
    /// Repeat the E–H merges across every period block, add the extra merges, hide
    /// column J of every block and give the period amount columns their widths.
    /// </summary>
    private static void AddPeriodBlocks(Worksheet ws, int periods, IReadOnlyList<(int R1, int C1, int R2, int C2)>? extraMerges)
    {
        // Candidate references are collected first and then appended once, so the existing merges
        // are read before any are added.
        var candidates = new List<string>();
        List<MergeCell> existing = ws.GetFirstChild<MergeCells>()?.Elements<MergeCell>().ToList()
            ?? new List<MergeCell>();
        foreach (MergeCell mc in existing)
        {
            string[] parts = (mc.Reference?.Value ?? "").Split(':');
            if (parts.Length != 2) continue;
            int c1 = ColOf(parts[0]), c2 = ColOf(parts[1]);
            int r1 = RowOf(parts[0]), r2 = RowOf(parts[1]);
            // Only ranges inside E–H with a parsed row are copied. For an offset of 8, E4:F4 would
            // become M4:N4.
            if (c1 >= 5 && c2 <= 8 && r1 != 0)
                for (int p = 0; p < periods; p++)
                {
                    int off = Periods.Offset(p);
                    candidates.Add($"{ColName(c1 + off)}{r1}:{ColName(c2 + off)}{r2}");
                }
        }

        // Extra merges are added exactly as given, without period offsets.
        foreach ((int r1, int c1, int r2, int c2) in extraMerges ?? new List<(int R1, int C1, int R2, int C2)>())
            candidates.Add($"{ColName(c1)}{r1}:{ColName(c2)}{r2}");

        if (candidates.Count > 0)
        {
            MergeCells? merges = ws.GetFirstChild<MergeCells>();
            if (merges is null)
            {
                // The element is placed before the first element the schema puts after it, or at
                // the end when none is present.
                merges = new MergeCells();
                // CT_Worksheet element order: mergeCells comes before all of these.
                OpenXmlElement? anchor = ws.Elements().FirstOrDefault(e =>
                    e is PhoneticProperties or ConditionalFormatting or DataValidations
                         or Hyperlinks or PrintOptions or PageMargins or PageSetup
                         or HeaderFooter or RowBreaks or ColumnBreaks or CellWatches
                         or IgnoredErrors or Drawing or LegacyDrawing or Picture
                         or TableParts or WorksheetExtensionList);
                if (anchor != null)
                    ws.InsertBefore(merges, anchor);
                else
                    ws.Append(merges);
            }

            // Duplicates are matched by exact reference text against the merges present before
            // this call.
            var already = merges.Elements<MergeCell>().Select(m => m.Reference?.Value).ToHashSet();
            foreach (string r in candidates.Where(r => !already.Contains(r)))
                merges.Append(new MergeCell { Reference = r });
            // The count is recomputed after appending.
            merges.Count = (uint)merges.Elements<MergeCell>().Count();
        }

        // A new Columns element goes before sheetData, as the schema requires.
        Columns? cols = ws.GetFirstChild<Columns>();
        if (cols is null)
        {
            cols = new Columns();
            // Columns sits before sheetData (CT_Worksheet element order).
            ws.InsertBefore(cols, ws.GetFirstChild<SheetData>());
        }

        // Each block hides its own J and gets the E–H amount widths at its offset.
        var widths = new Dictionary<int, double>();
        for (int p = 0; p < periods; p++)
        {
            int off = Periods.Offset(p);
            // HideColumn fixes the width at 9 and hides the column. The width pass below only
            // widens, so the hidden J keeps its width of 9.
            HideColumn(cols, 10 + off);
            foreach ((int src, double w) in AmountWidths)
                widths[src + off] = w;
        }
        EnsureColumnWidths(ws, widths);
    }

    /// <summary>
    /// Re-add the body merged cells: _ЛРВ ranges whose rows all moved together and whose
    /// cells carry nothing but the first one, repeated across the period blocks for E–H
    /// ranges, plus the plan's own extra merges.
    /// </summary>
    private static void RebuildBodyMerges(
        Worksheet ws, NewSheetPlan plan, List<(int R1, int C1, int R2, int C2)> srcMerges)
    {
        // Nothing to do when there are no template body merges and no extra merges.
        if (srcMerges.Count == 0 && plan.ExtraMerges.Count == 0) return;

        // _ЛРВ source row → plan row; plan row → written columns.
        var offsetOf = new Dictionary<int, int>();
        // rangeCols records, for each plan row, the columns that actually get content: a formula,
        // a number or non-empty text.
        var rangeCols = new Dictionary<int, HashSet<int>>();
        foreach (PlanRow pr in plan.Rows)
        {
            // Only the first plan row using a given SourceRow is recorded. Later repeats of that
            // source row do not move its merges.
            if (pr.SourceRow > 0)
                offsetOf.TryAdd(pr.SourceRow, pr.Row);
            if (!rangeCols.TryGetValue(pr.Row, out var set)) rangeCols[pr.Row] = set = [];
            foreach (PlanCell pc in pr.Cells)
                if (pc.Formula is not null || pc.Number is not null || !string.IsNullOrEmpty(pc.Text))
                    set.Add(pc.Col);
        }

        // Template merges are translated into the new rows first. The plan's extra merges follow.
        var candidates = new List<string>();
        foreach ((int r0, int c1, int r2, int c2) in srcMerges)
        {
            // A range whose first row was not reused by any plan row is skipped.
            if (!offsetOf.TryGetValue(r0, out int nr)) continue;
            bool clean = true;
            // Every row of the range must land on consecutive plan rows. Source rows 20–22 mapped
            // to 35, 36 and 37 pass, but a mapping of 21 to 40 rejects the range.
            for (int i = 1; i <= r2 - r0 && clean; i++)
                clean = offsetOf.TryGetValue(r0 + i, out int t) && t == nr + i;
            if (!clean)
                continue;
            // A range is dropped if any written cell other than its top-left one falls inside it.
            // Merging would hide that content.
            for (int r = nr; r <= nr + (r2 - r0) && clean; r++)
                if (rangeCols.TryGetValue(r, out var used))
                    foreach (int c in used)
                        if (c >= c1 && c <= c2 && !(r == nr && c == c1)) clean = false;
            if (!clean) continue;
            candidates.Add($"{ColName(c1)}{nr}:{ColName(c2)}{nr + (r2 - r0)}");
            // Ranges inside E–H are repeated at each period offset, matching AddPeriodBlocks in
            // ApplyFill.
            if (c1 >= 5 && c2 <= 8)
                for (int p = 0; p < plan.Periods.Length; p++)
                {
                    int off = Periods.Offset(p);
                    candidates.Add($"{ColName(c1 + off)}{nr}:{ColName(c2 + off)}{nr + (r2 - r0)}");
                }
        }

        foreach ((int r1, int c1, int r2, int c2) in plan.ExtraMerges)
            candidates.Add($"{ColName(c1)}{r1}:{ColName(c2)}{r2}");

        // Nothing to add means the worksheet is left untouched.
        if (candidates.Count == 0) return;

        MergeCells? merges = ws.GetFirstChild<MergeCells>();
        if (merges is null)
        {
            merges = new MergeCells();
            // CT_Worksheet element order: mergeCell comes before phoneticPr (!),
            // conditionalFormatting, dataValidations, hyperlinks, printOptions,
            // pageMargins, pageSetup, headerFooter, rowBreaks, colBreaks, cellWatches,
            // ignoredErrors, drawing, legacyDrawing, picture, tableParts, extLst.
            OpenXmlElement? anchor = ws.Elements().FirstOrDefault(e =>
                e is PhoneticProperties or ConditionalFormatting or DataValidations
                     or Hyperlinks or PrintOptions or PageMargins or PageSetup
                     or HeaderFooter or RowBreaks or ColumnBreaks or CellWatches
                     or IgnoredErrors or Drawing or LegacyDrawing or Picture
                     or TableParts or WorksheetExtensionList);
            if (anchor != null)
                ws.InsertBefore(merges, anchor);
            else
                ws.Append(merges);
        }

        // Candidates are appended as they are, without comparing them to the header merges that
        // remain.
        foreach (string r in candidates)
            merges.Append(new MergeCell { Reference = r });
        merges.Count = (uint)merges.Elements<MergeCell>().Count();
    }

    /// <summary>
    /// Column widths: G and H of the first page and of every period block take F's width,
    /// column J of each block is hidden, and the amount columns get at least their
    /// AmountWidths, copied to the period blocks.
    /// </summary>
    private static void SetupColumns(Worksheet ws, int periods)
    {
        Columns? cols = ws.GetFirstChild<Columns>();
        if (cols is null)
        {
            cols = new Columns();
            // Columns sits before sheetData (CT_Worksheet element order).
            ws.InsertBefore(cols, ws.GetFirstChild<SheetData>());
        }

        // F's width is taken from the first Column entry covering column 6 that has a width.
        // Without one, 10 is used.
        double first = 10;
        Column? wide = cols.Elements<Column>()
            .FirstOrDefault(c => c.Min?.Value <= 6 && c.Max?.Value >= 6 && c.Width is not null);
        if (wide?.Width?.Value is { } wv)
            first = wv;

        var widths = new Dictionary<int, double>(AmountWidths);
        // p = -1 stands for the first page at offset 0, and the later values are the period
        // blocks.
        for (int p = -1; p < periods; p++)
        {
            // G and H get F's width outright, even if they were wider before.
            int off = p < 0 ? 0 : Periods.Offset(p);
            foreach (int c in new[] { 7 + off, 8 + off })
            {
                var col = ExactColumn(cols, c);
                col.Width = first;
                col.CustomWidth = true;
            }
            // J of each page is hidden at width 9.
            HideColumn(cols, 10 + off);
            // The first page's amount widths are already in the initial dictionary, so only the
            // block copies are added here.
            if (off > 0)
                foreach ((int src, double w) in AmountWidths)
                    widths[src + off] = w;
        }
        // The minimum widths are applied last, after the G/H widths and hidden columns have been
        // set.
        EnsureColumnWidths(ws, widths);
    }

    /// <summary>
    /// Widens columns to at least the given widths. Only ever widens — a wider column is
    /// left alone.
    /// </summary>
    private static void EnsureColumnWidths(Worksheet ws, IReadOnlyDictionary<int, double> minWidths)
    {
        // A new Columns element goes before sheetData.
        Columns? cols = ws.GetFirstChild<Columns>();
        if (cols is null)
        {
            cols = new Columns();
            // Columns sits before sheetData — never after SheetData or PageSetup.
            ws.InsertBefore(cols, ws.GetFirstChild<SheetData>());
        }

        // Columns are visited in ascending order so the result is predictable.
        foreach ((int c, double w) in minWidths.OrderBy(kv => kv.Key))
        {
            uint ci = (uint)c;
            // have is the largest width of any entry covering column c, or 0 when none covers it.
            // A range 3–8 at width 20 gives 20 for column 5.
            double have = cols.Elements<Column>().Where(k => (k.Min?.Value ?? 0) <= ci && !((k.Max?.Value ?? 0) < ci))
                .Select(k => k.Width?.Value ?? 0).DefaultIfEmpty(0).Max();
            // Only a narrower column is changed, and ExactColumn then splits it out of its range.
            if (have < w)
            {
                var col = ExactColumn(cols, c);
                col.Width = w;
                col.CustomWidth = true;
            }
        }

        // CT_Columns demands ascending min order; ExactColumn appends its columns at the end.
        foreach (var misplaced in cols.Elements<Column>().OrderBy(k => k.Min?.Value ?? 0).ToList())
        {
            // Every entry is removed and appended again in ascending Min order, which puts the
            // single columns ExactColumn appended back in place.
            misplaced.Remove();
            cols.Append(misplaced);
        }
    }

    /// <summary>
    /// Used by both AddPeriodBlocks and SetupColumns, always together with EnsureColumnWidths. That
    /// call re-sorts the entries ExactColumn appended.
    /// </summary>
    private static void HideColumn(Columns cols, int col)
    {
        Column c = ExactColumn(cols, col);
        c.Width = 9;
        c.Hidden = true;
        c.CustomWidth = true;
    }

    /// <summary>Single-column Column element, covering column range splitting.</summary>
    private static Column ExactColumn(Columns cols, int col)
    {
        // Returns an existing single-column entry as it is.
        uint ci = (uint)col;
        Column? single = cols.Elements<Column>().FirstOrDefault(c => c.Min?.Value == ci && c.Max?.Value == ci);
        if (single != null) return single;

        // Split any range that covers this column so only the one column is changed.
        var overlapping = cols.Elements<Column>()
            .Where(c => (c.Min?.Value ?? 0) <= ci && (c.Max?.Value ?? 0) >= ci)
            .ToList();
        // With a range 3–8 and column 5, entries 3–4 and 6–8 are inserted, the old range is
        // removed and a 5–5 entry is appended.
        foreach (Column o in overlapping)
        {
            uint lo = o.Min!.Value, hi = o.Max!.Value;
            if (lo < ci)
            {
                var left = (Column)o.CloneNode(true);
                left.Min = lo;
                left.Max = ci - 1;
                cols.InsertBefore(left, o);
            }
            if (hi > ci)
            {
                var right = (Column)o.CloneNode(true);
                right.Min = ci + 1;
                right.Max = hi;
                cols.InsertBefore(right, o);
            }
            o.Remove();
        }

        // The new entry copies the first overlapping range's attributes, so width, style and
        // hidden state carry over. With no overlap it is blank.
        Column neo = overlapping.Count > 0 ? (Column)overlapping[0].CloneNode(true) : new Column();
        neo.Min = ci;
        neo.Max = ci;
        // The entry is appended at the end, out of Min order. The callers sort afterwards through
        // EnsureColumnWidths.
        cols.Append(neo);
        return neo;
    }

    /// <summary>
    /// Finds or creates the row with the given index. A new row is inserted before the first row
    /// with a higher index, so sheetData stays ascending, and it is added to the cache.
    /// </summary>
    private static Row GetOrCreateRow(SheetData sd, Dictionary<uint, Row> cache, uint index)
    {
        if (cache.TryGetValue(index, out Row? existing)) return existing;
        var row = new Row { RowIndex = index };
        // Rows without an index count as 0 and are never a successor.
        Row? succ = sd.Elements<Row>().FirstOrDefault(r => (r.RowIndex?.Value ?? 0) > index);
        if (succ is null) sd.Append(row);
        else sd.InsertBefore(row, succ);
        cache[index] = row;
        return row;
    }

    /// <summary>Keeps cells in column-ascending order so Excel does not show a repair prompt.</summary>
    private static Cell GetOrCreateCell(Row row, int r, int col, Dictionary<int, SortedList<uint, uint>>? colStyles = null)
    {
        // The address uses the letter form, so column 28 in row 5 becomes "AB5".
        string addr = $"{ColName(col)}{r}";
        Cell? successor = null;
        // Cells without a reference are skipped and never match or act as a successor.
        foreach (Cell c in row.Elements<Cell>())
        {
            string? cellRef = c.CellReference?.Value;
            if (cellRef is null) continue;
            int cc = ColOf(cellRef);
            if (cc == col) return c;
            // The first cell past the target column is where the new cell is inserted.
            if (cc > col) { successor = c; break; }
        }
        var newCell = new Cell { CellReference = addr };
        // A new cell takes the style of the nearest styled cell at or above it in its column.
        if (colStyles is not null && colStyles.TryGetValue(col, out SortedList<uint, uint>? rowStyles))
        {
            // With styles at row 3 (index 7) and row 10 (index 9), a new cell at row 8 gets 7. At
            // row 2 it gets none, and at row 10 it gets 9.
            uint s = 0;
            bool found = false;
            foreach ((uint sr, uint si) in rowStyles)
            {
                if (sr > (uint)r) break;
                s = si;
                found = true;
            }
            if (found) newCell.StyleIndex = s;
        }
        if (successor is null) row.Append(newCell);
        else row.InsertBefore(newCell, successor);
        return newCell;
    }

    /// <summary>
    /// Clears formula and value, then stores the text as an inline string. The cell's style is left
    /// unchanged.
    /// </summary>
    private static void SetInlineText(Cell cell, string text)
    {
        cell.CellFormula = null;
        cell.CellValue = null;
        cell.DataType = CellValues.InlineString;
        // Preserve keeps leading and trailing spaces that would otherwise be collapsed.
        cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>1-based column index from A1-notation letters.</summary>
    internal static int ColIndex(string letters) => letters.Length == 0 ? 0 : ColOf(letters);

    /// <summary>
    /// Reads only the leading letters, case-insensitively: "AB12" gives 28. A reference starting
    /// with '$', such as "$A1", gives 0.
    /// </summary>
    private static int ColOf(string cellRef)
    {
        int col = 0;
        foreach (char ch in cellRef)
        {
            if (ch is >= 'A' and <= 'Z') col = col * 26 + (ch - 'A' + 1);
            else if (ch is >= 'a' and <= 'z') col = col * 26 + (ch - 'a' + 1);
            else break;
        }
        return col;
    }

    /// <summary>
    /// Skips every non-digit and parses the rest: "B7" and "$B$7" both give 7. With no digits, or
    /// unparsable digits, it returns 0.
    /// </summary>
    private static int RowOf(string cellRef)
    {
        int i = 0;
        while (i < cellRef.Length && !char.IsDigit(cellRef[i])) i++;
        return i < cellRef.Length && int.TryParse(cellRef[i..], out int r) ? r : 0;
    }

    /// <summary>
    /// Expects upper-case letters, so ShiftFormula upper-cases them before calling.
    /// </summary>
    private static int ColNum(string letters)
    {
        int col = 0;
        foreach (char ch in letters)
            col = col * 26 + (ch - 'A' + 1);
        return col;
    }

    /// <summary>
    /// Builds bijective base-26 letters. For 28, rem 1 gives B and col becomes 1, then rem 0 gives
    /// A, so the result is "AB". A value of 0 or less gives "".
    /// </summary>
    internal static string ColName(int col)
    {
        string name = "";
        while (col > 0)
        {
            int rem = (col - 1) % 26;
            char nameChar = (char)('A' + rem);
            name = nameChar + name;
            col = (col - 1) / 26;
        }
        return name;
    }

    /// <summary>Minimum widths of the amount columns E, F, G, H.</summary>
    private static readonly Dictionary<int, double> AmountWidths =
        new() { [5] = 12, [6] = 13, [7] = 16, [8] = 18 };

    /// <summary>New fonts follow the workbook's own name and size — no family is invented.</summary>
    internal static Font MakeFont(string face, double size, bool bold)
    {
        // Only bold, size and name are set. Colour, family and scheme are left out.
        var f = new Font();
        if (bold) f.Append(new Bold());
        f.Append(new FontSize { Val = size });
        f.Append(new FontName { Val = face });
        return f;
    }

    /// <summary>Stylesheet and running ids while new cell formats are appended.</summary>
    private struct StyleCounters { public Stylesheet ss; public uint xf, border, fill; }

    /// <summary>Append a cell format, keep struct counters in sync</summary>
    private static uint AddCellFormat(CellFormat cf, ref StyleCounters counters)
    {
        // Returns the index the format lands at, then advances the counter. The counter matches
        // only if nothing else appended to cellXfs since it was read.
        counters.ss.CellFormats!.Append(cf);
        return counters.xf++;
    }

    /// <summary>Builds a cell format from a font, border/fill flags, number format and alignment.</summary>
    private static CellFormat MakeCellFormat(uint font, bool bordered, bool filled, uint? numFmt, HorizontalAlignmentValues? h, bool wrap,
        ref StyleCounters counters)
    {
        // Border and fill ids come from counters, so they point at the entries that
        // EnsureMaterialStyles appended.
        var cf = new CellFormat
        {
            FontId = font,
            ApplyFont = true,
            FormatId = 0,
            BorderId = bordered ? counters.border : 0,
            FillId = filled ? counters.fill : 0,
        };
        if (bordered) cf.ApplyBorder = true;
        if (filled) cf.ApplyFill = true;
        if (numFmt is uint n)
        {
            cf.NumberFormatId = n;
            cf.ApplyNumberFormat = true;
        }
        // Vertical centring is added whenever any alignment is requested, horizontal or wrap.
        if (h is not null || wrap)
        {
            cf.Alignment = new Alignment { Vertical = VerticalAlignmentValues.Center };
            if (h is HorizontalAlignmentValues hh) cf.Alignment.Horizontal = hh;
            if (wrap) cf.Alignment.WrapText = true;
            cf.ApplyAlignment = true;
        }
        return cf;
    }

    /// <summary>Id of the custom number format with this code, added at the lowest free id from 164 if missing.</summary>
    private static uint EnsureNumFmt(Stylesheet ss, string code)
    {
        // A missing numFmts element is created before fonts, or at the start when there are no
        // fonts.
        NumberingFormats? nfs = ss.NumberingFormats;
        if (nfs is null)
        {
            nfs = new NumberingFormats();
            if (ss.Fonts is not null)
                ss.InsertBefore(nfs, ss.Fonts);
            else
                // numFmts is the first child of a stylesheet.
                ss.InsertAt(nfs, 0);
        }
        // An existing format with the same code is returned. One without an id is reported as 164.
        foreach (NumberingFormat nf in nfs.Elements<NumberingFormat>())
            if (nf.FormatCode?.Value == code)
                return nf.NumberFormatId?.Value ?? 164;
        uint id = 164;
        List<uint> existing = nfs.Elements<NumberingFormat>().Select(n => n.NumberFormatId?.Value ?? 0).ToList();
        // A new id is one above the highest present, but never below 164. With ids 164 and 170
        // present, the new one is 171.
        if (existing.Count > 0) id = Math.Max(id, existing.Max() + 1);
        nfs.Append(new NumberingFormat { NumberFormatId = id, FormatCode = code });
        nfs.Count = (uint)nfs.Elements<NumberingFormat>().Count();
        return id;
    }
}
