using Fensario.Core;
using Fensario.Licensing;
using System.Linq;
using System.Windows;

namespace Fensario.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        LangBox.ItemsSource = LanguageSetting.All.Select(Loc.Name).ToList();
        LangBox.SelectedIndex = LanguageSetting.All.ToList().IndexOf(Loc.Current);
        VersionText.Text = AppInfo.VersionLabel;
        // Set after the combo is filled so the SelectedIndex assignment above is not treated as a
        // user language choice.
        _loaded = true;   // the combo is filled; a language change from here on is the user's
        // A language switch re-renders the licence texts from the current state.
        Loc.Changed += () => { if (_state is { } s) ShowLicense(s); };
    }

    public MainWindow(LicenseManager license, LicenseState state) : this()
    {
        _license = license;
        // Hooks run only when a licence manager is supplied; the parameterless constructor leaves
        // generation ungated.
        _vm.MayGenerate = MayGenerate;
        _vm.DocumentSaved = SpendTrialDocument;
        ShowLicense(state);
        SyncInBackground();          // best-effort
    }
    private readonly LicenseManager? _license;
    private LicenseState? _state;
    private bool _loaded;

    /// <summary>Gate a generation against the latest licence state rather than the state shown
    /// in the window. Opens the activation window when the trial is spent.
    /// Returns whether the document may be generated.</summary>
    private bool MayGenerate()
    {
        if (_license is null) return true;
        // The licence is re-evaluated on every attempt so a trial used up elsewhere, or by a
        // background sync, is seen before generating.
        var fresh = _license.Evaluate();
        ShowLicense(fresh);
        if (fresh.CanRun) return true;

        var win = new ActivationWindow(_license, fresh) { Owner = this };
        win.ShowDialog();
        // The activation window may have changed the state (activated or not), so whatever it
        // returns is shown and used as the answer.
        ShowLicense(win.State);
        return win.State.CanRun;
    }

    /// <summary>A document was generated and saved. The trial spends on successful exports, not on
    /// app launches.</summary>
    private void SpendTrialDocument()
    {
        if (_license is null) return;
        // Consume returns the post-spend state; a sync follows so the server learns of the use.
        ShowLicense(_license.Consume());
        SyncInBackground();
    }

    /// <summary>Quiet renewal against the licence server, off the UI thread.</summary>
    private void SyncInBackground()
    {
        if (_license is null) return;
        System.Threading.Tasks.Task.Run(async () =>
        {
            var state = await _license.SyncAsync(AppInfo.Version).ConfigureAwait(false);
            // Labels belong to the UI thread, so the synced state is marshalled back before it is
            // shown.
            Dispatcher.Invoke(() => ShowLicense(state));
        });
    }

    private void Lang_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignore the selection changes raised while the combo is being filled.
        if (!_loaded || LangBox.SelectedIndex < 0) return;
        var lang = LanguageSetting.All[LangBox.SelectedIndex];
        Loc.Set(lang);
        LanguageSetting.Save(lang);
        _vm.RefreshLanguage();
    }

    private void ShowLicense(LicenseState state)
    {
        _state = state;
        LicenseChip.Text = LicenseText.Banner(state);
        LicenseChip.Visibility = state.Perpetual ? Visibility.Collapsed : Visibility.Visible;
        // A licensed user sees a licence button; every other status is offered activation.
        LicenseButton.Content = Loc.T(state.Status == LicenseStatus.Licensed ? "BtnLicense" : "BtnActivateShort");
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        if (_license is null) return;
        var win = new ActivationWindow(_license, _license.Evaluate()) { Owner = this };
        win.ShowDialog();
        ShowLicense(win.State);
        // Closing the window after the activation dialog ends with an unusable licence keeps the
        // app from being used unlicensed.
        if (!win.State.CanRun) Close();
    }

    // ----- drag & drop -----

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = HasExcel(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        var path = ExcelPath(e);
        if (path != null) _vm.OnFileDropped(path);
    }

    private static bool HasExcel(DragEventArgs e) => ExcelPath(e) != null;

    private static string? ExcelPath(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return null;
        // The first dropped item that is a folder or has an Excel extension wins; other dropped
        // items are ignored.
        return files.FirstOrDefault(f => System.IO.Directory.Exists(f)
            || f.EndsWith(".xlsx", System.StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".xlsm", System.StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".xls", System.StringComparison.OrdinalIgnoreCase));
    }
}
