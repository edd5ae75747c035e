// Stand-in for RimWorld's RimWorld and RimWorld.Planet namespaces (Assembly-CSharp): the types and members
// part 028 names, with plain bodies, for running the part outside the game. It passes no identity check.
using System.Collections.Generic;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Faction
    {
        private static Faction ofPlayer;
        private readonly bool isPlayer;
        public Faction(bool isPlayer) { this.isPlayer = isPlayer; if (isPlayer) ofPlayer = this; }
        public static Faction OfPlayer { get { return ofPlayer; } }
        public bool IsPlayer { get { return isPlayer; } }
    }

    public class Need
    {
        public NeedDef def;
        protected Pawn pawn;
        protected float curLevelInt;
        private bool frozen;
        public Need(Pawn pawn) { this.pawn = pawn; }
        public virtual float CurLevel { get { return curLevelInt; } set { curLevelInt = value; } }
        protected bool IsFrozen { get { return frozen; } }
        public virtual void NeedInterval() { }
    }
    public class Need_Rest : Need { public Need_Rest(Pawn pawn) : base(pawn) { } public override void NeedInterval() { } }
    public class Need_Joy : Need { public JoyToleranceSet tolerances = new JoyToleranceSet(); public Need_Joy(Pawn pawn) : base(pawn) { } }
    public class Need_Mood : Need { public ThoughtHandler thoughts; public Need_Mood(Pawn pawn) : base(pawn) { } }
    public class JoyToleranceSet { private DefMap<JoyKindDef, float> tolerances = new DefMap<JoyKindDef, float>(); }
    public class JoyKindDef : Def { }
    public class RecordDef : Def { }
    public class PrisonerInteractionModeDef : Def { }
    public class WorldObjectDef : Def { public bool canBePlayerHome; }
    public class Pawn_NeedsTracker { public Need_Mood mood; public Need_Rest rest; public Need_Joy joy; }
    public class ThoughtHandler { public SituationalThoughtHandler situational; }
    public class SituationalThoughtHandler { public void Notify_SituationalThoughtsDirty() { } }
    public class Pawn_AbilityTracker { }

    public enum GuestStatus { Guest, Prisoner, Slave }
    public class Pawn_GuestTracker
    {
        private Pawn pawn;
        private Faction hostFactionInt;
        private GuestStatus guestStatusInt;
        private PrisonerInteractionModeDef exclusiveInteractionMode;
        public float resistance = -1f;
        public bool IsPrisoner { get { return guestStatusInt == GuestStatus.Prisoner && hostFactionInt != null; } }
        public PrisonerInteractionModeDef ExclusiveInteractionMode { get { return exclusiveInteractionMode; } }
        public void SetGuestStatus(Faction newHost, GuestStatus status) { hostFactionInt = newHost; guestStatusInt = status; }
        public void SetExclusiveInteraction(PrisonerInteractionModeDef mode) { exclusiveInteractionMode = mode; }
    }

    public class Pawn_ApparelTracker : IThingHolder
    {
        public Pawn pawn;
        private ThingOwner<Apparel> wornApparel;
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; wornApparel = new ThingOwner<Apparel>(this); }
        public List<Apparel> WornApparel { get { return wornApparel.InnerListForReading; } }
    }

    public class Apparel : ThingWithComps
    {
        private bool wornByCorpseInt;
        private Pawn wearer;
        public bool WornByCorpse { get { return wornByCorpseInt; } set { wornByCorpseInt = value; } }
        public Pawn Wearer { get { return wearer; } }
    }

    public class Plant : ThingWithComps
    {
        protected float growthInt;
        private float growthRateInt;
        public virtual float Growth { get { return growthInt; } set { growthInt = value < 0f ? 0f : value > 1f ? 1f : value; } }
        public virtual float GrowthRate { get { return growthRateInt; } }
    }

    public class CompMechanoid : ThingComp { }
    public class CompCanBeDormant : ThingComp { }

    public static class JobDefOf { public static JobDef PrisonerAttemptRecruit; }
    public static class PrisonerInteractionModeDefOf { public static PrisonerInteractionModeDef AttemptRecruit; }
    public static class PawnCapacityDefOf { public static PawnCapacityDef Consciousness; }

    public class JobDriver_ChatWithPrisoner : JobDriver { }

    public class InteractionWorker_RecruitAttempt
    {
        public void Interacted(Pawn initiator, Pawn recipient, List<RulePackDef> extraSentencePacks, out string letterText, out string letterLabel, out LetterDef letterDef, out LookTargets lookTargets)
        {
            letterText = null; letterLabel = null; letterDef = null; lookTargets = null;
            if (DebugSettings.instantRecruit) recipient.guest.resistance = 0f;
        }
    }
}

namespace RimWorld.Planet
{
    public class World { }
    public class WorldObject
    {
        public WorldObjectDef def;
        private Faction factionInt;
        public Faction Faction { get { return factionInt; } }
        public void SetFaction(Faction newFaction) { factionInt = newFaction; }
    }
    public class MapParent : WorldObject { }
    public class Caravan : WorldObject { }
}
