using System;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// The start: verifies the contract, installs the lifecycle hooks under NativeContract.Id and
    /// opens the guarded bridge, whose admission stays closed until Lifecycle.Frame proves a loaded
    /// or saved game.
    /// </summary>
    [BepInPlugin(NativeContract.Id, "Lanrenix Dealer's Life", Version), BepInProcess("Dealer's Life.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Version = "0.1.0";
        internal static readonly object EffectGate = new object();
        internal static EngineBridge Bridge;
        internal static int MainThread;
        private static Plugin instance;
        private static Harmony harmony;

        internal static bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == MainThread; } }

        /// <summary>
        /// Any failure closes what was opened and is logged; there is no retry.
        /// </summary>
        private void Awake()
        {
            instance = this; MainThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                NativeContract.Verify();
                harmony = new Harmony(NativeContract.Id);
                LifecycleHooks.Install(harmony);
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native surface changed after install.");
                Bridge = new EngineBridge("dealerslife", Execute, Stop, Mode, Diagnostic, true, EffectGate);
                Logger.LogInfo("Hooks installed; admission waits for a proven game.");
            }
            catch (Exception e) { Close(); Logger.LogError("Dealer's Life disabled: " + e.Message); }
        }

        /// <summary>
        /// The lifecycle settles first, then the bridge serves; a surface that no longer matches
        /// closes the plugin.
        /// </summary>
        private void Update()
        {
            if (Bridge == null || !OnThread) return;
            Lifecycle.Frame();
            if (!NativeContract.Intact()) { Close(); Diagnostic("Dealer's Life disabled: native surface changed."); return; }
            Bridge.Pump();
        }

        /// <summary>
        /// Closes admission; called by every Lifecycle retire.
        /// </summary>
        internal static void Suspend() { EngineBridge b = Bridge; if (b != null) b.SuspendUntilReady(Stop); }

        /// <summary>
        /// Opens admission for the world Lifecycle has just made Ready.
        /// </summary>
        internal static bool MarkReady() { EngineBridge b = Bridge; return b != null && (b.AdmissionReady || b.TryMarkReady(b.AdmissionEpoch)); }

        /// <summary>
        /// SinglePlayer only with a current world on the game thread; Loading while the contract
        /// holds and no world is proven.
        /// </summary>
        internal static PlayMode Mode()
        {
            if (!OnThread || !NativeContract.Intact()) return PlayMode.Unknown;
            return Lifecycle.Current() != null ? PlayMode.SinglePlayer : PlayMode.Loading;
        }

        /// <summary>
        /// The part has no effects: hello and read answer with no capabilities, anything else is
        /// refused.
        /// </summary>
        internal static Reply Execute(Request request)
        {
            if (request.Type == "hello" || request.Type == "read") return new Reply { Version = Version };
            throw new ArgumentException("Unknown Dealer's Life request: " + request.Type);
        }

        private static void Stop() { }

        private static void Diagnostic(string line) { try { Plugin p = instance; if (p != null) p.Logger.LogInfo(line); } catch { } }

        private static void Close()
        {
            EngineBridge b = Bridge; Bridge = null; if (b != null) b.Dispose();
            try { if (harmony != null) harmony.UnpatchSelf(); } catch { }
            harmony = null; Lifecycle.Retire(true);
        }

        private void OnDestroy() { Close(); }
    }
}
