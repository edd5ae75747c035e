// Stand-in for Big Ambitions' Helpers and Entities namespaces: plain, only the members part 023 names.
// The need setters write the current save's fields; the Show* methods show nothing here.
using System.Collections.Generic;

namespace Helpers
{
    public static class EnergyHelper
    {
        public static void SetCurrentEnergy(float value) { SaveGameManager.Current.Energy = value; ShowEnergyEmojis(); ShowPlayerExpression(); }

        public static void SetCurrentHunger(float value) { SaveGameManager.Current.Hunger = value; ShowHungerEmojis(); ShowPlayerExpression(); }

        public static void ShowPlayerExpression() { }

        public static void ShowEnergyEmojis() { }

        public static void ShowHungerEmojis() { }
    }

    public static class HappinessHelper
    {
        public static float Happiness { get { return SaveGameManager.Current.Happiness; } set { SaveGameManager.Current.Happiness = value; } }
    }

    public static class EmployeeHelper
    {
        public static Dictionary<string, Entities.EmployeeInstance> EmployeeInstancesDictionary = new Dictionary<string, Entities.EmployeeInstance>();
        public static bool IsInitialized;

        public static List<Entities.EmployeeInstance> GetEmployeeInstances() { return SaveGameManager.Current?.EmployeeInstances; }
    }

    public class DistributedWork<T>
    {
        public bool HasPendingWork { get; set; }
    }

    public static class FuneralHelper
    {
        public static bool PlayerDead;
    }
}

namespace Entities
{
    public class EmployeeInstance
    {
        public static Helpers.DistributedWork<EmployeeInstance> UpdateSatisfactionWork;
        public string id;
        public float satisfaction;
        public bool IsCandidate { get; set; }

        public void UpdateSatisfaction() { }
    }
}
