using System;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using Harmony;
using ProjectAutomata;

namespace GarvaRel.RiseOfIndustry {
/// <summary>
/// The start: sets up the lifecycle, installs the hooks under NativeContract.Id and opens the guarded
/// bridge. Every retire closes admission; each frame reopens it once Lifecycle.Ready holds for the
/// one live World.
/// </summary>
[BepInPlugin(NativeContract.Id, "Lanrenix Rise of Industry Singleplayer", Version), BepInProcess("Rise of Industry.exe")]
public sealed class Plugin : BaseUnityPlugin {
internal const string Version = "0.1.0";
internal static readonly object EffectGate = new object();
internal static EngineBridge Bridge;
private static Plugin instance;
private static HarmonyInstance harmony;

/// <summary>
/// Any failure closes what was opened and is logged; there is no retry.
/// </summary>
private void Awake() {
    instance = this;
    try {
        Lifecycle life = new Lifecycle(EffectGate, Thread.CurrentThread.ManagedThreadId);
        life.Retired = Suspend;
        HookRuntime.Life = life;
        harmony = HarmonyInstance.Create(NativeContract.Id);
        Hooks.Install(harmony);
        if (!NativeContract.Intact()) throw new InvalidOperationException("Patch state differs after install.");
        Bridge = new EngineBridge("riseofindustry", Execute, Stop, Mode, Diagnostic, true, EffectGate);
        Diagnostic("Hooks installed; admission waits for a ready world.");
    } catch (Exception e) { Close(); Logger.LogError("Rise of Industry disabled: " + e.Message); }
}

/// <summary>
/// The one live World, or null when there is none or more than one.
/// </summary>
internal static object CurrentWorld() { UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(typeof(World)); return found.Length == 1 ? found[0] : null; }

private void Update() {
    EngineBridge b = Bridge; Lifecycle life = HookRuntime.Life;
    if (b == null || life == null || Thread.CurrentThread.ManagedThreadId != life.MainThread) return;
    if (!NativeContract.Intact()) { life.Fail(); Close(); Diagnostic("Rise of Industry disabled: patch state changed."); return; }
    // The epoch is read before the ready check, so a retire between the two (hooks also run off the
    // main thread) makes TryMarkReady refuse.
    long epoch = b.AdmissionEpoch;
    if (!b.AdmissionReady && life.Ready(CurrentWorld())) b.TryMarkReady(epoch);
    b.Pump();
}

/// <summary>
/// Called under the lifecycle's gate on every retire.
/// </summary>
internal static void Suspend() { EngineBridge b = Bridge; if (b != null) b.SuspendUntilReady(Stop); }

/// <summary>
/// SinglePlayer only while the lifecycle is ready for the live World; Unknown once it failed or the
/// patches differ.
/// </summary>
internal static PlayMode Mode() {
    Lifecycle life = HookRuntime.Life;
    if (life == null || life.Terminal || Thread.CurrentThread.ManagedThreadId != life.MainThread || !NativeContract.Intact()) return PlayMode.Unknown;
    return life.Ready(CurrentWorld()) ? PlayMode.SinglePlayer : PlayMode.Loading;
}

/// <summary>
/// The folder has no effects: hello and read answer with no capabilities, anything else is refused.
/// </summary>
internal static Reply Execute(Request request) {
    if (request.Type == "hello" || request.Type == "read") return new Reply { Version = Version };
    throw new ArgumentException("Unknown Rise of Industry request: " + request.Type);
}

private static void Stop() { }

private static void Diagnostic(string line) { try { Plugin p = instance; if (p != null) p.Logger.LogInfo(line); } catch { } }

private static void Close() {
    EngineBridge b = Bridge; Bridge = null; if (b != null) b.Dispose();
    try { if (harmony != null) harmony.UnpatchAll(NativeContract.Id); } catch { }
    harmony = null;
}

private void OnDestroy() { Close(); }
}
}
