/*
 * Declares three data holders with no behaviour, Source, Birth and Scope, whose fields link them
 * into a graph. A Source keeps a list of Births plus the named LoadBirth and HideBirth and a
 * FirstCity Scope. Each Birth points back to a Source and to a Parent and Child Birth, and each
 * Scope points to a Parent Scope, a Source and a Birth. All fields are internal and mutable, so
 * other code in the assembly sets and reads them directly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.Weedcraft
{
    internal sealed class Source
    {
        internal long Id;
        internal int Kind;
        internal bool Bad;
        internal bool AdmissionAttempted;
        internal bool ParentEnd;
        internal bool NewEnd;
        internal bool ViewEnd;
        internal bool InnerEnd;
        internal bool LoadEnd;
        internal bool LayerEnd;
        internal bool DelayedEnd;
        internal bool ScreenEnd;
        internal bool ReadEnd;
        internal bool DispatchEnd;
        internal Birth LoadBirth;
        internal Birth HideBirth;
        internal Scope FirstCity;
        internal bool CityEnd;
        internal object Manager;
        internal object State;
        internal object Serialization;
        internal World Previous;
        internal World TransitionWorld;
        internal bool IntentEnd;
        internal bool ExitEnd;
        internal bool NoHideBranch;
        internal bool NoExitBranch;
        /// <summary>
        /// The field is readonly and initialised here, so Children is never null; callers add
        /// entries to the list rather than replacing it.
        /// </summary>
        internal readonly List<Birth> Children = new List<Birth>();
    }

    internal sealed class Birth
    {
        internal object Value;
        internal object Root;
        internal object Roots;
        internal object Callback;
        internal object Data;
        internal Source Source;
        /// <summary>
        /// Parent and Child link Births into a chain in both directions; nothing here keeps the two
        /// links consistent with each other.
        /// </summary>
        internal Birth Parent;
        internal Birth Child;
        internal int Factory;
        internal int Thread;
        internal int LastPC;
        internal bool Started;
        internal bool Failed;
        internal bool Completed;
        internal bool File;
        internal bool Success;
        internal bool OuterEnd;
        internal bool OwnRootCandidate;
        internal bool OwnRootEnd;
    }

    internal sealed class Scope
    {
        internal Scope Parent;
        internal Source Source;
        internal Birth Birth;
        internal object Instance;
        internal object Argument;
        internal object Definition;
        internal object PointType;
        internal string PointId;
        internal string PointName;
        internal string PointScene;
        internal long Epoch;
        internal World Campaign;
        /// <summary>
        /// Starts at -1, unlike the other integer fields, which start at 0.
        /// </summary>
        internal int Offset = -1;
        internal int Token;
        internal bool Valid;
        internal bool First;
        internal bool Returned;
        internal bool CitySceneEnd;
        internal object Menu;
        internal object EntryLayer;
        /// <summary>
        /// The field is readonly and never null. Marking the same value twice leaves a single
        /// entry, because HashSet ignores duplicates.
        /// </summary>
        internal readonly HashSet<int> Marks = new HashSet<int>();
    }
}
