/*
 * Runs the quick window. The user picks a workbook or folder by browsing or dropping it, sets the
 * options, and Generate runs Fo2Generator.Generate on a worker thread into a temp file. That file
 * is then moved to a path chosen in a Save dialog. InputPath and IsBusy feed CanRun, and a real
 * change to either re-queries the Generate command. The optional MayGenerate gate is consulted
 * before any work, and DocumentSaved fires only once the move has succeeded. After saving, an
 * issue log may be written beside the workbook, and the report is folded into one Status line
 * whose segments are joined by Sep.
 */
using Fensario.Core;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;

namespace Fensario.App;

/// <summary>The quick window's state: pick a file or folder, set the options, Generate.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Asked before each generation; false stops the run with the trial-over status. When null,
    /// generation is never gated.
    /// </summary>
    public Func<bool>? MayGenerate { get; set; }
    /// <summary>
    /// Invoked after the temp file is moved to the chosen path; not after a generation failure or a
    /// cancelled Save dialog.
    /// </summary>
    public Action? DocumentSaved { get; set; }

    /// <summary>Longest full path Excel opens.</summary>
    private const int ExcelMaxPath = 218;
    private const string Sep = "   ·   ";
    /// <summary>
    /// Fixed grouping, independent of the user's culture, so Cnt(1234567) gives "1 234 567".
    /// </summary>
    private static readonly NumberFormatInfo Nfi = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ".",
        NumberGroupSizes = [3]
    };

    private static string Cnt(int v) => v.ToString("#,##0", Nfi);

    private string _inputPath = "";
    private bool _embedPrices = true;
    private bool _balanceLastPeriod = true;
    private bool _extractMaterials;
    private bool _cumulative;
    private bool _isBusy;
    /// <summary>
    /// Assigned in the constructor from Loc, so it is never null once construction finishes.
    /// </summary>
    private string _status = null!;

    public MainViewModel()
    {
        BrowseCommand = new RelayCommand(Browse);
        BrowseFolderCommand = new RelayCommand(BrowseFolder);
        // CanRun doubles as the can-execute check, so the button is disabled while busy or while
        // the path does not exist.
        GenerateCommand = new RelayCommand(async () => await GenerateAsync(), CanRun);
        _status = Loc.T("StatusInitial");
    }

    /// <summary>Called by the window when a file is dropped on it.</summary>
    public void OnFileDropped(string path) => SetFile(path);

    /// <summary>Re-renders every existing text from the current language.</summary>
    public void RefreshLanguage()
    {
        // With no path, shows the initial text. While busy, it leaves the progress text alone.
        // Otherwise SetFile rebuilds the chosen-file or folder text, replacing any summary left by
        // the last run.
        if (InputPath.Length == 0) Status = Loc.T("StatusInitial"); else if (!IsBusy) SetFile(InputPath);
    }

    /// <summary>Upper bound on the number of periods.</summary>
    public const int MaxPeriods = 48;

    /// <summary>The period sheet titles as entered: a comma-separated list or a bare count
    /// (which yields that many blank titles). Empty when cumulative mode is off.
    /// Passed on as <c>GenerateOptions.Periods</c>.</summary>
    private string[] PeriodNames()
    {
        if (!Cumulative) return [];
        var v = Periods.Trim();
        // "7" yields seven blank titles, "0" or "-2" yields none, and "100" is capped at 48.
        // "1,000" fails to parse, so it falls to the split below and gives ["1","000"].
        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n > 0 ? new string[Math.Min(n, MaxPeriods)].Select(_ => "").ToArray() : [];
        // "Q1, Q2,,Q3" gives ["Q1","Q2","Q3"], because empty entries are dropped and the rest are
        // trimmed.
        return v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(MaxPeriods).ToArray();
    }

    private string _periods = "";
    public string Periods
    {
        get => _periods;
        set => Set(ref _periods, value);
    }


    public string InputPath
    {
        get => _inputPath;
        // Only an actual change re-queries the Generate command's enabled state.
        set { if (Set(ref _inputPath, value)) RefreshCommands(); }
    }
    public bool EmbedPrices
    {
        get => _embedPrices;
        set => Set(ref _embedPrices, value);
    }
    public bool ExtractMaterials
    {
        get => _extractMaterials;
        set => Set(ref _extractMaterials, value);
    }
    public bool Cumulative
    {
        get => _cumulative;
        set => Set(ref _cumulative, value);
    }
    public bool BalanceLastPeriod
    {
        get => _balanceLastPeriod;
        set => Set(ref _balanceLastPeriod, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { if (Set(ref _isBusy, value)) RefreshCommands(); }
    }

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public RelayCommand BrowseCommand { get; }
    public RelayCommand BrowseFolderCommand { get; }
    public RelayCommand GenerateCommand { get; }

    /// <summary>
    /// Existence is checked on every call, so a file deleted after it was picked disables Generate
    /// at the next re-query.
    /// </summary>
    private bool CanRun() => !IsBusy && InputPath.Length > 0 && (File.Exists(InputPath) || Directory.Exists(InputPath));

    private void RefreshCommands()
    {
        GenerateCommand.RaiseCanExecuteChanged();
    }

    private void Browse()
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("DlgPickFile"),
            Filter = Loc.T("FilterExcel")
        };
        if (dlg.ShowDialog() == true) SetFile(dlg.FileName);
    }

    /// <summary>A folder instead of a file — see <see cref="Fo2Generator.FindFolderInputs"/>.</summary>
    private void BrowseFolder()
    {
        var dlg = new OpenFolderDialog { Title = Loc.T("DlgPickFolder") };
        if (dlg.ShowDialog() == true) SetFile(dlg.FolderName);
    }

    private void SetFile(string path)
    {
        InputPath = path;
        // A file path is taken as is; only a folder is scanned for its inputs.
        if (!Directory.Exists(path)) { Status = Loc.T("FileChosen"); return; }

        var (lrv, rs, tn) = Fo2Generator.FindFolderInputs(path);
        // If both lrv and rs are found, the text says single when they are the same file and split
        // when they differ. If only one is found, the check falls through to tn, and then to the
        // empty-folder text.
        Status = lrv is not null && rs is not null
            ? (lrv == rs ? Loc.T("FoundSingle", Path.GetFileName(lrv)) : Loc.T("FoundSplit", [Path.GetFileName(lrv), Path.GetFileName(rs)]))
            : tn is not null
                ? Loc.T("FoundTn", Path.GetFileName(tn))
                : Loc.T("FolderEmpty");
    }

    private async Task GenerateAsync()
    {
        // Rechecked here because the path may have vanished since the command was last enabled.
        if (!CanRun()) return;
        // Trial budget: the gate refreshes the licence and asks for activation when it is spent.
        if (MayGenerate is { } gate && !gate())
        {
            // Leaves IsBusy untouched, so the window stays usable after the refusal.
            Status = Loc.T("LicTrialOver", Fensario.Licensing.LicenseManager.TrialRuns);
            return;
        }

        IsBusy = true;
        Status = Loc.T("Generating");

        // The options are snapshotted on the UI thread so that the worker never reads bound
        // properties the user can still edit.
        var input = InputPath;
        var embed = EmbedPrices;
        var extractMats = ExtractMaterials;
        var periods = PeriodNames();
        var balance = BalanceLastPeriod;

        var outExt = Fo2Generator.OutputExtension(input);
        // Generate into the user's temp folder, then move it out through the Save dialog.
        var temp = Path.Combine(Path.GetTempPath(), $"Fensario_{Guid.NewGuid():N}{outExt}");
        var rep = await Task.Run(() => Fo2Generator.Generate(input, temp, new GenerateOptions
        {
            EmbedPrices = embed, ExtractMaterials = extractMats, Periods = periods, BalanceLastPeriod = balance
        }));
        if (!rep.Ok)
        {
            // On failure the temp file is removed and busy is cleared before returning, so
            // Generate can be retried.
            TryDelete(temp);
            Status = Loc.T("ErrorPrefix", rep.Error);
            IsBusy = false;
            return;
        }
        // Busy is cleared before the Save dialog so the window is not locked while the user
        // chooses.
        IsBusy = false;

        Status = Loc.T("ReadyPickSave");
        // Folder generation has no single source file to name the result after.
        var folder = Directory.Exists(input);
        // For a folder input the dialog opens in that folder; otherwise it opens in the file's
        // parent.
        var dir = folder ? input : (Path.GetDirectoryName(Path.GetFullPath(input)) ?? "");
        // For example, C:\data\report.xlsx suggests "report_fensario" plus outExt, and the folder
        // C:\data\jobs suggests "jobs_fensario" plus outExt.
        var initialName = ((folder ? new DirectoryInfo(input).Name : Path.GetFileNameWithoutExtension(input))
            + "_fensario" + outExt);

        // Excel opens paths only up to 218 characters, so suggest a shorter name when the
        // folder is long.
        if (dir.Length + 1 + initialName.Length > ExcelMaxPath) initialName = "Ф2_fensario" + outExt;

        string dest;
        // Shows the Save dialog until a move succeeds or the user cancels; each continue reopens
        // it with an updated suggested name.
        while (true)
        {
        var dlg = new SaveFileDialog
        {
            Title = Loc.T("DlgSave"),
            Filter = $"Excel (*{outExt})|*{outExt}",
            DefaultExt = outExt,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = initialName,
        };
        if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
        // Cancelling discards the generated file, and DocumentSaved is not raised.
        if (dlg.ShowDialog() != true) { TryDelete(temp); Status = Loc.T("SaveCancelled"); return; }
        dest = dlg.FileName;

        // Excel opens only up to 218 characters — saving past it produces a file that cannot be
        // reopened. Offer a shorter name instead.
        if (dest.Length > ExcelMaxPath &&
            System.Windows.MessageBox.Show(Loc.T("PathLongBody", dest.Length, ExcelMaxPath),
                Loc.T("PathLongTitle"), System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
        {
            initialName = "Ф2_fensario" + outExt;   // shorten the name, keep the folder
            continue;
        }

        try
        {
            IsBusy = true;
            Status = Loc.T("Saving");
            // overwrite is true because the dialog's OverwritePrompt has already asked the user.
            await Task.Run(() => File.Move(temp, dest, overwrite: true));
        }
        catch (Exception ex)
        {
            IsBusy = false;
            Status = Loc.T("SaveFailed", ex.Message);
            // The retry suggests the name the user last chose, and the temp file is still in
            // place.
            initialName = Path.GetFileName(dest);
            continue;   // temp kept for the retry
        }
        break;
        }

        // Reached only after a successful move, once per generation.
        DocumentSaved?.Invoke();

        // A sidecar .log holds every issue in full. Written next to the saved workbook.
        var logInfo = "";
        if (rep.IssueLog is { Length: > 0 } logText)
        {
            // The log path is derived from the saved workbook's path.
            var logPath = Fensario.Core.IssueLog.PathFor(dest);
            try
            {
                await Task.Run(() => File.WriteAllText(logPath, logText, System.Text.Encoding.UTF8));
                // A failed log write does not undo the save; it is only reported in the status.
                logInfo = Sep + Loc.T("StatLog", Cnt(rep.IssueCount), Path.GetFileName(logPath));
            }
            catch (Exception ex) { logInfo = Sep + Loc.T("StatLogFailed", ex.Message); }
        }

        // FormOnly takes precedence over FilledExisting; if neither is set, the mode is created.
        var modeText = Loc.T(rep.FormOnly ? "ModeFormOnly" : rep.FilledExisting ? "ModeFilled" : "ModeCreated");
        // Source names are shown only when two distinct, non-empty source files were used.
        var sourcesText = !string.IsNullOrEmpty(rep.SourceLrv) && !string.IsNullOrEmpty(rep.SourceRs)
                          && rep.SourceLrv != rep.SourceRs
            ? Sep + rep.SourceLrv + " + " + rep.SourceRs : "";
        var matsText = !string.IsNullOrEmpty(rep.MaterialsSheet)
            ? Sep + Loc.T("StatMaterials", Cnt(rep.MaterialsCount), rep.MaterialsSheet) : "";

        // The same count is labelled as no price in form-only mode and as unmatched otherwise.
        var unmatchedText = rep.Unmatched.Count == 0 ? ""
            : Sep + Loc.T(rep.FormOnly ? "StatNoPrice" : "StatUnmatched", Cnt(rep.Unmatched.Count));
        var priceInFormText = rep.PricedInFormOnly.Count > 0
            ? Sep + Loc.T("StatFormOnly", Cnt(rep.PricedInFormOnly.Count)) : "";

        // Units: a summary line only — the list is too long to show.
        var unitConverted = rep.UnitNotes.Count(n => n.Fit == UnitFit.Converted);
        // Every unit note that is not Converted counts as an issue.
        var unitIssues = rep.UnitNotes.Count - unitConverted;
        var unitText = (unitConverted > 0 ? Sep + Loc.T("StatUnitConv", Cnt(unitConverted)) : "")
                     + (unitIssues > 0 ? Sep + Loc.T("StatUnitBad", Cnt(unitIssues)) : "");
        var groupText = rep.GroupNotes.Count > 0 ? Sep + Loc.T("StatGroup", Cnt(rep.GroupNotes.Count)) : "";
        var codelessText = rep.CodelessNotes.Count > 0 ? Sep + Loc.T("StatCodeless", Cnt(rep.CodelessNotes.Count)) : "";

        var warnText = !string.IsNullOrEmpty(rep.Warning) ? Sep + rep.Warning : "";

        var skipText = rep.SkippedNumbered > 0
            ? Sep + Loc.T("StatSkipped", Cnt(rep.SkippedNumbered)) : "";

        // The segment order is fixed: saved path, mode and rows first, then skipped, sources,
        // materials, prices, units, groups, codeless rows, warning and log.
        Status = Loc.T("StatSaved", dest) + Sep + modeText + ", "
               + Loc.T("StatRows", Cnt(rep.RowsWritten))
               + skipText + sourcesText + matsText + unmatchedText + priceInFormText + unitText + groupText + codelessText
               + warnText + logInfo;
        IsBusy = false;
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed, so the temp file may remain if it is locked.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
