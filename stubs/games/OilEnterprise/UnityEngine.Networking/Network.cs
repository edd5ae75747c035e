// Stand-in for UnityEngine.Networking's NetworkClient and NetworkServer: only the static activity
// flags part 007 reads by name. Nothing here networks; the flags are what their setter left.
namespace UnityEngine.Networking
{
    public class NetworkClient
    {
        static bool s_IsActive;

        public static void SetActive(bool active) { s_IsActive = active; }
    }

    public class NetworkServer
    {
        static bool s_Active;

        public static void SetActive(bool active) { s_Active = active; }
    }
}
