using System.Collections.Generic;

namespace GarvaRel.Commanager
{
    // Instant research completions committed by research-instant, finished on the next frame of the
    // same world; a retire or stop drops them.
    internal static class Projects
    {
        static readonly List<ResearchManager> pending = new List<ResearchManager>();
        internal static int Count { get { lock (pending) return pending.Count; } }
        internal static void Add(ResearchManager research) { lock (pending) pending.Add(research); }
        internal static void Clear() { lock (pending) pending.Clear(); }
        // Runs only while writes are allowed and the view still holds; a research manager of another
        // world is dropped.
        internal static void Run(World view)
        {
            lock (pending)
            {
                if (pending.Count == 0 || !Lifecycle.Writes || view == null || !view.Probe() || !view.Pure()) return;
                foreach (ResearchManager r in pending) if (ReferenceEquals(r, view.Research)) r.CompleteCurrentResearch();
                pending.Clear();
            }
        }
    }
}
