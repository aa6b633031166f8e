using ClosedXML.Excel;
using Fensario.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Loc's language is process-wide

namespace Fensario.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fensario-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string In(string name) => Path.Combine(_dir, name);

    private static GenerateReport Run(string input, string output, GenerateOptions? opt = null)
    {
        var rep = Fo2Generator.Generate(input, output, opt ?? new GenerateOptions());
        Assert.True(rep.Ok, rep.Error);
        return rep;
    }

    private static int RowOf(IXLWorksheet ws, string name) =>
        ws.Column(3).CellsUsed().First(c => c.GetString() == name).Address.RowNumber;

    [Theory, InlineData(false), InlineData(true)]
    public void New_sheet_from_one_workbook(bool embed)
    {
        var src = Books.Save(In("smeta.xlsx"), ("_ЛРВ", Books.Lrv), ("_РС", Books.Rs));
        var rep = Run(src, In("out.xlsx"), new GenerateOptions { EmbedPrices = embed });
        Assert.Equal((3, 2), (rep.Works, rep.ResourceLines));
        Assert.True(rep.RowsWritten > 6);

        using var wb = new XLWorkbook(In("out.xlsx"));
        var f2 = wb.Worksheet("Ф2");
        int w = RowOf(f2, "Кладка стен");
        Assert.Equal($"SUM(H{w + 1}:H{w + 2})", f2.Cell(w, 8).FormulaA1);
        Assert.Equal(10 * 2 * 500 + 10 * 0.4 * 1500, f2.Cell(w, 8).Value.GetNumber());
        Assert.Equal(1600, f2.Cell(w, 7).Value.GetNumber());
        Assert.Equal(embed ? "" : "_РС!$F$5*1000", f2.Cell(w + 2, 7).FormulaA1);
        Assert.Equal(1500, f2.Cell(w + 2, 7).Value.GetNumber());
        Assert.Equal(("ТРУД", "МАТ"), (f2.Cell(w + 1, 10).GetString(), f2.Cell(w + 2, 10).GetString()));
        Assert.Equal(1000, f2.Cell(RowOf(f2, "Доставка"), 8).Value.GetNumber());
        Assert.Equal("ND", f2.Cell(RowOf(f2, "Неизвестная работа"), 7).GetString());
        Assert.Equal("Неизвестная работа", Assert.Single(rep.Unmatched).Name);
        // The summary below the body sums the lines by their J tags.
        Assert.Equal(10000, f2.Cell(RowOf(f2, "ЗАРПЛАТА (В Т.Ч. СОЦСТРАХ)"), 8).Value.GetNumber());
    }
}
