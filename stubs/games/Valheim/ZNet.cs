// Stand-in for Valheim's ZNet, ZDOID, World and Game: plain, only the members part 024 names. Nothing
// here starts a session: instance, World and the session state stay as the stand-in was made (null,
// false, zero, none), and the peer list's element type is the stand-in's own.
using System.Collections.Generic;

public class ZNet
{
    public static ZNet instance;
    private static bool s_openServer;
    private readonly List<object> m_peers = new List<object>();
    private bool m_server;
    private int m_players;
    private bool m_haveStopped;
    private bool m_saving;
    private ZDOID m_characterID;

    public static bool IsSinglePlayer { get; private set; }

    public static World World { get; private set; }

    public bool HaveStopped { get { return m_haveStopped; } }

    public ZDOID LocalPlayerCharacterID { get { return m_characterID; } }

    public bool IsServer() { return m_server; }

    public static bool IsOpenServer() { return s_openServer; }

    public List<object> GetPeers() { return m_peers; }

    public int GetNrOfPlayers() { return m_players; }

    public bool IsSaving() { return m_saving; }
}

public struct ZDOID
{
    private long m_id;

    public bool IsNone() { return m_id == 0; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.m_id == b.m_id; }

    public static bool operator !=(ZDOID a, ZDOID b) { return a.m_id != b.m_id; }

    public override bool Equals(object other) { return other is ZDOID id && id == this; }

    public override int GetHashCode() { return m_id.GetHashCode(); }
}

public class World
{
}

public class Game
{
    public static Game instance;
    private bool m_shuttingDown;

    public bool IsShuttingDown() { return m_shuttingDown; }
}
