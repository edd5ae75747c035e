using System;
using System.Collections;

namespace GarvaRel.Weedcraft
{
    /// <summary>
    /// Holds the money before and after one credit of the current campaign.
    /// </summary>
    internal sealed class ActionOwner
    {
        internal World World;
        internal float Before, After;

        internal static ActionOwner Take(float amount)
        {
            World world = World.Take();
            if (world == null || !Lifecycle.Current(world)) throw new InvalidOperationException("Eine vollständig geladene eigene Kampagne ist erforderlich.");
            ActionOwner o = new ActionOwner { World = world, Before = (float)Raw.Get(world.State, "Money") };
            o.After = Credit(o.Before, amount);
            if (!o.Current(false)) throw new InvalidOperationException("Aktuelle Kampagne erforderlich."); return o;
        }

        /// <summary>
        /// The money after a credit. Money must be finite and not negative, the credit positive, the
        /// sum exact in float (After - Before == amount) and shown to the unit (Ulp at most 1).
        /// </summary>
        internal static float Credit(float before, float amount)
        {
            if (float.IsNaN(before) || float.IsInfinity(before) || before < 0f || !(amount > 0f) || float.IsInfinity(amount)) throw new InvalidOperationException("Geldstand außerhalb des gültigen Bereichs.");
            float after = before + amount;
            if (float.IsInfinity(after) || after - before != amount || Ulp(after) > 1f) throw new InvalidOperationException("Geldanzeige ist für diese Gutschrift zu ungenau.");
            return after;
        }

        /// <summary>
        /// The gap from |value| to the next larger float: 1 at 2^23, 2 at 2^24. NaN and infinity
        /// give infinity.
        /// </summary>
        internal static float Ulp(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return float.PositiveInfinity;
            float a = Math.Abs(value);
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(a), 0);
            return BitConverter.ToSingle(BitConverter.GetBytes(bits + 1), 0) - a;
        }

        internal bool Current(bool after) { World now = World.Take(); return World.Same(now) && Lifecycle.Current(now) && Pure(after); }

        /// <summary>
        /// Money must be Before until the credit and After once it is done.
        /// </summary>
        internal bool Pure(bool after) { return World.Pure() && (float)Raw.Get(World.State, "Money") == (after ? After : Before); }

        /// <summary>
        /// The campaign the credit depends on is still the live, current one, whatever the money.
        /// </summary>
        internal bool Dependencies() { World now = World.Take(); return World.Same(now) && Lifecycle.Current(now) && World.Pure(); }
    }

    /// <summary>
    /// One instant task (1 water, 2 trim) of one employee, and the stages its native completion
    /// must pass (Plugin.TaskMark, TaskEnter, TaskSwitchEnter).
    /// </summary>
    internal sealed class TaskOwner
    {
        /// <summary>
        /// The state's employee list and the task's plant field. No line of this part names them;
        /// they are chosen here.
        /// </summary>
        internal const string EmployeesField = "Employees", PlantField = "Plant";
        internal int Action, Stage, Depth, BeginDepth, Effects;
        internal bool Completed, SuccessorStored, SuccessorDone;
        internal object Employee, Task, Plant, Successor;
        internal World World;

        /// <summary>
        /// The first employee of the current campaign whose current task has a live plant. The
        /// plant effect the completion reports then has to be this action's (Plugin.TaskEnter).
        /// </summary>
        internal static TaskOwner Take(int action)
        {
            World world = World.Take();
            if (world == null || !Lifecycle.Current(world)) throw new InvalidOperationException("Eine vollständig geladene eigene Kampagne ist erforderlich.");
            IEnumerable employees = Raw.Get(world.State, EmployeesField) as IEnumerable;
            if (employees != null)
                foreach (object employee in employees)
                {
                    object task = employee == null ? null : Raw.Get(employee, "CurrentTask");
                    object plant = task == null ? null : Raw.Get(task, PlantField);
                    if (!Raw.Alive(employee) || !Raw.Alive(plant)) continue;
                    TaskOwner o = new TaskOwner { Action = action, Employee = employee, Task = task, Plant = plant, World = world };
                    if (o.Current()) return o;
                }
            throw new InvalidOperationException("Keine eigene Mitarbeiteraufgabe für diese Aktion.");
        }

        internal bool Current() { World now = World.Take(); return World.Same(now) && Lifecycle.Current(now) && Pure(); }

        internal bool Pure() { return World.Pure() && Raw.Alive(Employee) && Raw.Alive(Plant); }

        /// <summary>
        /// The employee's next task, once, after the task was cleared (stage 3).
        /// </summary>
        internal void SelectSuccessor(object next)
        {
            if (Stage != 3 || Successor != null || !Raw.Alive(next)) throw new InvalidOperationException("Unexpected task successor.");
            Successor = next;
        }
    }
}
