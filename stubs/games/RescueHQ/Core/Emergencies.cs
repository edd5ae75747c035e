// Stand-in for Rescue HQ's EMT.Core.Emergencies (Emergency, its definition, EmergencyState,
// EmergencyDoneEvent) and EMT.Core.AchievementHelpers: plain, only the members part 045 names.
namespace EMT.Core.Emergencies
{
    public enum EmergencyState { Waiting, Resolving, Success, Failed }

    public class EmergencyDef
    {
        public EmergencyDef(TickSpan resolutionTime) { ResolutionTime = resolutionTime; }
        public TickSpan ResolutionTime { get; }
    }

    public class Emergency : SimulationProvider
    {
        public Emergency(Simulation simulation, EmergencyDef def, int successChance) : base(simulation) { Def = def; SuccessChance = successChance; State = EmergencyState.Resolving; }
        public EmergencyDef Def { get; private set; }
        public int SuccessChance { get; private set; }
        public EmergencyState State { get; private set; }
        public TickSpan TicksInResolution { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>The chance as the game rolls against it (the stand-in takes it as given).</summary>
        private static int PsychologizeSuccessChance(int chance) { return chance; }
    }

    public class EmergencyDoneEvent : Events.Event
    {
        public static readonly EmergencyDoneEvent Success = new EmergencyDoneEvent();
        public static readonly EmergencyDoneEvent Failure = new EmergencyDoneEvent();
    }
}

namespace EMT.Core
{
    public static class AchievementHelpers
    {
        private static int s_Successes;
        public static void OnEmergencySuccess(Emergencies.Emergency emergency) { s_Successes++; }
    }
}
