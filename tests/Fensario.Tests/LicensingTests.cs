/*
 * Tests for the licensing layer, each one on its own temporary folder holding a state file. Tests
 * build LicenseManager or LicenseStore objects over that file and check trial counting, key
 * rejection, tamper and machine checks, store failure, server sync reports, code and key
 * normalisation, price tiers and the user texts. Several tests open a second manager on the same
 * file to show that state persists between instances. The sync test sets a process-wide
 * environment variable for the server address and clears it in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Fensario.App;
using Fensario.Core;
using Fensario.Licensing;
using Fensario.Stubs;
using Xunit;

namespace Fensario.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh folder, which
    /// Dispose deletes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fensario-lic-").FullName;
    private string Db => Path.Combine(_dir, "license.dat");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Trial_counts_down_fifteen_documents_then_ends()
    {
        var m = new LicenseManager(Db);
        // Both Evaluate calls report 15, so Evaluate reads the count without using a run.
        Assert.Equal((LicenseStatus.Trial, 15), (m.Evaluate().Status, m.Evaluate().RunsLeft));
        // With TrialRuns at 15 the loop consumes 14 times, the i-th call leaving 15 - i, so one
        // run remains; the next Consume ends the trial.
        for (int i = 1; i < LicenseManager.TrialRuns; i++)
            Assert.Equal(15 - i, m.Consume().RunsLeft);
        var over = m.Consume();
        Assert.Equal(LicenseStatus.TrialExpired, over.Status);
        Assert.False(over.CanRun);
        // A new manager on the same file also reads expired, so the spent count is persisted.
        Assert.Equal(LicenseStatus.TrialExpired, new LicenseManager(Db).Evaluate().Status);
    }

    public static TheoryData<string, LicenseFault> RejectedKeys()
    {
        using var ours = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A 68-byte buffer whose first byte is 9, encoded as a key, so the version check rejects
        // it.
        var otherVersion = new byte[68];
        otherVersion[0] = 9;
        return new()
        {
            { "ABCDE-12345", LicenseFault.Malformed },
            { Base32.Group(Base32.Encode(otherVersion), 5), LicenseFault.WrongVersion },
            // Signed with a key of the test's own: the program's public key refuses it.
            { LicenseKey.Issue(MachineId.Current, 50, 1, ours), LicenseFault.WrongMachine },
        };
    }

    [Theory, MemberData(nameof(RejectedKeys))]
    public void Activate_refuses_a_bad_key_with_its_fault_and_keeps_the_state(string key, LicenseFault fault)
    {
        var m = new LicenseManager(Db);
        // Using one run first lets the test check that the stored count is still 14 after the
        // refusal.
        m.Consume();
        var refused = m.Activate(key);
        Assert.Equal((LicenseStatus.TrialExpired, fault), (refused.Status, refused.Fault));
        var after = m.Evaluate();
        Assert.Equal((LicenseStatus.Trial, 14), (after.Status, after.RunsLeft));
    }

    [Fact]
    public void A_record_edited_by_hand_reads_as_tampered()
    {
        new LicenseManager(Db).Consume();
        // Puts base64 of "0" in the trial_runs value but keeps the line's last tab-separated field
        // unchanged.
        var lines = File.ReadAllLines(Db).Select(l => l.StartsWith("trial_runs\t")
            ? "trial_runs\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("0")) + l[l.LastIndexOf('\t')..]
            : l);
        File.WriteAllLines(Db, lines);
        Assert.Equal(LicenseStatus.Tampered, new LicenseManager(Db).Evaluate().Status);
    }

    [Fact]
    public void A_state_file_from_another_machine_reads_damaged()
    {
        new LicenseStore("AAAA-BBBB", Db).Set("trial_runs", "1");
        // The out flag is false when the same machine string reads the value back; a different
        // string gets null and true.
        Assert.Equal("1", new LicenseStore("AAAA-BBBB", Db).Get("trial_runs", out bool same));
        Assert.False(same);
        Assert.Null(new LicenseStore("CCCC-DDDD", Db).Get("trial_runs", out bool damaged));
        Assert.True(damaged);
    }

    [Fact]
    public void Deleting_the_state_file_does_not_restore_the_trial()
    {
        var m = new LicenseManager(Db);
        for (int i = 0; i < 3; i++) m.Consume();
        File.Delete(Db);
        // Three runs used and the file deleted, a new manager still reports 12, so the count
        // survives outside this file.
        Assert.Equal(12, new LicenseManager(Db).Evaluate().RunsLeft);
    }

    [Fact]
    public void A_store_that_cannot_open_gives_error_with_its_message()
    {
        // Opening the store fails, and every call must return Error with a message instead of
        // throwing.
        var m = new LicenseManager(_dir);   // a folder where the state file should be
        foreach (var s in new[] { m.Evaluate(), m.Consume(), m.Activate("x") })
        {
            Assert.Equal((LicenseStatus.Error, LicenseFault.StoreError), (s.Status, s.Fault));
            Assert.NotEmpty(s.Detail);
        }
    }

    [Fact]
    public async Task Sync_on_a_trial_returns_the_local_state()
    {
        var m = new LicenseManager(Db);
        m.Consume();
        var s = await m.SyncAsync("1.0");
        Assert.Equal((LicenseStatus.Trial, 14), (s.Status, s.RunsLeft));
    }

    [Fact]
    public async Task LicenseSync_reports_the_servers_refusal_and_a_missing_server_without_throwing()
    {
        // Nothing listens on this port at first, so the first push reaches no server and must
        // still return a detail.
        int port = FreePort();
        var url = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable(ServerConfig.Variable, url);
        try
        {
            var sync = new LicenseSync(MachineId.Current, "1.0");
            var missing = await sync.PushAsync("TAG", 3);
            Assert.False(missing.Reached);
            Assert.NotEmpty(missing.Detail);
            using (RefusingLicenseServer.Start(url))
            {
                var refused = await sync.PushAsync("TAG", 3);
                Assert.False(refused.Reached);
                Assert.Contains(RefusingLicenseServer.Refusal, refused.Detail);
            }
        }
        finally { Environment.SetEnvironmentVariable(ServerConfig.Variable, null); }
    }

    [Fact]
    public void Machine_code_and_keys_read_the_same_however_typed()
    {
        // Four groups of four uppercase letters or digits joined by dashes.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", MachineId.Current);
        Assert.Equal(MachineId.Fingerprint("ABCD-EFGH"), MachineId.Fingerprint("abcd efgh"));
        Assert.NotEqual(MachineId.Fingerprint("ABCD-EFGH"), MachineId.Fingerprint("ABCD-EFGK"));

        var bytes = Enumerable.Range(1, 68).Select(i => (byte)(i * 7)).ToArray();
        // Groups of three, lowercase and 'o' for '0' still decode to the same 68 bytes; a trailing
        // '!' gives null.
        var typed = Base32.Group(Base32.Encode(bytes), 3).ToLowerInvariant().Replace('0', 'o');
        Assert.Equal(bytes, Base32.Decode(typed, 68));
        Assert.Null(Base32.Decode(typed + "!", 68));
    }

    [Fact]
    public void Price_list_finds_listed_tiers_only()
    {
        // 120 is a listed tier costing 100 in total; 121 is not listed, and null has no price.
        Assert.Equal(100, PriceList.TierOf(120)?.TotalUsd);
        Assert.Equal(1000, PriceList.PriceOf(1200));
        Assert.Null(PriceList.TierOf(121));
        Assert.Null(PriceList.PriceOf(null));
    }

    [Fact]
    public void License_texts_read_the_states_the_manager_returns()
    {
        var m = new LicenseManager(Db);
        var trial = m.Consume();
        Assert.Equal(Loc.T("ActHeadTrial", 14), LicenseText.Head(trial));
        Assert.Equal(Loc.T("LicTrialLeft", 14), LicenseText.Banner(trial));

        // "ABC" is refused as a bad key, and the heading then asks for activation.
        Assert.Equal(Loc.T("LicBadKey"), LicenseText.Notice(m.Activate("ABC")));
        Assert.Equal(Loc.T("ActHeadNeed"), LicenseText.Head(m.Activate("ABC")));

        while (m.Evaluate().CanRun) m.Consume();
        Assert.Equal(Loc.T("LicTrialOver", 15), LicenseText.Notice(m.Evaluate()));

        // Swaps in a fixed value and last field that the manager reads as tampered.
        File.WriteAllLines(Db, File.ReadAllLines(Db).Select(l => l.StartsWith("trial_runs\t") ? "trial_runs\tMQ==\t00" : l));
        Assert.Equal(Loc.T("LicTampered"), LicenseText.Notice(new LicenseManager(Db).Evaluate()));

        var broken = new LicenseManager(_dir).Evaluate();
        Assert.Equal(Loc.T("LicStoreError", broken.Detail), LicenseText.Notice(broken));
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; the listener stops at once so the port
        // is left unused.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
