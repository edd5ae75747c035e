/*
 * Snapshots Harmony's global patch registry and later checks it again. Capture scans every patched
 * method once and keeps the method and patch pairs that pass its file and type filters. Current
 * re-reads each recorded method's live patch info, and Accepts looks a pair up among the records.
 * Rows are filled only by Capture, so the other two see only what it found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.TrainValley
{
    /// <summary>
    /// The loader's own runtime patches, as they were when the identity check passed: the patches on
    /// protected methods whose patch method is declared by one of BepInEx.Preloader's RuntimeFixes
    /// types (Fixes), from a file under BepInEx/core of the game root. Current() holds while every
    /// one of them is still in place; Accepts names them.
    /// </summary>
    internal sealed class OfficialRuntimePatches
    {
        private static readonly string[] Fixes = { "BepInEx.Preloader.RuntimeFixes.UnityPatches", "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix" };
        private readonly List<KeyValuePair<MethodBase, Patch>> rows = new List<KeyValuePair<MethodBase, Patch>>();
        /// <summary>
        /// Flattens the five patch kinds into one sequence so each check can scan a method's
        /// patches in a single loop; a null info yields nothing.
        /// </summary>
        private static IEnumerable<Patch> All(Patches info)
        {
            if (info == null) yield break;
            foreach (Patch p in info.Prefixes) yield return p; foreach (Patch p in info.Postfixes) yield return p;
            foreach (Patch p in info.Transpilers) yield return p; foreach (Patch p in info.Finalizers) yield return p;
            foreach (Patch p in info.ILManipulators) yield return p;
        }
        /// <summary>
        /// Two patches count as the same when owner, index and patch method all agree; priority and
        /// ordering hints are not compared.
        /// </summary>
        private static bool Same(Patch left, Patch right) { return left.owner == right.owner && left.index == right.index && NativeContract.Same(left.PatchMethod, right.PatchMethod); }
        internal static OfficialRuntimePatches Capture(string root)
        {
            // The trailing separator keeps a sibling folder whose name merely starts with core
            // from passing the prefix test.
            string core = Path.GetFullPath(Path.Combine(root, "BepInEx/core")) + Path.DirectorySeparatorChar;
            OfficialRuntimePatches snapshot = new OfficialRuntimePatches();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                if (NativeContract.Protected(method))
                    foreach (Patch patch in All(Harmony.GetPatchInfo(method)))
                    {
                        string file = patch.PatchMethod.Module.Assembly.Location; Type type = patch.PatchMethod.DeclaringType;
                        // Assemblies without a file location are skipped by the empty check before
                        // the path is resolved.
                        if (!string.IsNullOrEmpty(file) && Path.GetFullPath(file).StartsWith(core, StringComparison.OrdinalIgnoreCase) && type != null && type.Assembly.GetName().Name == "BepInEx.Preloader" && Array.IndexOf(Fixes, type.FullName) >= 0)
                            snapshot.rows.Add(new KeyValuePair<MethodBase, Patch>(method, patch));
                    }
            return snapshot;
        }
        internal bool Current()
        {
            foreach (KeyValuePair<MethodBase, Patch> row in rows)
            {
                bool present = false;
                // A recorded patch that was removed, or re-added with another owner or index,
                // leaves present false.
                foreach (Patch p in All(Harmony.GetPatchInfo(row.Key))) if (Same(p, row.Value)) present = true;
                if (!present) return false;
            }
            // With no rows captured, this returns true.
            return true;
        }
        internal bool Accepts(MethodBase method, Patch patch)
        {
            // Both the method and the patch must match one recorded row; a recorded patch on
            // another method is not accepted.
            foreach (KeyValuePair<MethodBase, Patch> row in rows) if (NativeContract.Same(row.Key, method) && Same(row.Value, patch)) return true;
            return false;
        }
    }
}
