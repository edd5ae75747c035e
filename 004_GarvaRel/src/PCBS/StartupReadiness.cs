using UnityEngine.SceneManagement;

namespace GarvaRel.PCBS
{
    /// <summary>
    /// Tells DeferredInitialization when native initialization may run: once the game has a loaded
    /// active scene, its first menu frame.
    /// </summary>
    internal static class StartupReadiness
    {
        /// <summary>
        /// 0 not asked yet, 1 waiting for a loaded scene, 2 ready.
        /// </summary>
        internal static int DiagnosticStage;

        internal static bool Ready()
        {
            DiagnosticStage = 1;
            if (!SceneManager.GetActiveScene().isLoaded) return false;
            DiagnosticStage = 2;
            return true;
        }
    }
}
