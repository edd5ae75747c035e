/*
 * Tests GarvaRel's Spinnortality lifecycle tracking by calling Lifecycle and the LifecycleHooks
 * entry points directly, the way the patched game methods would, and checking which intents end up
 * bad, current or retired. Each test first runs OnGameThread, so the plugin's Awake ties the game
 * thread to the test thread and the previous session is cleared. Lifecycle, Plugin.Bridge,
 * globals.loadThis and the active scene are static and shared between tests, which is why the
 * assembly turns off parallel runs. The native contract is never verified here, so patching and
 * loader binding are expected to refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using GarvaRel.Spinnortality;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LifecycleTests
{
    // Awake marks this thread as the game thread (then the identity check refuses); the session is cleared.
    static void OnGameThread() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); Lifecycle.Retire(true); }
    /// <summary>
    /// Starts a load intent with null and zero as its first two arguments, a fresh save object and
    /// an empty Capture. A second call replaces the first intent and marks it bad.
    /// </summary>
    static Lifecycle.Intent Load() { return Lifecycle.BeginLoad(null, 0, new savedGame_latest(), new Capture()); }

    [Fact]
    public void Unverified_NoBridgeNoPatchAndNoLoaderPatchAllowed()
    {
        // Without verification nothing is installed: Bridge stays null and the contract reports
        // the unverified kind.
        OnGameThread();
        Assert.Null(Plugin.Bridge);
        Assert.False(NativeContract.Intact()); Assert.StartsWith("kind=unverified", NativeContract.Mismatch);
        var m = (MethodInfo)MethodBase.GetCurrentMethod();
        // Patch is expected to refuse any call made before installation, with this exact message
        // prefix.
        Assert.StartsWith("Foreign patch before installation", Assert.Throws<InvalidOperationException>(() => NativeContract.Patch(new Harmony("test"), m, "NewPrefix")).Message);
        Assert.Throws<InvalidOperationException>(() => OfficialLoaderPatches.BindOnce(Path.GetTempPath()));
        Assert.False(OfficialLoaderPatches.Intact()); Assert.Equal("kind=unbound-official-loader", OfficialLoaderPatches.Mismatch);
        // Even the BepInEx harmony-interop prefix at priority 400 is refused while the official
        // loader patches are unbound.
        Assert.False(OfficialLoaderPatches.Allowed(m, "Prefix", "org.bepinex.fixes.harmonyinterop", 0, m, 400, null, null));
    }

    [Fact]
    public void Scopes_NestCloseOnce_AndAFailureRetiresTheSession()
    {
        OnGameThread();
        var i = Lifecycle.BeginNew();
        // Enter pushes scopes onto a stack: inner records outer as Previous and carries the intent
        // that was current when it was entered.
        var outer = Lifecycle.Enter(1); var inner = Lifecycle.Enter(2);
        Assert.Same(outer, inner.Previous); Assert.Same(i, inner.Intent); Assert.False(Lifecycle.Idle);
        // Exiting the same scope twice is expected to be harmless, because the second Exit does
        // not pop outer.
        Lifecycle.Exit(inner, null); Lifecycle.Exit(inner, null);
        Assert.Same(outer, Lifecycle.Executing); Assert.False(i.Bad);
        // Exiting with an exception marks the intent bad and clears Current, even though the inner
        // scope closed cleanly.
        Lifecycle.Exit(outer, new Exception());
        Assert.True(Lifecycle.Idle); Assert.Null(Lifecycle.Executing);
        Assert.True(i.Bad); Assert.Null(Lifecycle.Current);
    }

    [Fact]
    public void Intent_MatchesOnTheGameThreadUntilReplacedOrRetired()
    {
        OnGameThread();
        var i = Lifecycle.BeginNew();
        // Matches is asked from a second thread and must answer false, because only the thread
        // marked in Awake counts.
        bool elsewhere = true; var t = new Thread(() => elsewhere = Lifecycle.Matches(i)); t.Start(); t.Join();
        Assert.False(elsewhere);
        // Retire(false) leaves the intent matching. Retire(true), called below, marks it bad,
        // clears Current and makes Playable false.
        Lifecycle.Retire(false); Assert.True(Lifecycle.Matches(i));
        var next = Load(); Assert.True(i.Bad); Assert.False(Lifecycle.Matches(i)); Assert.True(Lifecycle.Matches(next));
        Lifecycle.Retire(true); Assert.True(next.Bad); Assert.Null(Lifecycle.Current); Assert.False(Lifecycle.Playable());
    }

    /// <summary>
    /// A button labelled start begins a new intent, newGame retires the current one and leaves
    /// none, and options leaves the earlier intent in place.
    /// </summary>
    [Theory, InlineData("start", "new"), InlineData("newGame", "none"), InlineData("options", "kept")]
    public void NewGameButton_BeginsRetiresOrKeeps(string what, string after)
    {
        OnGameThread();
        var before = Lifecycle.BeginNew();
        var b = new GameObject("b").AddComponent<mainMenuButton>(); b.whatIsThis = what;
        LifecycleHooks.NewPrefix(b, out var s);
        // OuterFinal receives the state that NewPrefix produced and closes its scope, so Idle
        // holds afterwards whatever the button did.
        LifecycleHooks.OuterFinal(null, s);
        Assert.Equal(after, Lifecycle.Current == null ? "none" : Lifecycle.Current == before ? "kept" : "new");
        Assert.True(Lifecycle.Idle);
    }

    [Fact]
    public void EntryHooks_OutsideTheirCallerScope_RetireTheLoad()
    {
        OnGameThread();
        var method = MethodBase.GetCurrentMethod();
        // Control case: the hook runs inside a scope keyed by the negated metadata token of
        // method, and the load stays good.
        var i = Load(); var own = Lifecycle.Enter(-method.MetadataToken);
        LifecycleHooks.InnerPrefix(method, out var s); LifecycleHooks.ScopeFinal(null, s); Lifecycle.Exit(own, null);
        Assert.False(i.Bad);
        // Each of these hooks runs with no enclosing caller scope and must retire a fresh load,
        // leaving the stack idle.
        foreach (Action hook in new Action[] {
            () => { LifecycleHooks.InnerPrefix(method, out var x); LifecycleHooks.ScopeFinal(null, x); },
            () => { LifecycleHooks.BeginLoadPrefix(0, out var x); LifecycleHooks.ScopeFinal(null, x); },
            () => { LifecycleHooks.LoadPrefix(out var x); LifecycleHooks.ScopeFinal(null, x); },
            () => LifecycleHooks.SelectionPrefix() })
        {
            var load = Load(); hook();
            Assert.True(load.Bad); Assert.Null(Lifecycle.Current); Assert.True(Lifecycle.Idle);
        }
    }

    [Theory, InlineData(true), InlineData(false)]
    public void BeginLoad_DeserializeThenSceneRequest_CountOnlyInOrder_AndTheLevelAlwaysLoads(bool result)
    {
        OnGameThread();
        // The parent scope's id is a fixed value; the inner load hooks are expected to accept it
        // as their caller.
        var i = Load(); var parent = Lifecycle.Enter(100666958);
        // Only a true result counts as deserialized, and only then does SceneLoad count the scene
        // request. A false result marks the load bad instead.
        LifecycleHooks.LoadPrefix(out var s); LifecycleHooks.LoadPostfix(result, s); LifecycleHooks.ScopeFinal(null, s);
        LifecycleHooks.SceneLoad("cyberspin");
        Lifecycle.Exit(parent, null);
        Assert.Equal(result, i.Deserialized); Assert.Equal(result, i.SceneRequested); Assert.Equal(!result, i.Bad);
        // The scene loads in both cases, so a failed load does not block the scene switch.
        Assert.Equal("cyberspin", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void Publish_StoresTheSave_ButRetiresALoadNotYetDeserialized()
    {
        OnGameThread();
        // Publish always stores the save into globals.loadThis, but a load that is not yet
        // deserialized goes bad and gets no Save.
        var i = Load(); var save = new savedGame_latest(); LifecycleHooks.Publish(save);
        Assert.Same(save, globals.loadThis); Assert.True(i.Bad); Assert.Null(i.Save);
    }

    [Fact]
    public void StartStep_WithoutAVerifiedOriginal_RetiresRethrowsAndClosesItsScope()
    {
        OnGameThread();
        // With no verified original to run, StartNew throws KeyNotFoundException. It still retires
        // the intent and closes its scope before rethrowing.
        var i = Lifecycle.BeginNew(); Assert.Throws<KeyNotFoundException>(() => LifecycleHooks.StartNew(true));
        Assert.True(i.Bad); Assert.True(Lifecycle.Idle); Assert.Null(Lifecycle.Executing);
    }

    /// <summary>
    /// The char, sbyte and ushort fields check that Capture records and compares these narrow field
    /// types.
    /// </summary>
    sealed class Letter { internal char Value = 'a'; internal sbyte Small = -1; internal ushort Wide = 1; }

    [Fact]
    public void ACaptureOfCharSbyteAndUshortFieldsStaysCurrentUntilOneChanges()
    {
        var c = new Capture(); var l = new Letter();
        c.Field(l, "Value"); c.Field(l, "Small"); c.Field(l, "Wide");
        Assert.True(c.Current());
        // Changing only 'a' to 'b' is enough to make the capture stale.
        l.Value = 'b'; Assert.False(c.Current());
    }

    [Fact]
    public void World_IsOneLiveRootAndMenu_AndGoesStaleWhenItsCompanyChanges()
    {
        // Shutdown runs first. Take is then expected to find the one globals root and the one
        // mainMenu made in this test.
        StandInPlayerLoop.Shutdown();
        var root = new GameObject("r").AddComponent<globals>(); new GameObject("m").AddComponent<mainMenu>();
        var w = World.Take(false);
        Assert.Same(root, w.Root); Assert.True(w.Same(World.Take(false))); Assert.True(w.Roots.Current());
        // Replacing _company makes the recorded roots stale, and a fresh Take no longer counts as
        // the same world.
        root._company = new object();
        Assert.False(w.Roots.Current()); Assert.False(w.Same(World.Take(false)));
        // A second globals root means there is no single root, so Take returns null.
        new GameObject("r2").AddComponent<globals>();
        Assert.Null(World.Take(false));
    }
}
