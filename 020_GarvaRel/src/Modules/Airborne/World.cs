using System.Collections;
namespace GarvaRel.Modules.Airborne {
    /// <summary>
    /// A snapshot of a pure wave that has reached its carrier: the carrier, save singleton, resource
    /// library and resource records it held when taken. It stays pure only while the wave still
    /// holds the same objects.
    /// </summary>
    internal sealed class World {
        internal readonly Wave Wave;
        readonly object carrier, save, library, panel;
        readonly IDictionaryResource resources;
        World(Wave w) { Wave = w; carrier = w.Carrier; save = w.Save; library = w.Library; panel = w.Panel; resources = w.Resources; }
        /// <summary>
        /// Null unless the wave is pure and its carrier is known.
        /// </summary>
        internal static World Take(Wave w) {
            lock (Source.Gate) return w != null && w.Carrier != null && Source.Pure(w) ? new World(w) : null;
        }
        internal bool Pure() {
            lock (Source.Gate)
                return Source.Pure(Wave) && ReferenceEquals(Wave.Carrier, carrier) && ReferenceEquals(Wave.Save, save) &&
                    ReferenceEquals(Wave.Library, library) && ReferenceEquals(Wave.Panel, panel) && ReferenceEquals(Wave.Resources, resources);
        }
        /// <summary>
        /// The panel still shows this library through the same records, and every recorded resource is
        /// still in both the library and the panel's records.
        /// </summary>
        internal bool ResourcesCurrent() {
            if (resources == null || library == null || panel == null) return false;
            IList list = Raw.List(library);
            IDictionary records = Raw.Get(panel, "dumpResourcesUis") as IDictionary;
            if (!ReferenceEquals(Raw.Get(panel, "resourceLibrary"), library) || list == null || !ReferenceEquals(list, resources.Collection) ||
                records == null || !ReferenceEquals(records, resources.Dictionary)) return false;
            foreach (object member in resources.Members) if (!Raw.Contains(list, member) || !records.Contains(member)) return false;
            return true;
        }
        internal bool ResourcesPure() { return Pure() && ResourcesCurrent(); }
        internal bool Member(object value) { return resources != null && value != null && resources.Members.Contains(value); }
    }
}
