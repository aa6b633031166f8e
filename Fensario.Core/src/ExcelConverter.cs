/*
 * Converts a legacy .xls workbook to .xlsx by automating an installed Excel through COM on a
 * separate STA thread. TryConvert waits up to three minutes and reports success only if the
 * conversion returned true and the destination file exists. ConvertCore opens the source
 * read-only, saves it in the new format, then closes Excel and releases its COM objects.
 */
using System.Runtime.Versioning;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fensario.Core;

/// <summary>
/// Конвертация старого формата .xls → .xlsx через установленный MS Excel (Windows COM).
/// </summary>
[SupportedOSPlatform("windows")]
public static class ExcelConverter
{
    /// <summary>true, если Excel доступен и файл успешно переконвертирован.</summary>
    public static bool TryConvert(string srcXls, string destXlsx)
    {
        bool ok = false;
        // Автоматизация Excel выполняется в отдельном STA-потоке.
        var t = new Thread(() =>
        {
            try { ok = ConvertCore(srcXls, destXlsx); }
            catch { ok = false; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        // On timeout the worker thread is not stopped, but as a background thread it does not keep
        // the process alive.
        if (!t.Join(TimeSpan.FromMinutes(3))) return false;
        return ok && File.Exists(destXlsx);
    }

    private static bool ConvertCore(string src, string dest)
    {
        Type? ty = Type.GetTypeFromProgID("Excel.Application");
        if (ty is null) return false;
        dynamic? app = null;
        dynamic? wb = null;
        try
        {
            app = Activator.CreateInstance(ty);
            if (app is null) return false;
            app.Visible = false;
            app.DisplayAlerts = false;
            app.AskToUpdateLinks = false;
            app.EnableEvents = false;
            if (File.Exists(dest)) File.Delete(dest);
            wb = app.Workbooks.Open(src, 0, true); // ReadOnly
            wb.SaveAs(dest, 51);                   // xlOpenXMLWorkbook
            return true;
        }
        finally
        {
            // Close(false) discards changes. Each cleanup call has its own catch, so a failing
            // Close still lets Quit and the releases run.
            try { if (wb is not null) wb.Close(false); } catch { }
            try { if (app is not null) app.Quit(); } catch { }
            if (wb is not null) Marshal.ReleaseComObject(wb);
            if (app is not null) Marshal.ReleaseComObject(app);
        }
    }
}
