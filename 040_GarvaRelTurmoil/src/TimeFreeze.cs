using System;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// The time freeze: while armed and a ready world is admitted, the game's time-advancing methods
    /// are skipped.
    /// </summary>
    internal static class TimeFreeze
    {
        /// <summary>
        /// Rows "assembly|hex token" of the game methods that advance a level's time. Which methods
        /// those are in this game's build is not known here, so the table has no rows.
        /// </summary>
        internal static readonly string[] Rows=new string[0];
        /// <summary>
        /// Set once Install has patched a time method; only then is the toggle offered.
        /// </summary>
        internal static bool Offered;
        private static volatile bool armed;
        internal static bool Armed{get{return armed;}}
        internal static void Arm(){armed=true;}
        internal static void Disarm(){armed=false;}
        internal static void Install(Harmony harmony)
        {
            MethodInfo skip=typeof(TimeFreeze).GetMethod("Skip",BindingFlags.Static|BindingFlags.NonPublic);
            foreach(string row in Rows)
            {
                string[] cells=row.Split('|');
                MethodBase method=NativeContract.Method(cells[0],Convert.ToInt32(cells[1],16));
                if(!NativeContract.Clean(method))throw new InvalidOperationException("Foreign time patch.");
                NativeContract.Patched.Add(method);
                NativeContract.Allowed.Add(method,new[]{skip,null,null,null});
                harmony.Patch(method,new HarmonyMethod(skip));Offered=true;
            }
        }
        /// <summary>
        /// Returning false skips the original.
        /// </summary>
        private static bool Skip(){return !armed||!Lifecycle.Admitted;}
    }
}
