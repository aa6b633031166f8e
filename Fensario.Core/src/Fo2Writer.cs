namespace Fensario.Core;

/// <summary>
/// The write path: <b>generate the ФО-2 pages in a BRAND-NEW sheet</b> (decisions D16/D17). The LRV
/// is read schematically but never written. «Склеил-заменил» is gone — <c>FillDispatcher</c> and the old single-sheet
/// strategies are retired; the cached-value GENRESULT reconcile and the checksum gate move here.
/// </summary>
public static class Fo2Writer
{
    /// <summary>Column J is the hidden category helper on every ФО-2 sheet we handle (verified empirically:
    /// J carries «МАТ»/«ЗАР»/«СТР»/«ПП»… category tags per resource row; its width is 0.0k).</summary>
    private const int Jcol = 10;

    /// <summary>Build the new-sheet plan in memory — pure, no Excel I/O (one pass; outputs render e.g. <c>-plan</c>,
    /// <c>-data</c>). Table-block layout straight from the LRV header (the heading "…\nF\nG\nH" up to the ordinal row,
    /// column widths, header band, title row); prices resolved read-only; rows + formulas for the data; свод + İTOGO
    /// are native formulas on the block. Arbitrary LRVs make every call site runtime-variable — no fixed row constants,
    /// no hardcoded <c>THEN 9/11</c> gates (the regressions this whole layer once defaulted to).</summary>
    public static NewSheetPlan Plan(
        ClosedXML.Excel.IXLWorksheet lrv, List<LrvEl> els, PriceIndex prices,
        GenerateOptions opt, GenerateReport rep, MaterialsCollector? mats = null)
    {
        var plan = new NewSheetPlan();
        string sheetRef = MaterialsCollector.SheetRef(opt.SheetName);

        // Heading = the LRV's own title block, minus its blank-separator merges (#2399-b). The heading band is the
        // merged run whose LAST address is the ordinal/"Цена"/"Сумма" bottom row (FirstColumn == LastColumn == 1 — the
        // A-merge alone: no other band ends on the ordinal row); its top is the LRV's empty-separator row. Headings vary
        // (ФО-2 / ФО-2а…), so none is inserted, styled or decontaminated.
        int ordRow = Cells.ColumnNumberRow(lrv);
        // Without an ordinal row the block is taken to end on row 14; the body then starts two
        // rows below the block end.
        int blockLast = ordRow > 0 ? ordRow : 14;   // first body row (0-count "№" row — just above it); 14 = don't-think rule fallback
        int autoStart = blockLast + 2;              // the auto №-column "1" row (#4561, decision D1; shift-safe)
        plan.BlockLast = blockLast;
        // The header row decides where the Цена/Сумма captions go and which rows get the extra
        // vertical merges.
        int hdr = HeaderRow(lrv, blockLast);    // the band's actual top (title_overlaps-filtered by construction)
        // Цена/Сумма headers: the (possibly merged) row above the "Цена"/"Сумма" block whose own header row is hdr.
        plan.Chrome.Add(new ChromeCell(hdr, 7, "Цена", null, hdr, 5));
        plan.Chrome.Add(new ChromeCell(hdr, 8, "Сумма", null, hdr, 5));
        for (int r = hdr + 1; r < blockLast; r++)   // a 3rd title row (FRIZ-type) — keep its own gators/values
        {
            plan.Chrome.Add(new ChromeCell(r, 7, null, null, r, 6));
            plan.Chrome.Add(new ChromeCell(r, 8, null, null, r, 6));
        }
        // The G and H merges are added only when there is at least one title row between the
        // header and the ordinal row.
        if (hdr + 1 < blockLast)   // merge down through the gators
        {
            plan.ExtraMerges.Add((hdr, 7, blockLast - 1, 7));
            plan.ExtraMerges.Add((hdr, 8, blockLast - 1, 8));
        }
        // Ordinal 7/8 row (LRV's own 1/2/3/6/4/5 partly built by hand): verbatim numerals 7/8 + gators.
        plan.Chrome.Add(new ChromeCell(blockLast, 7, null, 7, blockLast, 6));
        plan.Chrome.Add(new ChromeCell(blockLast, 8, null, 8, blockLast, 6));

        // Plan in ONE pass over the elements (was re-scanned 5x — review #5247): the class style rows + totals row.
        int secStyleRow = 0, subStyleRow = 0, workStyleRow = 0, scenaStyleRow = 0, respStyleRow = 0;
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
                case ElKind.Resource: if (respStyleRow == 0) respStyleRow = el.SourceRow; break;
            }
        }
        int totRow = FindItogoRow(lrv);
        // When a style row is missing, a related kind stands in for it: Scena uses Work, SubHeader
        // uses Section, and the total uses Section or else Work.
        if (scenaStyleRow == 0) scenaStyleRow = workStyleRow;
        if (subStyleRow == 0) subStyleRow = secStyleRow;
        if (totRow == 0) totRow = secStyleRow != 0 ? secStyleRow : workStyleRow;

        // No minimum first-data-row floor: body rows start right after the heading (Bug #4561). An empty LRV has no
        // data rows and MUST NOT borrow a template body row — an empty generate is the PackageBuilder path.
        int row = autoStart;
        int pendingHdr = 0;
        // Chapter-totals container state (#5552): the body row (and cells) of the currently-open container header
        // and the first/last Resource that produced a SUM(H…) into it. Resource rows always follow their container
        // header directly in the LRV, so "still waiting for a header" === (pendingHdr != 0). When a Resource line's
        // gate fails (no header / product yields nothing) we fall back to the line's own qty*norm formula.
        int kidsFirst = 0, kidsLast = 0;
        PlanRow? pendingRow = null;
        LrvEl? pendingEl = null;

        // Types 1-3: light rows with the class's own fill/font. Raw LRV strings only — no period ranges, no
        // qty*norm reversal, no Layout. Taxonomy (сборник 21/все): 1,2 раздел; 3 подраздел (prefix 2-3, no list row);
        // 5-6,8 работа; 9 сценарий; 10 Прайс-лист title row; 11 список/ведомость prompt row (verbatim, no F/G/H, no overlay);
        // 12 ресурсный прайс (1-2-3=СМР, 4=ОБОРУДОВАНИЕ, else МАТ); 7=prompt paired with 11.
        void Abcde(PlanRow pr, LrvEl el)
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
            string hL = $"E{pendingHdr}";   // container-header qty (the FO-2 volume), now on its own row
            if (kidsFirst > 0 && kidsLast >= kidsFirst)
            {
                // The chapter total sums only the Resource rows that followed this header, so H is
                // filled only when at least one such row was seen.
                pendingRow.Cells.Add(new PlanCell(8,
                    $"SUM(H{kidsFirst}:H{kidsLast})", Amount: true));
                pendingRow.Cells.Add(new PlanCell(7,
                    $"IF({hL}=0,\"\",{Money.Round($"H{pendingHdr}/{hL}")})", Amount: true));
                pendingRow.PeriodsBlank = true;   // container sum has no meaningful per-unit Факт split
            }
            else if (pendingEl is not null)
            {
                LrvEl h = pendingEl! ;
                // A header with no Resource children is priced like a Scena line: its own price in
                // G and G times E in H.
                if (EmitEstimate(pendingRow, pendingHdr, h.B, h.C, h.D, h.SourceRow, 5))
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
                    rep.Works++;                // counts only real estimate lines (regression #2392: was ++ per header/scena too)
                    var pr = NewPlanRow(workStyleRow, el.SourceRow);
                    Abcde(pr, el);
                    VolumeRow(pr, el);
                    // Container formulas (#5552) are written when the container CLOSES (next Work/Scena/Section/SubHeader
                    // or total) — F/G/H of a Work/Scena are always blank on the LRV, so overwriting is safe, and by then
                    // the Resource children of that container are known (SUM over the exact child range).
                    pendingHdr = row; pendingRow = pr; pendingEl = el; kidsFirst = 0; kidsLast = 0;
                    row++;
                    break;
                }
                case ElKind.Scena:
                    CloseContainerTotals();
                    rep.Works++;                // counts only real estimate lines (regression #2392: was ++ per header/scena too)
                    var scenaRow = NewPlanRow(scenaStyleRow, el.SourceRow);
                    Abcde(scenaRow, el);
                    VolumeRow(scenaRow, el);
                    if (EmitEstimate(scenaRow, row, el.B, el.C, el.D, el.SourceRow, 5))
                        scenaRow.Cells.Add(new PlanCell(8, $"G{row}*E{row}", Amount: true));
                    row++;
                    break;
                case ElKind.Resource:
                    rep.ResourceLines++;
                    var rr = NewPlanRow(respStyleRow, el.SourceRow);
                    Abcde(rr, el);
                    // Material row under a container header (#5552): price F is a RESOURCE, not the work's volume —
                    // E*$E$<header>. The gate for the chapter-total SUM(H…) is block-shape: the header exists and the
                    // product yields a constructible amount (blank F/G can't form H — never a zero chapter SUM).
                    if (pendingHdr != 0)
                    {
                        // The amount is the row's own norm times the header volume, anchored with
                        // $ so the reference stays on the header row; e.g. a norm of 0.5 under a
                        // volume of 40 gives F = 20.
                        rr.Cells.Add(new PlanCell(6, $"E{row}*$E${pendingHdr}", Amount: true));
                        // kidsFirst is set once per container and kidsLast follows every Resource
                        // row, so the SUM range covers exactly the contiguous child block.
                        if (kidsFirst == 0) kidsFirst = row;
                        kidsLast = row;
                    }
                    else rr.Cells.Add(new PlanCell(6, $"E{row}", Amount: true));
                    if (EmitEstimate(rr, row, el.B, el.C, el.D, el.SourceRow, 6))
                        rr.Cells.Add(new PlanCell(8, $"G{row}*F{row}", Amount: true));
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

        // Emit an estimate cell pair (price → G, ПРИМЕЧАНИЕ → H) if the LRV product resolves; ND marker
        // with the category tag for the client's signal lane otherwise (ND ≠ zero emission). Returns true = emitted.
        bool EmitEstimate(PlanRow pr, int r, string code, string name, string unit, int lrvRow, int qtyCol)
        {
            var hit = prices.Resolve(code, name, unit, out var info);
            if (hit is not null)
            {
                // A factor of 1 references the price cell directly; any other factor appends a
                // multiplication by the unit factor.
                var spoke = hit.Factor == 1 ? prices.Layout.PriceRef(hit.Row)
                                             : prices.Layout.PriceRef(hit.Row) + "*" + Units.Inv(hit.Factor);
                if (opt.EmbedPrices)    // P1 stretch: converted price value (no cross-sheet ref)
                    pr.Cells.Add(new PlanCell(7, null, Money.Round(prices.PriceAt(hit.Row) * hit.Factor)));
                else                    // div-0 guard (#2237): empty spoke (0/2 sheets) → IFERROR(...,0)
                    pr.Cells.Add(new PlanCell(7, spoke, Amount: true));
                // The category written to J is what the summary SUMIFs read, so an unknown
                // category leaves the line out of every summary total.
                pr.Cells.Add(new PlanCell(Jcol, null, null, prices.CategoryAt(hit.Row)));   // J category tag for the свод SUMIFs (#5056)
                if (info.Want == ResGroup.Material)   // reused pp-material (#4493/#4563): flag for the Ҳужжатлар appendix
                    mats?.Add(prices.CategoryAt(hit.Row), code, name, unit,
                              // empty LRV → the pending cross-sheet ref; the dna-CSV (EmbedPrices, no ref) → the raw digit (5 xs)
                              $"{sheetRef}${OpenXmlSurgeon.ColName(qtyCol)}${r}",   // M#9806: the source row's OWN unit qty (cell is per-row here, no $ prefixes)
                              hit.Factor, hit.Row,
                           opt.EmbedPrices ? null : spoke,   // 5 xs: CSV cells round-trip spoke-free (cached since 5 x8, #3847)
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
            pr.Cells.Add(new PlanCell(Jcol, null, null, info.Want == ResGroup.Labour ? "ТРУД" : info.Want == ResGroup.Machines ? "МАШ" : "МАТ"));
            if (info.Want == ResGroup.Material && !Cells.IsQuantityOnly(name))
                mats?.Add("МАТ", code, name, unit, $"{sheetRef}${OpenXmlSurgeon.ColName(qtyCol)}${r}", 1, 0, null, null);   // unmatched: qty-ref rides the row regardless (M#9806); no <999999 stamp (#4655)
            // Quantity-only lines are kept out of the unmatched register and out of the materials
            // list.
            if (!Cells.IsQuantityOnly(name)) rep.Unmatched.Add(new UnmatchedRow(lrvRow, code, name, unit));   // M9806-T1: service PHASES never enter the register
            return false;
        }
    }

    /// <summary>
    /// The full свод ведомость (скрин#2) re-planned natively: "ИТОГО (сводка)" + row 8 after the body, then
    /// prefix SUMIFs of the body (J category tags — the LRV's own convention), the cross-references that depend on
    /// E13 (G13 = E13*Zarplata), E14 (G14 = E14*Transport), E16 (G17 = E17*E16). Coefficient values are
    /// placeholders the user fills later (no template analog on the ZAR/SVOD layout, #3767).
    /// </summary>
    private static int PlanSvodka(NewSheetPlan plan, Func<int, int, PlanRow> newRowAt, int bodyFirst, int lastBody, int startRow, SvodkaCoefficients k, int lineRow, int totRow)
    {
        int row = startRow;
        // One row is skipped before the caption and one is left empty after it, so the summary
        // lines start three rows below the body.
        newRowAt(++row, totRow).Cells.Add(new PlanCell(3, null, null, "ИТОГО (сводка):"));   // C19
        row++;                                                       // C20 lead-in — emitted empty

        // Every SUMIF uses the same anchored body range in J, F and H, so the summary adds up body
        // rows only and never its own rows.
        string J = $"$J${bodyFirst}:$J${lastBody}";
        // Anchored F/H SUMIF ranges — mixed-cell formulas don't reliably store $ anchors, and an unanchored
        // F20:F400 baked into SUMIF slideс as the block grows (#5145: all 18 свод cells drifted to F:F).
        string SumH = $"$H${bodyFirst}:$H${lastBody}";
        string SumF = $"$F${bodyFirst}:$F${lastBody}";
        var direct = new List<int>();

        int Svod(string c, string d, double? e, Func<int, string>? hFormula, bool bold = false)
        {
            // bold = grand total row: style H13 (price), everything else the H11 data band (before trimming).
            int r = row++;
            var pr = newRowAt(r, bold ? totRow : lineRow);
            pr.Cells.Add(new PlanCell(3, null, null, c));
            pr.Cells.Add(new PlanCell(4, null, null, d));
            if (e is not null) pr.Cells.Add(new PlanCell(5, null, e));
            if (hFormula is not null) pr.Cells.Add(new PlanCell(8, hFormula(r), Amount: true));
            return r;
        }
        string F(string cat) => $"SUMIF({J},\"{cat}\",{SumH})";

        // Labour hours total column F, the quantity, not H, because the figure is a count of hours
        // and not money.
        Svod("ЗАТРАТЫ ТРУДА РАБОЧИХ", "ЧЕЛ.-Ч", null, _ => $"SUMIF({J},\"ТРУД\",{SumF})");
        direct.Add(Svod("ЗАРПЛАТА (В Т.Ч. СОЦСТРАХ)",  "СУМ", null, _ => F("ТРУД")));
        direct.Add(Svod("ЭКСПЛУАТАЦИЯ МАШИН",            "СУМ", null, _ => F("МАШ")));
        void SvodMat(string label, string cat, double transport, double? zsr)
        {
            // LRV row 21/29/36 block (#3767): main row, then ТРАНСПОРТНЫЕ РАСХОДЫ (E*) and ЗАГОТОВИТЕЛЬНО-СКЛАДСКИЕ
            // РАСХОДЫ (E* , absent for ИНЕРТ). Ст01 = Трансп: D29 = D28*Ст01. ЗСР not applied to МЕТ/КАБ as sent
            // (products-paint): D35 = (D30 + D31 + D32)*Ст02.
            int total = Svod(label, "СУМ", null, _ => F(cat));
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
        string direct5056 = string.Join("+", direct.Select(x => $"H{x}"));
        int rVsego = Svod("ВСЕГО", "СУМ", null, _ => direct5056, bold: true);
        int rProizv = Svod("ПРОЧИЕ ЗАТРАТЫ ПРОИЗВОДСТВЕННОГО ХАРАКТЕРА 1,8%", "СУМ", k.Production, r => $"H{rVsego}*E{r}");
        // The contractor surcharge applies to ВСЕГО plus the production surcharge, so the
        // production row has to be planned first.
        int rProchie = Svod("ПРОЧИЕ ЗАТРАТЫ ПОДРЯДЧИКА 17%", "СУМ", k.Contractor, r => $"(H{rVsego}+H{rProizv})*E{r}");
        int rItogoBez = Svod("ИТОГО БЕЗ ОБОРУДОВАНИЯ", "СУМ", null, _ => $"H{rVsego}+H{rProizv}+H{rProchie}", bold: true);
        // Equipment is summed separately and added only after ИТОГО БЕЗ ОБОРУДОВАНИЯ, so the
        // production and contractor surcharges never apply to it.
        int rOborud = Svod("ОБОРУДОВАНИЕ (кирит.қиймат)", "СУМ", null, _ => F("ОБОРУД"));   // D44: МАТ-2 проводки on РЕСУРСЫ; rate is human-supplied
        int rOborudTr = Svod("ТРАНСПОРТНЫЕ РАСХОДЫ", "СУМ", k.TransportEquipment, r => $"H{rOborud}*E{r}");   // D47 = D44*Ст02
        int rItogoS = Svod("ИТОГО С ОБОРУДОВАНИЕМ", "СУМ", null, _ => $"H{rItogoBez}+H{rOborud}+H{rOborudTr}", bold: true);
        int rStrah = Svod("СТРАХОВАНИЕ ОБЪЕКТА", "СУМ", k.Insurance, r => $"H{rItogoS}*E{r}");   // D49 = D48*D45
        int rItogo = Svod("ИТОГО ПО ОБЪЕКТУ", "СУМ", null, _ => $"H{rItogoS}+H{rStrah}", bold: true);
        int rNds = Svod("НДС 12%", "СУМ", k.Vat, r => $"H{rItogo}*E{r}");   // D51 = D50*E51
        Svod("ВСЕГО С УЧЁТОМ НДС", "СУМ", null, _ => $"H{rItogo}+H{rNds}", bold: true);

        return row;
    }

    /// <summary>LRV's own header row: the structural row whose bottom rim the blockLast timber sits on is the last of the
    /// title/sub-header band (#2399-b — verified on resource COMMERCIAL, ФО-2а and ФО-2); the LRV's blank-separator merge
    /// runs into it are excluded by signature: the ordinal band is exactly merge A..blockLast on column 1.
    /// No such band (foreign table) — block top is the header row.</summary>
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

    /// <summary>Row of a column-A "ИТОГО по локальн…" row, or 0 — the container total row whose style the grand
    /// total row adopts (scab 4027: the "И Т О Г О" total rows kept the document-bottom style).</summary>
    private static int FindItogoRow(ClosedXML.Excel.IXLWorksheet lrv)
    {
        int last = lrv.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 1; r <= last; r++)
            if (Cells.S(lrv.Cell(r, 1)).ToUpperInvariant().StartsWith("ИТОГО ПО ЛОКАЛЬН")) return r;
        return 0;
    }
}
