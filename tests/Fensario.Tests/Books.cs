using ClosedXML.Excel;

namespace Fensario.Tests;

/// <summary>Small estimate workbooks built for the tests.</summary>
internal static class Books
{
    public static string Save(string path, params (string Name, Action<IXLWorksheet> Fill)[] sheets)
    {
        using var wb = new XLWorkbook();
        foreach (var (name, fill) in sheets) fill(wb.AddWorksheet(name));
        wb.SaveAs(path);
        return path;
    }

    public static void Row(IXLWorksheet ws, int r, params XLCellValue[] cells)
    {
        for (int c = 0; c < cells.Length; c++) ws.Cell(r, c + 1).Value = cells[c];
    }

    /// <summary>_ЛРВ (or LRV): a work with a labour and a material line, a scena line, a work the prices lack.</summary>
    public static void Lrv(IXLWorksheet ws)
    {
        Row(ws, 1, "ЛОКАЛЬНАЯ РЕСУРСНАЯ ВЕДОМОСТЬ");
        Row(ws, 3, 1, 2, 3, 4, 5);
        Row(ws, 4, "Раздел 1. Стены");
        Row(ws, 5, 1, "E01-1", "Кладка стен", "м3", 10);
        Row(ws, 6, "1.1", "", "Затраты труда рабочих", "чел.-ч", 2);
        Row(ws, 7, "1.2", "", "Кирпич", "1000 шт", 0.4);
        Row(ws, 8, 2, "СЦЕНА", "Доставка", "т", 5);
        Row(ws, 9, 3, "E99-9", "Неизвестная работа", "м2", 3);
        Row(ws, 10, "Итого по локальной смете");
    }

    /// <summary>_РС: labour 500 per чел.-ч, brick 1.5 per шт, delivery 200 per т (price in F).</summary>
    public static void Rs(IXLWorksheet ws)
    {
        Row(ws, 1, 1, 2, 3, 4, 5, 6);
        Row(ws, 2, "ТРУДОВЫЕ РЕСУРСЫ");
        Row(ws, 3, 1, "", "Затраты труда рабочих", "чел.-ч", "", 500);
        Row(ws, 4, "СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ");
        Row(ws, 5, 2, "", "Кирпич", "шт", "", 1.5);
        Row(ws, 6, 3, "", "Доставка", "т", "", 200);
    }

    /// <summary>An existing Ф2: the same lines as <see cref="Lrv"/> with quantities, plus a line priced in the form only.</summary>
    public static void Form(IXLWorksheet ws, bool pricesInG)
    {
        Row(ws, 1, "Ф2");
        Row(ws, 5, 1, 2, 3, 4, 5, 6, 7, 8);
        Row(ws, 6, "Раздел 1. Стены");
        Row(ws, 7, 1, "E01-1", "Кладка стен", "м3", 10);
        Row(ws, 8, "1.1", "", "Затраты труда рабочих", "чел.-ч", "", 20, pricesInG ? 500 : "");
        Row(ws, 9, "1.2", "", "Кирпич", "1000 шт", "", 4, pricesInG ? 1500 : "");
        Row(ws, 10, 2, "СЦЕНА", "Доставка", "т", 5, "", pricesInG ? 200 : "");
        Row(ws, 11, 3, "E99-9", "Неизвестная работа", "м2", 3);
        Row(ws, 12, 4, "X-1", "Работа по цене формы", "шт", 2, "", 77);
        Row(ws, 13, 5, "X-2", "Работа с двумя объёмами", "шт", 2, 3);
    }
}
