using ClosedXML.Excel;
using ExcelDataReader;

namespace Fensario.Core;

/// <summary>
/// Старый .xls, прочитанный ExcelDataReader в книгу ClosedXML: все листы, только значения
/// (стили источника не переносятся).
/// </summary>
public static class WorkbookLoader
{
    public static XLWorkbook Open(string xlsPath)
    {
        var wb = new XLWorkbook();
        using var fs = File.Open(xlsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var rd = ExcelReaderFactory.CreateReader(fs);
        do
        {
            var ws = wb.AddWorksheet(rd.Name);
            for (int r = 1; rd.Read(); r++)
                for (int c = 0; c < rd.FieldCount; c++)
                    if (rd.GetValue(c) is { } v)
                        ws.Cell(r, c + 1).Value = XLCellValue.FromObject(v);
        } while (rd.NextResult());
        return wb;
    }
}
