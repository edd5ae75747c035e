/*
 * Tests the module's wave Authority, the SourceGraph entry path, PropertyWitness, the exact-text
 * configuration check and Plugin.Execute, each in its own test class. Test parallelization is
 * switched off for the whole assembly because these tests share static state such as
 * Plugin.GameThread, SourceGraph.Head and Plugin.CurrentWorld. Fixture attempts
 * NativeHooks.Install once, in its static constructor, and records the exception it expects so
 * that property tests can require that state first. Fixture.Live drives a fresh wave through
 * birth, completion and one normal frame, the live state that the later Authority tests start
 * from.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Amplitude;
using Amplitude.Unity.Simulation;
using GarvaRel.Access;
using GarvaRel.EndlessSpace2;
using GarvaRel.Modules;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A proportional descriptor as the game keeps it: bounds in auto-properties.</summary>
sealed class Descriptor { public object PrecomputedMinimum { get; set; } public object PrecomputedMaximum { get; set; } }

/// <summary>
/// Shared setup for this assembly; the static constructor runs once, before the first use of any
/// member, so every caller of Ready sees the same single install attempt.
/// </summary>
static class Fixture
{
    /// <summary>
    /// NativeHooks.Install collects the loaded game assemblies (here the firstpass stand-in) before
    /// it binds the declarations, which the stand-in lacks, so it stops there with FirstType usable.
    /// </summary>
    internal static readonly Exception Refusal;
    /// <summary>
    /// Touching typeof(StaticString) loads that type's assembly before Install looks at the loaded
    /// assemblies. The exception is stored and not rethrown, because a static constructor that
    /// throws would turn every later access to Fixture into a TypeInitializationException.
    /// </summary>
    static Fixture() { GC.KeepAlive(typeof(StaticString)); try { NativeHooks.Install(new Harmony("test.endlessspace2")); } catch (Exception e) { Refusal = e; } }
    /// <summary>
    /// Passes only when Install stopped with a TypeLoadException; a null Refusal (Install
    /// succeeded) or any other exception type fails the calling test's constructor.
    /// </summary>
    internal static void Ready() => Assert.IsType<TypeLoadException>(Refusal);
    /// <summary>
    /// Runs f on a new thread and waits for it; Join makes the write to r visible here. This is how
    /// tests check Pure from a thread other than the one that created the wave.
    /// </summary>
    internal static T OffThread<T>(Func<T> f) { T r = default; var t = new Thread(() => r = f()); t.Start(); t.Join(); return r; }

    /// <summary>A wave completed and made live by a normal frame of its pump owner.</summary>
    internal static Authority.Wave Live(Authority a, object manager, object session)
    {
        // The current thread id becomes the wave's thread, so Pure later holds only on this
        // thread; PumpOwner must be the same manager the frame names, or FrameNormal refuses the
        // frame.
        var w = a.Birth(session, new object(), Environment.CurrentManagedThreadId); w.PumpOwner = manager;
        // Completion succeeds because OpenSubtrees is still zero, and only a normal frame born
        // after it can make the wave live.
        Assert.True(a.CompleteBirth(w));
        Assert.True(a.FrameNormal(Normal(a.FrameBirth(manager, session)), manager, session));
        return w;
    }
    internal static Authority.Frame Normal(Authority.Frame f) { f.SessionNormal = f.ServerNormal = f.ClientNormal = true; return f; }
}

public class AuthorityTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own
    /// Authority, manager and session.
    /// </summary>
    readonly Authority a = new Authority(); readonly object manager = new object(), session = new object();

    [Fact]
    public void ABirthRetiresThePreviousWave()
    {
        // A second Birth on the same session retires the first wave: it becomes Bad, its
        // ActionEpoch moves up by exactly one and Identity stops recognizing it, while the new
        // wave is both identified and busy.
        var first = a.Birth(session, null, 1); long epoch = first.ActionEpoch;
        var second = a.Birth(session, null, 1);
        Assert.True(first.Bad && first.ActionEpoch == epoch + 1 && !a.Identity(first));
        Assert.True(a.Identity(second) && a.Busy(second));
    }

    [Fact]
    public void OnlyANormalFrameAfterCompletionMakesTheWaveLive()
    {
        // The early frame is born before CompleteBirth, so even with all flags set it must not
        // make the wave live.
        var w = a.Birth(session, null, Environment.CurrentManagedThreadId); w.PumpOwner = manager;
        var early = Fixture.Normal(a.FrameBirth(manager, session));
        // Completion is refused while any subtree is still open, and it succeeds once the count is
        // back to zero.
        w.OpenSubtrees = 1; Assert.False(a.CompleteBirth(w)); w.OpenSubtrees = 0;
        Assert.True(a.CompleteBirth(w));
        Assert.False(a.FrameNormal(early, manager, session));
        // A frame born for another manager or another session is refused, and so is a frame whose
        // normal flags were never set.
        Assert.False(a.FrameNormal(Fixture.Normal(a.FrameBirth(new object(), session)), manager, session));
        Assert.False(a.FrameNormal(Fixture.Normal(a.FrameBirth(manager, new object())), manager, session));
        Assert.False(a.FrameNormal(a.FrameBirth(manager, session), manager, session));
        Assert.False(a.Pure(w));
        Assert.True(a.FrameNormal(Fixture.Normal(a.FrameBirth(manager, session)), manager, session));
        Assert.True(a.Pure(w));
        // Purity also depends on the calling thread: the same live wave is not pure when checked
        // from another thread.
        Assert.False(Fixture.OffThread(() => a.Pure(w)));
    }

    [Fact]
    public void ASaveKeepsTheWaveBusyUntilItFinishesAndALaterFrame()
    {
        // SaveBirth advances the epoch by one and keeps the wave busy, and a second SaveBirth for
        // the same job returns null.
        var w = Fixture.Live(a, manager, session); long epoch = w.ActionEpoch; object job = new object();
        var s = a.SaveBirth(w, job, "save.es2");
        Assert.True(s != null && w.ActionEpoch == epoch + 1 && a.Busy(w));
        Assert.Null(a.SaveBirth(w, job, "save.es2"));
        // A successful writer end leaves the save in w.Saves; only the producer leaving removes
        // it. Even then the wave stays busy until a later normal frame makes it pure again.
        a.SaveProducerEnter(s); a.SaveWriterEnd(s, true, true, true, null);
        Assert.Single(w.Saves);
        a.SaveProducerLeave(s, null);
        Assert.Empty(w.Saves);
        Assert.True(a.Busy(w));
        Assert.True(a.FrameNormal(Fixture.Normal(a.FrameBirth(manager, session)), manager, session));
        Assert.True(a.Pure(w));
    }

    [Fact]
    public void AFailedSaveStaysUntilALaterSuccessfulSaveSupersedesIt()
    {
        var w = Fixture.Live(a, manager, session);
        // The producer leaves without any writer end, which marks the save Failed and keeps it in
        // Saves.
        var failed = a.SaveBirth(w, new object(), "a"); a.SaveProducerLeave(failed, null);
        Assert.True(failed.Failed);
        // A writer end whose last flag is false also fails the save, so two failed records are now
        // kept.
        var late = a.SaveBirth(w, new object(), "b"); a.SaveWriterEnd(late, true, true, false, null);
        Assert.True(late.Failed && w.Saves.Count == 2);
        var good = a.SaveBirth(w, new object(), "c"); a.SaveWriterEnd(good, true, true, true, null);
        // Only this call clears the earlier failures once a later save has succeeded; afterwards
        // Saves is empty, including the good save.
        a.NewSuccessfulSaveMaySupersedeFailure(w, good);
        Assert.Empty(w.Saves);
    }

    [Fact]
    public void ForeignIngressRetiresTheWaveAsPeer()
    {
        var w = Fixture.Live(a, manager, session);
        // Ingress with false leaves the wave's identity intact; with true it marks the wave Peer,
        // drops its identity and ends its purity.
        a.Ingress(w, false);
        Assert.True(a.Identity(w));
        a.Ingress(w, true);
        Assert.True(w.Peer && !a.Identity(w) && !a.Pure(w));
    }

    [Fact]
    public void ATicketIsCurrentOnlyForItsEpochObjectAndDeadline()
    {
        // Admit returns null while no wave is live; after Live it issues a ticket tied to the
        // given object and deadline.
        Assert.Null(a.Admit(new object(), long.MaxValue));
        var w = Fixture.Live(a, manager, session); object physical = new object();
        var t = a.Admit(physical, long.MaxValue);
        Assert.True(a.TicketCurrent(t, physical));
        Assert.False(a.TicketCurrent(t, new object()));
        // A deadline one Stopwatch tick in the past gives a ticket that is already not current.
        Assert.False(a.TicketCurrent(a.Admit(physical, Stopwatch.GetTimestamp() - 1), physical));
        // A new save advances the wave's epoch, and that alone makes the earlier ticket stale.
        a.SaveBirth(w, new object(), "s");
        Assert.False(a.TicketCurrent(t, physical));
    }
}

public class SourceGraphTests
{
    /// <summary>A creation iterator as the game's compiler emits it: its owner in a field named $this.</summary>
    static readonly Type Iterator = Emit();
    /// <summary>
    /// Defines a public runtime type with a public object field named $this; the run-only dynamic
    /// assembly is built once, by the static initializer.
    /// </summary>
    static Type Emit() { var t = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Iterators"), AssemblyBuilderAccess.Run).DefineDynamicModule("Iterators").DefineType("Iterator", TypeAttributes.Public); t.DefineField("$this", typeof(object), FieldAttributes.Public); return t.CreateType(); }
    /// <summary>
    /// Creates an instance whose $this field points at the given manager.
    /// </summary>
    static object Of(object manager) { object it = Activator.CreateInstance(Iterator); Iterator.GetField("$this").SetValue(it, manager); return it; }

    [Fact]
    public void ACreationIteratorOfAnotherManagerFailsTheWave()
    {
        Plugin.GameThread = Environment.CurrentManagedThreadId; object manager = new object();
        // Entering with the manager itself starts a wave; an iterator owned by that same manager
        // enters as a subtree and the wave keeps its identity.
        var game = SourceGraph.Enter(0x2048, manager, new object[0]);
        Assert.True(SourceGraph.Enter(0x3DD2, Of(manager), new object[0]).Subtree && SourceGraph.Authority.Identity(game.Wave));
        // An iterator owned by a different manager is not taken as a subtree, and the wave loses
        // its identity.
        var other = SourceGraph.Enter(0x12001, Of(new object()), new object[0]);
        // Head is static, so it is cleared here before the check.
        SourceGraph.Head = null;
        Assert.False(other.Subtree || SourceGraph.Authority.Identity(game.Wave));
    }
}

public class PropertyWitnessTests
{
    /// <summary>
    /// Each test first requires the recorded TypeLoadException, so witness tests run only after
    /// Install reached that stage.
    /// </summary>
    public PropertyWitnessTests() => Fixture.Ready();

    [Fact]
    public void APropertyOfTheOwnArrayIsWitnessedUntilItChanges()
    {
        var stock = new SimulationProperty_DefaultProperty { value = 10, baseValue = 10 };
        // The witness gets the property array, a name resolver and the owning simulation; here the
        // resolver always returns null and no simulation is given.
        var w = new PropertyWitness(new object[] { stock }, k => null, null);
        var node = w.Bind(stock);
        Assert.True(node.Value() == 10 && w.Current());
        // Changing baseValue after Bind is enough to make Current false, even though value stays
        // 10.
        stock.baseValue = 11;
        Assert.False(w.Current());
    }

    [Fact]
    public void APropertyOutsideTheArrayOrTwiceInItIsRefused()
    {
        var stock = new SimulationProperty_DefaultProperty();
        // Bind throws for a property missing from the array, for one listed twice, and for an
        // object of another type even when it appears once.
        Assert.Throws<ArgumentException>(() => new PropertyWitness(new object[0], k => null, null).Bind(stock));
        Assert.Throws<ArgumentException>(() => new PropertyWitness(new object[] { stock, stock }, k => null, null).Bind(stock));
        Assert.Throws<ArgumentException>(() => new PropertyWitness(new object[] { "x" }, k => null, null).Bind("x"));
    }

    [Fact]
    public void AProportionalValueLiesBetweenItsBoundsAndFollowsItsDescriptor()
    {
        var d = new Descriptor { PrecomputedMinimum = 0f, PrecomputedMaximum = 200f };
        var p = new SimulationProperty_Proportional { currentRatio = 0.75f, proportionalDescriptor = d };
        var w = new PropertyWitness(new object[] { p }, k => null, null);
        var node = w.Bind(p);
        // Worked: a ratio of 0.75 between the minimum 0 and the maximum 200 gives 150, and Maximum
        // reports 200.
        Assert.True(node.Proportional && node.Value() == 150f && node.Maximum == 200f && w.Current());
        // The descriptor's bounds are read from its auto-properties, so raising the maximum to 300
        // makes the witness stale.
        d.PrecomputedMaximum = 300f;
        Assert.False(w.Current());
    }

    [Fact]
    public void ANamedBoundIsFollowedOnlyWithinTheOwnSimulationAndNeverInACycle()
    {
        object simulation = new object(); var name = new StaticString();
        var max = new SimulationProperty_DefaultProperty { value = 80 };
        // The maximum is a StaticString name and not a number, so it is resolved through k to the
        // max property.
        var p = new SimulationProperty_Proportional { currentRatio = 0.5f, context = simulation, proportionalDescriptor = new Descriptor { PrecomputedMinimum = 0f, PrecomputedMaximum = name } };
        // With the witness's simulation equal to p's context, the name resolves to max: half of
        // the way from 0 to 80 gives 40.
        Assert.Equal(40f, new PropertyWitness(new object[] { p, max }, k => max, simulation).Bind(p).Value());
        // The same name is refused when the witness belongs to a different simulation object.
        Assert.Throws<ArgumentException>(() => new PropertyWitness(new object[] { p, max }, k => max, new object()).Bind(p));
        // A resolver that returns p itself makes p its own bound, and that cycle is refused.
        Assert.Throws<ArgumentException>(() => new PropertyWitness(new object[] { p }, k => p, simulation).Bind(p));
    }
}

public class StartTests
{
    [Fact]
    public void TheConfigurationMustBeTheInitialOne()
    {
        // VerifyText accepts only the exact initial configuration; a different method, a
        // capitalized True, a repeated [Chainloader] section or null each return false.
        Assert.True(Bootstrap.VerifyText(Bootstrap.InitialConfiguration));
        Assert.False(Bootstrap.VerifyText(Bootstrap.InitialConfiguration.Replace("Method = Awake", "Method = Start")));
        Assert.False(Bootstrap.VerifyText(Bootstrap.InitialConfiguration.Replace("= true", "= True")));
        Assert.False(Bootstrap.VerifyText(Bootstrap.InitialConfiguration + "[Chainloader]\n"));
        Assert.False(Bootstrap.VerifyText(null));
    }
}

public class ExecuteTests
{
    /// <summary>
    /// Builds a change request whose operation defaults to Add, the only operation the tests below
    /// accept.
    /// </summary>
    static Request Change(string id, double amount, string operation = "Add") => new Request { Type = "change", Id = id, Operation = operation, Amount = amount };

    [Fact]
    public void ReadsAndStopAnswerLoadingWithoutASnapshot()
    {
        // With no world, Mode is Unknown and a read throws OfflineOnlyException reporting Loading,
        // while stop returns a reply with ErrorCode loading instead of throwing.
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
        Assert.Equal(PlayMode.Loading, Assert.Throws<OfflineOnlyException>(() => Plugin.Execute(new Request { Type = "read" })).Mode);
        var stop = Plugin.Execute(new Request { Type = "stop" });
        Assert.True(!stop.Ok && stop.ErrorCode == "loading");
    }

    [Fact]
    public void OnlyAPositiveFiniteDustOrInfluenceAddIsTaken()
    {
        // ArgumentException for another id, for Set, for a toggle type, for zero, for NaN and for
        // 1e39, which lies beyond float's largest value of about 3.4e38.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Change("research-add", 5)));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Change("dust-add", 5, "Set")));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "dust-add", Operation = "Add", Amount = 5 }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Change("dust-add", 0)));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Change("influence-add", double.NaN)));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Change("influence-add", 1e39)));
    }

    [Fact]
    public void AnAddNeedsTheCurrentWorld()
    {
        // A valid dust add gets past the argument checks, but with no CurrentWorld it throws
        // OfflineOnlyException reporting Loading.
        Assert.Null(Plugin.CurrentWorld);
        Assert.Equal(PlayMode.Loading, Assert.Throws<OfflineOnlyException>(() => Plugin.Execute(Change("dust-add", 5))).Mode);
    }
}
