/*
 * Loads as a BepInEx plugin for the game's executable. It checks the loader config and a native
 * contract, installs Harmony hooks once, and answers EngineBridge requests. Reads return a
 * snapshot of money and research points; actions add cash or research points, or finish an
 * employee's trim or water task at once. Each action locks EffectGate, commits its accepted
 * ticket, and stores its owner, ticket, source and epoch in shared static fields while mutating is
 * set. Hook callbacks then run EffectStep, which rechecks that state while native code runs; a
 * failed check throws, the finally block clears the fields, and the lifecycle source is retired if
 * it is still active. ResearchOwner captures the research values, RootTypeContext redirects one
 * Type.GetType call, and UnityStartupLeaves resolves and byte-checks two Unity constructors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.Weedcraft
{
    /// <summary>
    /// The order of -32000 asks Unity to run this component's Awake and Update ahead of
    /// default-ordered scripts. BepInProcess restricts loading to the named executable.
    /// </summary>
    [DefaultExecutionOrder(-32000), BepInPlugin("lanrenix.weedcraft.campaign", "Lanrenix Weedcraft Campaign", "0.2.3"), BepInProcess("Weedcraft Inc.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Created in Awake and disposed and set to null in OnDestroy, so it is null before setup
        /// and after teardown.
        /// </summary>
        internal static EngineBridge Bridge;
        /// <summary>
        /// Taken by every action method and also handed to the EngineBridge constructor. Monitor
        /// locks can be re-entered on the same thread, so the mutating flag is what detects nested
        /// actions.
        /// </summary>
        internal static readonly object EffectGate = new object();
        internal static int GameThread;
        /// <summary>
        /// Until Awake records GameThread it holds 0, which matches no managed thread id.
        /// </summary>
        internal static bool OnThread { get { return global::System.Threading.Thread.CurrentThread.ManagedThreadId == GameThread; } }
        /// <summary>
        /// Attempted makes the install run at most once. Installed becomes true only after the
        /// hooks are in and the contract is still intact. Terminal, set by Fail or OnDestroy, stops
        /// all further Update work.
        /// </summary>
        internal static bool Installed, Attempted, Terminal;
        /// <summary>
        /// Only one of the three owner fields is non-null during an action. EffectDependencies and
        /// EffectPure test taskOwner first, then researchOwner, then effectOwner.
        /// </summary>
        private static TaskOwner taskOwner;
        private static ActionOwner effectOwner;
        private static ResearchOwner researchOwner;
        /// <summary>
        /// Set by ResearchStore inside the research setter. From then on, purity checks compare
        /// against After instead of Before.
        /// </summary>
        private static bool researchStored;
        /// <summary>
        /// Nesting depth of the research setter callback. Any value other than 1 on entry throws.
        /// </summary>
        private static int researchDepth;
        /// <summary>
        /// Ticket, source and epoch are captured right after the commit, and every EffectStep
        /// compares the live state against them.
        /// </summary>
        private static AdmissionTicket effectTicket;
        private static Source effectSource;
        private static long effectEpoch;
        /// <summary>
        /// True only between a successful commit and the finally block. Every hook callback returns
        /// at once while it is false.
        /// </summary>
        private static bool mutating;
        /// <summary>
        /// Nesting depth of the profit callback. Execute's finally resets it to 0.
        /// </summary>
        private static int profitDepth;
        private Harmony harmony;

        private void Awake()
        {
            // Recorded before anything else, because every later thread check compares against it.
            GameThread = global::System.Threading.Thread.CurrentThread.ManagedThreadId;
            try
            {
                // An exception from any setup step reaches Fail, which marks the plugin terminal
                // and unpatches it.
                BootstrapConfig();
                NativeContract.Verify();
                Bridge = new EngineBridge("weedcraft", Execute, Stop, Mode, Log, true, EffectGate);
                harmony = new Harmony("lanrenix.weedcraft.campaign");
                Hooks.Bootstrap(harmony);
            }
            catch (Exception e) { Fail(e); }
        }

        private void Update()
        {
            if (!OnThread || Terminal) return;
            // The hook install waits until Lifecycle reports that bootstrap returned and no head
            // exists. Attempted is set before the try, so a failed install is never retried.
            if (!Attempted && Lifecycle.BootstrapReturned && Lifecycle.Head == null)
            {
                Attempted = true;
                try
                {
                    Hooks.Install(harmony);
                    // If the contract is broken after installing, the exception routes through
                    // Fail and the new patches are removed.
                    if (!NativeContract.Intact()) throw new InvalidOperationException("Foreign source patch.");
                    Installed = true;
                }
                catch (Exception e) { Fail(e); }
            }
            // Pumping happens only after a successful install, and only while Lifecycle has not
            // admitted and the bridge asks for it.
            if (Installed && !Lifecycle.Admitted && Bridge.NeedsPump) Bridge.Pump();
        }

        internal static void BootstrapConfig()
        {
            // Resolved two directories above the folder of the game assembly. If the file is
            // absent, the check is skipped.
            string path = Path.Combine(Path.GetDirectoryName(NativeContract.Game.Location), "../../BepInEx/config/BepInEx.cfg");
            if (!File.Exists(path)) return;
            string section = "", entry = "";
            HashSet<string> seen = new HashSet<string>();
            // Each listed key may appear at most once in the entrypoint section and must equal its
            // value. Other keys, and keys that never appear, are accepted.
            Dictionary<string, string> wanted = new Dictionary<string, string> { { "Assembly", "UnityEngine.CoreModule.dll" }, { "Type", "Application" }, { "Method", ".cctor" } };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                // A padded header such as "[ Preloader.Entrypoint ]" throws instead of being
                // silently treated as another section.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); if (section != section.Trim()) throw new InvalidOperationException("Invalid loader section name."); continue; }
                if (section != "Preloader.Entrypoint") continue;
                // A value of -1 (no '=') or 0 (empty key) is rejected as malformed.
                int eq = line.IndexOf('='); if (eq < 1) throw new InvalidOperationException("Malformed loader entrypoint.");
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim(); if (!wanted.TryGetValue(key, out entry)) continue;
                // For example, "Type = Application" passes, while a second Type line, or "Type =
                // Other", throws.
                if (!seen.Add(key) || value != entry) throw new InvalidOperationException("Nondefault loader entrypoint.");
            }
        }
        internal static PlayMode Mode()
        {
            // Reports SinglePlayer only when the hooks are installed, the plugin is not terminal,
            // the call is on the game thread, and the current world is live. Everything else
            // counts as loading.
            if (!Installed || Terminal || !OnThread || !Lifecycle.Current(World.Take())) return PlayMode.Loading;
            return PlayMode.SinglePlayer;
        }
        internal static void Stop() { }

        internal static Reply Snapshot()
        {
            // The version is always filled in. Capabilities and values are added only when the
            // mode and the world checks pass.
            Reply r = new Reply { Version = "0.2.3" };
            if (Mode() != PlayMode.SinglePlayer) return r;
            // A broken contract found during a read retires the lifecycle and returns the bare
            // reply.
            if (!NativeContract.Intact()) { Lifecycle.Retire(true); return r; }
            World world = World.Take();
            if (!Lifecycle.Current(world)) return r;
            r.Capabilities = new[] { "cash-add-1000", "cash-add-10000", "research-add-1", "research-add-10", "research-add-50", "trim-instant", "water-instant" };
            // Both cash capabilities report the same Money value, and all three research
            // capabilities report the same ResearchPoints value.
            r.Values["cash-add-1000"] = (float)Raw.Get(world.State, "Money"); r.Values["cash-add-10000"] = r.Values["cash-add-1000"];
            foreach (string id in new[] { "research-add-1", "research-add-10", "research-add-50" })
                r.Values[id] = (int)Raw.Get(world.State, "ResearchPoints");
            return r;
        }

        internal static Reply Execute(Request request)
        {
            if (!OnThread) throw new InvalidOperationException("Game main thread required.");
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            if (request.Type == "stop") { Stop(); return Snapshot(); }
            if (request.Type == "action" && (request.Id == "trim-instant" || request.Id == "water-instant")) return TaskAction(request);
            if (request.Type == "action" && (request.Id == "research-add-1" || request.Id == "research-add-10" || request.Id == "research-add-50")) return Research(request);
            // Anything other than the two cash actions is rejected here, so the code below handles
            // money only.
            if (request.Type != "action" || (request.Id != "cash-add-1000" && request.Id != "cash-add-10000")) throw new ArgumentException("Unknown Weedcraft action.");
            lock (EffectGate)
            {
                // mutating already being set under the lock means re-entry on this same thread, so
                // the lifecycle is retired before throwing.
                if (mutating) { Lifecycle.Retire(true); throw new InvalidOperationException("Reentrant money action."); }
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native patch contract changed.");
                ActionOwner owner = ActionOwner.Take(request.Id == "cash-add-1000" ? 1000f : 10000f);
                bool admitted = false;
                // The delegate sets admitted only if the bridge runs the commit callback. A false
                // return or an unrun callback both reject the request.
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { admitted = true; }) || !admitted) throw new InvalidOperationException("Retired/expired/consumed request.");
                // These shared fields are what EffectStep compares against while the native profit
                // call runs.
                mutating = true; effectOwner = owner; effectTicket = request.AcceptedTicket; effectSource = Lifecycle.Active; effectEpoch = Lifecycle.Epoch;
                try
                {
                    EffectStep();
                    // The native profit call with true. A ProfitEnter callback raised during it
                    // must be first-level and must see no task or research owner.
                    owner.World.Manager.OnProfit(request.Id == "cash-add-1000" ? 1000f : 10000f, true);
                    if (!NativeContract.Intact() || !owner.Current(true) || !owner.Pure(true) || !Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Native action ended outside its current owner.");
                    Reply reply = Snapshot();
                    // Snapshot can itself retire the lifecycle, so the owner, source and ticket
                    // are checked again before replying.
                    if (!owner.Pure(true) || !Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Money reply retired.");
                    reply.Result = owner.After; return reply;
                }
                catch { if (ReferenceEquals(effectSource, Lifecycle.Active)) Lifecycle.Retire(true); throw; }
                finally { effectOwner = null; effectTicket = null; effectSource = null; mutating = false; profitDepth = 0; }
            }
        }

        /// <summary>
        /// The research branch passes researchStored. Before the setter stores, it compares against
        /// Before; after the store, against After.
        /// </summary>
        private static bool EffectDependencies() { return taskOwner == null ? (researchOwner == null ? effectOwner != null && effectOwner.Dependencies() : researchOwner.Current(researchStored)) : taskOwner.Current(); }
        private static bool EffectPure() { return taskOwner == null ? (researchOwner == null ? effectOwner != null && effectOwner.Pure(false) : researchOwner.Pure(researchStored)) : taskOwner.Pure(); }
        private static Reply Research(Request request)
        {
            lock (EffectGate)
            {
                if (mutating) throw new InvalidOperationException("Reentrant action.");
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native patch contract changed.");
                // 1, 10 or 50 points, chosen by the request id.
                ResearchOwner owner = ResearchOwner.Take(request.Id == "research-add-1" ? 1 : request.Id == "research-add-10" ? 10 : 50);
                bool consumed = false;
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { consumed = true; }) || !consumed) throw new InvalidOperationException("Retired/expired/consumed request.");
                researchOwner = owner; researchStored = false; researchDepth = 0; effectTicket = request.AcceptedTicket; effectSource = Lifecycle.Active; effectEpoch = Lifecycle.Epoch; mutating = true;
                try
                {
                    EffectStep();
                    // The hooked setter is expected to call ResearchEnter and ResearchStore while
                    // this assignment runs.
                    owner.World.Manager.ResearchPoints = owner.After;
                    // Without an observed store, the value is treated as not written through the
                    // checked setter path.
                    if (!researchStored || !NativeContract.Intact() || !owner.Current(true) || !owner.Pure(true) || !Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Research action lost its current owner.");
                    Reply reply = Snapshot();
                    if (!Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !owner.Pure(true) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Research reply retired.");
                    reply.Result = owner.After; return reply;
                }
                catch { if (ReferenceEquals(effectSource, Lifecycle.Active)) Lifecycle.Retire(true); throw; }
                finally { researchOwner = null; researchStored = false; researchDepth = 0; effectSource = null; effectTicket = null; mutating = false; }
            }
        }

        private static Reply TaskAction(Request request)
        {
            lock (EffectGate)
            {
                if (mutating) throw new InvalidOperationException("Reentrant action.");
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native patch contract changed.");
                // The value becomes taskOwner.Action, which TaskEnter matches against the
                // plant-effect tokens. Dispatch only sends trim or water here, so the result is 1
                // or 2.
                TaskOwner owner = TaskOwner.Take(request.Id == "water-instant" ? 1 : request.Id == "trim-instant" ? 2 : 3);
                bool consumed = false;
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { consumed = true; }) || !consumed) throw new InvalidOperationException("Retired/expired/consumed request.");
                taskOwner = owner; effectTicket = request.AcceptedTicket; effectSource = Lifecycle.Active; effectEpoch = Lifecycle.Epoch; mutating = true;
                try
                {
                    EffectStep();
                    // Invokes the method for token 100664170 on the employee and requires a true
                    // result. It also needs a completed end, exactly one plant effect, and Stage 3
                    // reached through TaskMark.
                    if (!(bool)NativeContract.Method(100664170).Invoke(owner.Employee, null) || !owner.Completed || owner.Effects != 1 || owner.Stage != 3 || !owner.Current() || !owner.Pure() || !Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Die eigene Mitarbeiteraufgabe wurde nicht vollständig im aktuellen Stand abgeschlossen.");
                    Reply reply = Snapshot(); if (!owner.Pure() || !Lifecycle.Pure(effectSource, effectEpoch, owner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Task reply retired.");
                    reply.Result = 1; return reply;
                }
                catch { if (ReferenceEquals(effectSource, Lifecycle.Active)) Lifecycle.Retire(true); throw; }
                finally { taskOwner = null; effectSource = null; effectTicket = null; mutating = false; }
            }
        }

        internal static void TaskEnter(int token, object instance)
        {
            if (!mutating) return;
            if (taskOwner == null) throw new InvalidOperationException("Unexpected task callback during a different action.");
            // These tokens must be called on the owning employee. Token 100664371 must be on the
            // task, 100664359 on the successor, and any other token on the plant.
            bool sameAssignment = token == 100664170 || token == 100664212 || token == 100664221 || token == 100664223 || token == 100664219 || token == 100664150 || token == 100664164 || token == 100664178 || token == 100664182;
            if (!ReferenceEquals(instance, sameAssignment ? taskOwner.Employee : token == 100664371 ? taskOwner.Task : token == 100664359 ? taskOwner.Successor : taskOwner.Plant)) throw new InvalidOperationException("Foreign task effect owner.");
            // Successor initialization is allowed once, only after the successor was stored in
            // stage 3 inside the completion call at depth 1.
            if (token == 100664359 && (!taskOwner.SuccessorStored || taskOwner.Stage != 3 || taskOwner.Depth != 1 || taskOwner.SuccessorDone || taskOwner.BeginDepth++ != 0)) throw new InvalidOperationException("Reentrant/foreign successor initialization.");
            // Depth counts entries to the completion call. A second entry before its end throws.
            if (token == 100664170 && taskOwner.Depth++ != 0) throw new InvalidOperationException("Reentrant task completion.");
            // For example, token 100667351 needs Action 2, Stage 2 and no earlier effect; Effects
            // then becomes 1, and any further plant effect throws.
            if ((token == 100667350 || token == 100667351 || token == 100667381) && !(taskOwner.Action == (token == 100667350 ? 1 : token == 100667351 ? 2 : 3) && taskOwner.Stage == 2 && taskOwner.Effects++ == 0)) throw new InvalidOperationException("Unexpected plant effect.");
            EffectStep();
        }
        internal static void TaskEnd(int token, bool success)
        {
            if (!mutating || taskOwner == null) return;
            if (token == 100664359) { taskOwner.SuccessorDone = success; if (taskOwner.BeginDepth > 0) taskOwner.BeginDepth--; }
            // Completion counts only if the native call succeeded and any selected successor
            // finished successfully.
            if (token == 100664170) { taskOwner.Completed = success && (taskOwner.Successor == null || taskOwner.SuccessorDone); if (taskOwner.Depth > 0) taskOwner.Depth--; }
        }
        internal static void TaskSwitchEnter(object employee, object next)
        {
            if (!mutating) return;
            if (taskOwner == null || !ReferenceEquals(employee, taskOwner.Employee)) throw new InvalidOperationException("Foreign task switch.");
            // A non-null next is recorded as the successor. A clear to null is allowed only after
            // the single effect in stage 2, within the completion call.
            if (next != null) taskOwner.SelectSuccessor(next); else if (taskOwner.Stage != 2 || taskOwner.Effects != 1 || taskOwner.Depth != 1) throw new InvalidOperationException("Unexpected/reentrant task clear.");
            // The switch is then checked as token 100664150, which TaskEnter requires to be on the
            // employee.
            TaskEnter(100664150, employee);
        }
        internal static bool TaskReady(object task, bool native)
        {
            // Calls for other tasks, other stages or idle periods return the game's own answer
            // unchanged.
            if (!mutating || taskOwner == null || taskOwner.Stage != 0 || !ReferenceEquals(task, taskOwner.Task)) return native;
            if (taskOwner.Depth != 1) throw new InvalidOperationException("Reentrant task readiness callback.");
            EffectStep();
            // Forces the owned task to report ready in stage 0, so completion can proceed at once.
            return true;
        }
        internal static void TaskMark(int token, int offset)
        {
            if (!mutating || taskOwner == null) return;
            // Offsets 606 and 619 of token 100664212 advance Stage from 0 to 1 and from 1 to 2.
            // Each throws if reached out of order.
            if (token == 100664212 && offset == 606) { if (taskOwner.Stage != 0) throw new InvalidOperationException("Unexpected task detachment."); taskOwner.Stage = 1; }
            if (token == 100664212 && offset == 619) { if (taskOwner.Stage != 1) throw new InvalidOperationException("Unexpected task removal."); taskOwner.Stage = 2; }
            // Offset 263 of token 100664150 moves to Stage 3, but only after exactly one plant
            // effect.
            if (token == 100664150 && offset == 263) { if (taskOwner.Stage != 2 || taskOwner.Effects != 1) throw new InvalidOperationException("Unexpected task clear."); taskOwner.Stage = 3; }
            // The successor counts as stored only if the employee's CurrentTask field already
            // holds that successor.
            if (token == 100664150 && offset == 150) { if (taskOwner.Stage != 3 || taskOwner.Successor == null || taskOwner.SuccessorStored || !ReferenceEquals(Raw.Get(taskOwner.Employee, "CurrentTask"), taskOwner.Successor)) throw new InvalidOperationException("Unexpected successor store."); taskOwner.SuccessorStored = true; }
        }
        internal static void TaskFloat(float value)
        {
            if (!mutating || taskOwner == null) return;
            // Rejects NaN, infinities, and values whose spacing reported by ActionOwner.Ulp is
            // above 1.
            if (float.IsNaN(value) || float.IsInfinity(value) || ActionOwner.Ulp(value) > 1f) throw new InvalidOperationException("Native task result outside finite display precision.");
            EffectStep();
        }
        internal static void TaskInteger(int value)
        {
            if (!mutating || taskOwner == null) return;
            // A negative count is taken as integer overflow.
            if (value < 0) throw new InvalidOperationException("Native task count overflow.");
            EffectStep();
        }
        internal static void ResearchEnter(object manager, int amount)
        {
            if (!mutating) return;
            // The increment runs first, so a nested entry gives 2 and throws. The amount must be
            // the precomputed After value, and only one store is allowed.
            if (researchOwner == null || ++researchDepth != 1 || !ReferenceEquals(manager, researchOwner.World.Manager) || amount != researchOwner.After || researchStored) throw new InvalidOperationException("Foreign/reentrant research setter.");
            EffectStep();
        }
        internal static void ResearchLeave() { if (mutating && researchDepth > 0) researchDepth--; }
        internal static void ResearchStore()
        {
            if (!mutating || researchOwner == null) return;
            // A store counts only inside the single first-level setter call, and only once.
            if (researchDepth != 1 || researchStored) throw new InvalidOperationException("Unexpected research store.");
            researchStored = true;
        }
        internal static void ProfitEnter()
        {
            if (!mutating) return;
            // Profit entry is refused during a task or research action and when nested. The
            // lifecycle is retired before throwing.
            if (taskOwner != null || researchOwner != null || ++profitDepth != 1) { if (ReferenceEquals(effectSource, Lifecycle.Active)) Lifecycle.Retire(true); throw new InvalidOperationException("Native profit reentry."); }
            EffectStep();
        }
        internal static void ProfitLeave() { if (mutating && profitDepth > 0) profitDepth--; }
        internal static void EffectStep()
        {
            if (!mutating) return;
            // The world checked follows the same precedence as the owner fields: task, then
            // research, then money.
            if (!OnThread || !NativeContract.Intact() || !EffectDependencies() || !EffectPure() || !Lifecycle.Pure(effectSource, effectEpoch, taskOwner != null ? taskOwner.World : researchOwner != null ? researchOwner.World : effectOwner.World) || !Bridge.IsAdmissionCurrent(effectTicket)) throw new InvalidOperationException("Consumed action lost fresh native owner.");
        }
        private void Fail(Exception e)
        {
            // Marks the plugin terminal and uninstalled before logging and unpatching, so Update
            // stops and Mode reports loading.
            Terminal = true; Installed = false; Lifecycle.Retire(true);
            Log("Weedcraft terminal setup: " + e.GetType().Name + ": " + e.Message); Cleanup();
        }
        /// <summary>
        /// Logging failures are swallowed so that Fail and Cleanup can always finish.
        /// </summary>
        private void Log(string message) { try { Logger.LogInfo(message); } catch {} }
        /// <summary>
        /// Removes the patches made through this Harmony instance. A failure is only logged.
        /// </summary>
        private void Cleanup() { try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Log("Weedcraft cleanup: " + e.GetType().Name); } }
        private void OnDestroy()
        {
            // Retires the lifecycle and drops the bridge before unpatching, so no pump or request
            // uses a torn-down plugin.
            Installed = false; Terminal = true; Lifecycle.Retire(true); if (Bridge != null) { Bridge.Dispose(); Bridge = null; } Cleanup();
        }
    }

    /// <summary>
    /// Captures the research points, the visible points and the bar's label and tooltip objects at
    /// take time. Each check compares the live state against these.
    /// </summary>
    internal sealed class ResearchOwner
    {
        internal World World;
        internal int Before, After, Visible;
        internal object Label, Tooltip;
        internal static ResearchOwner Take(int amount)
        {
            World world = World.Take();
            if (world == null || !Lifecycle.Current(world)) throw new InvalidOperationException("Eine vollständig geladene eigene Kampagne ist erforderlich.");
            ResearchOwner o = new ResearchOwner { World = world, Before = (int)Raw.Get(world.State, "ResearchPoints"), Visible = (int)Raw.Get(world.Bar, "CurrentVisibleResearchPoints"), Label = Raw.Get(world.Bar, "ResearchPoints"), Tooltip = Raw.Get(world.Bar, "ResearchPointsTooltip") };
            // checked makes an overflowing Before plus amount throw instead of wrapping.
            o.After = checked(o.Before + amount);
            // After minus Visible must fit in an int, with int.MinValue excluded.
            if (o.Before < 0 || o.Visible < 0 || (long)o.After - o.Visible > int.MaxValue || (long)o.After - o.Visible <= int.MinValue) throw new InvalidOperationException("Forschungsanzeige außerhalb des gültigen Bereichs.");
            // Values must round-trip through float exactly. For example, 16777217 becomes 16777216
            // as a float and is rejected.
            if (!DisplayExact(o.After) || !DisplayExact(o.Before) || ActionOwner.Ulp(o.After) > 1f) throw new InvalidOperationException("Forschungsanzeige ist für diese Gutschrift zu ungenau.");
            if (!Raw.Alive(o.Label) || !Raw.Alive(o.Tooltip) || !o.Current(false)) throw new InvalidOperationException("Aktuelle Forschungsanzeige erforderlich."); return o;
        }
        private static bool DisplayExact(int value) { return (double)(float)value == value; }
        /// <summary>
        /// Re-takes the world and requires it to be the same, still-current world, in the given
        /// before or after state.
        /// </summary>
        internal bool Current(bool after) { World now = World.Take(); return World.Same(now) && Lifecycle.Current(now) && Pure(after); }
        /// <summary>
        /// The label and tooltip must still be the same live objects. The stored points must equal
        /// After or Before, depending on the state asked for.
        /// </summary>
        internal bool Pure(bool after) { return World.Pure() && ReferenceEquals(Raw.Get(World.Bar, "ResearchPoints"), Label) && ReferenceEquals(Raw.Get(World.Bar, "ResearchPointsTooltip"), Tooltip) && Raw.Alive(Label) && Raw.Alive(Tooltip) && (int)Raw.Get(World.State, "ResearchPoints") == (after ? After : Before); }
    }
    internal static class RootTypeContext
    {
        /// <summary>
        /// Type.GetType(string), the call expected at the rewritten sites.
        /// </summary>
        private static readonly MethodInfo original = typeof(Type).GetMethod("GetType", new[] { typeof(string) });
        private static readonly MethodInfo resolve = typeof(RootTypeContext).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static);
        internal static bool Bind(int token, int offset, HarmonyLib.CodeInstruction code)
        {
            // Only offsets 164 and 245 of token 100680381 are rewritten; any other site returns
            // false untouched.
            if (token != 100680381 || (offset != 164 && offset != 245)) return false;
            // The instruction must be a direct call to Type.GetType(string), otherwise the rewrite
            // throws instead of patching a changed body.
            if (code.opcode != System.Reflection.Emit.OpCodes.Call || !Equals(code.operand, original)) throw new InvalidOperationException("Native root type call changed.");
            code.operand = resolve; return true;
        }
        internal static Type Resolve(string name)
        {
            // Null, empty and assembly-qualified names (those containing a comma) go straight to
            // Type.GetType.
            if (name == null || name.Length == 0 || name.IndexOf(',') >= 0) return Type.GetType(name);
            // Simple names are looked up in the game assembly first without throwing, and only
            // fall back to Type.GetType if not found there.
            return NativeContract.Game.GetType(name, false) ?? Type.GetType(name);
        }
    }
    internal static class UnityStartupLeaves
    {
        internal static MethodBase Resolve(Assembly assembly, int token)
        {
            // Maps each known token to a member found by type name. Any other token throws.
            if (token == 100665166) return assembly.GetType("UnityEngine.DefaultExecutionOrder", true).GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
            if (token == 100668368) return assembly.GetType("UnityEngine.Object", true).TypeInitializer;
            throw new InvalidOperationException("Unbound rewritten Unity target.");
        }
        private static bool Parameter(MethodBase m, Type type) { ParameterInfo[] p = m.GetParameters(); return p.Length == 1 && p[0].ParameterType == type; }
        internal static void Verify(Assembly assembly, MethodBase method, int token)
        {
            // The member must be a constructor declared in this assembly's manifest module.
            if (method == null || !ReferenceEquals(method.Module, assembly.ManifestModule) || !ReferenceEquals(method.DeclaringType.Assembly, assembly) || !(method is ConstructorInfo)) throw new InvalidOperationException("Unity target identity changed.");
            MethodBody body = method.GetMethodBody();
            // No locals, no exception clauses, no InitLocals, and a max stack of 8.
            if (body == null || body.LocalVariables.Count != 0 || body.ExceptionHandlingClauses.Count != 0 || body.InitLocals || body.MaxStackSize != 8) throw new InvalidOperationException("Unity leaf locals/EH/body changed.");
            byte[] il = body.GetILAsByteArray();
            if (token == 100665166)
            {
                // Checks the exact attribute value, a single int parameter, the body length and
                // fixed bytes at fixed positions.
                if (method.DeclaringType.FullName != "UnityEngine.DefaultExecutionOrder" || method.Name != ".ctor" || (int)method.Attributes != 6278 || !Parameter(method, typeof(int)) || il.Length != 15 || il[0] != 0x02 || il[1] != 0x28 || il[6] != 0x00 || il[7] != 0x02 || il[8] != 0x03 || il[9] != 0x28 || il[14] != 0x2A) throw new InvalidOperationException("Unity constructor shape changed.");
                // The four bytes at offsets 2 and 10 are read as metadata tokens and resolved in
                // the same module.
                MethodBase basector = method.Module.ResolveMethod(BitConverter.ToInt32(il, 2));
                MethodInfo setter = method.Module.ResolveMethod(BitConverter.ToInt32(il, 10)) as MethodInfo;
                // The first token must be a parameterless System.Attribute constructor, and the
                // second a void set_order(int) on the same type.
                if (!ReferenceEquals(basector.DeclaringType, typeof(System.Attribute)) || !basector.IsConstructor || (int)basector.Attributes != 6276 || basector.GetParameters().Length != 0 || setter == null || !ReferenceEquals(setter.DeclaringType, method.DeclaringType) || setter.Name != "set_order" || (int)setter.Attributes != 2177 || setter.ReturnType != typeof(void) || !Parameter(setter, typeof(int))) throw new InvalidOperationException("Unity constructor operand changed.");
            }
            else if (token == 100668368)
            {
                // A seven-byte body with fixed bytes at offsets 0, 1 and 6; bytes 2 to 5 hold a
                // field token.
                if (method.DeclaringType.FullName != "UnityEngine.Object" || method.Name != ".cctor" || (int)method.Attributes != 6289 || method.GetParameters().Length != 0 || il.Length != 7 || il[0] != 0x15 || il[1] != 0x80 || il[6] != 0x2A) throw new InvalidOperationException("Unity initializer shape changed.");
                FieldInfo f = method.Module.ResolveField(BitConverter.ToInt32(il, 2));
                // The resolved field must be OffsetOfInstanceIDInCPlusPlusObject: a static,
                // assembly-visible int on UnityEngine.Object.
                if (!ReferenceEquals(f.DeclaringType, method.DeclaringType) || f.Name != "OffsetOfInstanceIDInCPlusPlusObject" || f.FieldType != typeof(int) || f.Attributes != (FieldAttributes.Static | FieldAttributes.Assembly)) throw new InvalidOperationException("Unity initializer operand changed.");
            }
            else throw new InvalidOperationException("Unbound rewritten Unity target.");
        }
    }
}
