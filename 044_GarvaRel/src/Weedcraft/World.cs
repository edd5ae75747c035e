using System;
using UnityEngine;

namespace GarvaRel.Weedcraft
{
    /// <summary>
    /// A live campaign: the one live WOWManager, its _GameState, the research bar, the
    /// serialization manager its generation bound, and the game time, compared by identity.
    /// No line of this part names where the live serialization manager is read, so Serialization
    /// is the active source's, and Lifecycle.Frame's serialization check compares it with itself.
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// The manager's field holding the research bar and the state's game-time field. No line
        /// of this part names them; they are chosen here.
        /// </summary>
        internal const string BarField = "ResearchBar", TimeField = "GameTime";
        internal WOW.WOWManager Manager;
        internal object State, Bar, Serialization, GameTime;

        /// <summary>
        /// The campaign of the one live manager, or null.
        /// </summary>
        internal static World Take()
        {
            UnityEngine.Object[] managers = UnityEngine.Object.FindObjectsOfType(typeof(WOW.WOWManager));
            if (managers.Length != 1) return null;
            World w = SourceCampaign(managers[0]);
            if (w == null || !w.CampaignCurrent()) return null;
            return w;
        }

        /// <summary>
        /// The campaign a hooked manager instance stands for, before its research bar must exist.
        /// Null when the instance is not a live manager with a state, or a member cannot be read.
        /// </summary>
        internal static World SourceCampaign(object manager)
        {
            WOW.WOWManager m = manager as WOW.WOWManager;
            if (!Raw.Alive(m)) return null;
            try
            {
                object state = Raw.Get(m, "_GameState");
                if (state == null) return null;
                Source s = Lifecycle.Active;
                World w = new World { Manager = m, State = state, Bar = Raw.Get(m, BarField), Serialization = s == null ? null : s.Serialization, GameTime = Raw.Get(state, TimeField) };
                return w.CampaignCurrent(false) ? w : null;
            }
            catch (MissingFieldException) { return null; }
        }

        internal bool CampaignCurrent() { return CampaignCurrent(true); }

        /// <summary>
        /// The manager is still live and holds the same state; with bar, the same live research bar
        /// too.
        /// </summary>
        internal bool CampaignCurrent(bool bar)
        {
            return Raw.Alive(Manager) && State != null && ReferenceEquals(Raw.Get(Manager, "_GameState"), State) &&
                (!bar || (Raw.Alive(Bar) && ReferenceEquals(Raw.Get(Manager, BarField), Bar)));
        }

        internal bool Same(World other)
        {
            return other != null && ReferenceEquals(Manager, other.Manager) && ReferenceEquals(State, other.State) &&
                ReferenceEquals(Bar, other.Bar) && ReferenceEquals(Serialization, other.Serialization);
        }

        internal bool Pure() { return CampaignCurrent(true) && (Serialization == null || Raw.Alive(Serialization)); }
    }
}
