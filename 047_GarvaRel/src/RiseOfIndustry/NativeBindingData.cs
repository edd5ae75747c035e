using System.Collections.Generic;

namespace GarvaRel.RiseOfIndustry {
/// <summary>
/// Game method tokens beyond the fixed ones in Hooks.Install: calls that retire the world
/// (kind 13, or 15 for 100677933) and bodies whose caught errors count (kind 14). Which methods of
/// this build they are is not known here, so both lists are empty.
/// </summary>
internal static class NativeBindingData {
internal static readonly IEnumerable<int> RetireTokens = new int[0];
internal static readonly IEnumerable<int> LoadErrorTokens = new int[0];
}
}
