namespace GarvaRel.ESport
{
    /// <summary>
    /// Witness of the stores the effect routines 100663879 to 100663882 make: BeforeStore runs just
    /// before the store (offset in the routine), Written just after it. Count is the stores seen
    /// whole; read reports it.
    /// </summary>
    internal static class Progress
    {
        [System.ThreadStatic] private static int pending;
        internal static int Count;

        private static void BeforeStore(int offset, object value) { pending = offset + 1; }

        private static void Written()
        {
            if (pending == 0) return;
            pending = 0;
            Count++;
        }

        /// <summary>
        /// The debit routine's store ends with EffectWritten instead of Written.
        /// </summary>
        internal static void DebitWritten() { Written(); CashProtection.Written(); }
    }
}
