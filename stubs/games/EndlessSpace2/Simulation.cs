// Stand-in for Endless Space 2's simulation property types and Amplitude.StaticString (in
// Assembly-CSharp-firstpass): the fields part 019 reads by name, plain.
namespace Amplitude
{
    public sealed class StaticString { }
}

namespace Amplitude.Unity.Simulation
{
    public class SimulationProperty_DefaultProperty { public float value, baseValue; public bool baseValueWasModified; }

    public class SimulationProperty_Proportional { public float currentRatio; public object context, proportionalDescriptor; }
}

namespace Amplitude.Unity.Simulation.Properties
{
    public class SimulationProperty_PropertyWithMax : Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty { }

    public class SimulationProperty_PropertyWithMin : Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty { }

    public class SimulationProperty_PropertyWithMinAndMax : Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty { }
}
