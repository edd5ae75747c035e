/*
 * Declares plain state records with no behaviour of their own, so everything here is filled and
 * read by other code. Wave is the hub: it owns lists of Scope and SaveRun entries plus maps and a
 * set keyed by arbitrary objects. Scope, SaveRun and IteratorRun each point back to a Wave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace GarvaRel.Villagers {
    internal sealed class Scope {
        internal int Route;
        internal object Owner;
        internal object Subject;
        internal Wave Wave;
        internal SaveRun Save;
        internal long Born;
        internal bool Normal;
        internal bool Ended;
        internal bool Caught;
        internal bool Terminal;
        internal bool Outer;
        /// <summary>
        /// Parent links scopes into a chain toward an enclosing scope, and a null Parent ends it.
        /// </summary>
        internal Scope Parent;
    }

    internal sealed class SaveRun {
        /// <summary>
        /// readonly fixes only the list reference; entries can still be added and removed.
        /// </summary>
        internal readonly List<Scope> Parents = new List<Scope>();
        internal Wave Wave;
        internal object Data;
        internal object Stream;
        internal byte[] Bytes;
        internal long Born;
        internal long Failure;
        internal bool Failed;
        internal bool Write;
        internal bool Flush;
        internal bool Close;
        internal bool Tail;
        internal bool Completed;
    }

    internal sealed class IteratorRun {
        internal object Owner;
        internal Wave Wave;
        internal Scope Factory;
        internal bool Terminal;
        internal bool Failed;
    }

    internal sealed class Resident {
        internal object Owner;
        internal object Path;
        internal IList List;
        /// <summary>
        /// Index is a position in List, and nothing here keeps it in range when List changes.
        /// </summary>
        internal int Index;
    }

    internal sealed class Wave {
        internal object Game;
        internal object Data;
        internal object Ai;
        internal object Config;
        internal object Loader;
        internal object Map;
        internal object Payload;
        internal object ReadBytes;
        internal object OriginGame;
        internal object NewHeader;
        internal bool File;
        internal bool Bad;
        internal bool Cache;
        internal bool Read;
        internal bool Restore;
        internal bool LevelRestore;
        internal bool Complete;
        internal bool LoaderFinal;
        internal bool Live;
        internal bool Joined;
        internal bool Handoff;
        internal long Born;
        internal long Completed;
        internal long Failure;
        internal IList Workers;
        internal IList Unusable;
        internal readonly List<Scope> Parents = new List<Scope>();
        internal readonly List<SaveRun> Saves = new List<SaveRun>();
        /// <summary>
        /// The dictionaries and the set keyed by object use the keys' Equals and GetHashCode, so
        /// objects that override them match by value and others match by reference.
        /// </summary>
        internal readonly Dictionary<object, IteratorRun> Spawns = new Dictionary<object, IteratorRun>();
        internal readonly HashSet<object> Population = new HashSet<object>();
        internal readonly Dictionary<object, Resident> Residents = new Dictionary<object, Resident>();
        internal readonly Dictionary<object, object> Paths = new Dictionary<object, object>();
    }
}
