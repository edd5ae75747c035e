// Stand-in for Slay the Spire 2's Player, Creature and PlayerCombatState: plain, only the members part 005
// names. Losing HP, energy or stars takes the amount off the stand-in's own values; ResetEnergy fills the
// energy to its maximum.
using System;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class Player
    {
        public ulong NetId { get; private set; }
        public RunState RunState { get; private set; }
        public Creature Creature { get; private set; }
        public PlayerCombatState PlayerCombatState { get; private set; }
    }

    public class PlayerCombatState
    {
        public int Energy { get; private set; }
        public int Stars { get; private set; }
        public int MaxEnergy { get; private set; }

        public void ResetEnergy() { Energy = MaxEnergy; }

        public void LoseEnergy(decimal amount) { Energy -= (int)amount; }

        public void LoseStars(decimal amount) { Stars -= (int)amount; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class Creature
    {
        public Player Player { get; private set; }
        public int CurrentHp { get; private set; }
        public int MaxHp { get; private set; }
        public CombatState CombatState { get; private set; }

        public void LoseHpInternal(decimal amount) { CurrentHp = Math.Max(0, CurrentHp - (int)amount); }

        internal void GainHp(decimal amount) { CurrentHp = Math.Min(MaxHp, CurrentHp + (int)amount); }
    }
}
