/*
 * Repairs or marks as new the career's loose inventory parts in two steps. Prepare requires
 * WalkingState, keeps parts that are not duplicates, auction items, parts held by computers,
 * proxies, combo members, job-bound or without an id, and records the inventory list, its version
 * and the view state in a Batch. Apply rejects the batch if any of those changed, rechecks each
 * part, then either clears the broken flag and cached filter props through setters built by
 * Initialize or calls SetNew. Collections are capped at 512 entries and 4096 part references, and
 * exceeding a cap throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace GarvaRel.PCBS
{
    internal static class InventoryActions
    {
        private static Action<PartInstance, bool> broken;
        private static Action<PartInstance, List<string>> filter;

        /// <summary>
        /// Must run before Apply with repair true, which calls these setters.
        /// </summary>
        internal static void Initialize()
        {
            broken = Raw.Setter<PartInstance, bool>("m_broken");
            filter = Raw.Setter<PartInstance, List<string>>("m_cachedFilterProps");
        }

        internal sealed class Batch
        {
            internal CareerOwner Owner;
            internal List<PartInstance> List;
            internal object ViewState;
            /// <summary>
            /// The private _version of List&lt;T&gt;, which changes on each add, remove or set, so
            /// Apply can detect any edit since Prepare.
            /// </summary>
            internal int Version;
            internal PartInstance[] Parts;
        }

        internal static Batch Prepare(CareerOwner owner)
        {
            object view = Raw.Get(owner.Game, "m_currentState");
            // Exact type check, so a subclass of WalkingState also counts as busy.
            if (view == null || view.GetType() != typeof(WalkingState))
                throw new InvalidOperationException(
                    "Close the inventory and finish current work first.");
            List<PartInstance> inventory = owner.State.m_inventory;
            if (inventory == null || inventory.Count > 512)
                throw new InvalidOperationException(
                    "Inventory exceeds the bounded 512-entry contract.");
            List<PartInstance> parts = new List<PartInstance>();
            List<PartInstance> excluded = Excluded(owner);
            foreach (PartInstance part in inventory)
            {
                // A null or derived part aborts the whole preparation instead of being skipped.
                if (part == null || part.GetType() != typeof(PartInstance))
                    throw new InvalidOperationException(
                        "Unexpected inventory part type.");
                // Parts failing these checks are skipped silently; only type problems throw.
                if (ContainsReference(parts, part) || ContainsReference(excluded, part)
                    || Raw.Get(part, "m_proxyFor") != null
                    || Raw.Get(part, "m_nextPartInstanceInCombo") != null
                    || (int)Raw.Get(part, "m_jobId") != 0
                    || string.IsNullOrEmpty((string)Raw.Get(part, "m_partId")))
                    continue;
                parts.Add(part);
            }
            return new Batch {
                Owner = owner, List = inventory, ViewState = view,
                Version = (int)Raw.Get(inventory, "_version"),
                Parts = parts.ToArray(),
            };
        }

        internal static void Apply(Batch batch, bool repair)
        {
            CareerActions.Fresh();
            // A changed list, version or view throws before any part is touched.
            if (batch.Owner.State.m_inventory != batch.List
                || (int)Raw.Get(batch.List, "_version") != batch.Version
                || Raw.Get(batch.Owner.Game, "m_currentState") != batch.ViewState)
                throw new InvalidOperationException(
                    "Inventory target changed; action consumed.");
            foreach (PartInstance part in batch.Parts)
            {
                CareerActions.Fresh();
                // Exclusions are recomputed for each part; a throw here leaves parts earlier in
                // the batch already changed.
                if (ContainsReference(Excluded(batch.Owner), part)
                    || Raw.Get(part, "m_proxyFor") != null
                    || Raw.Get(part, "m_nextPartInstanceInCombo") != null
                    || (int)Raw.Get(part, "m_jobId") != 0)
                    throw new InvalidOperationException(
                        "Part changed; no retry.");
                if (repair)
                {
                    broken(part, false);
                    filter(part, null);
                }
                else part.SetNew();
            }
        }

        /// <summary>
        /// Compares by reference, ignoring any Equals or == overload.
        /// </summary>
        private static bool ContainsReference(IEnumerable<PartInstance> parts, PartInstance expected)
        {
            foreach (PartInstance part in parts)
            {
                if ((object)part == (object)expected) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects parts not to touch: auction items and each PartInstance referenced by a field
        /// of any computer in storage, on benches, carried, persistent or in a bench slot.
        /// </summary>
        private static List<PartInstance> Excluded(CareerOwner owner)
        {
            List<PartInstance> result = new List<PartInstance>();
            if (owner.State.m_currentAuctions == null
                || owner.State.m_currentAuctions.Count > 512)
                throw new InvalidOperationException(
                    "Auction owner unavailable.");
            foreach (Auction auction in owner.State.m_currentAuctions)
            {
                if (auction == null)
                    throw new InvalidOperationException(
                        "Invalid auction.");
                // Null items may be added; they never match, since every part checked against this
                // list is non-null.
                result.Add(auction.m_item);
            }
            var computers = new List<ComputerSave>();
            if (owner.Save.computersInStorage != null)
                computers.AddRange(owner.Save.computersInStorage);
            if (owner.Save.computersOnBenches != null)
                computers.AddRange(owner.Save.computersOnBenches);
            if (owner.Save.carryingComputer != null)
                computers.Add(owner.Save.carryingComputer);
            if (owner.State.m_persistentPCs != null)
                foreach (KeyValuePair<string, ComputerSave> item in
                    owner.State.m_persistentPCs)
                    computers.Add(item.Value);
            if (owner.Saves.benchSlots != null)
                foreach (BenchSlot slot in owner.Saves.benchSlots)
                    if (slot != null)
                        computers.Add(Raw.Get(slot, "m_save") as ComputerSave);
            if (computers.Count > 512)
                throw new InvalidOperationException(
                    "Computer inventory graph exceeds budget.");
            // Each single-part field and each array element spends one: three computers with 10
            // part fields and a 20-element array spend 3 × 30 = 90, leaving 4006.
            int budget = 4096;
            foreach (ComputerSave computer in computers)
            {
                if (computer == null) continue;
                if (computer.GetType() != typeof(ComputerSave))
                    throw new InvalidOperationException(
                        "Unexpected computer type.");
                // Finds part fields by type, public or not; only fields typed exactly PartInstance
                // or PartInstance[] count.
                foreach (FieldInfo field in typeof(ComputerSave).GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType == typeof(PartInstance))
                    {
                        if (--budget < 0) throw new InvalidOperationException(
                            "Part graph budget.");
                        result.Add(field.GetValue(computer) as PartInstance);
                    }
                    else if (field.FieldType == typeof(PartInstance[]))
                    {
                        PartInstance[] parts =
                            field.GetValue(computer) as PartInstance[];
                        if (parts != null)
                        {
                            budget -= parts.Length;
                            if (budget < 0) throw new InvalidOperationException(
                                "Part graph budget.");
                            result.AddRange(parts);
                        }
                    }
                }
            }
            return result;
        }
    }
}
