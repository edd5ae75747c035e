using System;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.ESport
{
    /// <summary>
    /// The start: verifies the game (NativeContract), makes the guarded bridge, installs the hooks,
    /// and each frame lets Lifecycle build the world and mark the bridge ready, then pumps. Execute
    /// serves hello/read and the cash-protection toggle.
    /// </summary>
    [BepInPlugin(NativeContract.Id, "Lanrenix ESport", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static EngineBridge Bridge;
        internal static long ControlledEpoch;
        internal static bool Installed, Terminal;
        private static int gameThread;
        private Harmony harmony;

        internal static bool OnThread { get { return gameThread != 0 && Thread.CurrentThread.ManagedThreadId == gameThread; } }

        private void Awake()
        {
            gameThread = Thread.CurrentThread.ManagedThreadId;
            ReadinessDiagnostic.Sink = Log;
            try
            {
                NativeContract.Verify();
                harmony = new Harmony(NativeContract.Id);
                Bridge = new EngineBridge("esport", Execute, Stop, Mode, null, true, null);
                ControlledEpoch = Bridge.AdmissionEpoch;
                Hooks.Install(harmony);
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native patch contract changed.");
                Installed = true;
            }
            catch (Exception e) { Fail(e); }
        }

        private void Update()
        {
            if (!Installed || Terminal) return;
            Lifecycle.Update();
            if (Bridge != null) Bridge.Pump();
        }

        private void Fail(Exception e)
        {
            Terminal = true; Installed = false;
            Lifecycle.Retire();
            Log("ESport terminal setup: " + e.GetType().Name + ": " + e.Message);
            Cleanup();
        }

        private void Log(string message) { try { Logger.LogInfo(message); } catch { } }

        private void Cleanup()
        {
            if (Bridge != null) { Bridge.Dispose(); Bridge = null; }
            try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Log("ESport cleanup: " + e.GetType().Name); }
        }

        private void OnDestroy()
        {
            Installed = false; Terminal = true;
            CashProtection.Disarm();
            Cleanup();
        }

        private static void Stop() { CashProtection.Disarm(); }

        private static World Current()
        {
            Source s = Lifecycle.Source;
            World w = s == null ? null : s.World;
            return w != null && Lifecycle.Current(w) ? w : null;
        }

        internal static PlayMode Mode() { return OnThread && Current() != null ? PlayMode.SinglePlayer : PlayMode.Loading; }

        private static Reply Snapshot()
        {
            var reply = new Reply { Game = "esport", Mode = "singleplayer", Version = "0.1.0", Capabilities = new[] { "cash-protection" } };
            reply.Active = CashProtection.Armed ? new[] { "cash-protection" } : new string[0];
            reply.Values["progress-writes"] = Progress.Count;
            return reply;
        }

        internal static Reply Execute(Request request)
        {
            if (!OnThread) throw new InvalidOperationException("Spielhauptthread erforderlich.");
            World w = Current();
            if (w == null) throw new InvalidOperationException("ESport-Spielstand ist nicht bestätigt.");
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            if (request.Type != "toggle" || request.Id != "cash-protection") throw new ArgumentException("Unbekannte Aktion.");
            if (!request.Enabled) { CashProtection.Disarm(); return Snapshot(); }
            if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { CashProtection.Arm(w, request.AcceptedTicket); }))
                throw new InvalidOperationException("Freigabe ist abgelaufen.");
            return Snapshot();
        }

        /// <summary>
        /// Runs before every call and store of the effect routines. Inside a protected debit the
        /// world, thread and patches must still hold; otherwise protection ends and the routine
        /// stops.
        /// </summary>
        private static void EffectStep()
        {
            DebitScope debit = CashProtection.Current;
            if (debit == null || !debit.Protected) return;
            Source s = Lifecycle.Source;
            if (!OnThread || !NativeContract.Intact() || s == null || s.World == null || !Lifecycle.Current(s.World))
            {
                CashProtection.Disarm();
                throw new InvalidOperationException("Protected debit lost its fresh world.");
            }
        }

        /// <summary>
        /// The counter routine's (100663637) owner, just before its store. Only the step is checked:
        /// no line says which game object owns that routine, so the owner is not compared.
        /// </summary>
        private static void CounterOwner(object owner) { EffectStep(); }

        /// <summary>
        /// 0: the debit routine's store ran; 1: the counter routine's store ran, which is not
        /// recorded: no line says what that store counts.
        /// </summary>
        private static void EffectWritten(int kind) { if (kind == 0) Progress.DebitWritten(); }
    }
}
