/*
 * Tests the licence gate. A class fixture starts the local Python licence server on a free
 * loopback port, and each test builds LicenseModel instances with a fresh state file and a
 * defaults object it shares with its usage counters. The server refuses codes, seats and trials
 * and answers checks with an unknown status, so those tests assert that the gate stays locked and
 * the message matches. The rest call the static rules for licence state, warnings, update banners,
 * machine and activation codes and usage counters with fixed dates.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Daltarel.Core.Licensing;

namespace Daltarel.Core.Tests;

/// <summary>The licence-server stand-in (stubs/licence-server) on a free loopback port.</summary>
public sealed class LicenceServer : IDisposable
{
    readonly Process _server;
    public Uri Base { get; }

    public LicenceServer()
    {
        // Walks up from the test binary folder until it finds the server script, wherever the
        // build output sits.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "stubs", "licence-server", "server.py"))) dir = dir.Parent;
        // Binding to port 0 lets the system choose a free port, which is read back and released
        // for the server to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Standard output is redirected so the constructor can wait for the server's first line.
        _server = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(dir.FullName, "stubs", "licence-server", "server.py"), port.ToString()])
            { RedirectStandardOutput = true })!;
        // Blocks until the server reports listening, so no test calls it before it accepts
        // connections.
        Assert.Equal("listening", _server.StandardOutput.ReadLine());
        Base = new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Kills the server process when the fixture is disposed after the class's tests.
    /// </summary>
    public void Dispose() { _server.Kill(); _server.Dispose(); }
}

/// <summary>J31-J40: the licence gate, its server calls against the refusing stand-in, and its rules.</summary>
public class LicenceJobTests(LicenceServer server) : IClassFixture<LicenceServer>
{
    const string Machine = "ZR-ABCD-EFGH";
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own defaults, shared by its
    /// models and usage counters.
    /// </summary>
    readonly MemoryDefaults _defaults = new();

    LicenseModel Model(DateTime? now = null)
    {
        // Each model gets a fresh state file, so no licence carries over between models.
        var storage = new FileStorage(Path.Combine(Support.TempDir(), "state.bin"), _defaults);
        // The release string is "5"; when now is given, the model's clock always returns it.
        return new LicenseModel(new LicenseStore(storage, Machine), new LicenseClient(server.Base),
            new UsageCounters(_defaults, Machine), _defaults, "5", now is { } n ? () => n : null);
    }

    /// <summary>
    /// Builds a token in the ZN1 shape: the payload as unpadded base64url between dots, then a
    /// signature field of the right length filled with A, so parsing gets as far as checking the
    /// signature.
    /// </summary>
    static string Token(string payloadJson) =>
        "ZN1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
        + "." + new string('A', License.SignatureChars);

    /// <summary>
    /// An annual licence for this machine whose lease ends eleven days before it expires; each
    /// field can be overridden.
    /// </summary>
    static LicensePayload Payload(LicenseKind kind = LicenseKind.Annual, string machine = Machine,
        string issued = "2026-01-01", string expires = "2026-12-31", string lease = "2026-12-20") =>
        new() { V = 1, Id = "L1", Product = "daltarel", Kind = kind, Machine = machine, Issued = issued, Expires = expires, LeaseUntil = lease };

    [Fact]
    public async Task LaunchWithNothingInstalledIsLocked()
    {
        var m = Model();
        await m.Launch();
        Assert.True(m.IsLocked);
        Assert.Equal(LicenseStatus.None, m.State.Status);
        Assert.Equal(Loc.T("gate.none.title"), m.Status.Title);
        Assert.True(m.Status.ShowsInput);
    }

    [Fact]
    public async Task AppliedCodesAndTokensAreRefused()
    {
        var m = Model();
        // A well-formed activation code in lower case reaches the server, which answers that it is
        // unknown.
        await m.ApplyText("zrn-1234-abcd-efgh", "PC", Loc.Lang.En);
        Assert.Equal(Loc.T("gate.error.unknownCode"), m.Message);
        Assert.False(m.Busy);

        // The token is found inside surrounding text and brackets but fails its signature, as does
        // a token with an empty payload.
        await m.ApplyText("Your key:\n<" + Token("""{"v":1,"id":"L1","product":"daltarel"}""") + ">", "PC", Loc.Lang.En);
        Assert.Equal(GateWords.ParseError(LicenseParseError.BadSignature), m.Message);
        Assert.Equal(LicenseParseError.BadSignature, License.Read(Token("{}")).Error);

        await m.ApplyText("no key here", "PC", Loc.Lang.En);
        Assert.Equal(GateWords.ParseError(LicenseParseError.NotFound), m.Message);
        // None of the refused inputs unlocks the gate or stores a token.
        Assert.True(m.IsLocked);
        Assert.Null(m.Store.Token);
    }

    [Fact]
    public async Task FreeingASeatIsRefusedAndRemovesNothing()
    {
        var m = Model();
        await m.DeactivateThisMachine();   // no licence: nothing to unlink, no call
        Assert.Null(m.Message);

        // Freeing another seat is refused: the unlink-failed message shows, the gate stays locked
        // and Busy is cleared.
        await m.DeactivateSeat(new Seat("ZR-0000-0000", "Other", null, "windows"), "ZRN-1234-ABCD-EFGH", "PC", Loc.Lang.En);
        Assert.Equal(Loc.T("license.unlinkFailed"), m.Message);
        Assert.True(m.IsLocked);
        Assert.False(m.Busy);
    }

    [Fact]
    public async Task DailyCheckAnswersUnknownAndTheGateStaysShut()
    {
        var m = Model();
        await m.Launch();
        Assert.False(m.CheckDue());   // no licence, nothing to check
        // Even forced, the daily check records no last-check time when there is no licence.
        m.MaybeCheckDaily(force: true);
        Assert.Null(_defaults.Get(LicenseModel.LastCheckKey));
        await m.RunCheck();
        Assert.True(m.IsLocked);

        // Calls the server directly with the usage items; it answers unknown.
        var r = await m.Client.Check("L1", Machine, m.Release, m.Usage.QueryItems);
        Assert.Equal("unknown", r!.Status);
        // The same unknown answer reads as no licence normally and as a lost seat when the network
        // had been blocking.
        m.ApplyCheck(r, wasBlockedByNetwork: false);
        Assert.True(m.IsLocked);
        Assert.Equal(Loc.T("gate.none.title"), m.Status.Title);
        m.ApplyCheck(r, wasBlockedByNetwork: true);
        Assert.Equal(Loc.T("gate.seatLost.title"), m.Status.Title);
    }

    [Fact]
    public async Task TrialIsRefused()
    {
        var m = Model();
        m.DemoEmail = " me@example.org ";
        // A trial callback answering null shows the generic trial failure; one answering text
        // shows that text as the message.
        await m.StartDemo(() => Task.FromResult<string?>(null), Loc.Lang.En);
        Assert.Equal(Loc.T("gate.error.trialFailed"), m.Message);
        Assert.True(m.IsLocked);

        await m.StartDemo(() => Task.FromResult<string?>("no graphics"), Loc.Lang.En);
        Assert.Equal("no graphics", m.Message);

        await m.RetryDemo();   // no trial installed
        Assert.Equal("no graphics", m.Message);
        await m.DemoCheckOnLaunch();
        Assert.False(m.DemoSessionOk);
    }

    static UpdateInfo Update(int release, string sha = "00", string url = "https://example.org/Daltarel-6-setup.exe") =>
        new() { Release = release, Url = url, Sha256 = sha, Notes = "ru", NotesEn = "en" };

    [Fact]
    public async Task UpdatesAreCheckedNotedAndSavedOnlyWhenTheChecksumMatches()
    {
        // A fixed clock makes the once-a-day banner rule repeatable.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var m = Model(now);
        await m.CheckUpdatesNow(Loc.Lang.En);
        Assert.Equal(Loc.T("update.latest"), m.UpdateStatus);

        // Release 4 is older than the model's release 5, so it is not noted.
        m.NoteUpdate(Update(4));
        Assert.Null(m.Pending);
        m.NoteUpdate(Update(6));
        Assert.Equal(6, m.Banner!.Release);
        Assert.Equal("en", m.Banner.ShownNotes(Loc.Lang.En));
        // After dismissing, the same release stays pending but shows no banner.
        m.DismissBanner();
        m.NoteUpdate(Update(6));
        Assert.Null(m.Banner);
        Assert.Equal(6, m.Pending!.Release);
        m.MarkBannerShown();
        m.NoteUpdate(Update(7));
        Assert.Null(m.Banner);   // shown within the last day

        var dir = Support.TempDir();
        var data = "installer"u8.ToArray();
        // The checksum is given in upper case and still matches, so the comparison ignores case.
        var good = Update(6, UpdateCheck.Sha256Hex(data).ToUpperInvariant());
        var saved = UpdateCheck.Save(data, good, dir);
        // The file name is the last part of the URL; a second save under the same name adds -2.
        Assert.Equal(Path.Combine(dir, "Daltarel-6-setup.exe"), saved.Path);
        Assert.Equal(Path.Combine(dir, "Daltarel-6-setup-2.exe"), UpdateCheck.Save(data, good, dir).Path);
        Assert.Equal(DownloadError.ChecksumMismatch, UpdateCheck.Save([1, 2], good, dir).Error);
        // A plain http URL is refused as BadUrl.
        Assert.Equal(DownloadError.BadUrl, (await UpdateCheck.Download(m.Client, Update(6, url: "http://example.org/a.exe"), dir)).Error);
    }

    [Fact]
    public void WhatsNewAcrossReleases()
    {
        // With 7 and 4 the notes of releases 5 and 6 are shown; with 7 and 0 the release is marked
        // silently; equal values, or 0 first, do nothing.
        var (action, items) = LicenseModel.FirstRunWhatsNew(7, 4);
        Assert.Equal(LicenseModel.FirstRun.Show, action);
        Assert.Equal([5, 6], items);
        Assert.Equal(LicenseModel.FirstRun.MarkSilently, LicenseModel.FirstRunWhatsNew(7, 0).Action);
        Assert.Equal(LicenseModel.FirstRun.Nothing, LicenseModel.FirstRunWhatsNew(7, 7).Action);
        Assert.Equal(LicenseModel.FirstRun.Nothing, LicenseModel.FirstRunWhatsNew(0, 3).Action);
        var m = Model();
        m.SeenRelease = 7;
        Assert.Equal(7, m.SeenRelease);
    }

    [Fact]
    public void LicenceRulesJudgeThePayload()
    {
        // The lease end day still counts as Ok, the next day needs the network, a day past expiry
        // is Expired, and another machine's licence is WrongMachine even then.
        Assert.Equal(LicenseStatus.Ok, License.StateOf(Payload(), Machine, "2026-12-20").Status);
        Assert.Equal(LicenseStatus.NeedNetwork, License.StateOf(Payload(), Machine, "2026-12-21").Status);
        Assert.Equal(LicenseStatus.Expired, License.StateOf(Payload(), Machine, "2027-01-01").Status);
        Assert.Equal(LicenseStatus.WrongMachine, License.StateOf(Payload(machine: "ZR-0000-0000"), Machine, "2027-01-01").Status);

        // Thirty days before expiry the warning counts those days; with expiry half a year away it
        // counts the 19 days to the lease end and sets its flag; travel and demo licences give no
        // warning here.
        Assert.Equal(new LicenseWarning(false, 30), License.Warning(Payload(), "2026-12-01"));
        Assert.Equal(new LicenseWarning(true, 19), License.Warning(Payload(expires: "2027-06-30"), "2026-12-01"));
        Assert.Null(License.Warning(Payload(LicenseKind.Travel, expires: "2027-06-30"), "2026-12-01"));
        Assert.Null(License.Warning(Payload(LicenseKind.Demo), "2026-12-30"));
        // A licence issued a week before it expires gets a warning threshold of 3.
        Assert.Equal(3, License.ExpiryWarnThreshold(Payload(issued: "2026-12-24")));
    }

    [Fact]
    public void StoreKeepsTheLatestDayAndTheRevocation()
    {
        var store = new LicenseStore(new MemoryStorage(), Machine);
        var now = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        // Today never moves back: a clock five days behind still gives the latest day seen, and a
        // later floor raises it.
        Assert.Equal("2026-12-14", store.Today(now));
        Assert.Equal("2026-12-14", store.Today(now.AddDays(-5)));   // the clock set back
        Assert.Equal("2026-12-20", store.Today(now, floor: "2026-12-20"));

        // Revocation sticks: refreshing keeps it and a later ok answer with a token does not lift
        // it; only Clear returns the state to None.
        Assert.Equal(LicenseStatus.Revoked, store.ApplyCheck(new CheckResponse("revoked", null, null), now).Status);
        Assert.Equal(LicenseStatus.Revoked, store.Refresh(now).Status);
        Assert.Equal(Loc.T("gate.revoked.title"), GateWords.Status(store.State, false, Machine).Title);
        Assert.Equal(LicenseStatus.Revoked, store.ApplyCheck(new CheckResponse("ok", Token("{}"), null), now).Status);
        store.Clear(now);
        Assert.Equal(LicenseStatus.None, store.State.Status);
    }

    [Fact]
    public void MachineAndActivationCodes()
    {
        var real = "4C4C4544-0042-3510-8052-B4C04F4E3732";
        // The first identifier decides the code when it is accepted; the all-F identifier is
        // passed over for the second value, and a repeated pattern with a blank second value falls
        // back to the host name callback.
        Assert.Equal(MachineCode.CodeFor(real), MachineCode.Choose(real, "guid", () => "host"));
        Assert.Equal(MachineCode.CodeFor("guid"), MachineCode.Choose("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "guid", () => "host"));
        Assert.Equal(MachineCode.CodeFor("host"), MachineCode.Choose("ABABABAB-ABAB-ABAB-ABAB-ABABABABABAB", " ", () => "host"));
        var code = MachineCode.CodeFor(real);
        Assert.Matches("^ZR-[0-9A-Z]{4}-[0-9A-Z]{4}$", code);
        // Canonical accepts lower case and spaces for dashes and returns the upper-case dashed
        // form.
        Assert.Equal(code, MachineCode.Canonical(code.ToLowerInvariant().Replace("-", " ")));
        // Letters I, O and L are read as 1, 0 and 1, while a code containing U is rejected.
        Assert.Equal("ZR-1010-ABCD", MachineCode.Canonical("zr-iolo-abcd"));
        Assert.Null(MachineCode.Canonical("ZR-UUUU-ABCD"));

        // Activation codes are trimmed, upper-cased and dashed; three groups or a machine code are
        // rejected.
        Assert.Equal("ZRN-1234-ABCD-EFGH", ActivationCode.Parse(" zrn 1234 abcd efgh "));
        Assert.Null(ActivationCode.Parse("ZRN-1234-ABCD"));
        Assert.Null(ActivationCode.Parse(Machine));

        // A placeholder vendor string or a blank name falls back to the given label, and long
        // names are cut to 80 characters.
        Assert.Equal("PC", GateWords.SeatLabel("To Be Filled By O.E.M.", "PC"));
        Assert.Equal("PC", GateWords.SeatLabel("  ", "PC"));
        Assert.Equal(new string('x', 80), GateWords.SeatLabel(new string('x', 100), "PC"));
    }

    [Fact]
    public void UsageCountersAddUpAndGoIntoTheQuery()
    {
        var u = new UsageCounters(_defaults, Machine);
        u.AddLaunch(); u.AddLaunch();
        u.AddExport(3);
        // 50 and 130 seconds make 180, reported as 3 minutes.
        u.AddActiveSeconds(50); u.AddActiveSeconds(130); u.AddActiveSeconds(-10);
        Assert.Equal([("launches", "2"), ("exports", "3"), ("minutes", "3"), ("platform", "windows")],
            u.QueryItems.Take(4));
        // Counters persist in the defaults under the machine code, so a new instance for this
        // machine reads 2 launches and one for another machine reads 0.
        Assert.Equal(2, new UsageCounters(_defaults, Machine).Launches);
        Assert.Equal(0, new UsageCounters(_defaults, "ZR-OTHE-R000").Launches);
    }
}
