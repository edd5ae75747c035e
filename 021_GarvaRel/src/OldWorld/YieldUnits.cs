using System;

namespace GarvaRel.OldWorld
{
    /// <summary>
    /// Converts a shown amount of a national yield into the raw units the player's yield array holds.
    /// </summary>
    static class YieldUnits
    {
        /// <summary>
        /// Raw units per shown unit: the game keeps stockpiled yields in tenths.
        /// </summary>
        internal const int Scale = 10;
        /// <summary>
        /// Only a national (global), stockpiled yield that nothing subtracts from, at a slot inside the
        /// array and of the expected type, is granted. The raw amount must keep the slot inside the int
        /// range. Example: current 1200, amount 50 gives 500 (1200 becomes 1700).
        /// </summary>
        internal static int RawAddition(int current, int amount, bool mbGlobal, bool mbStockpile, bool subtracts, int index, int length, string mzType, string name)
        {
            if (!mbGlobal || !mbStockpile || subtracts) throw new InvalidOperationException("Diese Ressource ist keine nationale Vorratsressource.");
            if (index < 0 || index >= length || string.IsNullOrEmpty(name) || mzType != name) throw new InvalidOperationException("Die Ressourcenbindung stimmt nicht.");
            if (amount <= 0) throw new ArgumentException("Ungültiger Betrag.");
            long raw = (long)amount * Scale;
            if (raw > int.MaxValue || current + raw > int.MaxValue) throw new ArgumentException("Ergebnis außerhalb des nativen Ressourcenbereichs.");
            return (int)raw;
        }
    }
}
