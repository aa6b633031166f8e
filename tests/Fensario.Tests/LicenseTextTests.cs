using Fensario.App;
using Fensario.Core;
using Fensario.Licensing;
using Xunit;

namespace Fensario.Tests;

public sealed class LicenseTextTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fensario-text-").FullName;
    private string Db => Path.Combine(_dir, "license.dat");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void The_states_the_manager_returns_read_right()
    {
        var m = new LicenseManager(Db);
        var trial = m.Consume();
        Assert.Equal(Loc.T("ActHeadTrial", 14), LicenseText.Head(trial));
        Assert.Equal(Loc.T("LicTrialLeft", 14), LicenseText.Banner(trial));

        Assert.Equal(Loc.T("LicBadKey"), LicenseText.Notice(m.Activate("ABC")));
        Assert.Equal(Loc.T("ActHeadNeed"), LicenseText.Head(m.Activate("ABC")));

        while (m.Evaluate().CanRun) m.Consume();
        Assert.Equal(Loc.T("LicTrialOver", 15), LicenseText.Notice(m.Evaluate()));

        File.WriteAllLines(Db, File.ReadAllLines(Db).Select(l => l.StartsWith("trial_runs\t") ? "trial_runs\tMQ==\t00" : l));
        Assert.Equal(Loc.T("LicTampered"), LicenseText.Notice(new LicenseManager(Db).Evaluate()));

        var broken = new LicenseManager(_dir).Evaluate();
        Assert.Equal(Loc.T("LicStoreError", broken.Detail), LicenseText.Notice(broken));
    }
}
