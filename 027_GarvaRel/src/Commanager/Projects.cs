using System.Collections.Generic;

namespace GarvaRel.Commanager
{
    // The pending projects of the current world; a retire or stop drops them. No line names what
    // adds to them.
    internal static class Projects
    {
        static readonly List<object> pending = new List<object>();
        internal static void Clear() { lock (pending) pending.Clear(); }
    }
}
