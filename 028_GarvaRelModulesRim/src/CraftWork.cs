using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace GarvaRel.Modules.Rim {
    public static class CraftWork {
        /// <summary>
        /// The toil the driver is on: its toils list at curToilIndex, read raw. An index outside the
        /// list, or a missing list, gives null.
        /// </summary>
        public static Toil CurrentToil(JobDriver driver) { var toils = ColonyOwnerBindings.Raw(driver, "toils") as List<Toil>; var index = ColonyOwnerBindings.Raw(driver, "curToilIndex"); if (toils == null || !(index is int i) || i < 0 || i >= toils.Count) return null; return toils[i]; }
    }
}
