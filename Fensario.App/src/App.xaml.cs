using System.Windows;
using Fensario.Core;
using Fensario.Licensing;

namespace Fensario.App;

/// <summary>The start: the stored language, the licence evaluated, the main window showing it.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Loc.Set(LanguageSetting.Load());
        var license = new LicenseManager();
        new MainWindow(license, license.Evaluate()).Show();
    }
}
