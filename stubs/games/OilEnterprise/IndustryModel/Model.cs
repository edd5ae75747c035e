// Stand-in for Oil Enterprise's IndustryModel types: only the fields and auto-properties part 007
// reads by name (GameControl._i and its game, the players, the head-quarters company with its
// balance and report, the scenario's bank thresholds, NetworkTools.manager). Plain: nothing here
// loads a game; every value is what its creator sets.
using System.Collections.Generic;

namespace IndustryModel
{
    public class GameControl
    {
        public static GameControl _i;
        public Game game;
    }

    public class Game
    {
        public Player CurrentPlayer { get; set; }
        public Data.MainCompany HQ { get; set; }
        public object CurrentCompany { get; set; }
        public object tc;
        public Scenario scenario;
        public bool IsNetworkGame;
        public List<Player> players = new List<Player>();
        public List<object> companies = new List<object>();
    }

    public class Player
    {
        public int type;
    }

    public class Report
    {
        public Dictionary<string, double> sum = new Dictionary<string, double>();
    }

    public class Scenario
    {
        public string scid;
        public ScenarioSettings sc, customsc;
    }

    public class ScenarioSettings
    {
        public float AccountBankWarning { get; set; }
        public float AccountBankShutdown { get; set; }
    }
}

namespace IndustryModel.Data
{
    public class MainCompany
    {
        public Player owner;
        public Report crep;
        public double _balance;
        public int bankWatchLevel;
    }
}

namespace IndustryModel.Tool
{
    public static class NetworkTools
    {
        public static object manager;
    }
}
