// Stand-in for RimWorld's Verse.AI namespace (Assembly-CSharp): the job types part 028 names, with plain
// bodies, for running the part outside the game. It passes no identity check.
using System;
using System.Collections.Generic;

namespace Verse.AI
{
    public enum TargetIndex : byte { None, A, B, C }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public LocalTargetInfo GetTarget(TargetIndex ind) { return ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : ind == TargetIndex.C ? targetC : default(LocalTargetInfo); }
    }

    public class Toil { public Pawn actor; public Action initAction; }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils = new List<Toil>();
        public int curToilIndex = -1;
        public void AddToil(Toil newToil) { toils.Add(newToil); }
    }

    public class Pawn_JobTracker { public JobDriver curDriver; public Job curJob; }

    public class MentalStateHandler { }

    public class Pawn_MindState { public MentalStateHandler mentalStateHandler = new MentalStateHandler(); }
}
