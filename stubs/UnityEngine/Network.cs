// Stand-in for Unity's legacy networking state (UnityEngine.Network.peerType, NetworkPeerType): plain. Nothing
// here connects, so the peer type stays Disconnected.
namespace UnityEngine
{
    public enum NetworkPeerType { Disconnected, Server, Client, Connecting }

    public static class Network
    {
        public static NetworkPeerType peerType { get; private set; }
    }
}
