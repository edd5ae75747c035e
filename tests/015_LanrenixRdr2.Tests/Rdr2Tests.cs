/*
 * Tests run Rdr2Controller over FakeNative, a scripted story game that records every write, and
 * check admission, request validation and guarded commits. InTick first ticks once to observe a
 * story frame, then ticks again with a callback that calls the private ExecuteBody by reflection
 * during that tick's first GameTimer read. The other classes cover the weapon ledger's nonce
 * rules, startup checks on the process image, wire encoding, the current-weapon sweep while
 * holstered, and the pause-resume claim rules, each on objects built inside the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GarvaRel.Modules;
using Lanrenix.Rdr2;
using Lanrenix.Rdr2.WeaponAlternative;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The test's own story-mode game: one player (1) on ped 10, values the test sets, every write recorded.</summary>
sealed class FakeNative : IRdrNative
{
    /// <summary>
    /// Flags the tests flip between ticks: Online0 answers only Online(0), and Loading drives
    /// LoadingActive.
    /// </summary>
    public bool Online0, Loading, Menu;
    /// <summary>
    /// Defaults: no mount or saddle horse (0 fails Exists), bounty 5, hour 8, cash 2000 cents,
    /// timer 1000.
    /// </summary>
    public int Mounted, Saddle, Bounty0 = 5, Hours = 8, Cents = 2000, Timer = 1000;
    /// <summary>
    /// Core values by index; the read test expects index 0 as health (40) and index 2 as deadeye
    /// (60).
    /// </summary>
    public int[] Cores = { 40, 50, 60 };
    /// <summary>
    /// Every setter appends its name, so an empty list means no write reached the game.
    /// </summary>
    public readonly List<string> Writes = new List<string>();
    /// <summary>Runs once, inside the next tick's first frame read (on the tick thread, with the last frame observed).</summary>
    public Action DuringTick;
    public bool Online(int flag) { return flag == 0 && Online0; }
    public bool LoadingActive() { return Loading; }
    public bool LoadingVisible() { return false; }
    public bool FadedIn() { return true; }
    public int Player() { return 1; }
    public int PlayerPed() { return 10; }
    /// <summary>
    /// Only player 1 maps to ped 10; any other player gets 0, which Exists rejects.
    /// </summary>
    public int PedForPlayer(int player) { return player == 1 ? 10 : 0; }
    public bool Exists(int entity) { return entity > 0; }
    public bool Dead(int entity) { return false; }
    public bool Playing(int player) { return true; }
    public bool Control(int player) { return true; }
    /// <summary>
    /// DuringTick is cleared before it runs, so it fires once, on the first GameTimer call of the
    /// next tick, and a GameTimer call made from inside it does not run it again.
    /// </summary>
    public int GameTimer() { var during = DuringTick; DuringTick = null; during?.Invoke(); return Timer; }
    public int Mount(int ped) { return Mounted; }
    public int SaddleHorse(int player) { return Saddle; }
    public int Core(int ped, int index) { return Cores[index]; }
    public void SetCore(int ped, int index, int value) { Writes.Add("SetCore"); }
    public int Bounty(int player) { return Bounty0; }
    public void ClearBounty(int player) { Writes.Add("ClearBounty"); }
    public int Hour() { return Hours; }
    public int Minute() { return 0; }
    public int Second() { return 0; }
    public void SetClock(int hour, int minute, int second) { Writes.Add("SetClock"); }
    public void RestoreStamina(int ped, float value) { Writes.Add("RestoreStamina"); }
    public void StaminaReset(int ped) { Writes.Add("StaminaReset"); }
    /// <summary>
    /// Health and MaxHealth are both 0, which the health combo test relies on to reach its range
    /// refusal.
    /// </summary>
    public int Health(int ped) { return 0; }
    public int MaxHealth(int ped) { return 0; }
    public bool Heal(int ped, float delta) { Writes.Add("Heal"); return true; }
    public int Cash() { return Cents; }
    public bool AddCash(int cents, uint reason) { Writes.Add("AddCash"); return true; }
}

// Rdr2Controller over the test's own native, as the script host ticks it. No pipe exists here, so no
// request holds an admission ticket: requests run inside a tick (as Pump runs them) and every effect
// stops at its guarded commit.
public class ControllerTests : IDisposable
{
    readonly FakeNative native = new FakeNative();
    readonly Rdr2Controller controller;

    public ControllerTests() { controller = new Rdr2Controller(native, true, null, () => 1, 1000); }
    /// <summary>
    /// xUnit builds a new instance for each fact and disposes it, so every test gets a fresh
    /// controller and fake.
    /// </summary>
    public void Dispose() { controller.Dispose(); }

    /// <summary>
    /// DoNotWrapExceptions lets Assert.Throws see the method's own exception instead of a
    /// TargetInvocationException.
    /// </summary>
    static object Call(Rdr2Controller c, string name, Request r) =>
        typeof(Rdr2Controller).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, BindingFlags.DoNotWrapExceptions, null, new object[] { r }, null);

    Reply InTick(Request request)
    {
        controller.Tick(); // the first story frame: observed, admission ready
        Reply reply = null; Exception error = null;
        // The reply or error is captured inside the callback and rethrown after the second Tick
        // returns, so a failing request reaches the test's Assert.Throws.
        native.DuringTick = () => { try { reply = (Reply)Call(controller, "ExecuteBody", request); } catch (Exception e) { error = e; } };
        controller.Tick();
        if (error != null) throw error;
        return reply;
    }

    [Fact]
    public void StoryFrameOpensAdmission()
    {
        // Ready stays false until a tick has observed a story frame.
        Assert.False(controller.Ready);
        controller.Tick();
        Assert.True(controller.Ready);
    }

    [Fact]
    public void OnlineFrameRetiresAndClosesAdmission()
    {
        controller.Tick();
        // Revocation is read before the online tick and must grow, so the online frame retires
        // whatever was admitted.
        native.Online0 = true; int revocation = controller.Revocation;
        controller.Tick();
        Assert.False(controller.Ready); Assert.True(controller.Revocation > revocation);
    }

    [Fact]
    public void LoadingFrameClosesAdmission()
    {
        controller.Tick();
        native.Loading = true;
        controller.Tick();
        Assert.False(controller.Ready);
    }

    [Fact]
    public void StopRetiresAndClosesAdmission()
    {
        controller.Tick();
        controller.Stop();
        Assert.False(controller.Ready);
    }

    /// <summary>
    /// Execute called straight from the test thread, outside any tick, throws IOException.
    /// </summary>
    [Fact]
    public void ExecuteOutsideATickIsRefused() =>
        Assert.Equal("Kein gültiger Script-Tick.", Assert.Throws<IOException>(() => Call(controller, "Execute", new Request { Type = "read" })).Message);

    [Fact]
    public void ReadAnswersTheStorySnapshot()
    {
        var reply = InTick(new Request { Type = "read" });
        Assert.True(reply.Ok); Assert.Equal("0.1.5", reply.Version);
        // Values come straight from the fake: health core 40, deadeye 60, bounty 5, hour 8, and no
        // horse target because Mounted is 0.
        Assert.Equal(40, reply.Values["core-health-fill"]); Assert.Equal(60, reply.Values["core-deadeye-fill"]);
        Assert.Equal(5, reply.Values["bounty-clear"]); Assert.Equal(8, reply.Values["clock-hour"]); Assert.Equal(0, reply.Values["horse-target-available"]);
        // weapon-ammo-fill is not offered as a capability, and a read writes nothing.
        Assert.Contains("cash-add-100", reply.Capabilities); Assert.DoesNotContain("weapon-ammo-fill", reply.Capabilities);
        Assert.Empty(native.Writes);
    }

    [Fact]
    public void HelloDisarmsEverythingBeforeItAnswers()
    {
        // A first tick observes a story frame before Revocation is read; hello must still answer
        // ok while raising it.
        controller.Tick(); int revocation = controller.Revocation;
        var reply = InTick(new Request { Type = "hello" });
        Assert.True(reply.Ok); Assert.True(controller.Revocation > revocation);
    }

    [Fact]
    public void ActionStopsAtItsCommitWithoutAnAdmission()
    {
        // No admission ticket exists, so the action ends as action_denied at its commit and
        // nothing is written.
        var reply = InTick(new Request { Type = "action", Id = "core-health-fill" });
        Assert.False(reply.Ok); Assert.Equal("action_denied", reply.ErrorCode);
        Assert.StartsWith("Auftrag beendet/abgelaufen", reply.Error); Assert.Empty(native.Writes);
    }

    [Fact]
    public void ClockHourNeedsAWholeHourWithSet() =>
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "change", Id = "clock-hour", Operation = "Set", Amount = 24 }));

    [Fact]
    public void OneShotNeedsAnAction() =>
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "toggle", Id = "bounty-clear" }));

    [Fact]
    public void UnknownIdIsRefused() =>
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "action", Id = "god-mode" }));

    [Fact]
    public void HorseActionNeedsTheOwnSaddleHorse()
    {
        // Mount 20 and saddle horse 21 both exist but differ, so the horse being ridden is not the
        // player's own saddle horse.
        native.Mounted = 20; native.Saddle = 21;
        var reply = InTick(new Request { Type = "action", Id = "horse-stamina-fill" });
        Assert.Equal("action_denied", reply.ErrorCode); Assert.StartsWith("Nur das gerade gerittene eigene Sattelpferd", reply.Error);
    }

    [Fact]
    public void CashNearTheLimitIsRefused()
    {
        // A balance 5000 cents below int.MaxValue is refused as out of range for cash-add-100.
        native.Cents = int.MaxValue - 5000;
        var reply = InTick(new Request { Type = "action", Id = "cash-add-100" });
        Assert.Equal("action_denied", reply.ErrorCode); Assert.StartsWith("Guthaben außerhalb", reply.Error);
    }

    [Fact]
    public void StaminaHoldStopsAtItsCommitWithoutAnAdmission()
    {
        // stamina-hold passes validation but has no admission, so it throws IOException at
        // activation and writes nothing.
        Assert.Equal("Aktivierung abgelaufen.", Assert.Throws<IOException>(() => InTick(new Request { Type = "toggle", Id = "stamina-hold", Enabled = true })).Message);
        Assert.Empty(native.Writes);
    }

    [Fact]
    public void CoreFillAndHoldsNeedTheirOwnRequestTypeAndAValidCore()
    {
        // horse-core-stamina-fill is an action and core-health-hold a toggle, so each wrong type
        // throws; a core of 101 then fails the value check with action_denied.
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "toggle", Id = "horse-core-stamina-fill", Enabled = true }));
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "action", Id = "core-health-hold" }));
        native.Cores[0] = 101;
        var reply = InTick(new Request { Type = "toggle", Id = "core-health-hold", Enabled = true });
        Assert.Equal("action_denied", reply.ErrorCode); Assert.Equal("Ungültiger Kernwert.", reply.Error);
    }

    [Fact]
    public void HorseHealthHoldStopsAtItsCommitWithoutAnAdmission()
    {
        // horse-health-hold is a toggle, so an action throws; the toggle itself stops at its
        // commit with IOException.
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "action", Id = "horse-health-hold" }));
        Assert.Equal("Pferdeheilung nicht mehr freigegeben.", Assert.Throws<IOException>(() => InTick(new Request { Type = "toggle", Id = "horse-health-hold", Enabled = true })).Message);
    }

    [Fact]
    public void HealthComboRefusesAPlayerWithoutHealth() =>
        Assert.StartsWith("Pferdegesundheit außerhalb", Assert.Throws<IOException>(() => InTick(new Request { Type = "toggle", Id = "health-core-hold", Enabled = true })).Message);

    [Fact]
    public void DeadEyeNeedsTheFrameNatives() =>
        Assert.Equal("Dead-Eye-Frameschnittstelle nicht vorhanden.", Assert.Throws<IOException>(() => InTick(new Request { Type = "toggle", Id = "deadeye-hold", Enabled = true })).Message);

    [Fact]
    public void WeaponRefillNeedsTheWeaponNatives() =>
        Assert.Equal("Waffenadapter nicht verfügbar.", Assert.Throws<IOException>(() => InTick(new Request { Type = "change", Id = "weapon-ammo-fill", Operation = "Set", Amount = 1 })).Message);

    [Fact]
    public void CurrentWeaponWishNeedsSchemaAndNonce() =>
        Assert.Throws<ArgumentException>(() => InTick(new Request { Type = "toggle", Id = "weapon-current-refill-auto", Enabled = true, WeaponSchema = 1, WeaponNonce = "XYZ" }));
}

public class WeaponLedgerTests
{
    /// <summary>
    /// Nonces as 32 lowercase hex digits, for example N(1) is 31 zeros and a 1; the uppercase form
    /// is refused below.
    /// </summary>
    static string N(int i) => i.ToString("x32");

    [Fact]
    public void NewNonceIsSelectedOnceAndSupersedesTheLatest()
    {
        var ledger = new Rdr2WeaponLedger();
        var first = ledger.Select(N(1), "NEW");
        // NEW selects a nonce once and repeats return null; a later nonce supersedes it, and
        // Status for an empty nonce reports ready.
        Assert.NotNull(first); Assert.Null(ledger.Select(N(1), "NEW"));
        ledger.Select(N(2), "NEW");
        Assert.Equal("superseded", ledger.Status(N(1)).Code); Assert.Equal("ready", ledger.Status("").State);
    }

    [Fact]
    public void RearmTakesOnlyTheLatestReadyEntryWhileNoneIsCurrent()
    {
        var ledger = new Rdr2WeaponLedger();
        var entry = ledger.Select(N(1), "NEW");
        // REARM returns null while the entry is still current; after Disarm it returns that same
        // entry.
        Assert.Null(ledger.Select(N(1), "REARM"));
        ledger.Disarm();
        Assert.Same(entry, ledger.Select(N(1), "REARM"));
    }

    [Fact]
    public void RefusesMalformedNoncesAndModes()
    {
        var ledger = new Rdr2WeaponLedger();
        // Uppercase hex and a mode other than NEW or REARM both give null.
        Assert.Null(ledger.Select("ABCDEF0123456789ABCDEF0123456789", "NEW"));
        Assert.Null(ledger.Select(N(1), "OTHER"));
    }

    [Fact]
    public void LedgerIsFullAfter256Nonces()
    {
        var ledger = new Rdr2WeaponLedger();
        // Nonces 0 to 255 fill the ledger, so the next new nonce is refused with ledger_full.
        for (int i = 0; i < 256; i++) ledger.Select(N(i), "NEW");
        Assert.Null(ledger.Select(N(999), "NEW"));
        Assert.Equal("ledger_full", ledger.Status(N(999)).Code);
    }

    [Fact]
    public void PendingAttemptEndsWithUnknownOutcomeOnDisarm()
    {
        var ledger = new Rdr2WeaponLedger();
        var entry = ledger.Select(N(1), "NEW"); bool consumed = false;
        // Begin runs the consume callback and hands out an attempt number; Positive with another
        // number is false, and Disarm during the pending attempt leaves outcome_unknown_no_retry.
        Assert.True(ledger.Begin(entry, () => true, () => consumed = true, out long attempt));
        Assert.True(consumed); Assert.False(ledger.Positive(entry, attempt + 1, () => true));
        ledger.Disarm();
        Assert.Equal("outcome_unknown_no_retry", ledger.Status(N(1)).Code);
    }

    [Fact]
    public void StopAllEndsEveryEntry()
    {
        var ledger = new Rdr2WeaponLedger();
        var entry = ledger.Select(N(1), "NEW");
        ledger.StopAll();
        // After StopAll the entry is no longer current and reports user_stop.
        Assert.False(ledger.Current(entry)); Assert.Equal("user_stop", ledger.Status(N(1)).Code);
    }
}

public class StartupTests
{
    /// <summary>
    /// Only ProcessImage varies between tests; the managed images stay null and no native paths are
    /// loaded.
    /// </summary>
    sealed class Environment : IRdr2StartupEnvironment
    {
        public string ProcessImage { get; set; }
        public string SystemDirectory { get; set; } = "/";
        public string[] LoadedNativePaths { get; set; } = new string[0];
        public Rdr2ManagedImage Api { get; set; }
        public Rdr2ManagedImage Own { get; set; }
        public Rdr2ManagedImage Json { get; set; }
    }

    static string Game(string name)
    {
        // A placeholder file in its own temp directory, so the name can match while the content
        // cannot.
        string root = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(root, name);
        File.WriteAllText(path, "not the game");
        return path;
    }

    [Fact]
    public void RefusesAnotherProcess()
    {
        // A process named dotnet is refused before any fingerprint, and no identity comes back.
        Assert.False(Rdr2StartupVerifier.TryVerify(new Environment { ProcessImage = Game("dotnet") }, new Rdr2PhysicalFiles(), out string problem, out var identity));
        Assert.Equal("Falscher Prozess.", problem); Assert.Null(identity);
    }

    [Fact]
    public void RefusesAGameFileWithAnotherFingerprint()
    {
        // The name matches but the placeholder content does not, so the fingerprint check refuses
        // it.
        Assert.False(Rdr2StartupVerifier.TryVerify(new Environment { ProcessImage = Game("RDR2.exe") }, new Rdr2PhysicalFiles(), out string problem));
        Assert.Equal("Runtimefingerprint weicht ab: RDR2.exe", problem);
    }

    [Fact]
    public void RefusesAGameReachedThroughALink()
    {
        string target = Game("RDR2.exe"), link = Path.Combine(Directory.CreateTempSubdirectory().FullName, "RDR2.exe");
        // The link has the expected name but resolves elsewhere, and it is refused as an unsafe
        // path.
        File.CreateSymbolicLink(link, target);
        Assert.False(Rdr2StartupVerifier.TryVerify(new Environment { ProcessImage = link }, new Rdr2PhysicalFiles(), out string problem));
        Assert.StartsWith("Unsicherer Runtimepfad", problem);
    }

    [Fact]
    public void RefusesARelativeGamePath()
    {
        // A bare file name is refused for lacking an absolute path.
        Assert.False(Rdr2StartupVerifier.TryVerify(new Environment { ProcessImage = "RDR2.exe" }, new Rdr2PhysicalFiles(), out string problem));
        Assert.Equal("Absoluter Dateipfad fehlt.", problem);
    }

    [Fact]
    public void ScriptRefusesToLoadOutsideTheGame() =>
        Assert.StartsWith("Lanrenix RDR2-Startprüfung: ", Assert.Throws<InvalidOperationException>(() => new TrainerScript()).Message);
}

public class WireTests
{
    [Fact]
    public void EncodeAddsTheModuleIdentityAndTheWireVersion()
    {
        var json = JObject.Parse(Rdr2Wire.Encode(new Reply { Version = "0.1.5", Ok = true }, new Rdr2ModuleIdentity(42, "AB")));
        // The Version field must equal the Rdr2Wire assembly version to three parts; module bytes
        // 42 and the contract id are added, and no resume field appears.
        Assert.Equal(typeof(Rdr2Wire).Assembly.GetName().Version.ToString(3), (string)json["Version"]);
        Assert.Equal(42, (long)json["ModuleIdentity"]["ModuleBytes"]); Assert.Equal("rdr2-story-351-v1", (string)json["ModuleIdentity"]["ContractId"]);
        Assert.Null(json["Rdr2Resume"]);
    }

    [Fact]
    public void DiagnosticStatusDescribesTheWeaponReply()
    {
        var reply = new Reply { Rdr2Weapon = new Rdr2WeaponStatus { State = "ready", Code = "monitoring", Detail = "x [diag:phase=after]" } };
        // Status flattens the weapon reply into one line; the detail keeps only the text inside
        // the diag brackets, and unset flags print False and resume=absent.
        Assert.Equal("weapon-status|ok=True;state=ready;selected=False;active=False;code=monitoring;detail=phase=after;resume=absent", Rdr2WeaponDiagnosticLog.Status(reply));
    }
}

public class CurrentWeaponTests
{
    /// <summary>
    /// Reports the weapon as holstered and fails every other query; RefillCurrent throws, so any
    /// refill attempt fails the test.
    /// </summary>
    sealed class HolsteredHand : ICurrentReloadNative
    {
        public bool Holstered(int ped) { return true; }
        public bool Reloading(int ped) { return false; }
        public bool HandGuid(int ped, int hand, out WeaponGuid guid) { guid = default; return false; }
        public bool GuidValid(WeaponGuid guid) { return false; }
        public int WeaponObject(int ped, int hand) { return 0; }
        public bool Exists(int entity) { return false; }
        public uint AmmoType(int ped, WeaponGuid guid) { return 0; }
        public bool Clip(int ped, WeaponGuid guid, out int count) { count = 0; return false; }
        public int InventoryId(int ped) { return 0; }
        public bool InventoryItem(int inventory, WeaponGuid guid, out WeaponGuid returned, out uint weapon) { returned = default; weapon = 0; return false; }
        public bool WeaponValid(uint weapon) { return false; }
        public bool Gun(uint weapon) { return false; }
        public bool HasWeapon(int ped, uint weapon) { return false; }
        public uint AmmoType(int ped, uint weapon) { return 0; }
        public int AmmoTotal(int ped, uint type) { return 0; }
        public bool MaxAmmo(int ped, uint weapon, out int count) { count = 0; return false; }
        public void RefillCurrent(int ped) { throw new InvalidOperationException("no refill expected"); }
    }

    /// <summary>
    /// Context for ped 10 that is always pure and consumes at once.
    /// </summary>
    sealed class Context : IReloadContext
    {
        public int CapturedPed { get { return 10; } }
        public bool PureCurrent { get { return true; } }
        public void DemandOwnStory() { }
        public bool TryConsume(Action consumed) { consumed(); return true; }
    }

    [Fact]
    public void SweepWaitsWhileTheWeaponIsHolstered()
    {
        var reload = new DirtyReload(new HolsteredHand(), 4);
        reload.Arm();
        // After Arm, Sweep selects the entry but stays non-terminal with code waiting while the
        // hand is holstered, without attempting a refill.
        var state = reload.Sweep(1, () => new Context());
        Assert.True(state.Selected); Assert.False(state.Terminal); Assert.Equal("waiting", state.Code);
        Assert.StartsWith("Waffe geholstert.", state.Detail);
    }
}

public class PauseResumeTests
{
    /// <summary>
    /// A fresh random series and proof of 32 hex digits on each run.
    /// </summary>
    static readonly string Series = Guid.NewGuid().ToString("N"), Proof = Guid.NewGuid().ToString("N");

    [Fact]
    public void AResumeClaimNeedsAHelloWithSeriesAndProof()
    {
        var resume = new Rdr2PauseResume(1000);
        // A claim needs both series and proof; a proof without ClaimResume throws, a claim on read
        // throws, and a plain hello gives false from Claim.
        Assert.Throws<ArgumentException>(() => resume.PrepareHello(new Request { Type = "hello", ClaimResume = true, ClientSeries = Series }, null));
        Assert.Throws<ArgumentException>(() => resume.PrepareHello(new Request { Type = "hello", ClientSeries = Series, ResumeProof = Proof }, null));
        Assert.Equal("Resume claim is only valid on hello.", Assert.Throws<ArgumentException>(() => resume.PrepareRequest(new Request { Type = "read", ClaimResume = true, ClientSeries = Series, ResumeProof = Proof }, null)).Message);
        Assert.False(resume.Claim(new Request { Type = "hello" }, null, 0));
    }

    [Fact]
    public void APauseMenuWithoutAnIssuedProofVetoes()
    {
        var resume = new Rdr2PauseResume(1000);
        // The first Observe is accepted; the second, with no proof issued, is vetoed, raises
        // Revision and leaves nothing pending.
        Assert.True(resume.Observe(true, false, 1, 10, 100, 0, false));
        long revision = resume.Revision;
        Assert.False(resume.Observe(false, true, 1, 10, 101, 1, false));
        Assert.True(resume.Revision > revision && !resume.Pending);
    }
}
