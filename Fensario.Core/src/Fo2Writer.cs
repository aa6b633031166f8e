namespace Fensario.Core;

/// <summary>
/// The write path: <b>generate the ФО-2 pages in a BRAND-NEW sheet</b>. The LRV
/// is read for its layout and lines but never written.
/// </summary>
public static class Fo2Writer
{
    /// <summary>Column J is the hidden category helper on every ФО-2 sheet we handle:
    /// J carries the «ТРУД»/«МАШ»/«МАТ»… category tag of each line.</summary>
    private const int CategoryCol = 10;

    /// <summary>Build the new-sheet plan in memory — pure, no Excel I/O. Table-block layout straight from the LRV
    /// header (the heading up to the ordinal row, header band, title row); prices resolved read-only; rows + formulas
    /// for the data; the свод and its totals are native formulas on the block. Every row number comes from the LRV
    /// itself — no fixed row constants.</summary>
    public static NewSheetPlan Plan(
        ClosedXML.Excel.IXLWorksheet lrv, List<LrvEl> els, PriceIndex prices,
        GenerateOptions opt, GenerateReport rep, MaterialsCollector? mats = null)
    {
        var plan = new NewSheetPlan();
        string sheetRef = MaterialsCollector.SheetRef(opt.SheetName);

        // Heading = the LRV's own title block, minus its blank-separator merges. The heading band is the
        // column-A merge that ends just above the ordinal row (see HeaderRow). Headings vary
        // (ФО-2 / ФО-2а…), so none is inserted or restyled.
        int ordRow = Cells.ColumnNumberRow(lrv);
        // Without an ordinal row the block is taken to end on row 14; the body then starts two
        // rows below the block end.
        int blockLast = ordRow > 0 ? ordRow : 14;   // the ordinal row; 14 when the LRV has none
        int autoStart = blockLast + 2;              // the first body row
        plan.BlockLast = blockLast;
        // The header row decides where the Цена/Сумма captions go and which rows get the extra
        // vertical merges.
        int hdr = HeaderRow(lrv, blockLast);    // the band's actual top
        // Цена/Сумма headers: the (possibly merged) row above the "Цена"/"Сумма" block whose own header row is hdr.
        plan.Chrome.Add(new ChromeCell(hdr, 7, "Цена", null, hdr, 5));
        plan.Chrome.Add(new ChromeCell(hdr, 8, "Сумма", null, hdr, 5));
        for (int r = hdr + 1; r < blockLast; r++)   // a 3rd title row — styled like F, no text
        {
            plan.Chrome.Add(new ChromeCell(r, 7, null, null, r, 6));
            plan.Chrome.Add(new ChromeCell(r, 8, null, null, r, 6));
        }
        // The G and H merges are added only when there is at least one title row between the
        // header and the ordinal row.
        if (hdr + 1 < blockLast)   // merge down through the title rows
        {
            plan.ExtraMerges.Add((hdr, 7, blockLast - 1, 7));
            plan.ExtraMerges.Add((hdr, 8, blockLast - 1, 8));
        }
        // Ordinal row: the LRV's own 1…6, then 7 and 8 for G and H.
        plan.Chrome.Add(new ChromeCell(blockLast, 7, null, 7, blockLast, 6));
        plan.Chrome.Add(new ChromeCell(blockLast, 8, null, 8, blockLast, 6));

        // One pass over the elements: the style row of each kind, then the totals row.
        int secStyleRow = 0, subStyleRow = 0, workStyleRow = 0, scenaStyleRow = 0, resStyleRow = 0;
        foreach (var el in els)
        {
            switch (el.Kind)
            {
                // The first element of each kind lends its source row as the style for every
                // planned row of that kind.
                case ElKind.Section: if (secStyleRow == 0) secStyleRow = el.SourceRow; break;
                case ElKind.SubHeader: if (subStyleRow == 0) subStyleRow = el.SourceRow; break;
                case ElKind.Work: if (workStyleRow == 0) workStyleRow = el.SourceRow; break;
                case ElKind.Scena: if (scenaStyleRow == 0) scenaStyleRow = el.SourceRow; break;
                case ElKind.Resource: if (resStyleRow == 0) resStyleRow = el.SourceRow; break;
            }
        }
        int totRow = FindItogoRow(lrv);
        // When a style row is missing, a related kind stands in for it: Scena uses Work, SubHeader
        // uses Section, and the total uses Section or else Work.
        if (scenaStyleRow == 0) scenaStyleRow = workStyleRow;
        if (subStyleRow == 0) subStyleRow = secStyleRow;
        if (totRow == 0) totRow = secStyleRow != 0 ? secStyleRow : workStyleRow;

        // No minimum first-data-row floor: body rows start right after the heading. An empty LRV has no
        // data rows and MUST NOT borrow a template body row.
        int row = autoStart;
        int pendingHdr = 0;
        // Chapter-totals container state: the body row (and cells) of the currently-open container header
        // and the first/last Resource that produced a SUM(H…) into it. Resource rows always follow their container
        // header directly in the LRV, so "still waiting for a header" === (pendingHdr != 0). When a Resource line's
        // gate fails (no header / product yields nothing) we fall back to the line's own qty*norm formula.
        int kidsFirst = 0, kidsLast = 0;
        PlanRow? pendingRow = null;
        LrvEl? pendingEl = null;

        // Columns A–D as the LRV writes them, and its volume in E.
        void SourceColumns(PlanRow pr, LrvEl el)
        {
            pr.Cells.Add(new PlanCell(1, null, null, el.A));
            pr.Cells.Add(new PlanCell(2, null, null, el.B));
            pr.Cells.Add(new PlanCell(3, null, null, el.C));
            pr.Cells.Add(new PlanCell(4, null, null, el.D));
            if (el.E is { } vol) pr.Cells.Add(new PlanCell(5, null, vol, null, Amount: true));
        }

        void VolumeRow(PlanRow pr, LrvEl el) => pr.VolumeCol = el.E is not null ? 5 : 0;

        PlanRow NewPlanRow(int styleRow, int sourceRow)
        {
            var pr = new PlanRow(row, styleRow, new(), sourceRow);
            plan.Rows.Add(pr);
            return pr;
        }

        void CloseContainerTotals()
        {
            if (pendingHdr == 0 || pendingRow is null) return;
            string volRef = $"E{pendingHdr}";   // container-header qty (the FO-2 volume)
            if (kidsFirst > 0 && kidsLast >= kidsFirst)
            {
                // The chapter total sums only the Resource rows that followed this header, so H is
                // filled only when at least one such row was seen.
                pendingRow.Cells.Add(new PlanCell(8,
                    $"SUM(H{kidsFirst}:H{kidsLast})", Amount: true));
                pendingRow.Cells.Add(new PlanCell(7,
                    $"IF({volRef}=0,\"\",{Money.Round($"H{pendingHdr}/{volRef}")})", Amount: true));
                pendingRow.PeriodsBlank = true;   // container sum has no meaningful per-unit Факт split
            }
            else if (pendingEl is not null)
            {
                // A header with no Resource children is priced like a Scena line: its own price in
                // G and G times E in H.
                if (EmitEstimate(pendingRow, pendingHdr, pendingEl.B, pendingEl.C, pendingEl.D, pendingEl.SourceRow, 5))
                    pendingRow.Cells.Add(new PlanCell(8, $"G{pendingHdr}*E{pendingHdr}", Amount: true));
            }
            // All container state is cleared together, so a second call with no open header
            // returns at once and cannot write a total twice.
            pendingHdr = 0; kidsFirst = 0; kidsLast = 0; pendingRow = null; pendingEl = null;
        }

        foreach (var el in els)
        {
            switch (el.Kind)
            {
                case ElKind.Section:
                    // Any new Section, SubHeader, Work or Scena closes the open container first,
                    // so its totals use only the rows planned so far.
                    CloseContainerTotals();
                    NewPlanRow(secStyleRow, el.SourceRow).Cells.Add(new PlanCell(1, null, null, el.A));
                    row++;
                    break;
                case ElKind.SubHeader:
                    CloseContainerTotals();
                    NewPlanRow(subStyleRow, el.SourceRow).Cells.Add(new PlanCell(3, null, null, el.C));
                    row++;
                    break;
                case ElKind.Work:
                {
                    CloseContainerTotals();
                    rep.Works++;                // counts only real estimate lines
                    var pr = NewPlanRow(workStyleRow, el.SourceRow);
                    SourceColumns(pr, el);
                    VolumeRow(pr, el);
                    // Container formulas are written when the container CLOSES (next Work/Scena/Section/SubHeader
                    // or total) — F/G/H of a Work/Scena are always blank on the LRV, so overwriting is safe, and by then
                    // the Resource children of that container are known (SUM over the exact child range).
                    pendingHdr = row; pendingRow = pr; pendingEl = el; kidsFirst = 0; kidsLast = 0;
                    row++;
                    break;
                }
                case ElKind.Scena:
                    CloseContainerTotals();
                    rep.Works++;                // counts only real estimate lines
                    var scenaRow = NewPlanRow(scenaStyleRow, el.SourceRow);
                    SourceColumns(scenaRow, el);
                    VolumeRow(scenaRow, el);
                    if (EmitEstimate(scenaRow, row, el.B, el.C, el.D, el.SourceRow, 5))
                        scenaRow.Cells.Add(new PlanCell(8, $"G{row}*E{row}", Amount: true));
                    row++;
                    break;
                case ElKind.Resource:
                    rep.ResourceLines++;
                    var resRow = NewPlanRow(resStyleRow, el.SourceRow);
                    SourceColumns(resRow, el);
                    // Resource row under a container header: its F is a RESOURCE amount, not the work's volume —
                    // E*$E$<header>. The gate for the chapter-total SUM(H…) is block-shape: the header exists and the
                    // product yields a constructible amount (blank F/G can't form H — never a zero chapter SUM).
                    if (pendingHdr != 0)
                    {
                        // The amount is the row's own norm times the header volume, anchored with
                        // $ so the reference stays on the header row; e.g. a norm of 0.5 under a
                        // volume of 40 gives F = 20.
                        resRow.Cells.Add(new PlanCell(6, $"E{row}*$E${pendingHdr}", Amount: true));
                        // kidsFirst is set once per container and kidsLast follows every Resource
                        // row, so the SUM range covers exactly the contiguous child block.
                        if (kidsFirst == 0) kidsFirst = row;
                        kidsLast = row;
                    }
                    else resRow.Cells.Add(new PlanCell(6, $"E{row}", Amount: true));
                    if (EmitEstimate(resRow, row, el.B, el.C, el.D, el.SourceRow, 6))
                        resRow.Cells.Add(new PlanCell(8, $"G{row}*F{row}", Amount: true));
                    row++;
                    break;
            }
        }
        // The last container is closed after the loop, otherwise its totals would never be
        // written.
        CloseContainerTotals();

        // lastBody can be less than autoStart when there are no elements, and the summary ranges
        // are then built from those bounds unchanged.
        int lastBody = row - 1;

        if (opt.IncludeSvodka)
        {
            // The summary starts right after the body and returns the next free row, which sets
            // LastRow and RowsWritten.
            row = PlanSvodka(plan, NewPlanRowAt, autoStart, lastBody, row, opt.Coeffs, lineRow: workStyleRow, totRow: totRow);
        }

        Periods.Expand(plan, lrv, hdr, opt);
        plan.LastRow = row - 1;
        rep.RowsWritten = row - 1;
        rep.FilledExisting = false;
        return plan;

        PlanRow NewPlanRowAt(int r, int styleRow)
        {
            var pr = new PlanRow(r, styleRow, new(), 0);
            plan.Rows.Add(pr);
            return pr;
        }

        // Emit the price in G and the category tag in J if the LRV line resolves; an ND marker
        // with the expected group's tag otherwise (ND ≠ zero price). Returns true = emitted.
        bool EmitEstimate(PlanRow pr, int r, string code, string name, string unit, int lrvRow, int qtyCol)
        {
            var hit = prices.Resolve(code, name, unit, out var info);
            if (hit is not null)
            {
                // A factor of 1 references the price cell directly; any other factor appends a
                // multiplication by the unit factor.
                var priceRef = hit.Factor == 1 ? prices.Layout.PriceRef(hit.Row)
                                             : prices.Layout.PriceRef(hit.Row) + "*" + Units.Inv(hit.Factor);
                if (opt.EmbedPrices)    // converted price value (no cross-sheet ref)
                    pr.Cells.Add(new PlanCell(7, null, Money.Round(prices.PriceAt(hit.Row) * hit.Factor)));
                else                    // a reference to the price cell
                    pr.Cells.Add(new PlanCell(7, priceRef, Amount: true));
                // The category written to J is what the summary SUMIFs read, so an unknown
                // category leaves the line out of every summary total.
                pr.Cells.Add(new PlanCell(CategoryCol, null, null, prices.CategoryAt(hit.Row)));   // J category tag for the свод SUMIFs
                if (info.Want == ResGroup.Material)   // a material line also goes to the materials sheet
                    mats?.Add(prices.CategoryAt(hit.Row), code, name, unit,
                              $"{sheetRef}${OpenXmlSurgeon.ColName(qtyCol)}${r}",   // the row's own quantity cell
                              hit.Factor, hit.Row,
                           opt.EmbedPrices ? null : priceRef,   // embedded prices carry the value, not the reference
                           opt.EmbedPrices ? Money.Round(prices.PriceAt(hit.Row) * hit.Factor) : null);
                if (hit.Fit != UnitFit.Direct) rep.UnitNotes.Add(new UnitNote(r, name, Units.Norm(unit), prices.UnitAt(hit.Row), hit.Factor, hit.Fit));
                if (info.GroupMismatch) rep.GroupNotes.Add(new GroupNote(lrvRow, name, Units.Norm(unit), info.Want, info.Got, hit.Row));
                if (info.CodelessAmbiguous) rep.CodelessNotes.Add(new CodelessNote(lrvRow, name, Units.Norm(unit), hit.Row, info.Candidates));
                if (info.LooseFrom is { } from) rep.NameNotes.Add(new NameNote(lrvRow, name, from, hit.Row));
                return true;
            }
            pr.Cells.Add(new PlanCell(7, null, null, "ND", Alert: true));
            // An unmatched line still gets a J tag taken from the expected resource group, so its
            // category is known even though it has no price.
            pr.Cells.Add(new PlanCell(CategoryCol, null, null, info.Want == ResGroup.Labour ? "ТРУД" : info.Want == ResGroup.Machines ? "МАШ" : "МАТ"));
            if (info.Want == ResGroup.Material && !Cells.IsQuantityOnly(name))
                mats?.Add("МАТ", code, name, unit, $"{sheetRef}${OpenXmlSurgeon.ColName(qtyCol)}${r}", 1, 0, null, null);   // unmatched: listed without a price
            // Quantity-only lines are kept out of the unmatched register and out of the materials
            // list.
            if (!Cells.IsQuantityOnly(name)) rep.Unmatched.Add(new UnmatchedRow(lrvRow, code, name, unit));
            return false;
        }
    }

    /// <summary>
    /// The full свод ведомость planned natively: "ИТОГО (сводка)" after the body, then SUMIFs of the body by
    /// the J category tags, and the surcharge rows, each multiplying its base by the rate in its own E cell.
    /// The rates come from the options and can be changed in the sheet.
    /// </summary>
    private static int PlanSvodka(NewSheetPlan plan, Func<int, int, PlanRow> newRowAt, int bodyFirst, int lastBody, int startRow, SvodkaCoefficients k, int lineRow, int totRow)
    {
        int row = startRow;
        // One row is skipped before the caption and one is left empty after it, so the summary
        // lines start three rows below the body.
        newRowAt(++row, totRow).Cells.Add(new PlanCell(3, null, null, "ИТОГО (сводка):"));
        row++;                                                       // lead-in — left empty

        // Every SUMIF uses the same anchored body range in J, F and H, so the summary adds up body
        // rows only and never its own rows.
        string catRange = $"$J${bodyFirst}:$J${lastBody}";
        // Anchored F/H SUMIF ranges, so they stay on the body when the sheet is edited.
        string sumH = $"$H${bodyFirst}:$H${lastBody}";
        string sumF = $"$F${bodyFirst}:$F${lastBody}";
        var direct = new List<int>();

        int Svod(string c, string d, double? e, Func<int, string>? hFormula, bool bold = false)
        {
            // bold = a total row, styled like the LRV's total row; everything else like a work line.
            int r = row++;
            var pr = newRowAt(r, bold ? totRow : lineRow);
            pr.Cells.Add(new PlanCell(3, null, null, c));
            pr.Cells.Add(new PlanCell(4, null, null, d));
            if (e is not null) pr.Cells.Add(new PlanCell(5, null, e));
            if (hFormula is not null) pr.Cells.Add(new PlanCell(8, hFormula(r), Amount: true));
            return r;
        }
        string CatSum(string cat) => $"SUMIF({catRange},\"{cat}\",{sumH})";

        // Labour hours total column F, the quantity, not H, because the figure is a count of hours
        // and not money.
        Svod("ЗАТРАТЫ ТРУДА РАБОЧИХ", "ЧЕЛ.-Ч", null, _ => $"SUMIF({catRange},\"ТРУД\",{sumF})");
        direct.Add(Svod("ЗАРПЛАТА (В Т.Ч. СОЦСТРАХ)",  "СУМ", null, _ => CatSum("ТРУД")));
        direct.Add(Svod("ЭКСПЛУАТАЦИЯ МАШИН",            "СУМ", null, _ => CatSum("МАШ")));
        void SvodMat(string label, string cat, double transport, double? zsr)
        {
            // Main row, then ТРАНСПОРТНЫЕ РАСХОДЫ and ЗАГОТОВИТЕЛЬНО-СКЛАДСКИЕ РАСХОДЫ (absent for ИНЕРТ),
            // each the main row's H times its own rate in E.
            int total = Svod(label, "СУМ", null, _ => CatSum(cat));
            // Each surcharge row multiplies the category total by the rate in its own E cell, so
            // changing the rate in the sheet updates H.
            int trans = Svod("ТРАНСПОРТНЫЕ РАСХОДЫ", "СУМ", transport, r => $"H{total}*E{r}");
            direct.Add(total); direct.Add(trans);
            // A null ЗСР rate leaves out that row entirely, so the inert-materials block has only
            // the main and transport rows.
            if (zsr is { } z) direct.Add(Svod("ЗАГОТОВИТЕЛЬНО-СКЛАДСКИЕ РАСХОДЫ", "СУМ", z, r => $"H{total}*E{r}"));
        }
        SvodMat("СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ",               "МАТ", k.TransportMaterials, k.ZsrMaterials);
        SvodMat("МЕТАЛЛОКОНСТРУКЦИИ",                   "МЕТАЛЛ", k.TransportMetal, k.ZsrMetal);
        SvodMat("КАБЕЛЬНО-ПРОВОДНИКОВАЯ ПРОДУКЦИЯ",      "КАБЕЛЬ", k.TransportCable, k.ZsrCable);
        SvodMat("ИНЕРТНЫЕ МАТЕРИАЛЫ",                   "ИНЕРТ", k.TransportInert, null);
        // ВСЕГО adds only the rows collected in direct, in the order they were planned; the
        // labour-hours row stays out because it is not money.
        string directSum = string.Join("+", direct.Select(x => $"H{x}"));
        int rVsego = Svod("ВСЕГО", "СУМ", null, _ => directSum, bold: true);
        int rProizv = Svod("ПРОЧИЕ ЗАТРАТЫ ПРОИЗВОДСТВЕННОГО ХАРАКТЕРА 1,8%", "СУМ", k.Production, r => $"H{rVsego}*E{r}");
        // The contractor surcharge applies to ВСЕГО plus the production surcharge, so the
        // production row has to be planned first.
        int rProchie = Svod("ПРОЧИЕ ЗАТРАТЫ ПОДРЯДЧИКА 17%", "СУМ", k.Contractor, r => $"(H{rVsego}+H{rProizv})*E{r}");
        int rItogoBez = Svod("ИТОГО БЕЗ ОБОРУДОВАНИЯ", "СУМ", null, _ => $"H{rVsego}+H{rProizv}+H{rProchie}", bold: true);
        // Equipment is summed separately and added only after ИТОГО БЕЗ ОБОРУДОВАНИЯ, so the
        // production and contractor surcharges never apply to it.
        int rOborud = Svod("ОБОРУДОВАНИЕ (кирит.қиймат)", "СУМ", null, _ => CatSum("ОБОРУД"));
        int rOborudTr = Svod("ТРАНСПОРТНЫЕ РАСХОДЫ", "СУМ", k.TransportEquipment, r => $"H{rOborud}*E{r}");
        int rItogoS = Svod("ИТОГО С ОБОРУДОВАНИЕМ", "СУМ", null, _ => $"H{rItogoBez}+H{rOborud}+H{rOborudTr}", bold: true);
        int rStrah = Svod("СТРАХОВАНИЕ ОБЪЕКТА", "СУМ", k.Insurance, r => $"H{rItogoS}*E{r}");
        int rItogo = Svod("ИТОГО ПО ОБЪЕКТУ", "СУМ", null, _ => $"H{rItogoS}+H{rStrah}", bold: true);
        int rNds = Svod("НДС 12%", "СУМ", k.Vat, r => $"H{rItogo}*E{r}");
        Svod("ВСЕГО С УЧЁТОМ НДС", "СУМ", null, _ => $"H{rItogo}+H{rNds}", bold: true);

        return row;
    }

    /// <summary>LRV's own header row: the top of the column-A merge that ends right above the ordinal row
    /// (blockLast), the title/sub-header band. No such band — two rows above the ordinal row.</summary>
    private static int HeaderRow(ClosedXML.Excel.IXLWorksheet lrv, int blockLast)
    {
        foreach (var mr in lrv.MergedRanges)
        {
            var a = mr.RangeAddress;
            // Only a column-A merge that ends right above blockLast and spans more than one row
            // counts as the header band; its first row is the header row.
            if (a.FirstAddress.ColumnNumber == 1 && a.LastAddress.ColumnNumber == 1 &&
                a.LastAddress.RowNumber == blockLast - 1 && a.FirstAddress.RowNumber < blockLast - 1)
                return a.FirstAddress.RowNumber;
        }
        // With no such merge the header is taken as two rows above the block end.
        return blockLast - 2;
    }

    /// <summary>Row of a column-A "ИТОГО по локальн…" row, or 0 — the total row whose style the свод's
    /// total rows adopt.</summary>
    private static int FindItogoRow(ClosedXML.Excel.IXLWorksheet lrv)
    {
        int last = lrv.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 1; r <= last; r++)
            if (Cells.S(lrv.Cell(r, 1)).ToUpperInvariant().StartsWith("ИТОГО ПО ЛОКАЛЬН")) return r;
        return 0;
    }
}
