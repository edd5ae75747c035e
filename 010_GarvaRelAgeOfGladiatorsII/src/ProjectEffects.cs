using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GarvaRel.Modules;

namespace GarvaRel.AgeOfGladiatorsII
{
    /// <summary>
    /// The project toggle. While it is armed, a project started through the game's own start
    /// methods on the admitted world is first forecast by ProjectMath; the run then takes the
    /// forecast's forced branches, and every project store must match the next forecast write.
    /// A start whose forecast cannot be made runs natively.
    /// </summary>
    internal static class Projects
    {
        internal const string Id = "project-instant";
        private static Source source;
        private static World world;
        private static AdmissionTicket lease;
        private static ProjectStart active;
        private static ProjectMath math;
        private static int depth, markToken, markAt = -1;

        internal static bool Armed { get { return lease != null; } }

        /// <summary>
        /// A start with its forecast is open.
        /// </summary>
        internal static bool Running { get { return active != null && math != null; } }

        internal static void Arm(AdmissionTicket ticket) { lease = ticket; }

        internal static void Disarm() { lease = null; }

        /// <summary>
        /// A newly admitted source begins with no project open.
        /// </summary>
        internal static void SourceReady(Source s, World w)
        {
            source = s; world = w; active = null; math = null; depth = 0;
        }

        /// <summary>
        /// The open start still belongs to the admitted source and world, the lease to the current
        /// admission, and the forecast values still hold.
        /// </summary>
        internal static bool Current()
        {
            return Running && lease != null && Plugin.Bridge != null && Plugin.Bridge.IsAdmissionCurrent(lease)
                && active.Source == source && active.World.Primitive() && math.Current();
        }

        internal static ProjectStart Start(int token, object instance, object[] args)
        {
            if (lease == null || active != null || !Plugin.OnThread || Plugin.Bridge == null
                || !Plugin.Bridge.IsAdmissionCurrent(lease) || !Lifecycle.Pure(source, world)) return null;
            ProjectStart start = new ProjectStart { Source = source, World = world, Token = token, Owner = instance };
            // Starting consumes readiness; Frame admits the source again once the start ended.
            Lifecycle.ProjectStarted(source, world);
            active = start;
            try
            {
                ProjectMath forecast = new ProjectMath();
                forecast.Run(token, instance, args);
                math = forecast;
            }
            catch { start.Invalid = true; }
            return start;
        }

        /// <summary>
        /// A normal end must have made every forecast write and left the values as forecast;
        /// anything else fails the source.
        /// </summary>
        internal static void StartEnd(ProjectStart start, bool normal)
        {
            if (start == null || start != active) return;
            ProjectMath forecast = math;
            active = null; math = null; depth = 0;
            if (forecast != null && (!normal || forecast.Done != forecast.Writes.Count || !forecast.Current()))
                Lifecycle.EffectFailure();
        }

        private static void StartMark(int token, int offset)
        {
            ProjectStart start = active;
            if (start == null || start.Token != token) return;
            start.Last = offset; start.Seen.Add(offset);
        }

        /// <summary>
        /// Takes the value the instruction before it left on the stack and gives it back.
        /// </summary>
        private static int SelectedIndex(int index)
        {
            if (active != null) active.Index = index;
            return index;
        }

        internal static bool Enter(int token, object instance)
        {
            if (!Running) return false;
            depth++;
            return true;
        }

        internal static void End(bool entered, bool normal)
        {
            if (!entered) return;
            if (depth > 0) depth--;
            if (!normal && Running) { math = null; Lifecycle.EffectFailure(); }
        }

        private static void Mark(int token, int offset) { markToken = token; markAt = offset; }

        /// <summary>
        /// The opcode of the original instruction at that offset (branches are one byte).
        /// </summary>
        private static OpCode Original(int token, int at)
        {
            short value = NativeContract.Method(token).GetMethodBody().GetILAsByteArray()[at];
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode op = (OpCode)field.GetValue(null);
                if (op.Size == 1 && op.Value == value) return op;
            }
            throw new InvalidOperationException("Unknown project branch.");
        }

        /// <summary>
        /// Forced only inside a running start, and only at the site just marked.
        /// </summary>
        private static bool Forced(int token, int at)
        {
            return Running && depth > 0 && markToken == token && markAt == at;
        }

        /// <summary>
        /// Replaces a brtrue/brfalse: with the forecast running, its value counts as zero, as
        /// ProjectMath forecasts it.
        /// </summary>
        private static bool Branch1(int value, int token, int at)
        {
            string op = Original(token, at).Name.Replace(".s", "");
            if (op != "brtrue" && op != "brfalse") throw new InvalidOperationException("Project branch changed.");
            if (Forced(token, at)) value = 0;
            return op == "brtrue" ? value != 0 : value == 0;
        }

        /// <summary>
        /// Replaces a comparing branch: at 0x06000177@39 it is not taken while the forecast runs,
        /// as ProjectMath forecasts it; elsewhere it compares as the original.
        /// </summary>
        private static bool Branch2(int left, int right, int token, int at)
        {
            string op = Original(token, at).Name.Replace(".s", "");
            bool test = op == "bgt" ? left > right : op == "bge" ? left >= right : op == "blt" ? left < right
                : op == "ble" ? left <= right : op == "beq" ? left == right : op == "bne.un" ? left != right
                : throw new InvalidOperationException("Project branch changed.");
            if (token == 0x06000177 && at == 39 && Forced(token, at)) test = false;
            return test;
        }

        /// <summary>
        /// Runs after a project store: it must be the next forecast write, on that write's owner.
        /// </summary>
        private static void Stored(int field)
        {
            ProjectMath forecast = math;
            if (forecast == null) return;
            try
            {
                ProjectWrite next = forecast.Done < forecast.Writes.Count ? forecast.Writes[forecast.Done] : null;
                forecast.Stored(field, next == null ? null : next.Value.Owner);
            }
            catch { math = null; Lifecycle.EffectFailure(); throw; }
        }

        /// <summary>
        /// The game cleared its project list (0x060002AB after offset 85): an arming made for the
        /// old list does not carry over.
        /// </summary>
        private static void Clear() { lease = null; }
    }
}
