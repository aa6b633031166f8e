/*
 * Exercises the estimate pipeline end to end. Each test builds small workbooks with Books, runs
 * Fo2Generator.Generate, and checks the written Ф2 sheet's formulas and computed values against
 * the report's counts and lists. The last tests check pieces on their own: the RES-sheet planner,
 * the unit picker, Excel-style rounding and the language tables.
 */
using ClosedXML.Excel;
using Fensario.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Loc's language is process-wide

namespace Fensario.Tests;

/// <summary>
/// xUnit creates one instance per test, so each test gets its own temporary folder, and Dispose
/// deletes it with all its contents.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fensario-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string In(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Run fails the test with the report's own Error text when Ok is false. The refusal test calls
    /// Generate directly because it expects that failure.
    /// </summary>
    private static GenerateReport Run(string input, string output, GenerateOptions? opt = null)
    {
        var rep = Fo2Generator.Generate(input, output, opt ?? new GenerateOptions());
        Assert.True(rep.Ok, rep.Error);
        return rep;
    }

    /// <summary>
    /// Matches column C text exactly and throws if no cell matches, so a misspelt name fails the
    /// test loudly.
    /// </summary>
    private static int RowOf(IXLWorksheet ws, string name) =>
        ws.Column(3).CellsUsed().First(c => c.GetString() == name).Address.RowNumber;

    /// <summary>
    /// Both runs must give the same values. Embedding only decides whether G links to _РС or holds
    /// a plain number.
    /// </summary>
    [Theory, InlineData(false), InlineData(true)]
    public void New_sheet_from_one_workbook(bool embed)
    {
        // H3 gets a formula so the test can check that the generator overwrites the header cell
        // with the ordinal 8.
        var src = Books.Save(In("smeta.xlsx"), ("_ЛРВ", ws => { Books.Lrv(ws); ws.Cell(3, 8).FormulaA1 = "E3+3"; }), ("_РС", Books.Rs));
        var rep = Run(src, In("out.xlsx"), new GenerateOptions { EmbedPrices = embed });
        // Three works (Кладка стен, Доставка, Неизвестная работа) and two resource lines (labour
        // and brick).
        Assert.Equal((3, 2), (rep.Works, rep.ResourceLines));
        Assert.True(rep.RowsWritten > 6);

        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        int w = RowOf(f2, "Кладка стен");
        // The resource lines are written directly below their work, so the work's H sums rows w+1
        // to w+2.
        Assert.Equal($"SUM(H{w + 1}:H{w + 2})", f2.Cell(w, 8).FormulaA1);
        // Labour is 10 × 2 × 500 = 10000 and brick is 10 × 0.4 × 1500 = 6000, giving 16000.
        Assert.Equal(10 * 2 * 500 + 10 * 0.4 * 1500, f2.Cell(w, 8).Value.GetNumber());
        // The work's unit price is 16000 / 10 = 1600.
        Assert.Equal(1600, f2.Cell(w, 7).Value.GetNumber());
        Assert.Equal(("", 8.0), (f2.Cell(3, 8).FormulaA1, f2.Cell(3, 8).Value.GetNumber()));   // the ordinal 8 replaces the header's formula
        // The price list has brick at 1.5 per шт, and the line is in "1000 шт", so G is the _РС F5
        // reference times 1000.
        Assert.Equal(embed ? "" : "_РС!$F$5*1000", f2.Cell(w + 2, 7).FormulaA1);
        Assert.Equal(1500, f2.Cell(w + 2, 7).Value.GetNumber());
        Assert.Equal(("ТРУД", "МАТ"), (f2.Cell(w + 1, 10).GetString(), f2.Cell(w + 2, 10).GetString()));
        // Delivery: 5 т × 200 = 1000.
        Assert.Equal(1000, f2.Cell(RowOf(f2, "Доставка"), 8).Value.GetNumber());
        Assert.Equal("ND", f2.Cell(RowOf(f2, "Неизвестная работа"), 7).GetString());
        Assert.Equal("Неизвестная работа", Assert.Single(rep.Unmatched).Name);
        // The summary below the body sums the lines by their J tags.
        Assert.Equal(10000, f2.Cell(RowOf(f2, "ЗАРПЛАТА (В Т.Ч. СОЦСТРАХ)"), 8).Value.GetNumber());
    }

    [Fact]
    public void Fill_an_existing_Ф2_in_place()
    {
        var src = Books.Save(In("smeta.xlsx"), ("Ф2", ws => Books.Form(ws, pricesInG: false)), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs));
        var rep = Run(src, In("out.xlsx"), new GenerateOptions { EmbedPrices = false });
        Assert.True(rep.FilledExisting);
        Assert.Equal((5, 2), (rep.Works, rep.ResourceLines));

        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        // On the existing sheet, F already holds the full quantity: 20 for labour. H8 is therefore
        // 500 × 20 = 10000, and brick's 1500 × 4 adds 6000.
        Assert.Equal(("ROUND(_РС!$F$3,2)", "G8*F8"), (f2.Cell(8, 7).FormulaA1, f2.Cell(8, 8).FormulaA1));
        Assert.Equal(("SUM(H8:H9)", 16000.0), (f2.Cell(7, 8).FormulaA1, f2.Cell(7, 8).Value.GetNumber()));
        // G is derived back from the total, 16000 / 10 = 1600, and left blank when E is 0 so no
        // division by zero appears.
        Assert.Equal(("IF(E7=0,\"\",ROUND(H7/E7,2))", 1600.0), (f2.Cell(7, 7).FormulaA1, f2.Cell(7, 7).Value.GetNumber()));
        Assert.Equal(1000, f2.Cell(10, 8).Value.GetNumber());          // scena: its own price × E
        Assert.Equal("ND", f2.Cell(11, 7).GetString());
        // X-1 has only the form's own price 77, so H is 77 × 2 = 154 and the row is reported as
        // priced in the form only.
        Assert.Equal((77.0, 154.0), (f2.Cell(12, 7).Value.GetNumber(), f2.Cell(12, 8).Value.GetNumber()));
        Assert.Equal(12, Assert.Single(rep.PricedInFormOnly).Row);
        // Row 11 has no price anywhere. Row 13 fills both E and F, so it is unmatched, gets a
        // volume note with Both set, and H stays 0.
        Assert.Equal([11, 13], rep.Unmatched.Select(u => u.Row));
        Assert.Equal((13, true), (Assert.Single(rep.VolumeNotes).Row, rep.VolumeNotes[0].Both));
        Assert.Equal(0, f2.Cell(13, 8).Value.GetNumber());
    }

    [Fact]
    public void Form_only_gets_formulas_and_keeps_its_prices()
    {
        // A workbook with Ф2 alone: the prices already in G are kept and only formulas are added.
        var src = Books.Save(In("form.xlsx"), ("Ф2", ws => Books.Form(ws, pricesInG: true)));
        var rep = Run(src, In("out.xlsx"));
        Assert.True(rep.FormOnly);
        Assert.False(rep.FilledExisting);

        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        // Labour keeps its 500, and H8 = G8 × F8 = 500 × 20 = 10000.
        Assert.Equal((500.0, "G8*F8", 10000.0), (f2.Cell(8, 7).Value.GetNumber(), f2.Cell(8, 8).FormulaA1, f2.Cell(8, 8).Value.GetNumber()));
        Assert.Equal(16000, f2.Cell(7, 8).Value.GetNumber());
        // With no price sheet present, X-1's 77 is not reported as priced in the form only.
        Assert.Equal([11, 13], rep.Unmatched.Select(u => u.Row));   // no price in G
        Assert.Empty(rep.PricedInFormOnly);
    }

    [Fact]
    public void Folder_with_the_sheets_in_two_files()
    {
        var folder = Directory.CreateDirectory(In("folder")).FullName;
        var lrv = Books.Save(Path.Combine(folder, "1.xlsm"), ("_ЛРВ", Books.Lrv));
        var rs = Books.Save(Path.Combine(folder, "2.xlsx"), ("_РС", Books.Rs));
        // The folder scan returns the _ЛРВ file, then the _РС file, and null for the missing Ф2
        // source. The output takes the .xlsm extension from the inputs.
        Assert.Equal((lrv, rs, (string?)null), Fo2Generator.FindFolderInputs(folder));
        Assert.Equal(".xlsm", Fo2Generator.OutputExtension(folder));

        var rep = Run(folder, In("out.xlsm"), new GenerateOptions { EmbedPrices = false });
        Assert.Equal(("1.xlsm", "2.xlsx"), (rep.SourceLrv, rep.SourceRs));
        using var wb = new XLWorkbook(In("out.xlsm"));
        // The _РС sheet is copied into the output, so the G links still resolve there.
        Assert.True(wb.Worksheets.Contains("_РС"));
        var f2 = wb.Worksheet("Ф2");
        Assert.Equal(1500, f2.Cell(RowOf(f2, "Кирпич"), 7).Value.GetNumber());
    }

    [Fact]
    public void TN_workbook_priced_from_RES()
    {
        // The TN layout: sheets LRV and RES, with prices one column further right, in G.
        var src = Books.Save(In("tn.xlsx"), ("LRV", Books.Lrv), ("RES", ws =>
        {
            Books.Row(ws, 1, 1, 2, 3, 4, 5, 6, 7);
            Books.Row(ws, 2, 1, "", "", "Затраты труда рабочих", "чел.-ч", "", 500);
            Books.Row(ws, 3, 2, "", "", "Кирпич", "шт", "", 1.5);
        }));
        var rep = Run(src, In("out.xlsx"), new GenerateOptions { EmbedPrices = false });
        Assert.Equal(3, rep.Works);
        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        int brick = RowOf(f2, "Кирпич");
        // Brick resolves to RES G3, 1.5 per шт, and becomes 1.5 × 1000 = 1500 per "1000 шт".
        Assert.Equal(("RES!$G$3*1000", 1500.0), (f2.Cell(brick, 7).FormulaA1, f2.Cell(brick, 7).Value.GetNumber()));
    }

    [Fact]
    public void Materials_sheet_sums_the_quantities_under_a_free_name()
    {
        // An empty sheet already named Материалы forces the generator to pick the next free name.
        var src = Books.Save(In("smeta.xlsx"), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs), ("Материалы", _ => { }));
        var rep = Run(src, In("out.xlsx"), new GenerateOptions { ExtractMaterials = true });
        Assert.Equal(("Материалы (2)", 3), (rep.MaterialsSheet, rep.MaterialsCount));   // the unpriced work line too

        using var wb = new XLWorkbook(In("out.xlsx"));
        var mat = wb.Worksheet("Материалы (2)");
        int brick = RowOf(mat, "Кирпич");
        // E links to Ф2's brick quantity F8 = 4, which is 0.4 × 10, and G is 4 × 1500 = 6000.
        Assert.Equal(("'Ф2'!$F$8", 4.0), (mat.Cell(brick, 5).FormulaA1, mat.Cell(brick, 5).Value.GetNumber()));
        Assert.Equal(6000, mat.Cell(brick, 7).Value.GetNumber());
        // The grand total, 7000, is 1000 above the brick's 6000.
        Assert.Equal(7000, mat.Cell(RowOf(mat, "ИТОГО:"), 7).Value.GetNumber());
        Assert.Equal("СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ", mat.Cell(brick - 1, 3).GetString());
    }

    [Fact]
    public void Periods_add_blocks_with_the_balance_last_on_a_new_and_a_filled_sheet()
    {
        // Each period adds a block six columns wide: Янв at +6 and Фев at +12. With
        // BalanceLastPeriod, the last period receives whatever volume remains.
        var opt = new GenerateOptions { EmbedPrices = false, Periods = ["Янв", "Фев"], BalanceLastPeriod = true };
        var src = Books.Save(In("new.xlsx"), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs));
        Run(src, In("new-out.xlsx"), opt);
        using (var wb = new XLWorkbook(In("new-out.xlsx")))
        {
            var f2 = wb.Worksheet("Ф2");
            int w = RowOf(f2, "Кладка стен"), brick = w + 2;
            // The last period's volume is E minus Янв's volume in K, which is E shifted by six
            // columns.
            Assert.Equal($"E{w}-K{w}", f2.Cell(w, 5 + 12).FormulaA1);
            // Each period repeats the H = G × F pattern on its shifted columns: N = M × L for Янв
            // and T = S × R for Фев.
            Assert.Equal($"M{brick}*L{brick}", f2.Cell(brick, 8 + 6).FormulaA1);
            Assert.Equal($"S{brick}*R{brick}", f2.Cell(brick, 8 + 12).FormulaA1);
        }

        src = Books.Save(In("fill.xlsx"), ("Ф2", ws => Books.Form(ws, pricesInG: false)), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs));
        Run(src, In("fill-out.xlsx"), opt);
        using (var wb = new XLWorkbook(In("fill-out.xlsx")))
        {
            var f2 = wb.Worksheet("Ф2");
            // Row 10 carries its volume in E, so the balance formula subtracts K10 from E10 as on
            // a new sheet.
            Assert.Equal("E10-K10", f2.Cell(10, 5 + 12).FormulaA1);   // scena line: its volume column
            Assert.Equal("M8*L8", f2.Cell(8, 8 + 6).FormulaA1);
            Assert.True(f2.Cell(7, 8 + 6).IsEmpty());                  // a summing work line gets no copies
            Assert.Equal("Фев", f2.Cell(2, 5 + 12).GetString());       // labels three rows above "1 2 3"
        }
        Assert.Equal("ROUND(LOG10(M5),2)", Periods.Shift("ROUND(LOG10(G5),2)", 6));   // a function name is no reference
    }

    [Fact]
    public void Xls_input_is_converted_then_generated()
    {
        // A legacy .xls fixture copied beside the test binaries; it must still generate two works
        // and one resource line with every price found.
        var rep = Run(Path.Combine(AppContext.BaseDirectory, "Data", "smeta.xls"), In("out.xlsx"));
        Assert.Equal((2, 1), (rep.Works, rep.ResourceLines));
        Assert.Empty(rep.Unmatched);
        if (rep.Warning is not null) Assert.Equal(Loc.T("WarnXlsStyles"), rep.Warning);   // read without soffice
        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        Assert.Equal(1000, f2.Cell(RowOf(f2, "Доставка"), 8).Value.GetNumber());
    }

    [Fact]
    public void Issue_log_lists_every_doubtful_line()
    {
        var src = Books.Save(In("smeta.xlsx"), ("Ф2", ws => Books.Form(ws, pricesInG: false)), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs));
        var rep = Run(src, In("out.xlsx"));
        // Two of these five lines are rows 11 and 13, which have no price.
        Assert.Equal(5, rep.IssueCount);   // two without a price, one converted unit, one priced in the form, one volume
        foreach (var kind in new[] { "KindNoPrice", "KindUnitConv", "KindFormOnly", "KindVolBoth" })
            Assert.Contains(Loc.T(kind), rep.IssueLog);
        Assert.Contains("Неизвестная работа", rep.IssueLog);
        // The log sits beside the output, with the workbook's extension replaced by
        // IssueLog.FileSuffix.
        Assert.Equal(Path.Combine(_dir, "out" + IssueLog.FileSuffix), IssueLog.PathFor(In("out.xlsx")));

        var notes = new GenerateReport { Sheet = "Ф2" };
        // A report with no notes builds no log at all.
        Assert.Null(IssueLog.Build(notes, DateTime.Now));
        notes.GroupNotes.Add(new GroupNote(9, "Кирпич", "ШТ", ResGroup.Material, ResGroup.Labour, 3));
        // One group note and one note for a unit that is both incomparable and unconverted are
        // enough to make a log that names the _РС row field and the bad-unit kind.
        notes.UnitNotes.Add(new UnitNote(10, "Труба", "М", "ШТ", 1, UnitFit.Incomparable));
        var log = IssueLog.Build(notes, DateTime.Now)!;
        Assert.Contains($"{Loc.T("FldRsRow")}", log);
        Assert.Contains(Loc.T("KindUnitBad"), log);
    }

    [Theory]
    [InlineData("not-an-estimate"), InlineData("folder-without-sheets"), InlineData("no-rs"), InlineData("headings-only")]
    public void Refusals_set_the_error_and_throw_nothing(string which)
    {
        // The four refusals are a workbook with no estimate sheets, a folder with none, _ЛРВ
        // without any price sheet, and a _ЛРВ holding only headings.
        string input = which switch
        {
            "not-an-estimate" => Books.Save(In("x.xlsx"), ("Лист1", ws => ws.Cell(1, 1).Value = "x")),
            "folder-without-sheets" => Path.GetDirectoryName(Books.Save(Path.Combine(Directory.CreateDirectory(In("f")).FullName, "x.xlsx"), ("Лист1", _ => { })))!,
            "no-rs" => Books.Save(In("x.xlsx"), ("_ЛРВ", Books.Lrv)),
            _ => Books.Save(In("x.xlsx"), ("_ЛРВ", ws => { Books.Row(ws, 3, 1, 2, 3); Books.Row(ws, 4, "Раздел 1"); }), ("_РС", Books.Rs)),
        };
        var rep = Fo2Generator.Generate(input, In("out.xlsx"), new GenerateOptions());
        // Each refusal comes back as its own localized error text in the report, with no exception
        // raised.
        Assert.Equal(which switch
        {
            "not-an-estimate" => Loc.T("ErrNotSmeta", "Ф2"),
            "folder-without-sheets" => Loc.T("ErrFolderNoSheets"),
            "no-rs" => Loc.T("ErrNoRs"),
            _ => Loc.T("ErrNoWorks"),
        }, rep.Error);
    }

    [Fact]
    public void Three_languages_hold_every_key_and_switch()
    {
        // Reads the three private language tables by reflection and compares their sorted key
        // sets, so a key added to one table only fails here.
        var keys = new[] { "Cyrl", "Latn", "Ru" }.Select(f => ((Dictionary<string, string>)typeof(Loc)
            .GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!).Keys.Order().ToList()).ToList();
        Assert.Equal(keys[0], keys[1]);
        Assert.Equal(keys[0], keys[2]);

        int changed = 0;
        void Count() => changed++;
        Loc.Changed += Count;
        try
        {
            Loc.Set(Lang.Ru);
            Loc.Set(Lang.Ru);
            // Setting Ru twice counts one change, so Changed fires only when the language actually
            // differs.
            Assert.Equal(("Файл", 1), (Loc.T("BtnFile"), changed));
            Loc.Set(Lang.UzLatn);
            Assert.Equal(("Fayl", 2), (Loc.T("BtnFile"), changed));
        }
        finally { Loc.Changed -= Count; Loc.Set(Lang.UzCyrl); }
    }

    [Fact]
    public void TnRes_parses_blocks_resolves_and_plans_the_RES_formulas()
    {
        using var wb = new XLWorkbook();
        var res = wb.AddWorksheet("RES");
        Books.Row(res, 1, "", "ПРЯМЫЕ ЗАТРАТЫ");
        Books.Row(res, 2, "", "ЗАРАБОТНАЯ ПЛАТА");
        Books.Row(res, 3, 1, 2, 3);
        Books.Row(res, 4, "ТРУДОВЫЕ РЕСУРСЫ");
        Books.Row(res, 5, 1, "001", "", "Затраты труда рабочих", "чел.-ч", 20, 500);
        Books.Row(res, 6, "", "", "", "ИТОГО");
        Books.Row(res, 7, "СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ");
        Books.Row(res, 8, 2, "002", "", "Кирпич", "шт", "4000", 1.5);
        Books.Row(res, 9, "", "", "", "ИТОГО");
        Books.Row(res, 10, "", "", "", "ТРАНСПОРТНЫЕ РАСХОДЫ", "", 3);
        Books.Row(res, 11, "", "", "", "ВСЕГО");
        Books.Row(res, 12, "", "", "", "ВСЕГО");

        var tn = TnRes.Parse(res);
        Assert.Equal(2, tn.Blocks.Count);
        // Two priced blocks are found, labour and materials. The grand row is the last ВСЕГО, row
        // 12, not row 11.
        Assert.Equal((12, "ТРУД", "МАТ"), (tn.GrandRow, tn.CategoryAt(5), tn.CategoryAt(8)));
        // Brick is listed per шт but asked for per "1000 шт", which gives the factor 1000.
        Assert.Equal(new PriceHit(8, 1000, UnitFit.Converted), tn.Resolve("", "Кирпич", "1000 шт"));

        var edits = tn.PlanEdits(res, new Dictionary<int, List<string>> { [5] = ["'Ф2'!$F$7"] });
        Assert.Contains(new CellEdit(5, 6, "'Ф2'!$F$7"), edits);
        // F8 holds "4000" as text, so the plan rewrites it as the number 4000 instead of a
        // formula.
        Assert.Contains(new CellEdit(8, 6, null, 4000), edits);          // a number stored as text
        // Row 11 totals the materials ИТОГО in H9 and the transport costs in H10. Row 12 then adds
        // the labour ИТОГО in H6.
        Assert.Contains(new CellEdit(11, 8, "H9+H10"), edits);
        Assert.Contains(new CellEdit(12, 8, "H6+H11"), edits);
        // The wages line in the page header links to the labour total H6.
        Assert.Contains(new CellEdit(2, 7, "H6"), edits);

        // Equipment with no "ВСЕГО ОБОРУДОВАНИЯ" row is still taken out of the other-costs base.
        var eq = wb.AddWorksheet("EQ");
        Books.Row(eq, 1, 1, 2, 3);
        Books.Row(eq, 2, "ТРУДОВЫЕ РЕСУРСЫ");
        Books.Row(eq, 3, 1, "001", "", "Затраты труда рабочих", "чел.-ч", 20, 500);
        Books.Row(eq, 4, "", "", "", "ИТОГО");
        Books.Row(eq, 5, "ОБОРУДОВАНИЕ");
        Books.Row(eq, 6, 2, "003", "", "Насос", "шт", 1, 9000);
        Books.Row(eq, 7, "", "", "", "ИТОГО");
        Books.Row(eq, 8, "", "", "", "ВСЕГО");
        Books.Row(eq, 9, "", "", "", "ПРОЧИЕ ЗАТРАТЫ 10 %");
        Books.Row(eq, 10, "", "", "", "ИТОГО БЕЗ ОБОРУДОВАНИЯ");
        Books.Row(eq, 11, "", "", "", "ИТОГО С ОБОРУДОВАНИЕМ");
        edits = TnRes.Parse(eq).PlanEdits(eq, new Dictionary<int, List<string>>());
        // ВСЕГО adds both block totals: labour H4 and equipment H7.
        Assert.Contains(new CellEdit(8, 8, "H4+H7"), edits);
        // Other costs are 10% of ВСЕГО minus equipment, so the pump's 9000 carries no surcharge.
        Assert.Contains(new CellEdit(9, 8, "(H8-(H7))*10/100"), edits);
        Assert.Contains(new CellEdit(10, 8, "H8-(H7)+H9"), edits);
        // The total with equipment adds H7 back to the total without it.
        Assert.Contains(new CellEdit(11, 8, "H10+(H7)"), edits);
    }

    [Fact]
    public void Units_pick_the_same_unit_then_a_converted_one_then_any()
    {
        var units = new Dictionary<int, string> { [1] = "М", [2] = "М", [3] = "100М", [4] = "Т", [5] = "ШТ", [6] = "КГ" };
        PriceHit? Pick(string unit, int[] rows, int code = 0) => Units.Pick(rows, unit, r => units[r], r => r == code);

        // Rows 1 and 2 are both in М, and the code match puts row 2 first.
        Assert.Equal(new PriceHit(2, 1, UnitFit.Direct), Pick("м", [1, 2, 3], code: 2));
        // "100М" is 100 м, so the price per 100 м becomes a price per metre with the factor 1 /
        // 100 = 0.01.
        Assert.Equal(new PriceHit(3, 0.01, UnitFit.Converted), Pick("м", [3, 5]));
        // A price per tonne, which is 1000 кг, gives a price per kilogram with the factor 1 / 1000
        // = 0.001.
        Assert.Equal(new PriceHit(4, 0.001, UnitFit.Converted), Pick("кг", [4, 5]));
        // Neither ШТ nor КГ converts to м2, so the code-matched row 6 is returned unconverted as
        // Incomparable.
        Assert.Equal(new PriceHit(6, 1, UnitFit.Incomparable), Pick("м2", [5, 6], code: 6));
        Assert.Null(Pick("м", []));
        Assert.Equal("ЧЕЛЧ", Units.Norm("чел.-ч"));
    }

    [Fact]
    public void Money_rounds_half_away_from_zero_like_Excel()
    {
        // The midpoint 0.125 rounds away from zero to 0.13, and −0.125 to −0.13, as Excel's ROUND
        // does.
        Assert.Equal((0.13, -0.13, 2.0), (Money.Round(0.125), Money.Round(-0.125), Money.Round(1.995)));
        Assert.Equal("ROUND(H5/E5,2)", Money.Round("H5/E5"));
    }
}
