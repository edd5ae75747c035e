using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;

namespace GarvaRel.Modules.Buoyancy
{
    /// <summary>
    /// Verifies the pinned game files, binds the hooked methods by token, installs the hooks and the
    /// fast-build transpiler, then serves the client through the guarded bridge. The bridge is
    /// pumped from the hook of the pump method (Source.PumpEligible) and opens once a wave passes
    /// Source.CanTake.
    /// </summary>
    [BepInPlugin("lanrenix.buoyancy.singleplayer", "Lanrenix Buoyancy", "0.1.0")]
    [BepInProcess("Buoyancy.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static readonly string[] Keys = { "fast-build" };
        internal static Plugin Instance;
        internal int MainThread;
        internal EngineBridge Bridge;
        internal bool Terminal;
        private Harmony harmony;

        private void Awake()
        {
            try
            {
                Instance = this; MainThread = Thread.CurrentThread.ManagedThreadId;
                Verify(Directory.GetParent(UnityEngine.Application.dataPath).FullName);
                NativeIdentity.Bind(typeof(BuildBuilding).Assembly);
                FastBuildTranspiler.Scale = FastBuild.Scale;
                harmony = new Harmony("lanrenix.buoyancy.singleplayer");
                NativeHooks.Install(harmony);
                if (!NativeHooks.Intact()) throw new InvalidOperationException("Hook installation incomplete");
                Bridge = new EngineBridge("buoyancy", Execute, Stop, Mode, null, true, null);
                Log("Hooks installed; waiting for an admitted wave.");
            }
            catch (Exception error)
            {
                Terminal = true; Stop();
                if (Bridge != null) Bridge.Dispose();
                try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
                Logger.LogError(error);
            }
        }

        /// <summary>Each row is "relative path|SHA-256"; a missing file fails like a changed one.</summary>
        internal static void Verify(string root)
        {
            using (SHA256 sha = SHA256.Create())
                foreach (string row in NativeFiles.Rows)
                {
                    string[] p = row.Split('|'); string path = Path.Combine(root, p[0]);
                    if (!File.Exists(path) || BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "") != p[1])
                        throw new InvalidOperationException("Native file identity changed: " + p[0]);
                }
        }

        /// <summary>Read on the pipe threads, so it uses only the published stamp.</summary>
        internal PlayMode Mode() { Stamp s = Source.Published; return !Terminal && s != null && s.Gate ? PlayMode.SinglePlayer : PlayMode.Unknown; }

        /// <summary>
        /// After the pump method left: a finished save reopens the gate, the wave is admitted once
        /// CanTake passes, and the bridge runs only for an eligible frame of a pure wave.
        /// </summary>
        internal void Pump(Frame f)
        {
            if (Terminal || Bridge == null) return;
            Source.FinishSave();
            if (!Source.PumpEligible(f)) return;
            Wave w = f.Wave;
            if (!w.Admitted && Source.CanTake()) { w.Admitted = true; Source.Publish(); AdmissionLog.State.Flush(); }
            if (!Source.ActionPure(w, f.Epoch)) return;
            if (!Bridge.AdmissionReady) Bridge.TryMarkReady(Bridge.AdmissionEpoch);
            Bridge.Pump();
        }

        internal Reply Execute(Request q)
        {
            Stamp s = Source.Published;
            if (Terminal || s == null || !s.Gate || !Source.ActionPure(s.Wave, s.Epoch) || !Bridge.IsActionCurrent(q.AcceptedTicket))
                throw new InvalidOperationException("Current admitted wave required");
            if (q.Type == "hello" || q.Type == "read") return Snapshot();
            if (q.Type != "toggle" || q.Id != Keys[0]) throw new InvalidOperationException("Unknown request");
            if (!q.Enabled) { FastBuild.Retire(null); return Snapshot(); }
            if (!Bridge.TryCommitGuarded(q.AcceptedTicket, delegate { FastBuild.Intent = new FastBuild(s.Wave, s.Epoch); }))
                throw new InvalidOperationException("Ticket expired");
            return Snapshot();
        }

        internal static Reply Snapshot()
        {
            return new Reply { Game = "buoyancy", Mode = "singleplayer", Version = "0.1.0", Capabilities = Keys, Active = FastBuild.Live() ? Keys : new string[0] };
        }

        internal void Stop() { FastBuild.Retire(null); }

        /// <summary>A new or poisoned wave ends the session: the client reconnects once a wave is admitted.</summary>
        internal void SourceChanged() { Stop(); if (Bridge != null) Bridge.SuspendUntilReady(null); }

        /// <summary>A hook that failed leaves the admission state unknown, so the plugin refuses from here on.</summary>
        internal void Fault(Exception e) { Terminal = true; Stop(); Logger.LogError(e); }

        internal void Log(string text) { Logger.LogInfo(text); }

        private void OnDestroy() { Terminal = true; Stop(); if (Bridge != null) Bridge.Dispose(); try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); } }
    }
}
