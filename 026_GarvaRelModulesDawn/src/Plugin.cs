using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using HarmonyLib;

namespace GarvaRel.Modules.Dawn {
    /// <summary>
    /// The start: checks the game files, binds the hooked methods by token, installs NativeHooks
    /// under the owner id they check for and opens the bridge, which the host's hooked call pumps.
    /// </summary>
    [BepInPlugin(Id, "Dawn of Man Singleplayer", Version), BepInProcess("DawnOfMan.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        internal const string Id = "examplemods.dawnofman.singleplayer", Version = "0.1.0";
        internal static Plugin Instance;
        internal static int MainThread;
        internal EngineBridge Bridge;
        private Harmony harmony;
        /// <summary>
        /// Any failure closes what was opened and is logged; there is no retry.
        /// </summary>
        private void Awake() {
            Instance = this; MainThread = Thread.CurrentThread.ManagedThreadId;
            try {
                VerifyFiles(Paths.GameRootPath);
                NativeIdentity.Bind(typeof(DawnOfMan.Stat).Assembly);
                Effects.DecayCall = Effects.Callee(100666349, 14);
                harmony = new Harmony(Id);
                NativeHooks.Install(harmony);
                if (!NativeHooks.Intact() || NativeHooks.OwnPatchCount() != 4 * NativeHooks.Targets.Length) throw new InvalidOperationException("Hook state differs after install.");
                Bridge = new EngineBridge("dawnofman", Execute, Stop, Mode, Diagnostic, false, Effects.Gate);
                Logger.LogInfo("Hooks installed; the bridge waits for the game's host.");
            }
            catch (Exception e) { Close(); Logger.LogError("Dawn of Man disabled: " + e.GetType().Name + ": " + e.Message); }
        }
        /// <summary>
        /// Each row is "path|SHA-256"; a missing file throws as well.
        /// </summary>
        internal static void VerifyFiles(string root) {
            foreach (var row in NativeFiles.Rows) {
                var parts = row.Split('|');
                using (var sha = SHA256.Create()) using (var file = File.OpenRead(Path.Combine(root, parts[0])))
                    if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != parts[1]) throw new InvalidOperationException("Game file differs: " + parts[0]);
            }
        }
        /// <summary>
        /// Called after the host's hooked call; a hook state that no longer matches closes the bridge.
        /// </summary>
        internal void Pump(Frame frame) {
            var bridge = Bridge; if (bridge == null || !Source.ThreadOK) return;
            if (!NativeHooks.Intact()) { Fault(new InvalidOperationException("Hook state changed.")); return; }
            bridge.Pump();
        }
        internal void Fault(Exception e) { Logger.LogError("Dawn of Man hook fault: " + e.Message); Close(); }
        /// <summary>
        /// SinglePlayer once the host is seen, on the game thread, while the hooks are intact; the
        /// game has no online play.
        /// </summary>
        internal PlayMode Mode() {
            if (!Source.ThreadOK || Bridge == null || !NativeHooks.Intact()) return PlayMode.Unknown;
            return World.Host == null ? PlayMode.Loading : PlayMode.SinglePlayer;
        }
        internal Reply Execute(Request request) {
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            if (request.Type == "action" && request.Id == "knowledge") {
                // The pending grant: Set, Add or Subtract, whole and from 0 to 1000.
                lock (Effects.Gate) Effects.Knowledge = (int)EngineBridge.Change(Effects.Knowledge, request, 0, 1000, true);
            }
            else if (request.Type == "toggle" && request.Id == "stats") lock (Effects.Gate) Effects.Stats = request.Enabled;
            else throw new ArgumentException("Unknown Dawn of Man request: " + request.Type + " " + request.Id);
            return Snapshot();
        }
        private static Reply Snapshot() {
            return new Reply { Version = Version, Capabilities = new[] { "knowledge", "stats" }, Active = Effects.Stats ? new[] { "stats" } : new string[0] };
        }
        internal void Stop() { Effects.Stop(); }
        private void Diagnostic(string line) { try { Logger.LogInfo(line); } catch { } }
        private void Close() { var b = Bridge; Bridge = null; if (b != null) b.Dispose(); Effects.Stop(); }
        private void OnDestroy() { Close(); try { if (harmony != null) harmony.UnpatchSelf(); } catch { } harmony = null; if (Instance == this) Instance = null; }
    }
}
