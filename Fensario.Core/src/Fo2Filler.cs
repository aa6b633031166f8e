using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>
/// Копия ФО-2 (ОП-2): в колонку цены подставляются ссылки на текущие цены справочника
/// (или сами цены, если они встраиваются), с учётом поправочного коэффициента.
///
/// МАТЕРИАЛЫ: позиции, сопоставленные справочнику с группой «Материалы», собираются
/// через <see cref="MaterialsCollector"/>; несопоставленные материалы идут туда же с категорией «МАТ».
/// </summary>
public static class Fo2Filler
{
    /// <summary>
    /// План заполнения существующего Ф2: цены в G, суммы в H. Целый № — работа (сценарий, если код
    /// «СЦЕНА»), дробный — ресурс работы над ним, любая другая строка с текстом закрывает работу.
    /// Без справочника (<paramref name="prices"/> = null) цены G остаются, ставятся только формулы.
    /// </summary>
    public static List<CellEdit> Plan(IXLWorksheet f2, PriceIndex? prices, GenerateOptions opt, GenerateReport rep,
        MaterialsCollector? mats, List<(int r1, int c1, int r2, int c2)> merges)
    {
        int last = f2.LastRowUsed()?.RowNumber() ?? 0;
        var ctx = new FillContext
        {
            prices = prices, f2 = f2, rep = rep, opt = opt, edits = new(), mats = mats,
            sheetRef = MaterialsCollector.SheetRef(f2.Name), pendingCode = "", pendingName = "", pendingUnit = "",
            volumeRows = new(),
        };
        for (int r = DataStart(f2, last); r <= last; r++)
        {
            string no = Cells.S(f2.Cell(r, 1)), code = Cells.S(f2.Cell(r, 2));
            string name = Cells.S(f2.Cell(r, 3)), unit = Cells.S(f2.Cell(r, 4));
            if (Cells.IsInt(no))
            {
                CloseWork(ref ctx);
                rep.Works++;
                ctx.pendingHdr = r; ctx.pendingCode = code; ctx.pendingName = name; ctx.pendingUnit = unit;
                ctx.pendingIsScena = Cells.IsScena(code);
            }
            else if (Cells.IsDec(no))
            {
                rep.ResourceLines++;
                // Количество ресурса — F, а если F пусто — E.
                int qtyCol = Cells.Num(f2.Cell(r, 6)) is null ? 5 : 6;
                if (PriceLine(r, code, name, unit, qtyCol, ref ctx))
                    ctx.edits.Add(new CellEdit(r, 8, $"G{r}*{OpenXmlSurgeon.ColName(qtyCol)}{r}", Amount: true));
                if (ctx.pendingHdr != 0)
                {
                    if (ctx.kidsFirst == 0) ctx.kidsFirst = r;
                    ctx.kidsLast = r;
                }
            }
            else if (no.Length > 0 || name.Length > 0) CloseWork(ref ctx);
        }
        CloseWork(ref ctx);
        rep.FilledExisting = prices is not null;
        rep.RowsWritten = ctx.edits.Select(e => e.Row).Distinct().Count();
        Periods.ExpandFill(f2, ctx.edits, ctx.volumeRows, Cells.ColumnNumberRow(f2), opt, merges);
        return ctx.edits;
    }

    /// <summary>
    /// Закрывает открытую работу: работа с ресурсами — сумма их H и цена H/объём; работа без
    /// ресурсов и сценарий — своя цена × объём. Объём — E, а если E пусто — F; числа в обоих или
    /// ни в одном — замечание и сумма 0.
    /// </summary>
    private static void CloseWork(ref FillContext ctx)
    {
        int r = ctx.pendingHdr;
        if (r == 0) return;
        bool sums = !ctx.pendingIsScena && ctx.kidsFirst > 0;
        bool inE = Cells.Num(ctx.f2.Cell(r, 5)) is not null, inF = Cells.Num(ctx.f2.Cell(r, 6)) is not null;
        int vol = inE == inF ? 0 : inE ? 5 : 6;
        string v = OpenXmlSurgeon.ColName(vol);
        if (vol == 0)
        {
            ctx.rep.VolumeNotes.Add(new VolumeNote(r, ctx.pendingName, inE));
            if (!sums) PriceLine(r, ctx.pendingCode, ctx.pendingName, ctx.pendingUnit, 5, ref ctx);
            ctx.edits.Add(new CellEdit(r, 8, null, 0, Amount: true));
        }
        else if (sums)
        {
            ctx.edits.Add(new CellEdit(r, 8, $"SUM(H{ctx.kidsFirst}:H{ctx.kidsLast})", Amount: true));
            ctx.edits.Add(new CellEdit(r, 7, $"IF({v}{r}=0,\"\",{Money.Round($"H{r}/{v}{r}")})", Amount: true));
            ctx.volumeRows[r] = (vol, true);
        }
        else
        {
            if (PriceLine(r, ctx.pendingCode, ctx.pendingName, ctx.pendingUnit, vol, ref ctx))
                ctx.edits.Add(new CellEdit(r, 8, $"G{r}*{v}{r}", Amount: true));
            ctx.volumeRows[r] = (vol, false);
        }
        ctx.pendingHdr = 0; ctx.kidsFirst = 0; ctx.kidsLast = 0; ctx.pendingIsScena = false;
    }

    /// <summary>
    /// Цена одной строки. Строка, которой нет в справочнике, но с числом в G, сохраняет свою цену
    /// и попадает в PricedInFormOnly; остальные цены ставит <see cref="ApplyPrice"/>.
    /// </summary>
    private static bool PriceLine(int r, string code, string name, string unit, int qtyCol, ref FillContext ctx)
    {
        if (ctx.prices is not null && Cells.Num(ctx.f2.Cell(r, 7)) is not null && ctx.prices.Resolve(code, name, unit, out _) is null)
        {
            ctx.rep.PricedInFormOnly.Add(new UnmatchedRow(r, code, name, unit));
            return true;
        }
        return ApplyPrice(r, code, name, unit, qtyCol, ref ctx);
    }

    /// <summary>Первая строка данных шаблона: после строки нумерации «1 2 3», иначе строка «Раздел», иначе 15.</summary>
    private static int DataStart(IXLWorksheet f2, int last)
    {
        // The numbering row "1 2 3" wins over a "Раздел" row; data begins on the row after it.
        for (int r = 1; r <= last; r++)
            if (Cells.S(f2.Cell(r, 1)) == "1" && Cells.S(f2.Cell(r, 2)) == "2" && Cells.S(f2.Cell(r, 3)) == "3") return r + 1;
        // A "Раздел" row is itself returned as the first data row, unlike the numbering row.
        for (int r = 1; r <= last; r++)
            if (Cells.S(f2.Cell(r, 1)).ToUpperInvariant().StartsWith("РАЗДЕЛ") || Cells.S(f2.Cell(r, 3)).ToUpperInvariant().StartsWith("РАЗДЕЛ")) return r;
        return 15;
    }

    private struct FillContext
    {
        public PriceIndex? prices;
        public IXLWorksheet f2;
        public GenerateReport rep;
        public GenerateOptions opt;
        public List<CellEdit> edits;
        public MaterialsCollector? mats;
        public string sheetRef;
        public string pendingName;
        public string pendingCode;
        public string pendingUnit;
        public int pendingHdr;
        public bool pendingIsScena;
        public int kidsFirst;
        public int kidsLast;
        public Dictionary<int, (int Qty, bool Exempt)> volumeRows;
    }

    /// <summary>
    /// Returns true when the row has a price, either matched in the reference list or, without a
    /// list, already present in G.
    /// </summary>
    private static bool ApplyPrice(int r, string code, string name, string unit, int qtyCol, ref FillContext ctx)
    {
        // Без справочника: строка считается разрешённой, если цена (G) уже заполнена.
        if (ctx.prices is null)
        {
            bool linked = !ctx.f2.Cell(r, 7).IsEmpty();
            if (!linked) ctx.rep.Unmatched.Add(new UnmatchedRow(r, code, name, unit));
            return linked;
        }
        PriceHit? hit = ctx.prices.Resolve(code, name, unit, out MatchInfo info);
        if (hit is not null)
        {
            // A factor of exactly 1 gives a bare reference; otherwise the reference is multiplied,
            // e.g. factor 1.2 gives "ref*1.2".
            string cellF = Money.Round(hit.Factor == 1.0
                ? ctx.prices.Layout.PriceRef(hit.Row)
                : ctx.prices.Layout.PriceRef(hit.Row) + "*" + Units.Inv(hit.Factor));
            // Встроенные цены — число (цена × коэфф.), иначе формула-ссылка на справочник.
            if (ctx.opt.EmbedPrices)
                ctx.edits.Add(new CellEdit(r, 7, null, Money.Round(ctx.prices.PriceAt(hit.Row) * hit.Factor), false, true, null));
            else ctx.edits.Add(new CellEdit(r, 7, cellF, null, false, true, null));
            if (info.Want == ResGroup.Material)
            {
                // Absolute reference to the quantity cell on this sheet, e.g. qtyCol 6 and row 20
                // give sheetRef + "$F$20".
                string qtyRef = ctx.sheetRef + "$" + OpenXmlSurgeon.ColName(qtyCol) + "$" + r;
                ctx.mats?.Add(ctx.prices.CategoryAt(hit.Row), code, name, unit, qtyRef, hit.Factor, hit.Row,
                    ctx.opt.EmbedPrices ? null : cellF,
                    ctx.opt.EmbedPrices ? Money.Round(ctx.prices.PriceAt(hit.Row) * hit.Factor) : null);
            }
            if (hit.Fit != UnitFit.Direct)
                ctx.rep.UnitNotes.Add(new UnitNote(r, name, Units.Norm(unit), ctx.prices.UnitAt(hit.Row), hit.Factor, hit.Fit));
            if (info.GroupMismatch) ctx.rep.GroupNotes.Add(new GroupNote(r, name, Units.Norm(unit), info.Want, info.Got, hit.Row));
            if (info.CodelessAmbiguous) ctx.rep.CodelessNotes.Add(new CodelessNote(r, name, Units.Norm(unit), hit.Row, info.Candidates));
            if (info.LooseFrom is { } ln) ctx.rep.NameNotes.Add(new NameNote(r, name, ln, hit.Row));
            return true;
        }

        // Не сопоставлено справочнику: пометка ND в цене, H пересчитывается;
        // материал попадает в сбор без цены.
        ctx.edits.Add(new CellEdit(r, 7, null, null, false, false, "ND", true));
        ctx.edits.Add(new CellEdit(r, 8, null, null, true, false)); // H = F × G
        // Quantity-only lines are kept out of the materials list even when they belong to the
        // material group.
        if (info.Want == ResGroup.Material && !Cells.IsQuantityOnly(name))
            ctx.mats?.Add("МАТ", code, name, unit, ctx.sheetRef + "$" + OpenXmlSurgeon.ColName(qtyCol) + "$" + r, 1, 0, null, null);
        ctx.rep.Unmatched.Add(new UnmatchedRow(r, code, name, unit));
        return false;
    }
}
