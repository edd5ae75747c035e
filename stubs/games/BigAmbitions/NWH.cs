// Stand-in for the NWH Vehicle Physics 2 types Big Ambitions' cars use: plain, only the members part
// 023 names. Nothing here simulates fuel or damage.
using UnityEngine;

namespace NWH.VehiclePhysics2.Modules.Fuel
{
    public class FuelModule
    {
        public bool useFuel;
        public float consumptionMultiplier = 1f;
        public float capacity;

        public void VC_FixedUpdate() { }
    }
}

namespace NWH.VehiclePhysics2.Damage
{
    public class DamageHandler : MonoBehaviour
    {
        public float damageIntensity;
        public bool visualOnly;

        public void Enqueue(Collision collision, float accelerationMagnitude) { }
    }
}
