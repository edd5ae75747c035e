using System;
using System.Collections.Generic;

namespace GarvaRel.TrainValley
{
    /// <summary>
    /// The train speed effect. Once armed, the speed multiplier a train reads while it moves (its
    /// Update, inside it FullUpdate, inside that Move) is multiplied by the factor. Reads outside a
    /// moving step, during one of the train's start/stop/rails/transition calls or for a train
    /// first seen before the last invalidation are left as the game computed them. Every lifecycle
    /// retire disarms it, and so does a call that fails.
    /// </summary>
    internal static class TrainSpeed
    {
        internal const float Factor = 2f;
        internal sealed class Lifetime { internal long Generation; internal int Boundaries; }
        internal sealed class UpdateScope { internal Train Train; internal Lifetime Life; internal UpdateScope Outer; }
        internal sealed class StepScope { internal Train Train; internal UpdateScope Update; internal bool Moving; }
        internal sealed class Boundary { internal Train Train; internal Lifetime Life; internal string Kind; }
        private sealed class Lease { internal long Generation; internal float Factor; }
        private sealed class Identity : IEqualityComparer<Train> { public bool Equals(Train a, Train b) { return ReferenceEquals(a, b); } public int GetHashCode(Train t) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(t); } }
        private static readonly Dictionary<Train, Lifetime> lives = new Dictionary<Train, Lifetime>(new Identity());
        private static long generation;
        private static Lease lease;
        private static UpdateScope update;
        private static StepScope step;
        internal static bool Armed { get { Lease l = lease; return l != null && l.Generation == generation; } }
        internal static void Arm(float factor) { lease = new Lease { Generation = generation, Factor = factor }; }
        internal static void Disarm() { lease = null; }
        /// <summary>Trains seen so far and the open update and step belong to the world that ended.</summary>
        internal static void InvalidateLifetimes() { generation++; lives.Clear(); update = null; step = null; }
        private static Lifetime Life(Train train)
        {
            Lifetime life;
            if (!lives.TryGetValue(train, out life)) lives.Add(train, life = new Lifetime { Generation = generation });
            return life;
        }
        internal static UpdateScope UpdateBegin(Train train)
        {
            if (!Plugin.OnThread || train == null) return null;
            UpdateScope scope = new UpdateScope { Train = train, Life = Life(train), Outer = update };
            update = scope; return scope;
        }
        internal static void UpdateEnd(UpdateScope scope, Exception failure)
        {
            if (scope == null) return;
            if (update == scope) update = scope.Outer; else { update = null; Disarm(); }
            if (failure != null) Disarm();
        }
        internal static StepScope FullBegin(Train train)
        {
            if (!Plugin.OnThread || update == null || !ReferenceEquals(update.Train, train)) return null;
            StepScope scope = new StepScope { Train = train, Update = update };
            step = scope; return scope;
        }
        internal static void FullEnd(StepScope scope, Exception failure)
        {
            if (scope == null) return;
            if (step == scope) step = null; else Disarm();
            if (failure != null) Disarm();
        }
        internal static void MoveBegin(Train train) { StepScope s = step; if (s != null && ReferenceEquals(s.Train, train) && Plugin.OnThread) s.Moving = true; }
        internal static void Getter(Train train, ref float value)
        {
            Lease l = lease; StepScope s = step;
            if (l == null || l.Generation != generation || s == null || !s.Moving || !ReferenceEquals(s.Train, train) || update != s.Update) return;
            Lifetime life;
            if (!lives.TryGetValue(train, out life) || life != s.Update.Life || life.Boundaries != 0) return;
            float scaled = value * l.Factor;
            if (!float.IsNaN(scaled) && !float.IsInfinity(scaled)) value = scaled;
        }
        internal static Boundary Enter(Train train, string kind)
        {
            if (!Plugin.OnThread || train == null) return null;
            Boundary b = new Boundary { Train = train, Life = Life(train), Kind = kind };
            b.Life.Boundaries++; return b;
        }
        internal static void Leave(Boundary boundary, Exception failure)
        {
            if (boundary == null) return;
            if (boundary.Life.Generation == generation) boundary.Life.Boundaries--;
            if (failure != null) Disarm();
        }
    }
}
