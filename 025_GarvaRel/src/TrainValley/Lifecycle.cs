/*
 * Tracks which game world the offline effects may act on, with all static state guarded by
 * Plugin.EffectGate. Hooked game and storage calls open a Scope through Begin and end it through
 * Close, and scopes nest as a stack through Parent. A cleanly closed "start" scope records the new
 * world as source. Ready later confirms that source against a fresh World.Take and
 * NativeContract.Intact and stores it as Proof. Retire drops Proof, and when invalidating it also
 * drops source and fails every open scope, so effects stay off until a new start and Ready
 * succeed.
 */
using System;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.TrainValley
{
    internal static class Lifecycle
    {
        /// <summary>
        /// Generation counter, raised by each invalidating Retire; a scope records it at Begin so
        /// Close can see that an invalidation happened while it was open.
        /// </summary>
        private static long intent;
        /// <summary>
        /// Number of open scopes; while it is nonzero, NeedsReady, Current and Ready all refuse.
        /// </summary>
        private static int busy;
        /// <summary>
        /// Innermost open scope; its Parent chain reaches every other open scope.
        /// </summary>
        private static Scope top;
        private static World source;
        internal static World Proof;
        /// <summary>
        /// True after a successful start, while no scope is open and Ready has not confirmed a
        /// world yet.
        /// </summary>
        internal static bool NeedsReady { get { return busy == 0 && source != null && Proof == null; } }
        /// <summary>
        /// Requires both Proof and source to match the given world, so a world confirmed by Ready
        /// is still rejected once an invalidation has cleared source.
        /// </summary>
        internal static bool Current(World world)
        {
            return Plugin.OnThread && busy == 0 && Proof != null && Proof.Same(world)
                && source != null && source.Same(world);
        }
        /// <summary>
        /// Every call disarms TrainSpeed and drops Proof. Only an invalidating call also forgets
        /// source and fails the open scopes.
        /// </summary>
        internal static void Retire(bool invalidate)
        {
            lock (Plugin.EffectGate)
            {
                TrainSpeed.Disarm();
                Proof = null;
                if (invalidate)
                {
                    TrainSpeed.InvalidateLifetimes();
                    intent++;
                    source = null;
                    // Failing the whole stack makes each later Close retire again instead of
                    // capturing a source from stale state.
                    for (Scope item = top; item != null; item = item.Parent)
                        item.Failed = true;
                }
                if (Plugin.Bridge != null) Plugin.Bridge.SuspendUntilReady(null);
            }
        }
        /// <summary>
        /// Opening any scope first drops Proof. Example: a profile scope is open (busy 1) and
        /// Game.Start arrives, so reentrant is true, Retire(true) raises intent, and the new start
        /// scope begins already failed.
        /// </summary>
        internal static Scope Begin(string kind, Game game)
        {
            lock (Plugin.EffectGate)
            {
                bool reentrant = !Plugin.OnThread || (kind == "start" && busy != 0);
                Retire(kind == "start" || reentrant);
                Scope scope = new Scope { Kind = kind, Game = game, Intent = intent, Parent = top,
                    Failed = reentrant };
                top = scope; busy++; return scope;
            }
        }
        /// <summary>
        /// Each scope closes once. It fails on an exception, off the plugin thread, when it is not
        /// the innermost scope, or when intent moved, for instance scope intent 5 against a current
        /// 6.
        /// </summary>
        internal static void Close(Scope scope, Exception failure)
        {
            if (scope == null) return;
            lock (Plugin.EffectGate)
            {
                if (scope.Closed) return;
                scope.Closed = true;
                if (failure != null || !Plugin.OnThread || top != scope || scope.Intent != intent)
                    scope.Failed = true;
                if (top == scope) top = scope.Parent;
                busy--;
                if (scope.Failed) { Retire(true); return; }
                if (scope.Kind == "start")
                {
                    // Only a start scope that closed cleanly captures a world, and that world must
                    // belong to the Game passed to Begin.
                    World next = World.Take(true);
                    if (next == null || next.Game != scope.Game) { Retire(true); return; }
                    source = next;
                }
            }
        }
        internal static void Ready(Game game)
        {
            lock (Plugin.EffectGate)
            {
                if (!Plugin.OnThread || busy != 0 || source == null ||
                    source.Game != game || Plugin.Bridge == null) return;
                EngineBridge bridge = Plugin.Bridge;
                // The epoch is read before the world is taken and verified, so that an admission
                // change during that work can be detected below.
                long epoch = bridge.AdmissionEpoch;
                World proof = World.Take(true);
                if (!source.Same(proof) || !NativeContract.Intact()) { Retire(true); return; }
                // These checks repeat because the calls above run between them and the earlier
                // guard; a change here discards the attempt without retiring.
                if (busy != 0 || epoch != bridge.AdmissionEpoch || bridge != Plugin.Bridge) return;
                // Proof is set only when the bridge is already ready or accepts this epoch.
                if (bridge.AdmissionReady || bridge.TryMarkReady(epoch)) Proof = proof;
            }
        }
        internal sealed class Scope
        {
            internal string Kind; internal long Intent; internal Game Game;
            internal bool Closed; internal bool Failed; internal Scope Parent;
        }
    }
}
