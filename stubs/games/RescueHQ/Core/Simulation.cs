// Stand-in for Rescue HQ's EMT.Core simulation types (Simulation, SimulationProvider, SimulationState,
// TickTime, TickSpan, EconomySystem, ReputationSystem, Events.Event): plain, only the members part 045
// names (it reads the auto-properties' backing fields by name).
using System;

namespace EMT.Core
{
    public struct TickTime
    {
        public TickTime(long ticks) { Ticks = ticks; }
        public long Ticks { get; }
    }

    public struct TickSpan
    {
        public TickSpan(long ticks) { Ticks = ticks; }
        public long Ticks { get; }
    }

    public enum SimulationState { NotStarted, Running }

    public class EconomySystem { }

    public class ReputationSystem { }

    public class Simulation
    {
        public TickTime Time { get; private set; }
        public Random Random { get; } = new Random();
        public EconomySystem EconomySystem { get; } = new EconomySystem();
        public ReputationSystem ReputationSystem { get; } = new ReputationSystem();
    }

    public abstract class SimulationProvider
    {
        public Simulation Simulation { get; private set; }
        protected SimulationProvider(Simulation simulation) { Simulation = simulation; }
    }
}

namespace EMT.Core.Events
{
    public class Event { }
}
