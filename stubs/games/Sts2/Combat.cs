// Stand-in for Slay the Spire 2's CombatManager, CombatState and rooms: plain, only the members part 005
// names. Nothing here sets up a combat: the manager stays idle and a combat state holds no players.
using System;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Combat
{
    public class CombatState
    {
        private readonly List<Player> players = new List<Player>();
        private bool isLive;
        public RunState RunState { get; private set; }
        public IReadOnlyList<Player> Players { get { return players; } }
        public bool IsLiveCombat() { return isLive; }
    }

    public class CombatManager
    {
        private readonly HashSet<Player> executing = new HashSet<Player>();
        public static CombatManager Instance { get; } = new CombatManager();
        public event Action<CombatState> CombatSetUp;
        public event Action<CombatRoom> CombatEnded;
        public bool IsInProgress { get; private set; }
        public bool IsStarting { get; private set; }
        public bool IsEnding { get; private set; }
        public bool IsOverOrEnding { get; private set; }
        public bool IsPaused { get; private set; }

        public bool IsExecutingCardOrPotionEffect(Player player) { return executing.Contains(player); }
    }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public abstract class AbstractRoom { }

    public class CombatRoom : AbstractRoom
    {
        public MegaCrit.Sts2.Core.Combat.CombatState CombatState { get; private set; }
    }
}
