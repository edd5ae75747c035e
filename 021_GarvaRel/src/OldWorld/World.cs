using System;
using System.Collections.Generic;
using System.Threading;
using GarvaRel.Modules;

namespace GarvaRel.OldWorld
{
    /// <summary>
    /// The player's side of the admitted wave: the objects a resource grant goes through, captured
    /// on the main thread. Capture is also the "owner without peer" test of SourceLedger: a wave whose
    /// view cannot be read is not admitted.
    /// </summary>
    internal sealed class World
    {
        internal sealed class View { internal SourceLedger.Wave Wave; internal object Manager, Server, ServerGame, Player, PlayerData; internal int[] Array, Index; internal object[] Info; internal int Sender, Turn; }
        /// <summary>
        /// Rows "slot|wave object|field.field..." naming where each slot of the view sits (slots
        /// Manager, Player, PlayerData, Array, Info0, Info1, Index0, Index1, Sender, Turn; wave objects
        /// Controller, Server, Client, ServerGame, Network), and "Name0|type", "Name1|type" for the yield
        /// type each feature grants. Where these sit in this game's build is not known here, so the
        /// table has no rows and Capture refuses every wave.
        /// </summary>
        internal static readonly string[] Paths = new string[0];
        /// <summary>
        /// The two features on the wire: index 0 grants 5000, index 1 grants 50.
        /// </summary>
        internal readonly string[] Keys = { "resource-add-5000", "resource-add-50" };
        internal readonly string[] Names = new string[2];
        private readonly ClaimFence fence;
        private readonly SourceLedger source;
        private readonly int mainThread;
        internal View Cached;
        internal World(ClaimFence fence, SourceLedger source, int mainThread)
        {
            this.fence = fence; this.source = source; this.mainThread = mainThread;
            foreach (string row in Paths) { string[] f = row.Split('|'); if (f[0] == "Name0") Names[0] = f[1]; if (f[0] == "Name1") Names[1] = f[1]; }
        }
        static object Root(SourceLedger.Wave w, string name)
        {
            switch (name) { case "Controller": return w.Controller; case "Server": return w.Server; case "Client": return w.Client; case "ServerGame": return w.ServerGame; case "Network": return w.Network; default: return null; }
        }
        /// <summary>
        /// Null when the slot has no row or any step of its path is null.
        /// </summary>
        static object Slot(SourceLedger.Wave w, string slot)
        {
            foreach (string row in Paths)
            {
                string[] f = row.Split('|'); if (f[0] != slot || f.Length != 3) continue;
                object value = Root(w, f[1]);
                foreach (string field in f[2].Split('.')) value = Raw.Get(value, field);
                return value;
            }
            return null;
        }
        /// <summary>
        /// Only on the main thread for the pure current wave; a failed capture clears Cached.
        /// </summary>
        internal bool Capture(SourceLedger.Wave w)
        {
            Cached = null;
            if (Thread.CurrentThread.ManagedThreadId != mainThread || w == null || !source.Pure(w)) return false;
            object manager = Slot(w, "Manager"), player = Slot(w, "Player"), data = Slot(w, "PlayerData"), sender = Slot(w, "Sender"), turn = Slot(w, "Turn");
            int[] array = Slot(w, "Array") as int[];
            object index0 = Slot(w, "Index0"), index1 = Slot(w, "Index1"), info0 = Slot(w, "Info0"), info1 = Slot(w, "Info1");
            if (manager == null || player == null || data == null || array == null || sender == null || turn == null || index0 == null || index1 == null || info0 == null || info1 == null || w.Server == null) return false;
            Cached = new View { Wave = w, Manager = manager, Server = w.Server, ServerGame = w.ServerGame, Player = player, PlayerData = data, Array = array, Index = new[] { Convert.ToInt32(index0), Convert.ToInt32(index1) }, Info = new[] { info0, info1 }, Sender = Convert.ToInt32(sender), Turn = Convert.ToInt32(turn) };
            return source.Pure(w);
        }
        /// <summary>
        /// hello and read name the features whose yield can be granted now.
        /// </summary>
        internal Reply Read(Request request)
        {
            var available = new List<string>();
            if (Capture(source.Current)) for (int i = 0; i < Keys.Length; i++) if (Available(Cached, i)) available.Add(Keys[i]);
            return new Reply { Version = "0.1.2", Mode = fence.Ready ? "singleplayer" : "loading", Capabilities = available.ToArray() };
        }
        /// <summary>
        /// The fence takes stores and the feature's slot holds the yield type it names.
        /// </summary>
        internal bool Available(View view, int feature)
        {
            return view != null && feature >= 0 && feature < Keys.Length && Names[feature] != null && fence.StoresAvailable &&
                view.Index[feature] >= 0 && view.Index[feature] < view.Array.Length && (string)Raw.Get(view.Info[feature], "mzType") == Names[feature];
        }
        /// <summary>
        /// The view is still the captured one of the pure current wave and the claim still matches
        /// it; strict also needs the claimed slot unchanged.
        /// </summary>
        internal bool Pure(View view, ClaimFence.Claim claim, bool strict)
        {
            return view != null && ReferenceEquals(view, Cached) && source.Pure(view.Wave) && claim != null &&
                ReferenceEquals(claim.Array, view.Array) && ReferenceEquals(claim.Player, view.Player) && ReferenceEquals(claim.Data, view.PlayerData) &&
                ReferenceEquals(claim.Server, view.Server) && claim.Sender == view.Sender && claim.Turn == view.Turn &&
                (!strict || view.Array[claim.Index] == claim.Before);
        }
    }
}
